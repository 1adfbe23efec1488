using System.Collections.Generic;

namespace Braritro.Shared.Pagination;

/// <summary>
/// One page of results with the totals it was cut from.
/// </summary>
public class Response<T>
{
  public Response(long page, long pageSize, IReadOnlyList<T> items, long totalItems, long pages)
  {
    Page = page;
    PageSize = pageSize;
    Items = items;
    TotalItems = totalItems;
    Pages = pages;
  }

  public long Page { get; }
  public long PageSize { get; }
  public IReadOnlyList<T> Items { get; }
  public long TotalItems { get; }
  public long Pages { get; }
}

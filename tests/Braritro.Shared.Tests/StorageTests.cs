using Braritro.Shared.Storages;

namespace Braritro.Shared.Tests;

public class Record
{
    [FastIndex(0)] public long Id { get; set; }
    [FastIndex(1)] public string? Name { get; set; }
}

public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "braritro-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(Path))
            Directory.Delete(Path, true);
    }
}

public class StorageTests
{
    [Fact]
    public void LocalStorage_ReadPageGivesOnePageWithTotals()
    {
        using var folder = new TempFolder();
        using var storage = new LocalStorage<Record>(folder.Path, 64);
        for (var i = 1; i <= 5; i++)
            storage.Add(new Record { Name = $"r{i}" });

        var page = storage.ReadPage(2, 2, null!);

        Assert.Equal(new[] { "r3", "r4" }, page.Items.Select(r => r.Name));
        Assert.Equal(new long[] { 3, 4 }, page.Items.Select(r => r.Id));
        Assert.Equal(5, page.TotalItems);
        Assert.Equal(3, page.Pages);
        Assert.Equal(2, page.Page);
    }

    [Fact]
    public void LocalStorage_InsertBeyondLastIdIntoEmptyStoreReadsBackAtOnce()
    {
        using var folder = new TempFolder();
        using var storage = new LocalStorage<Record>(folder.Path, 64);

        storage.Insert(new Record { Id = 3, Name = "three" });
        var added = storage.Add(new Record { Name = "four" });

        Assert.Equal(4, added.Id);
        Assert.Equal("three", storage.Read(3)?.Name);
        Assert.Equal("four", storage.Read(4)?.Name);
        Assert.Null(storage.Read(1));
    }
}

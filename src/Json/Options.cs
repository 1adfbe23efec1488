using System.Text.Json;

namespace Braritro.Shared.Json;

/// <summary>
/// Shared serializer settings.
/// </summary>
public static class Options
{
  public static JsonSerializerOptions Basic { get; } = new JsonSerializerOptions();
}

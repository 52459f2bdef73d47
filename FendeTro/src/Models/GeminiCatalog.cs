namespace FendeTro.Models;

/// <summary>The AI models to try, in order, for each use (for example "live" or "guardian").</summary>
public sealed class GeminiCatalog
{
    public Dictionary<string, List<string>> Waterfalls { get; set; } = new();
    public DateTimeOffset? UpdatedAt { get; set; }
}

namespace MetaHub;

/// <summary>One source on one PC as last read. Crosses the network as JSON.</summary>
public sealed class SourceState
{
    public string Pc { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"file" or "media".</summary>
    public string Kind { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Playing { get; set; }
    /// <summary>Its app is sounding on this PC's on-air output.</summary>
    public bool OnAir { get; set; }
    public float Level { get; set; }

    public string Display => Artist.Length > 0 ? $"{Artist} - {Title}" : Title;
}

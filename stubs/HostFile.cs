// Stand-in for this PC's Windows audio and media session services: the JSON file named by
// METAHUB_HOST describes them (README). CoreAudio.cs and MediaSessions.cs answer from it and
// read it again at every call, so editing it while the program runs changes what it sees.
namespace MetaHub.Stubs;

internal sealed class HostFile
{
    public List<HostOutput> Outputs { get; set; } = new();
    public List<HostMedia> MediaSessions { get; set; } = new();

    /// <summary>Unset or missing: a PC with no outputs and no media sessions.</summary>
    public static HostFile Read()
    {
        var path = Environment.GetEnvironmentVariable("METAHUB_HOST");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new();
        return JsonSerializer.Deserialize<HostFile>(File.ReadAllText(path)) ?? new();
    }
}

internal sealed class HostOutput
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Default { get; set; }
    public float Peak { get; set; }
    public List<HostSession> Sessions { get; set; } = new();
}

/// <summary>Pid 0 is the system sounds session.</summary>
internal sealed class HostSession
{
    public uint Pid { get; set; }
    public float Peak { get; set; }
    public bool Mute { get; set; }
}

internal sealed class HostMedia
{
    public string App { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "Closed";
}

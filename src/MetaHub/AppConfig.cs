namespace MetaHub;

/// <summary>config.json beside the exe. Shown as it is in the settings window.</summary>
public sealed class AppConfig
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string PcName { get; set; } = Environment.MachineName;
    /// <summary>"central" decides what is on air; a "worker" sends its sources to the central.</summary>
    public string Role { get; set; } = "central";
    public string CentralAddress { get; set; } = "";
    public int Port { get; set; } = 7766;
    /// <summary>Part of the on-air output's name; empty follows the Windows default output.</summary>
    public string AirDevice { get; set; } = "";
    public double PeakThreshold { get; set; } = 0.0005;
    public double AudioHoldSeconds { get; set; } = 8;
    public List<FileSourceConfig> FileSources { get; set; } = new();
    public bool MediaSessions { get; set; } = true;
    public List<string> IgnoreMediaApps { get; set; } = new();
    public Dictionary<string, string> MediaAppNames { get; set; } = new();
    public string OutputFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "onair.txt");
    /// <summary>"utf-8", "utf-8-bom" or "ansi".</summary>
    public string Encoding { get; set; } = "utf-8";
    public string FallbackText { get; set; } = "";
    public double FallbackSeconds { get; set; } = 30;

    public static void WriteDefault(string path) => new AppConfig().Save(path);

    /// <summary>Throws with a message that says what is wrong in a broken file.</summary>
    public static AppConfig Load(string path)
        => JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Json)
           ?? throw new InvalidDataException("config.json is empty (null).");

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
}

public sealed class FileSourceConfig
{
    public string Name { get; set; } = "";
    /// <summary>The now-playing text file; %VARIABLES% are expanded.</summary>
    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>The player's process, heard on the on-air output; empty uses Name.</summary>
    public string Process { get; set; } = "";
    /// <summary>"ultimaLinea" takes the last line; anything else the first.</summary>
    public string Mode { get; set; } = "";
    public string StripRegex { get; set; } = "";

    public override string ToString() => Name;
}

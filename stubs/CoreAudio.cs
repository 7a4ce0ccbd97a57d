// Stand-in for NAudio.CoreAudioApi (Windows' audio endpoints through WASAPI), which needs the
// Windows audio service. Only the members that AudioMonitor and OutputScanner call; the outputs,
// their sessions and peaks come from the host file (HostFile.cs).
using MetaHub.Stubs;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render }
public enum DeviceState { Active }
public enum Role { Multimedia }

public sealed class MMDeviceEnumerator : IDisposable
{
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state)
        => HostFile.Read().Outputs.Select(o => new MMDevice(o.Id, o.Name)).ToList();

    /// <summary>Throws "element not found" when no output is the default, as Windows does.</summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role)
    {
        var o = HostFile.Read().Outputs.FirstOrDefault(x => x.Default)
                ?? throw new COMException("Element not found.", unchecked((int)0x80070490));
        return new MMDevice(o.Id, o.Name);
    }

    public void Dispose() { }
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string id, string name) { ID = id; FriendlyName = name; }

    public string ID { get; }
    public string FriendlyName { get; }

    public AudioMeterInformation AudioMeterInformation => new(() => Output()?.Peak ?? 0f);
    public AudioSessionManager AudioSessionManager => new(this);

    internal HostOutput? Output() => HostFile.Read().Outputs.FirstOrDefault(o => o.Id == ID);

    public void Dispose() { }
}

public sealed class AudioSessionManager
{
    readonly MMDevice _device;

    internal AudioSessionManager(MMDevice device) { _device = device; }

    /// <summary>As of the last RefreshSessions, which every caller makes first.</summary>
    public SessionCollection Sessions { get; private set; } = null!;

    public void RefreshSessions()
        => Sessions = new SessionCollection((_device.Output()?.Sessions ?? new())
            .Select(s => new AudioSessionControl(_device, s)).ToList());
}

public sealed class SessionCollection
{
    readonly List<AudioSessionControl> _items;
    internal SessionCollection(List<AudioSessionControl> items) { _items = items; }

    public int Count => _items.Count;
    public AudioSessionControl this[int index] => _items[index];
}

public sealed class AudioSessionControl
{
    readonly MMDevice _device;
    readonly HostSession _session;

    internal AudioSessionControl(MMDevice device, HostSession session) { _device = device; _session = session; }

    public bool IsSystemSoundsSession => _session.Pid == 0;
    public uint GetProcessID => _session.Pid;
    public SimpleAudioVolume SimpleAudioVolume => new(_session.Mute);

    public AudioMeterInformation AudioMeterInformation
        => new(() => _device.Output()?.Sessions.FirstOrDefault(s => s.Pid == _session.Pid)?.Peak ?? 0f);
}

public sealed class SimpleAudioVolume
{
    internal SimpleAudioVolume(bool mute) { Mute = mute; }
    public bool Mute { get; }
}

public sealed class AudioMeterInformation
{
    readonly Func<float> _read;
    internal AudioMeterInformation(Func<float> read) { _read = read; }

    /// <summary>Read from the host file at each read, like a live meter.</summary>
    public float MasterPeakValue => _read();
}

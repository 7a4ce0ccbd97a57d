namespace MetaHub;

/// <summary>
/// Key is Key(Name). Apps holds the sorted, de-duplicated process names above the threshold.
/// </summary>
public sealed record OutputInfo(string Name, string Key, bool IsDefault, float Peak, string[] Apps);

/// <summary>
/// What the audio menus list, and how loud each output is right now.
///
/// Built from the render endpoints themselves.
///
/// Runs on its own thread: the peak meters need a COM rendezvous, and
/// on a machine with audio off or the service crashed that can block
/// for a long time. The caller is never more than a frame behind.
/// </summary>
public sealed class OutputScanner : IDisposable
{
    readonly AutoResetEvent _wake = new(false);
    Thread? _thread;
    volatile bool _stop;
    /// <summary>
    /// Written by the caller and read by the worker thread.
    /// </summary>
    volatile float _threshold = 0.0005f;

    /// <summary>
    /// Tick count up to which scans are wanted. It is read and written through Interlocked because
    /// it is 64-bit.
    /// </summary>
    long _wantUntil;

    /// <summary>Last result, pushed from the worker thread.</summary>
    public List<OutputInfo> Last { get; private set; } = new();
    public Action<List<OutputInfo>>? Result;

    public void Request(float threshold)
    {
        _threshold = threshold;

        // A scan is only worth its weight while somebody is looking at it.
        Interlocked.Exchange(ref _wantUntil, Environment.TickCount64 + 2500);

        if (_thread is null)
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "MetaHub salidas de audio" };
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
        }

        _wake.Set();
    }

    void Loop()
    {
        while (!_stop)
        {
            // Nobody is looking: block until the next Request sets the event.
            if (Environment.TickCount64 >= Interlocked.Read(ref _wantUntil)) { _wake.WaitOne(); continue; }

            var result = Scan(_threshold);
            // Set before the callback runs, so a handler that reads Last sees this same result.
            Last = result;

            // A throwing handler must not end the worker thread.
            try { Result?.Invoke(result); } catch { }

            // About 600 ms between scans, or sooner when Request wakes the thread.
            _wake.WaitOne(600);
        }

        // Released on the thread that created them.
        foreach (var d in _devs) d.Dispose();
        _en?.Dispose();
    }

    MMDeviceEnumerator? _en;
    List<MMDevice> _devs = new();
    string? _defaultId;
    DateTime _lastEnumerate = DateTime.MinValue;
    readonly Dictionary<uint, string?> _pidNames = new();

    List<OutputInfo> Scan(float threshold)
    {
        var outs = new List<OutputInfo>();

        try
        {
            _en ??= new MMDeviceEnumerator();

            // Device objects stay around between scans; the list and the
            // Windows default are refreshed every three seconds.
            if ((DateTime.UtcNow - _lastEnumerate).TotalSeconds > 3)
            {
                foreach (var d in _devs) d.Dispose();
                // Active only: unplugged endpoints cannot be opened.
                _devs = _en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();

                try { using var d = _en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); _defaultId = d.ID; }
                catch { _defaultId = null; }

                // Cleared with the device list so that reused process IDs are renamed.
                _pidNames.Clear();
                _lastEnumerate = DateTime.UtcNow;
            }

            foreach (var dev in _devs)
            {
                // If reading a device fails, it is still listed with a zero meter and no apps.
                float meter = 0f;
                var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    // Cheap enough to read every poll.
                    meter = dev.AudioMeterInformation.MasterPeakValue;

                    var mgr = dev.AudioSessionManager;
                    mgr.RefreshSessions();
                    var sessions = mgr.Sessions;

                    for (int i = 0; i < sessions.Count; i++)
                    {
                        var s = sessions[i];
                        if (s.IsSystemSoundsSession || s.SimpleAudioVolume.Mute) continue;

                        if (s.AudioMeterInformation.MasterPeakValue < threshold) continue;

                        var name = ProcessName(s.GetProcessID);
                        if (name is not null) names.Add(name);
                    }
                }
                catch { }

                // When there is no default ID, no output is flagged as default.
                outs.Add(new OutputInfo(dev.FriendlyName, Key(dev.FriendlyName),
                    dev.ID == _defaultId, meter, names.ToArray()));
            }
        }
        catch (Exception e)
        {
            Log.Error("Output list: " + e.Message);
            _lastEnumerate = DateTime.MinValue;   // force a fresh enumeration next time
        }

        return outs;
    }

    /// <summary>
    /// "Speakers (Realtek High Definition Audio)" -> "Realtek High Definition Audio".
    /// Windows writes the device's name last, in parentheses.
    /// </summary>
    public static string Key(string full)
    {
        // Takes only the last parenthesised group at the end, with no nested brackets. A name
        // without one is used whole.
        var m = Regex.Match(full, @"\(([^()]*)\)\s*$");
        var key = m.Success ? m.Groups[1].Value : full;

        // Strip a leading "N- " index and any padding blanks around it.
        return Regex.Replace(key, @"^\d+-\s*", "").Trim();
    }

    string? ProcessName(uint pid)
    {
        if (pid == 0) return null;   // system sounds
        if (_pidNames.TryGetValue(pid, out var n)) return n;

        try
        {
            using var p = Process.GetProcessById((int)pid);
            n = p.ProcessName;
        }
        catch { n = null; }

        // Null is cached too, so a vanished ID is not looked up again until the three-second
        // refresh.
        return _pidNames[pid] = n;
    }

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        // Waits at most 1.5 s. The thread is a background thread, so it cannot keep the process
        // alive.
        _thread?.Join(1500);
    }
}

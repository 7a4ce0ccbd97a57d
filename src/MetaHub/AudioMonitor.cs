namespace MetaHub;

/// <summary>
/// What is actually coming out of the air output right now, answered
/// from the per-process sessions on that output.
/// </summary>
public sealed class AudioMonitor : IDisposable
{
    readonly AppConfig          _cfg;
    MMDeviceEnumerator?         _enumerator;

    List<MMDevice>       _airDevices = new();
    DateTime             _lastEnumerate = DateTime.MinValue;

    /// <summary>True while nothing was chosen: the Windows default output is what counts.</summary>
    bool FollowsDefault => string.IsNullOrWhiteSpace(_cfg.AirDevice);

    public IReadOnlyList<string> AllDeviceNames { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> AirDeviceNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Cleared on every re-enumeration, so a process ID that Windows hands to a new program is
    /// looked up again within 30 seconds.
    /// </summary>
    readonly Dictionary<uint, string> _pidNames = new();

    /// <summary>
    /// Loudest on-air peak per session name, refreshed every poll.
    /// This is the live meter shown on the audio sources and tells the
    /// operator whether its source is actually passing audio.
    /// </summary>
    public IReadOnlyDictionary<string, float> CurrentPeaks { get; private set; } = new Dictionary<string, float>();

    // When each application was last heard above the threshold.
    // Remembered so that a source does not flicker off air between
    // loud passages of the same programme.
    readonly Dictionary<string, DateTime> _lastLoud = new(StringComparer.OrdinalIgnoreCase);

    public AudioMonitor(AppConfig cfg)
    {
        _cfg = cfg;
    }

    /// <summary>
    /// Called every poll. Session notifications only fire when a session
    /// appears or disappears, so the levels are read here instead.
    /// </summary>
    public void Poll()
    {
        try
        {
            // Created inside the try so that a failure is logged and simply retried on the next
            // poll.
            _enumerator ??= new MMDeviceEnumerator();

            // Re-enumerate quickly while nothing was found and slowly
            // otherwise; follow the Windows default quickly when no output
            // was chosen.
            if (_airDevices.Count == 0
                    ? (DateTime.UtcNow - _lastEnumerate).TotalSeconds > 5
                    : (DateTime.UtcNow - _lastEnumerate).TotalSeconds > 30)
                Enumerate();
            else if (FollowsDefault && (DateTime.UtcNow - _lastDefaultCheck).TotalSeconds > 3)
            {
                _lastDefaultCheck = DateTime.UtcNow;
                if (DefaultId() != _defaultId) Enumerate();  // switched: follow it
            }

            var now = DateTime.UtcNow;
            // Case-insensitive, so sessions reported as "Chrome" and "chrome" fold into one entry.
            var peaks = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

            foreach (var device in _airDevices)
            {
                var mgr = device.AudioSessionManager;
                mgr.RefreshSessions();
                var sessions = mgr.Sessions;

                for (int i = 0; i < sessions.Count; i++)
                {
                    var s = sessions[i];
                    if (s.IsSystemSoundsSession) continue;

                    string? name = ProcessName(s.GetProcessID);
                    if (name is null) continue;

                    // A muted session counts as silent, so it can never mark its application as
                    // loud.
                    float peak = s.SimpleAudioVolume.Mute ? 0f : s.AudioMeterInformation.MasterPeakValue;

                    // Several sessions can share a name, such as several processes or several
                    // chosen outputs. The loudest wins: 0.2 and 0.6 give 0.6.
                    peaks[name] = peaks.TryGetValue(name, out float cur) ? Math.Max(cur, peak) : peak;

                    // Entries are only ever overwritten here; IsOnAir drops old ones by their age.
                    if (peak >= _cfg.PeakThreshold)
                        _lastLoud[name] = now;
                }
            }

            // Swapped in whole, so readers never see a half-filled dictionary. After an exception
            // the previous peaks stay.
            CurrentPeaks = peaks;
        }
        catch (Exception e)
        {
            Log.Error("Audio: " + e.Message);
            // The old wrappers are released; an empty list with a MinValue time makes the next
            // poll enumerate at once.
            foreach (var d in _airDevices) d.Dispose();
            _airDevices = new();  // rebuild next poll
            _lastEnumerate = DateTime.MinValue;
        }
    }

    void Enumerate()
    {
        _lastEnumerate = DateTime.UtcNow;
        _pidNames.Clear();
        // The old wrappers hold native COM references and are released before the new list
        // replaces them.
        foreach (var d in _airDevices) d.Dispose();

        var all = _enumerator!.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();

        AllDeviceNames = all.Select(d => d.FriendlyName).ToList();
        // Remembered so that Poll's three-second check can tell when the default output has
        // switched.
        _defaultId = DefaultId();
        _lastDefaultCheck = DateTime.UtcNow;

        // "AirDevice", when set, is matched as part of the output's name;
        // otherwise the Windows default output is the one on air.
        _airDevices = FollowsDefault
            ? all.Where(d => d.ID == _defaultId).ToList()
            : all.Where(d => d.FriendlyName.Contains(_cfg.AirDevice, StringComparison.OrdinalIgnoreCase)).ToList();
        AirDeviceNames = _airDevices.Select(d => d.FriendlyName).ToList();

        // Everything not chosen is released: the .NET wrappers hold native
        // COM references.
        foreach (var d in all.Except(_airDevices)) d.Dispose();

        // With nothing found, Poll retries every five seconds.
        if (_airDevices.Count == 0)
            Log.Error(FollowsDefault
                ? "Windows has no default audio output."
                : "No audio output matches \"" + _cfg.AirDevice + "\". Available: " + string.Join(" | ", AllDeviceNames));
        else if (FollowsDefault)
            Log.Info("On-air output (Windows default): " + _airDevices[0].FriendlyName);
    }

    // The device ID of the Windows default output, used when AirDevice is not set.
    string? _defaultId;
    DateTime _lastDefaultCheck = DateTime.MinValue;

    string? DefaultId()
    {
        // Null when Windows has no default output. Two nulls compare equal, so Poll does not
        // re-enumerate on that alone.
        try { using var d = _enumerator!.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); return d.ID; }
        catch { return null; }
    }

    string? ProcessName(uint pid)
    {
        if (pid == 0) return null;                 // system sounds

        if (_pidNames.TryGetValue(pid, out var cached)) return cached;

        string? name;
        try
        {
            name = Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            name = null;                           // process gone between polls
        }

        // Failed lookups are not cached, so they are retried on every poll.
        if (name is not null) _pidNames[pid] = name;
        return name;
    }

    /// <summary>
    /// Is this source's application above the silence threshold right now?
    /// Searches process names in BOTH directions and ignores spacing and
    /// case, so:
    ///
    ///     obs   matches   "obs"  "obs64"  "obs-ffmpeg-mux"
    ///     chrome matches  "chrome" and "Chrome"
    ///     wmp    matches  "wmplayer"
    /// </summary>
    public bool IsOnAir(string key)
    {
        var now = DateTime.UtcNow;

        foreach (var kv in _lastLoud)
        {
            // Holds a source on air between loud passages. With AudioHoldSeconds at 8, an app last
            // loud 5 s ago still counts.
            if ((now - kv.Value).TotalSeconds > _cfg.AudioHoldSeconds) continue;

            if (Matches(kv.Key, key)) return true;
        }

        return false;
    }

    /// <summary>Highest on-air peak among a source's audio, 0..1.</summary>
    public float PeakFor(string key)
    {
        float peak = 0f;

        foreach (var kv in CurrentPeaks)
            if (Matches(kv.Key, key)) peak = Math.Max(peak, kv.Value);

        return peak;
    }

    /// <summary>
    /// Letters and digits only, lower case.
    /// </summary>
    public static string Norm(string s)
        => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    public static bool Matches(string a, string b)
    {
        var x = Norm(a);
        var y = Norm(b);
        // A side that normalises to "" never matches. Otherwise "" would be contained in every
        // name.
        return x.Length > 0 && y.Length > 0 && (x.Contains(y) || y.Contains(x));
    }

    public void Dispose()
    {
        foreach (var d in _airDevices) d.Dispose();
        _enumerator?.Dispose();
    }
}

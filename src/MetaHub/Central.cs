namespace MetaHub;

/// <summary>
/// The central PC's view: every PC's last report, and the decision of what is on air.
/// Reports come from the engine loop and from the workers' connections; the status
/// window and the tray read it, so everything goes through one lock.
/// </summary>
public sealed class Central
{
    readonly AppConfig _cfg;
    readonly object _gate = new();
    readonly Dictionary<string, (DateTime Seen, List<SourceState> Sources)> _pcs = new();
    DateTime _lastOnAir = DateTime.MinValue;

    public Central(AppConfig cfg)
    {
        _cfg = cfg;
        CurrentText = cfg.FallbackText;
    }

    /// <summary>"auto", "pc:" + a PC name (only that PC's sources), or "manual" (ManualText).</summary>
    public string Mode { get; set; } = "auto";
    public string ManualText { get; set; } = "";

    public SourceState? CurrentSource { get; private set; }
    public string CurrentText { get; private set; }
    /// <summary>True while FallbackText is on air, as at start before anything has played.</summary>
    public bool IsFallback { get; private set; } = true;

    public void Report(string pc, List<SourceState> sources)
    {
        lock (_gate) _pcs[pc] = (DateTime.UtcNow, sources);
    }

    static bool Online(DateTime seen, DateTime now) => (now - seen).TotalSeconds < 10;

    /// <summary>Every source known from every PC, with whether its PC is online.</summary>
    public List<(SourceState S, bool Online)> Snapshot()
    {
        var now = DateTime.UtcNow;
        lock (_gate)
            return _pcs.OrderBy(p => p.Key)
                       .SelectMany(p => p.Value.Sources.Select(s => (s, Online(p.Value.Seen, now))))
                       .ToList();
    }

    /// <summary>Run each poll: who is on air now.</summary>
    public void Decide()
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (Mode == "manual")
            {
                CurrentSource = null;
                CurrentText = ManualText;
                IsFallback = false;
                return;
            }

            var only = Mode.StartsWith("pc:", StringComparison.Ordinal) ? Mode[3..] : null;
            var candidates = _pcs.Where(p => Online(p.Value.Seen, now) && (only == null || p.Key == only))
                                 .SelectMany(p => p.Value.Sources)
                                 .Where(s => s.OnAir && s.Playing)
                                 .ToList();

            // The current source stays while it is still a candidate; else the loudest takes over.
            var next = candidates.FirstOrDefault(s => s.Pc == CurrentSource?.Pc && s.Name == CurrentSource?.Name)
                       ?? candidates.OrderByDescending(s => s.Level).FirstOrDefault();
            CurrentSource = next;
            if (next != null)
            {
                CurrentText = next.Display;
                IsFallback = false;
                _lastOnAir = now;
            }
            // Nothing on air: the last text is held until FallbackSeconds have passed.
            else if (IsFallback || (now - _lastOnAir).TotalSeconds >= _cfg.FallbackSeconds)
            {
                CurrentText = _cfg.FallbackText;
                IsFallback = true;
            }
        }
    }
}

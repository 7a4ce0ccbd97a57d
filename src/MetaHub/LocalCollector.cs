namespace MetaHub;

/// <summary>
/// Gathers every local source state for one PC (file tokens + media sessions)
/// with their audio flags. Runs on each worker PC and, in local mode, on the
/// central PC itself.
/// </summary>
public sealed class LocalCollector : IDisposable
{
    private readonly AppConfig _cfg;
    private readonly MediaSessionReader _media = new();

    public AudioMonitor Audio { get; }

    public LocalCollector(AppConfig cfg)
    {
        _cfg = cfg;
        Audio = new AudioMonitor(cfg);
    }

    public async Task<List<SourceState>> CollectAsync()
    {
        // Poll first so IsOnAir and PeakFor below reflect this cycle's audio, not the previous
        // one.
        Audio.Poll();
        var list = new List<SourceState>();

        foreach (var f in _cfg.FileSources.Where(f => f.Enabled))
        {
            var t = FileSourceReader.Read(f);
            // Audio is matched by the Process setting, or by the source name when Process is
            // blank.
            var proc = string.IsNullOrWhiteSpace(f.Process) ? f.Name : f.Process;
            list.Add(new SourceState
            {
                Pc = _cfg.PcName, Name = f.Name, Kind = "file",
                Artist = t?.Artist ?? "", Title = t?.Title ?? "", Playing = !string.IsNullOrWhiteSpace(t?.Title),
                OnAir = Audio.IsOnAir(proc), Level = Audio.PeakFor(proc)
            });
        }

        if (_cfg.MediaSessions)
            foreach (var m in await _media.ReadAsync(_cfg))
                list.Add(new SourceState
                {
                    Pc = _cfg.PcName, Name = m.Name, Kind = "media",
                    Artist = m.Artist, Title = m.Title, Playing = m.Playing,
                    OnAir = m.Playing && Audio.IsOnAir(m.Name), Level = Audio.PeakFor(m.Name)
                });

        return list;
    }

    public void Dispose() => Audio.Dispose();
}

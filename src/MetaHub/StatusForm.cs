/*
 * Shows a window that redraws every second from the engine. On the central PC it shows a header
 * with the on-air text, mode and chosen source, and rows from the central snapshot with online
 * flags. On other PCs it shows the connection state and the local sources, each marked online. A
 * footer lists the on-air outputs, the per-app peak levels and all outputs, to show why a source
 * is or isn't on air. The timer is disposed when the form closes.
 */
namespace MetaHub;

/// <summary>Runtime window showing live metadata, sources and the on-air decision.</summary>
public sealed class StatusForm : Form
{
    private readonly Engine _engine;
    private readonly Label _header = new()
    {
        Dock = DockStyle.Top, Height = 64, Padding = new Padding(10, 8, 10, 4),
        Font = new Font("Segoe UI", 10f)
    };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
        Font = new Font("Segoe UI", 9.5f)
    };
    private readonly Label _footer = new()
    {
        Dock = DockStyle.Bottom, Height = 96, Padding = new Padding(10, 6, 10, 6),
        Font = new Font("Segoe UI", 9f)
    };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    public StatusForm(Engine engine)
    {
        _engine = engine;
        Text = $"MetaHub · PC {engine.Cfg.PcName} ({engine.Cfg.Role})";
        Width = 900; Height = 460; StartPosition = FormStartPosition.CenterScreen;

        _list.Columns.Add("PC", 70);
        _list.Columns.Add("Source", 110);
        _list.Columns.Add("Type", 80);
        _list.Columns.Add("Metadata", 340);
        _list.Columns.Add("Playing", 95);
        _list.Columns.Add("On air", 95);
        _list.Columns.Add("PC online", 90);

        // WinForms docks controls in reverse order of addition, so the header and footer, added
        // later, claim their edges first and the fill list gets the space left over.
        Controls.Add(_list);
        Controls.Add(_header);
        Controls.Add(_footer);

        _timer.Tick += (_, _) => RefreshView();
        _timer.Start();
        RefreshView();
        FormClosed += (_, _) => _timer.Dispose();
    }

    private void RefreshView()
    {
        var cfg = _engine.Cfg;
        IEnumerable<(SourceState S, bool Online)> rows;

        if (_engine.Central is { } c)
        {
            // For any mode other than auto and manual, the first three characters are dropped and
            // the rest is shown followed by "only".
            var modeText = c.Mode switch
            {
                "auto"   => "Automatic",
                "manual" => "Manual text",
                _        => c.Mode[3..] + " only"
            };
            // With no current source, the label says why the text is there: manual mode, else
            // fallback text, else the last track being held.
            var src = c.CurrentSource != null ? $"PC {c.CurrentSource.Pc} · {c.CurrentSource.Name}"
                    : c.Mode == "manual" ? "manual text"
                    : c.IsFallback ? "fallback text" : "last track (holding)";
            _header.Text =
                $"ON AIR:  {c.CurrentText}\nMode: {modeText}   ·   Source: {src}   ·   File: {cfg.OutputFile}";
            rows = c.Snapshot();
        }
        else
        {
            _header.Text = (_engine.Connected ? "Connected to central PC " : "Central PC not connected ")
                         + cfg.CentralAddress
                         + (_engine.Connected ? "\nOn air: " + _engine.RemoteOnAir
                                              : "\nCheck the network connection, the central address in Settings and the central PC firewall.");
            rows = _engine.LocalSources.Select(s => (s, true)).ToList();
        }

        // Suppresses repainting while every row is cleared and rebuilt.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var (s, online) in rows)
        {
            var item = new ListViewItem(new[]
                { s.Pc, s.Name, s.Kind, s.Display, s.Playing ? "Yes" : "No", s.OnAir ? "YES" : "no", online ? "Yes" : "NO" });
            // A green background marks rows that are on air, playing and online, while rows from
            // offline PCs are greyed instead.
            if (s.OnAir && s.Playing && online)
                item.BackColor = Color.FromArgb(215, 245, 220);
            else if (!online)
                item.ForeColor = Color.Gray;
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        // Audio diagnostics: tells at a glance why a source is (not) on air.
        var au = _engine.Collector.Audio;
        var outN = au.AirDeviceNames.Count > 0 ? string.Join(", ", au.AirDeviceNames)
                 : string.IsNullOrWhiteSpace(cfg.AirDevice) ? "NONE (no Windows default output)"
                 : $"NONE (no output matches \"{cfg.AirDevice}\")";
        // Peaks are listed loudest first as 20·log10(peak) dB, rounded; a peak of 0.5 shows -6 dB,
        // and a zero peak shows -99 dB instead of negative infinity.
        var peaks = au.CurrentPeaks.Count == 0
                  ? "none"
                  : string.Join(",  ", au.CurrentPeaks.OrderByDescending(p => p.Value)
                          .Select(p => $"{p.Key} {(p.Value > 0 ? 20 * Math.Log10(p.Value) : -99):0} dB"));
        _footer.Text =
            $"On-air output on this PC: {outN}\n" +
            $"Apps on the on-air output: {peaks}\n" +
            $"All outputs: {string.Join(" | ", au.AllDeviceNames)}";
    }
}

namespace MetaHub;

/// <summary>
/// The program while it runs: the tray icon and its menu, the engine, and the windows.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    readonly string _cfgPath;
    readonly NotifyIcon _icon;
    readonly ContextMenuStrip _menu = new();
    readonly ToolStripMenuItem _audio = new("Audio output");
    readonly OutputScanner _scanner = new();
    readonly RegisteredWaitHandle _wakeWait;
    AppConfig _cfg;
    Engine _engine;
    StatusForm? _status;
    SettingsForm? _settings;

    public TrayApp(AppConfig cfg, string cfgPath, EventWaitHandle wake, string? startView)
    {
        _cfg = cfg;
        _cfgPath = cfgPath;
        Platform.RefreshStartupEntry();
        Platform.PromoteTrayIcon();
        Platform.EnsureStartMenuShortcut();
        _engine = new Engine(cfg);

        _ = _menu.Handle; // BeginInvoke from other threads needs the handle
        _menu.Opening += (_, _) => BuildMenu();
        // Scans keep coming while the menu is open, as each one asks for the next.
        _scanner.Result = outs => _menu.BeginInvoke(new Action(() =>
        {
            if (!_menu.Visible) return;
            FillAudio(outs);
            _scanner.Request((float)_cfg.PeakThreshold);
        }));

        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "MetaHub", ContextMenuStrip = _menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowStatus();

        // A second start sets wake: a central pops its chooser, a worker opens its settings.
        _wakeWait = ThreadPool.RegisterWaitForSingleObject(wake,
            (_, _) => _menu.BeginInvoke(new Action(() => { if (_engine.Central != null) _menu.Show(Cursor.Position); else ShowSettings(); })),
            null, Timeout.Infinite, false);

        if (startView == "status") ShowStatus();
        else if (startView == "settings") ShowSettings();
    }

    void BuildMenu()
    {
        _menu.Items.Clear();
        _menu.Items.Add("Status", null, (_, _) => ShowStatus());

        if (_engine.Central is { } c)
        {
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(new ToolStripMenuItem("Automatic", null, (_, _) => c.Mode = "auto") { Checked = c.Mode == "auto" });
            foreach (var pc in c.Snapshot().Select(r => r.S.Pc).Distinct())
                _menu.Items.Add(new ToolStripMenuItem($"PC {pc} only", null, (_, _) => c.Mode = "pc:" + pc) { Checked = c.Mode == "pc:" + pc });
            _menu.Items.Add(new ToolStripMenuItem("Manual text…", null, (_, _) =>
            {
                var text = InputBox.Ask("MetaHub", "Text to put on air:", c.ManualText);
                if (text == null) return; // Cancel leaves the mode as it was
                c.ManualText = text;
                c.Mode = "manual";
            }) { Checked = c.Mode == "manual" });
        }

        _menu.Items.Add(new ToolStripSeparator());
        // Filled before the submenu opens, so that it opens at its full size with the last scan.
        FillAudio(_scanner.Last);
        _scanner.Request((float)_cfg.PeakThreshold);
        _menu.Items.Add(_audio);
        _menu.Items.Add("Settings", null, (_, _) => ShowSettings());
        _menu.Items.Add(new ToolStripMenuItem("Start with Windows", null, (_, _) => Platform.SetStartup(!Platform.StartsWithWindows()))
            { Checked = Platform.StartsWithWindows() });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => Exit());
    }

    /// <summary>"Windows default", then every output; items are reused so an open submenu keeps its place.</summary>
    void FillAudio(List<OutputInfo> outs)
    {
        var items = _audio.DropDownItems;
        while (items.Count > outs.Count + 1) items.RemoveAt(items.Count - 1);
        while (items.Count < outs.Count + 1) items.Add(new ToolStripMenuItem("", null, (s, _) => ChooseOutput((string)((ToolStripItem)s).Tag)));

        // Checked as AudioMonitor chooses: blank follows the Windows default, else part of the output's name.
        var followsDefault = string.IsNullOrWhiteSpace(_cfg.AirDevice);
        var item = (ToolStripMenuItem)items[0];
        (item.Text, item.Tag, item.Checked) = ("Windows default", "", followsDefault);
        for (int i = 0; i < outs.Count; i++)
        {
            var o = outs[i];
            item = (ToolStripMenuItem)items[i + 1];
            item.Text = $"{o.Name}{(o.IsDefault ? " (default)" : "")}   {(o.Peak > 0 ? 20 * Math.Log10(o.Peak) : -99):0} dB"
                      + (o.Apps.Length > 0 ? "   " + string.Join(", ", o.Apps) : "");
            item.Tag = o.Key;
            item.Checked = !followsDefault && o.Name.Contains(_cfg.AirDevice, StringComparison.OrdinalIgnoreCase);
        }
    }

    void ChooseOutput(string key)
    {
        _cfg.AirDevice = key;
        _cfg.Save(_cfgPath);
        Log.Info($"On-air output chosen: {(key.Length > 0 ? key : "Windows default")}");
        Apply(_cfg);
    }

    /// <summary>A new engine for a new config; the on-air mode carries over.</summary>
    void Apply(AppConfig cfg)
    {
        var old = _engine.Central;
        _engine.Dispose();
        _cfg = cfg;
        _engine = new Engine(cfg);
        if (old != null && _engine.Central != null)
        {
            _engine.Central.ManualText = old.ManualText;
            _engine.Central.Mode = old.Mode;
        }
        if (_status is { IsDisposed: false })
        {
            _status.Close();
            ShowStatus();
        }
    }

    void ShowStatus()
    {
        if (_status is { IsDisposed: false }) { _status.Activate(); return; }
        _status = new StatusForm(_engine);
        _status.Show();
    }

    void ShowSettings()
    {
        if (_settings is { IsDisposed: false }) { _settings.Activate(); return; }
        try { _settings = new SettingsForm(_cfgPath); }
        catch (Exception e)
        {
            MessageBox.Show($"config.json contains an error:\n\n{e.Message}", "MetaHub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _settings.Saved += Apply;
        _settings.Show();
    }

    void Exit()
    {
        _wakeWait.Unregister(null);
        _engine.Dispose();
        _scanner.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }
}

namespace MetaHub;

/// <summary>The settings window: config.json in a property grid, saved on Save.</summary>
public sealed class SettingsForm : Form
{
    /// <summary>Raised after config.json was saved, with what was saved.</summary>
    public event Action<AppConfig>? Saved;

    public SettingsForm(string cfgPath)
    {
        var cfg = AppConfig.Load(cfgPath);
        Text = "MetaHub · Settings";
        Width = 560; Height = 640; StartPosition = FormStartPosition.CenterScreen;

        var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = cfg, ToolbarVisible = false };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var cancel = new Button { Text = "Cancel", Width = 85 };
        var save = new Button { Text = "Save", Width = 85 };
        buttons.Controls.AddRange(new Control[] { cancel, save });
        // The Fill grid goes in first so that it takes only what the buttons leave.
        Controls.Add(grid);
        Controls.Add(buttons);
        CancelButton = cancel;

        cancel.Click += (_, _) => Close();
        save.Click += (_, _) =>
        {
            try { cfg.Save(cfgPath); }
            catch (Exception e)
            {
                MessageBox.Show($"config.json could not be saved:\n\n{e.Message}", "MetaHub", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Log.Info("Settings saved");
            Saved?.Invoke(cfg);
            Close();
        };
    }
}

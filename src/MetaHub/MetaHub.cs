/*
 * Runs a single-instance Windows tray app and reads now-playing metadata from text files. Main
 * uses a named mutex to detect an instance that is already running and signals it through a named
 * event before exiting; otherwise it loads config.json, writing a default one on the first run,
 * and hands the config, its path and the event to TrayApp. Platform keeps per-user registry
 * entries and the Start menu shortcut pointing at the current exe path. FileSourceReader decodes a
 * text file, picks one line and splits it into artist and title, caching each result by the file's
 * write time and length.
 */
namespace MetaHub;

public static class Platform
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// When ProcessPath is null this falls back to MetaHub.exe in the base directory; the Run value
    /// comparisons below depend on this exact string.
    /// </summary>
    private static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "MetaHub.exe");

    public static bool StartsWithWindows()
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled; a missing key or a value of another type reads as
        // off.
        return k?.GetValue("MetaHub") is string;
    }

    public static void SetStartup(bool on)
    {
        // CreateSubKey also creates the Run key if it is absent; the existence check avoids
        // DeleteValue throwing on a missing value.
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (on)
            k.SetValue("MetaHub", $"\"{Exe}\" --tray");
        else if (k.GetValue("MetaHub") != null)
            k.DeleteValue("MetaHub");
    }

    /// <summary>
    /// Keeps the Run entry pointing at this exe after a move/update, leaving
    /// the on/off choice exactly as the user had it.
    /// </summary>
    public static void RefreshStartupEntry()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
            // The entry is rewritten only if it exists and differs, so a missing entry stays off.
            // For example, after the exe moves to a new folder, the stored quoted path no longer
            // matches and is replaced.
            if (k?.GetValue("MetaHub") is string cur && cur != $"\"{Exe}\" --tray")
                k.SetValue("MetaHub", $"\"{Exe}\" --tray");
        }
        catch { /* startup entry is cosmetic - never worth a log write loop */ }
    }

    /// <summary>
    /// Sets the NotifyIconSettings IsPromoted flag on the existing entries for
    /// this exe, so the tray icon shows next to the clock instead of in the
    /// overflow flyout.
    /// </summary>
    public static void PromoteTrayIcon()
    {
        try
        {
            using var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings");
            if (root == null) return;
            foreach (var name in root.GetSubKeyNames())
            {
                using var sk = root.OpenSubKey(name, true);
                if (sk?.GetValue("ExecutablePath") is not string path) continue;
                // Also matches any path ending in \MetaHub.exe, so entries left by other install
                // locations get promoted too.
                if (!(path.Equals(Exe, StringComparison.OrdinalIgnoreCase) || path.EndsWith(@"\MetaHub.exe", StringComparison.OrdinalIgnoreCase))) continue;
                // Skipping entries that are already promoted avoids rewriting them and logging the
                // same line on every call.
                if (sk.GetValue("IsPromoted") is int p && p == 1) continue;
                sk.SetValue("IsPromoted", 1, Microsoft.Win32.RegistryValueKind.DWord);
                Log.Info("Tray icon pinned next to the clock");
            }
        }
        catch (Exception e) { Log.Error("Tray: " + e.Message); }
    }

    /// <summary>
    /// Creates or updates the Start menu shortcut to this exe.
    /// IWshRuntimeLibrary COM late-binding - no COM interop dependency, WScript.Shell is always in-box.
    /// </summary>
    public static void EnsureStartMenuShortcut()
    {
        try
        {
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MetaHub.lnk");
            // If the WScript.Shell ProgID is not registered, the method returns without creating a
            // shortcut and without logging.
            var t = Type.GetTypeFromProgID("WScript.Shell"); if (t == null) return;
            dynamic sh = Activator.CreateInstance(t)!;
            dynamic sc = sh.CreateShortcut(lnk);
            // An existing shortcut that targets another path falls through and is retargeted to
            // this exe.
            if (System.IO.File.Exists(lnk) && string.Equals((string)sc.TargetPath, Exe, StringComparison.OrdinalIgnoreCase)) return;
            sc.TargetPath = Exe;
            sc.WorkingDirectory = Path.GetDirectoryName(Exe);
            sc.Description = "MetaHub - on-air metadata";
            // ",0" selects the first icon resource in the exe.
            sc.IconLocation = Exe + ",0";
            sc.Save();
            Log.Info("Start menu shortcut created");
        }
        catch (Exception e) { Log.Error("Start menu shortcut: " + e.Message); }
    }
}

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // One icon + one listener per machine.
        using var wake = new EventWaitHandle(false, EventResetMode.AutoReset, @"MetaHub-mostrar-ventana");
        // WaitOne with a zero timeout tries to take the mutex without blocking, and the using
        // keeps it held until Main returns.
        using var guard = new Mutex(false, @"MetaHub-instancia-unica");
        bool first;
        try { first = guard.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { first = true; } // a crashed instance left it - ours now
        if (!first) { wake.Set(); return; } // it pops its chooser / opens its settings window

        // This must run before Decode calls Encoding.GetEncoding(1252), which throws on .NET Core
        // unless the code-pages provider is registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); // ANSI .txt -> real charset instead of '?'

        ApplicationConfiguration.Initialize();

        var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.json");

        // First run writes a default config.
        var firstRun = !File.Exists(cfgPath);
        if (firstRun)
        {
            // The default is written before Load, so the first run loads the same path it just
            // created.
            AppConfig.WriteDefault(cfgPath);
            Log.Info("First run: config.json created with default settings");
        }

        AppConfig cfg;
        try { cfg = AppConfig.Load(cfgPath); }
        catch (Exception e)
        {
            if (MessageBox.Show($"config.json contains an error:\n\n{e.Message}\n\nOpen it in Notepad to correct it?",
                    "MetaHub", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{cfgPath}\"") { UseShellExecute = true }); }
                catch { /* Notepad is always there; nothing useful if it isn't */ }
            }
            // After a config error the app exits without starting; the user must relaunch it once
            // the file is fixed.
            return;
        }
        // Picks the start view: a first run gives "settings", a --tray argument (which the Run
        // entry passes) gives null, and any other launch gives "status".
        var startView = firstRun ? "settings" : args.Contains("--tray", StringComparer.OrdinalIgnoreCase) ? null : "status";
        Log.Info($"MetaHub {Application.ProductVersion} started - role {cfg.Role}, PC {cfg.PcName}");
        try
        {
            // Exceptions that escape the message loop are logged with their full text, and only
            // the message is shown to the user.
            Application.Run(new TrayApp(cfg, cfgPath, wake, startView));
        }
        catch (Exception e)
        {
            Log.Error("Fatal: " + e);
            MessageBox.Show($"MetaHub closed because of an error:\n\n{e.Message}", "MetaHub", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

// ============================================================
//  Reads song metadata depending of chosen source.
// ============================================================
public static class FileSourceReader
{
    /// <summary>
    /// Keyed by the expanded path. Each entry holds the write time and length used to detect
    /// changes, plus the parsed result, which may be null.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Wt, long Len, (string Artist, string Title)? V)> Cache = new();

    public static (string Artist, string Title)? Read(FileSourceConfig c)
    {
        var path = Environment.ExpandEnvironmentVariables(c.Path);
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) { Log.Error($"{c.Name}: file not found: {path}"); return null; }
            // If neither the write time nor the length has changed, the cached result is returned
            // without opening the file.
            if (Cache.TryGetValue(path, out var hit) && hit.Wt == fi.LastWriteTimeUtc && hit.Len == fi.Length) return hit.V;

            byte[] bytes;
            // Sharing ReadWrite and Delete lets the program writing the file keep it open or
            // replace it while it is read.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var ms = new MemoryStream()) { fs.CopyTo(ms); bytes = ms.ToArray(); }

            // Splitting on '\n' and trimming also strips '\r' from CRLF lines, and blank lines are
            // dropped.
            var lines = Decode(bytes).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            (string A, string T)? value = null;
            // An empty file yields empty strings rather than null; null is returned only when the
            // file is missing or the read fails.
            if (lines.Count == 0) value = ("", ""); // blocks over rules when empty
            else
            {
                // A Mode of "ultimaLinea" in any letter case takes the last line; any other value
                // takes the first.
                var pick = c.Mode.Equals("ultimaLinea", StringComparison.OrdinalIgnoreCase) ? lines[^1] : lines[0];
                if (!string.IsNullOrEmpty(c.StripRegex)) pick = Regex.Replace(pick, c.StripRegex, "").Trim();
                value = Split(pick);
            }
            Cache[path] = (fi.LastWriteTimeUtc, fi.Length, value);
            return value;
        }
        catch (IOException) { return Cache.TryGetValue(path, out var old) ? old.V : null; }
        catch (Exception e) { Log.Error($"{c.Name}: {e.Message}"); return null; }
    }

    public static (string Artist, string Title) Split(string line)
    {
        var i = line.IndexOf(" - ", StringComparison.Ordinal);
        // The split happens at the first " - ": "A - B - C" gives ("A", "B - C"), while "Title" or
        // " - X" (separator at index 0) gives an empty artist and the whole trimmed line as title.
        return i <= 0 ? ("", line.Trim()) : (line[..i].Trim(), line[(i + 3)..].Trim());
    }

    private static string Decode(byte[] b)
    {
        // Each BOM is checked and then skipped when decoding: first UTF-8, then UTF-16 LE, then
        // UTF-16 BE.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // Strict UTF-8 throws on invalid bytes, and the bytes are then decoded with code page
        // 1252.
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(b); }
    }
}

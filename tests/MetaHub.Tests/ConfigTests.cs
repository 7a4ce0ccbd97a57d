/*
 * Checks that a default config round-trips through WriteDefault, Load and Save, that Load rejects
 * a badly typed or truncated file, and that the per-user Windows Run entry follows SetStartup and
 * is rewritten by RefreshStartupEntry. The config tests each write into a fresh temp folder from
 * Host.Dir, so they share no file. The startup test changes the real registry, so it records the
 * prior choice first and restores it in finally.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MetaHub.Tests;

public class ConfigTests
{
    [Fact]
    public void DefaultConfigIsWrittenAndReadBack()
    {
        var path = Path.Combine(Host.Dir(), "config.json");
        AppConfig.WriteDefault(path);
        var cfg = AppConfig.Load(path);

        Assert.Equal(("central", Environment.MachineName, 7766, "utf-8"), (cfg.Role, cfg.PcName, cfg.Port, cfg.Encoding));
        Assert.Equal((0.0005, 8.0, 30.0, true), (cfg.PeakThreshold, cfg.AudioHoldSeconds, cfg.FallbackSeconds, cfg.MediaSessions));
        // The default output file must be an absolute path beside the test binaries, not one
        // relative to the working directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "onair.txt"), cfg.OutputFile);
        Assert.True(Path.IsPathRooted(cfg.OutputFile));
        Assert.Empty(cfg.FileSources);

        cfg.FileSources.Add(new FileSourceConfig { Name = "Deck", Path = "np.txt", Mode = "ultimaLinea" });
        cfg.Save(path);
        Assert.Equal("ultimaLinea", AppConfig.Load(path).FileSources[0].Mode);
    }

    [Fact]
    public void BrokenConfigSaysWhatIsWrong()
    {
        var path = Path.Combine(Host.Dir(), "config.json");
        File.WriteAllText(path, "{ \"PcName\": \"P1\", \"Port\": \"abc\" }");
        // A string where Port expects a number must fail, and the message must name the bad field.
        Assert.Contains("Port", Assert.ThrowsAny<Exception>(() => AppConfig.Load(path)).Message);

        // Cut-off JSON only has to throw; its message is not checked.
        File.WriteAllText(path, "{ \"PcName\": \"P1\", ");
        Assert.ThrowsAny<Exception>(() => AppConfig.Load(path));
    }

    [Fact]
    public void StartupEntryFollowsTheChoiceAndKeepsPointingAtThisExe()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        var was = Platform.StartsWithWindows();
        try
        {
            Platform.SetStartup(true);
            Assert.True(Platform.StartsWithWindows());
            string current;
            using (var k = Registry.CurrentUser.OpenSubKey(runKey, true)!)
            {
                current = (string)k.GetValue("MetaHub");
                Assert.EndsWith("\" --tray", current);
                // Overwrite the entry with a stale exe path; RefreshStartupEntry must put back
                // exactly the value SetStartup wrote.
                k.SetValue("MetaHub", "\"C:\\Old\\MetaHub.exe\" --tray");
            }
            Platform.RefreshStartupEntry();
            using (var k = Registry.CurrentUser.OpenSubKey(runKey)!)
                Assert.Equal(current, k.GetValue("MetaHub"));

            Platform.SetStartup(false);
            // Refreshing after the entry is turned off must not re-create it.
            Platform.RefreshStartupEntry();
            Assert.False(Platform.StartsWithWindows());
        }
        finally { Platform.SetStartup(was); }
    }
}

/*
 * Drives LocalCollector and OutputScanner against a fake host that Host.Set writes as JSON and
 * names in METAHUB_HOST; null clears it, leaving no outputs or sessions. Each collector test
 * builds an AppConfig, runs one collection pass through Collect and checks the returned
 * SourceState list. The scanner test instead receives its result through a callback and polls
 * until it arrives. Tests run one at a time because the host variable and the log are shared by
 * the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MetaHub.Tests;

public class SourceTests
{
    /// <summary>
    /// Creates and disposes a collector for each pass, so repeated calls such as those from Deck
    /// carry no state between them.
    /// </summary>
    static async Task<List<SourceState>> Collect(AppConfig cfg)
    {
        using var collector = new LocalCollector(cfg);
        return await collector.CollectAsync();
    }

    /// <summary>
    /// This helper hides System.IO.File inside the class, which is why the encoding test spells out
    /// System.IO.File.
    /// </summary>
    static FileSourceConfig File(string name, string path, string mode = "", string strip = "")
        => new() { Name = name, Path = path, Mode = mode, StripRegex = strip };

    [Fact]
    public async Task FileSourcesGiveArtistAndTitleFromTheirFirstOrLastLine()
    {
        Host.Set(null);
        var missing = Path.Combine(Host.Dir(), "gone.txt");
        // Worked inputs: "first" skips the leading blank line, and its trimmed line splits at the
        // first " - " into "Pink Floyd" and "Time - Live". "last" takes the final non-empty line
        // and strips the "NOW:" prefix and the "[9:22]" duration. A line with no separator becomes
        // the title alone.
        var cfg = new AppConfig
        {
            PcName = "P1", MediaSessions = false,
            FileSources =
            {
                File("first", Host.NowPlaying("\r\n  Pink Floyd - Time - Live  \r\nold line\r\n")),
                File("last", Host.NowPlaying("old line\nNOW: Miles Davis - So What [9:22]\n\n"), "ultimaLinea", @"^NOW:\s*|\s*\[[\d:]+\]$"),
                File("title", Host.NowPlaying("Station jingle")),
                File("missing", missing),
                new() { Name = "off", Path = missing, Enabled = false },
            }
        };

        var got = await Collect(cfg);

        // Output keeps config order; the disabled source is dropped, while the missing file still
        // appears, empty and not playing.
        Assert.Equal(new[] { "first", "last", "title", "missing" }, got.Select(s => s.Name));
        Assert.All(got, s => Assert.Equal(("P1", "file"), (s.Pc, s.Kind)));
        Assert.Equal(("Pink Floyd", "Time - Live", true), (got[0].Artist, got[0].Title, got[0].Playing));
        Assert.Equal(("Miles Davis", "So What"), (got[1].Artist, got[1].Title));
        Assert.Equal(("", "Station jingle", "Station jingle"), (got[2].Artist, got[2].Title, got[2].Display));
        Assert.Equal(("", false), (got[3].Title, got[3].Playing));
        // Contains is used because the log file collects every test's lines.
        Assert.Contains($"missing: file not found: {missing}", Host.LogText());
    }

    [Fact]
    public async Task FileSourcesAreReadAsUtf8Utf16OrAnsi()
    {
        Host.Set(null);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // as Main does
        string Bytes(byte[] b) { var p = Host.NowPlaying(""); System.IO.File.WriteAllBytes(p, b); return p; }
        const string text = "Björk - Jóga";
        // The same text is stored four ways; the 1252 bytes for ö and ó are not valid UTF-8, so
        // that file has to be decoded as ANSI.
        var cfg = new AppConfig
        {
            MediaSessions = false,
            FileSources =
            {
                File("utf8", Bytes(Encoding.UTF8.GetBytes(text))),
                File("bom", Bytes(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray())),
                File("utf16", Bytes(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray())),
                File("ansi", Bytes(Encoding.GetEncoding(1252).GetBytes(text))),
            }
        };

        Assert.All(await Collect(cfg), s => Assert.Equal(text, s.Display));
    }

    [Fact]
    public async Task FileSourceIsOnAirWhileItsProcessSoundsOnTheAirOutput()
    {
        // Output "a" is the default and carries this process at the given peak; output "b" has
        // only a loud pid 0, which must never count for the deck.
        async Task<SourceState> Deck(float peak, bool mute = false, string airDevice = "")
        {
            Host.Set(new
            {
                Outputs = new[]
                {
                    new { Id = "a", Name = "Speakers (Realtek)", Default = true, Sessions = new[] { new { Pid = Host.Pid, Peak = peak, Mute = mute } } },
                    new { Id = "b", Name = "Line 1 (Virtual Audio Cable)", Default = false, Sessions = new[] { new { Pid = 0u, Peak = 0.9f, Mute = false } } },
                }
            });
            var cfg = new AppConfig
            {
                MediaSessions = false, AirDevice = airDevice, PeakThreshold = 0.01,
                FileSources = { new() { Name = "Deck", Path = Host.NowPlaying("A - B"), Process = Host.ProcessName } }
            };
            return (await Collect(cfg)).Single();
        }

        var deck = await Deck(0.5f);
        Assert.True(deck.OnAir);
        Assert.Equal(0.5f, deck.Level);
        // The air device matches part of an output name regardless of case, so "realtek" selects
        // output "a".
        Assert.True((await Deck(0.5f, airDevice: "realtek")).OnAir);
        Assert.False((await Deck(0.5f, mute: true)).OnAir);
        // A peak of 0.005 is below the 0.01 threshold, so the deck is off air.
        Assert.False((await Deck(0.005f)).OnAir);
        // With "b" as the air output, this process makes no sound there and the deck is off air.
        Assert.False((await Deck(0.5f, airDevice: "Virtual Audio Cable")).OnAir);
    }

    [Fact]
    public async Task MediaSessionsAreNamedAndIgnoredAsConfigured()
    {
        Host.Set(new
        {
            MediaSessions = new[]
            {
                new { App = "Spotify.exe", Artist = " Queen ", Title = "Bohemian Rhapsody", Status = "Playing" },
                new { App = "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", Artist = "", Title = "Podcast", Status = "Paused" },
                new { App = "Chrome", Artist = "Ad", Title = "Ad", Status = "Playing" },
                new { App = @"C:\Apps\VLC\vlc.exe", Artist = "Nina Simone", Title = "Sinnerman", Status = "Playing" },
            }
        });
        // The ignore list drops "Chrome" regardless of case, and the name map turns the VLC path
        // into "Deck 2".
        var cfg = new AppConfig
        {
            PcName = "P1", IgnoreMediaApps = { "chrome" },
            MediaAppNames = new Dictionary<string, string> { ["VLC"] = "Deck 2" }
        };

        var got = await Collect(cfg);

        // Names come from the app ids: "Spotify.exe" loses its extension and the packaged id
        // reduces to "ZuneMusic".
        Assert.Equal(new[] { "Spotify", "ZuneMusic", "Deck 2" }, got.Select(s => s.Name));
        // The artist is trimmed before display, and with no outputs described a media source is
        // not on air.
        Assert.Equal(("media", "Queen - Bohemian Rhapsody", true, false), (got[0].Kind, got[0].Display, got[0].Playing, got[0].OnAir));
        Assert.False(got[1].Playing);
    }

    [Fact]
    public async Task OutputScannerListsEveryOutputWithItsKeyAndSoundingApps()
    {
        Host.Set(new
        {
            Outputs = new[]
            {
                new { Id = "a", Name = "Speakers (Realtek High Definition Audio)", Default = true, Peak = 0.6f,
                      Sessions = new[] { new { Pid = Host.Pid, Peak = 0.5f, Mute = false }, new { Pid = 0u, Peak = 0.9f, Mute = false } } },
                new { Id = "b", Name = "Line 1 (2- Virtual Audio Cable)", Default = false, Peak = 0.1f,
                      Sessions = new[] { new { Pid = Host.Pid, Peak = 0.001f, Mute = false } } },
            }
        });
        using var scanner = new OutputScanner();
        List<OutputInfo>? first = null;
        // The ??= keeps only the first list delivered; later callbacks do not replace it.
        scanner.Result = outs => first ??= outs;

        scanner.Request(0.01f);
        await Host.Until(() => first != null);
        var got = first!;

        // The key is the text inside the name's parentheses, with the "2- " prefix removed.
        Assert.Equal(new[] { "Realtek High Definition Audio", "Virtual Audio Cable" }, got.Select(o => o.Key));
        Assert.Equal(new[] { true, false }, got.Select(o => o.IsDefault));
        // Only this process counts on "a": pid 0 is left out, and on "b" this process's 0.001 peak
        // is below the 0.01 threshold.
        Assert.Equal(new[] { Host.ProcessName }, got[0].Apps);
        Assert.Empty(got[1].Apps);
        Assert.Equal(0.6f, got[0].Peak);
    }
}

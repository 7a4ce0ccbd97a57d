using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// The host file (METAHUB_HOST) and the log are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaHub.Tests;

/// <summary>A folder of its own for each test, and this PC's outputs and media sessions.</summary>
static class Host
{
    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "metahub-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>The test process itself stands for the app that sounds.</summary>
    public static uint Pid => (uint)Process.GetCurrentProcess().Id;
    public static string ProcessName => Process.GetProcessById((int)Pid).ProcessName;

    public static void Set(object? host)
    {
        string? path = null;
        if (host != null)
        {
            path = Path.Combine(Dir(), "host.json");
            File.WriteAllText(path, JsonSerializer.Serialize(host));
        }
        Environment.SetEnvironmentVariable("METAHUB_HOST", path);
    }

    /// <summary>One output, the Windows default, where this process sounds at peak.</summary>
    public static void Sounding(float peak) => Set(new
    {
        Outputs = new[] { new { Id = "a", Name = "Speakers (Realtek)", Default = true, Peak = peak, Sessions = new[] { new { Pid, Peak = peak, Mute = false } } } }
    });

    public static string NowPlaying(string text)
    {
        var path = Path.Combine(Dir(), "np.txt");
        File.WriteAllText(path, text);
        return path;
    }

    public static string LogText() => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MetaHub.log"));

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(100);
        }
    }
}

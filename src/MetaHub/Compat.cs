namespace MetaHub;

/// <summary>Members that net48 lacks and Polyfill does not give.</summary>
static class EnvironmentCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock that does not wrap.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}

/// <summary>What newer SDKs generate for WinForms apps.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

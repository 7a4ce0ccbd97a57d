namespace MetaHub;

/// <summary>MetaHub.log beside the exe: one timed line each. Safe from several threads; never throws.</summary>
public static class Log
{
    static readonly object Gate = new();
    static readonly string PathName = Path.Combine(AppContext.BaseDirectory, "MetaHub.log");

    public static void Info(string message) => Write("INFO ", message);
    public static void Error(string message) => Write("ERROR", message);

    static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(PathName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
        }
        catch { /* a log that cannot be written must not take the program down */ }
    }
}

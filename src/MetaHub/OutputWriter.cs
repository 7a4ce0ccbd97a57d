namespace MetaHub;

/// <summary>
/// Writes the file that titles a recording: what is actually on air.
///
/// Changes are logged - changes, never once per poll - because the log
/// is what settles afterwards what was on air when.
/// </summary>
public sealed class OutputWriter
{
    readonly AppConfig _cfg;
    string? _last;
    DateTime _lastWrite = DateTime.MinValue;
    readonly object _gate = new();

    public OutputWriter(AppConfig cfg) { _cfg = cfg; }

    public DateTime LastWrite => _lastWrite;
    public string? LastError { get; private set; }

    public void Write(string text)
    {
        lock (_gate) WriteLocked(text);
    }

    void WriteLocked(string text)
    {
        // _last starts null, so the first write always happens.
        if (text == _last)
        {
            // Unchanged, so normally not rewritten - every write wakes
            // anything that watches the file - but it is rewritten once
            // every five minutes all the same.
            if ((DateTime.UtcNow - _lastWrite).TotalMinutes < 5) return;
        }

        var path = Environment.ExpandEnvironmentVariables(_cfg.OutputFile);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var data = Encode(text);

            // Replace by rename, never overwrite in place. Overwriting lets
            // a reader that caught the file mid-write take a partial value
            // for the real content. The rename swaps the complete file.
            var tmp = path + ".tmp";
            // The temporary file sits beside the target, so the move is a rename on the same
            // volume.
            File.WriteAllBytes(tmp, data);

            bool moved = false;
            // Up to 10 tries, 50 ms apart, which is about half a second in all.
            for (int attempt = 0; attempt < 10 && !moved; attempt++)
            {
                try
                {
                    File.Move(tmp, path, true);
                    moved = true;
                }
                catch (IOException) { Thread.Sleep(50); }
                catch (UnauthorizedAccessException) { Thread.Sleep(50); }
            }

            if (!moved)
            {
                // Another program is holding the file and the rename keeps
                // failing - writing in place is then the only way.
                using (var f = new FileStream(path, FileMode.Create, FileAccess.Write,
                                              FileShare.ReadWrite | FileShare.Delete))
                    f.Write(data);

                try { File.Delete(tmp); } catch { }
            }

            // Changes only: a per-poll record would drown out exactly
            // the transitions this log exists to document.
            if (text != _last)
                Log.Info($"On air: {text}");

            // Updated only after a successful write. A failed write is therefore retried on the
            // next call, even for unchanged text.
            _last = text;
            _lastWrite = DateTime.UtcNow;
            LastError = null;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            Log.Error($"Could not write {path}: {e.Message}");
        }
    }

    byte[] Encode(string text)
    {
        // Any value not listed here falls through to UTF-8 without a BOM.
        switch (_cfg.Encoding.ToLowerInvariant())
        {
            case "ansi":
            case "windows-1252":
                // Characters outside code page 1252 cannot be stored and are replaced.
                return Encoding.GetEncoding(1252).GetBytes(text);
            case "utf-8-bom":
                return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            default:
                return new UTF8Encoding(false).GetBytes(text);
        }
    }
}

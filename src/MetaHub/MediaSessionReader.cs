/*
 * Lists one item per Windows media transport session, skipping ignored apps, with a display name,
 * trimmed artist and title, and a playing flag. The session manager is requested once and then
 * reused. Any failure logs the error, drops the manager so the next call requests it again, and
 * returns the items gathered so far.
 */
using Windows.Media.Control;

namespace MetaHub;

/// <summary>
/// Reads the currently playing track metadata from every media app on this PC
/// via the Windows 10/11 media transport session API — the same public data
/// the Windows media flyout displays (app = AUMID, artist, title, playing?).
/// </summary>
public sealed class MediaSessionReader
{
    public record Item(string Name, string Artist, string Title, bool Playing);

    private GlobalSystemMediaTransportControlsSessionManager? _mgr;

    public async Task<List<Item>> ReadAsync(AppConfig cfg)
    {
        var result = new List<Item>();
        try
        {
            _mgr ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            foreach (var s in _mgr.GetSessions())
            {
                var aumid = s.SourceAppUserModelId ?? "";
                // A case-insensitive substring test, so a short ignore fragment excludes every app
                // id that contains it.
                if (cfg.IgnoreMediaApps.Any(x => aumid.Contains(x, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var info  = s.GetPlaybackInfo();
                var props = await s.TryGetMediaPropertiesAsync();
                result.Add(new Item(FriendlyName(aumid, cfg),
                                    props?.Artist?.Trim() ?? "",
                                    props?.Title?.Trim() ?? "",
                                    info?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing));
            }
        }
        catch (Exception ex)
        {
            Log.Error("Windows media sessions: " + ex.Message);
            _mgr = null; // force re-request next time
        }
        return result;
    }

    /// <summary>
    /// The first configured key found inside the id wins, in dictionary enumeration order.
    /// Otherwise the id is cut after its last '!', then after its last backslash, then loses a
    /// trailing .exe, then is cut after its last dot, so C:\Apps\player.exe becomes player and an
    /// empty result becomes Unknown.
    /// </summary>
    private static string FriendlyName(string aumid, AppConfig cfg)
    {
        foreach (var kv in cfg.MediaAppNames)
            if (aumid.Contains(kv.Key, StringComparison.OrdinalIgnoreCase))
                return kv.Value;

        // "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic" -> "ZuneMusic"
        var name = aumid;
        var bang = name.LastIndexOf('!');
        if (bang >= 0) name = name[(bang + 1)..];
        var slash = name.LastIndexOf('\\');
        if (slash >= 0) name = name[(slash + 1)..];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        var dot = name.LastIndexOf('.');
        if (dot >= 0) name = name[(dot + 1)..];
        return name.Length > 0 ? name : "Unknown";
    }
}

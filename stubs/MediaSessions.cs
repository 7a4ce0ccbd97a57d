// Stand-in for Windows.Media.Control (the Windows 10/11 media transport sessions that the media
// flyout shows), which needs the Windows media session service. Only what MediaSessionReader
// calls; the sessions come from the host file (HostFile.cs), read again at each GetSessions.
using MetaHub.Stubs;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        => HostFile.Read().MediaSessions.Select(m => new GlobalSystemMediaTransportControlsSession(m)).ToList();
}

public sealed class GlobalSystemMediaTransportControlsSession
{
    readonly HostMedia _m;
    internal GlobalSystemMediaTransportControlsSession(HostMedia m) { _m = m; }

    public string SourceAppUserModelId => _m.App;

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        => new((GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(
            typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), _m.Status, true));

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        => Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(_m.Artist, _m.Title));
}

public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
{
    internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) { PlaybackStatus = status; }
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }
}

public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
{
    internal GlobalSystemMediaTransportControlsSessionMediaProperties(string artist, string title) { Artist = artist; Title = title; }
    public string Artist { get; }
    public string Title { get; }
}

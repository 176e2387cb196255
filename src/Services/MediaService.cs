/*
 * Follows the system's current media session and exposes it as one TrackInfo snapshot plus a
 * Changed event, with play, pause, skip and seek commands. InitializeAsync gets the session
 * manager and attaches a session; Attach swaps the event subscriptions and starts a metadata read;
 * RefreshMetadataAsync fills in the title, artwork and timeline, and starts an online artwork
 * lookup when no image is found. A 500 ms timer and the session's playback and timeline events
 * drive UpdateFromSession, which uses ResolvePosition to turn the coarse reported position into a
 * smoothly advancing one. All state lives on the dispatcher thread, and each async step rechecks
 * the session, the version counter and the disposed flag before it writes anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Meldevio.Infrastructure;
using Meldevio.Models;
using GsmtcPlaybackStatus = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;

namespace Meldevio.Services;

/// <summary>
/// Observes whatever media session Windows reports.
///
/// This is a pure observer: there is no Spotify account, no OAuth, no Web API.
/// The title, artwork and playback state all come from the OS-level
/// GlobalSystemMediaTransportControlsSession, which every media player on the
/// machine (Spotify, VLC, Chrome, Edge...) publishes to.
///
/// Session events are marshalled onto the WPF dispatcher thread before any
/// state is touched.
/// </summary>
public sealed class MediaService : IDisposable
{
    /// <summary>
    /// Captured once in the constructor; every session callback is queued through it, so fields are
    /// only written on this thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Gives cached artwork lookups (TryGetCached) and online ones (FindAsync) keyed by title and
    /// artist.
    /// </summary>
    private readonly ArtworkService _artworkResolver = new();

    /// <summary>
    /// Stays null until InitializeAsync succeeds, and becomes null again after Dispose; IsReady
    /// reports exactly this.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    private DispatcherTimer? _positionTimer;

    /// <summary>
    /// Empty after Attach, so the first metadata read for a session always loads artwork.
    /// </summary>
    private string _artworkKey = string.Empty;   // artist + title the artwork belongs to
    private CancellationTokenSource? _artworkCancellation;
    /// <summary>
    /// Set only while an online lookup is running; FetchOnlineArtworkAsync compares it with its own
    /// key, so a fetch whose key was cleared or replaced cannot write.
    /// </summary>
    private string _artworkFetchKey = string.Empty;   // the track being fetched online
    private bool _disposed;

    // Bumped at the start of every RefreshMetadataAsync. A refresh reads several
    // properties with separate awaits, so a slower, older read can otherwise
    // finish after a newer one and write stale values over the current track.
    private int _metadataVersion;

    // The interpolated position clock. The session only reports its position on
    // its own coarse cadence, so reading it verbatim would make the position
    // advance in steps instead of smoothly. Between two genuinely
    // new position reports this clock advances by real elapsed wall-clock time
    // while the session is playing, and snaps to the reported value the moment
    // it changes (which happens on a real seek, so seeking still behaves
    // correctly and instantly).
    private TimeSpan _lastReportedPosition;
    /// <summary>
    /// Interpolated position that ResolvePosition returns, measured from the timeline's StartTime.
    /// </summary>
    private TimeSpan _clockPosition;
    /// <summary>
    /// Wall-clock time of the last ResolvePosition call; the next playing interval adds now minus
    /// this.
    /// </summary>
    private DateTimeOffset _clockAt;
    /// <summary>
    /// False until the first report after a reset, which is then taken as-is with no interpolation.
    /// </summary>
    private bool _clockInitialized;
    private bool _clockWasPlaying;   // sampled at the end of the previous interval, so a pause takes effect on the next one instead of a stale flag

    public MediaService()
    {
        // Falls back to the constructing thread's dispatcher when there is no WPF Application.
        _dispatcher = Application.Current?.Dispatcher
            ?? Dispatcher.CurrentDispatcher;
    }

    /// <summary>Raised on the UI thread whenever the track or playback state changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// Replaced as a whole through with-expressions and only on the dispatcher thread, so a handler
    /// of Changed reads one consistent snapshot.
    /// </summary>
    public TrackInfo Current { get; private set; } = TrackInfo.Empty;

    public bool IsReady => _manager is not null;

    /// <summary>
    /// Asks Windows for the session manager and subscribes to session changes.
    /// Must be called on the dispatcher thread.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // Dispose may have run while RequestAsync was pending; in that case the manager is
            // never stored or subscribed.
            if (_disposed) return;
            _manager = manager;

            _manager.CurrentSessionChanged += OnCurrentSessionChanged;

            // Timeline position is only pushed by the session on second
            // boundaries, so we poll a little faster than that while playing.
            _positionTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            // The timer only runs while the session is playing; RefreshMetadataAsync and
            // UpdateFromSession start and stop it.
            _positionTimer.Tick += (_, _) => UpdateFromSession();

            // Use whatever Windows considers the current session; when there is
            // none, GetPreferredSession walks the full list and picks the one
            // that is actually playing.
            var session = _manager.GetCurrentSession() ?? GetPreferredSession();
            // A null session is allowed and leaves Current empty.
            Attach(session);
        }
        catch (Exception ex)
        {
            // A failure leaves _manager null, so IsReady stays false and no commands have a
            // session to act on.
            Log.Write("Media session manager could not be created.", ex);
        }
    }

    /// <summary>
    /// Picks the best session from the live list. Prefers the first session
    /// whose playback status is Playing; falls back to the first session in
    /// the list. Called when Windows reports no current session.
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? GetPreferredSession()
    {
        try
        {
            // Null when the manager is gone, which gives no session instead of an exception.
            var sessions = _manager?.GetSessions();
            if (sessions is null) return null;
            foreach (var s in sessions)
            {
                try
                {
                    // Each session is read inside its own try, so one session that throws does not
                    // stop the scan of the others.
                    if (s.GetPlaybackInfo().PlaybackStatus == GsmtcPlaybackStatus.Playing)
                        return s;
                }
                catch { }
            }
            // With no playing session the first one is used; an empty list gives null, which
            // Attach turns into an empty track.
            return sessions.Count > 0 ? sessions[0] : null;
        }
        catch { return null; }
    }

    private void OnCurrentSessionChanged(
        GlobalSystemMediaTransportControlsSessionManager sender,
        CurrentSessionChangedEventArgs args)
    {
        // The manager can raise this event off the UI thread, so the switch is queued and the
        // disposed flag is checked when it runs.
        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            // Same fallback as Initialize: when Windows names no current
            // session, prefer the session whose status is Playing.
            Attach(sender.GetCurrentSession() ?? GetPreferredSession());
        });
    }

    private void Attach(GlobalSystemMediaTransportControlsSession? session)
    {
        if (_disposed) return;
        // Reattaching the same session would reset the clock and the artwork for no reason, so
        // this is a no-op.
        if (ReferenceEquals(_session, session)) return;

        // DetachEvents unsubscribes from the old session before the field is overwritten;
        // otherwise the old session's events would keep calling the handlers.
        DetachEvents();
        _session = session;
        _metadataVersion++;     // invalidate any in-flight metadata read for the old session
        // The timer restarts only once the new session's first read finds it playing.
        _positionTimer?.Stop();
        _artworkKey = string.Empty;

        CancelArtworkFetch();
        ResetPositionClock();

        if (_session is null)
        {
            // No session: callers see TrackInfo.Empty and are notified once.
            Current = TrackInfo.Empty;
            Changed?.Invoke();
            return;
        }

        try
        {
            _session.MediaPropertiesChanged += OnMediaPropertiesChanged;
            _session.PlaybackInfoChanged += OnPlaybackInfoChanged;
            _session.TimelinePropertiesChanged += OnTimelinePropertiesChanged;
        }
        catch (Exception ex)
        {
            Log.Write("Could not subscribe to the media session.", ex);
        }

        // Initial read; results are checked against the current session and
        // version before touching Current.
        _ = RefreshMetadataAsync();
    }

    private void DetachEvents()
    {
        if (_session is null) return;
        try
        {
            _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
            _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            _session.TimelinePropertiesChanged -= OnTimelinePropertiesChanged;
        }
        catch { }
        // Cleared here too, so Dispose leaves no session behind.
        _session = null;
    }

    /// <summary>
    /// SafeRefreshAsync moves the read onto the dispatcher and logs any failure, because this
    /// handler is not on the UI thread.
    /// </summary>
    private void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args)
        => _ = SafeRefreshAsync();

    private void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args)
        => _dispatcher.BeginInvoke(() =>
        {
            // The check drops events from a session that was replaced while this callback was
            // queued.
            if (ReferenceEquals(sender, _session)) UpdateFromSession();
        });

    private void OnTimelinePropertiesChanged(GlobalSystemMediaTransportControlsSession sender, TimelinePropertiesChangedEventArgs args)
        => _dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(sender, _session)) UpdateFromSession();
        });

    private async Task SafeRefreshAsync()
    {
        // InvokeAsync with an async delegate yields a task of a task; Unwrap waits for the refresh
        // itself, so its exceptions reach this catch.
        try { await _dispatcher.InvokeAsync(RefreshMetadataAsync).Task.Unwrap(); }
        catch (Exception ex) { Log.Write("Media metadata refresh failed.", ex); }
    }

    /// <summary>Reads title/artist/album/artwork from the current session.</summary>
    private async Task RefreshMetadataAsync()
    {
        // Stamp this refresh. If a newer one has already started (or bumps this
        // again mid-flight via Attach on a session switch), every result from
        // this one is dropped before it can overwrite newer state.
        var version = ++_metadataVersion;
        // Captured before the first await; comparing it with _session afterwards shows whether a
        // switch happened in between.
        var session = _session;
        if (session is null || _disposed) return;

        try
        {
            var properties = await session.TryGetMediaPropertiesAsync();
            // A missing property set leaves Current untouched.
            if (properties is null) return;

            var playback = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();
            // Missing playback info is treated as Closed, which also lets a non-positive duration
            // through unchanged.
            var status = playback?.PlaybackStatus ?? GsmtcPlaybackStatus.Closed;
            // The separator keeps pairs such as "AB"/"C" and "A"/"BC" apart; a null artist or
            // title becomes empty in the key, so null and empty give the same key.
            var artworkKey = $"{properties.Artist}\u001F{properties.Title}";
            var title = properties.Title ?? string.Empty;
            var artist = properties.Artist ?? string.Empty;

            if (!ReferenceEquals(_session, session) || _disposed || version != _metadataVersion)
                return;

            // The same track as before keeps its current artwork, so repeated property events do
            // not decode the thumbnail again.
            var artwork = Current.Artwork;
            if (artworkKey != _artworkKey)
            {
                // Browser sessions never carry cover art. Their thumbnail stream
                // is disconnected or absent, so only the cache is consulted here
                // and anything missing is fetched online below.
                if (IsBrowserSource(session.SourceAppUserModelId ?? string.Empty))
                    artwork = _artworkResolver.TryGetCached(title, artist, out var cached) ? cached : null;
                else
                    artwork = await LoadArtworkAsync(properties);

                // Loading the thumbnail awaited, so the session and version are checked again
                // before any track state changes.
                if (!ReferenceEquals(_session, session) || _disposed || version != _metadataVersion)
                    return;
                _artworkKey = artworkKey;
                // A new track starts a new position reference, so the next ResolvePosition takes
                // the report directly instead of interpolating from the old track.
                ResetPositionClock();
                CancelArtworkFetch();
                if (artwork is null)
                {
                    // CancelArtworkFetch just ran, so only the lookup for this track can be live;
                    // its key lets it confirm later that it still applies.
                    _artworkCancellation = new();
                    _artworkFetchKey = artworkKey;
                    _ = FetchOnlineArtworkAsync(
                        session, artworkKey, title, artist, _artworkCancellation.Token);
                }
            }

            if (!ReferenceEquals(_session, session) || _disposed || version != _metadataVersion)
                return;

            // A missing timeline keeps the previous duration; otherwise it is EndTime minus
            // StartTime, for example 0 s to 215 s gives 215 s.
            var duration = timeline is null
                ? Current.Duration
                : timeline.EndTime - timeline.StartTime;
            // A zero or negative span, for example EndTime equal to StartTime, keeps the last
            // known duration unless the session is Closed.
            if (duration <= TimeSpan.Zero && status != GsmtcPlaybackStatus.Closed)
                duration = Current.Duration;

            var isPlayingNow = status == GsmtcPlaybackStatus.Playing;
            var position = timeline is null
                ? Current.Position
                : ResolvePosition(timeline, duration, isPlayingNow);

            Current = Current with
            {
                Title = title,
                Artist = artist,
                Album = properties.AlbumTitle ?? string.Empty,
                SourceApp = session.SourceAppUserModelId ?? string.Empty,
                IsPlaying = isPlayingNow,
                Position = position,
                Duration = duration,
                Artwork = artwork,
            };

            // The polling timer runs only while playing; paused sessions update through their
            // events alone.
            if (isPlayingNow) _positionTimer?.Start(); else _positionTimer?.Stop();
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Write("Reading the media session failed.", ex);
            // Current is cleared only when the session is gone; a read error on a live session
            // keeps the last good state.
            if (_session is null)
            {
                Current = TrackInfo.Empty;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Looks for album art online after the UI has already switched tracks.
    /// The result is ignored if the user skips again or the session changes.
    /// </summary>
    private async Task FetchOnlineArtworkAsync(
        GlobalSystemMediaTransportControlsSession session,
        string key,
        string title,
        string artist,
        CancellationToken token)
    {
        try
        {
            // Runs after Current already shows the new track without art; a later result only adds
            // the image.
            var artwork = await _artworkResolver.FindAsync(title, artist, token);
            if (artwork is null || token.IsCancellationRequested) return;
            // Any session switch, track change or newer fetch in the meantime makes this result
            // stale, and it is dropped.
            if (_disposed || !ReferenceEquals(_session, session) ||
                _artworkKey != key || _artworkFetchKey != key)
                return;

            Current = Current with { Artwork = artwork };
            Changed?.Invoke();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write("Online artwork lookup failed.", ex);
        }
    }

    private void CancelArtworkFetch()
    {
        // Cancelled before disposal so a lookup still waiting on the token is released; the fetch
        // key is cleared so a result that arrives anyway fails its key check.
        _artworkCancellation?.Cancel();
        _artworkCancellation?.Dispose();
        _artworkCancellation = null;
        _artworkFetchKey = string.Empty;
    }

    /// <summary>
    /// Chromium/Gecko browser sessions from SMTC — Chrome, Edge, Firefox,
    /// Brave, Opera, Vivaldi. These publish a working title but no real
    /// cover art (always a generic logo or none at all), so their artwork
    /// comes from the cache or the online lookup instead.
    /// </summary>
    private static bool IsBrowserSource(string sourceApp) =>
        sourceApp.Contains("chrome", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("chromium", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("msedge", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("edge", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("firefox", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("brave", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("opera", StringComparison.OrdinalIgnoreCase) ||
        sourceApp.Contains("vivaldi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears the interpolated position clock. Called whenever the session or
    /// track really changes, so a reused reference from the previous track can
    /// never leak into the new one.
    /// </summary>
    private void ResetPositionClock()
    {
        // Zero values together with _clockInitialized false make the next ResolvePosition call
        // start over from its report.
        _lastReportedPosition = TimeSpan.Zero;
        _clockPosition = TimeSpan.Zero;
        _clockAt = default;
        _clockInitialized = false;
        _clockWasPlaying = false;
    }

    /// <summary>
    /// Returns a smoothed position: tracks real elapsed time between two
    /// different reports of the same position, instead of just returning the
    /// session's last-reported value (which only changes on its own ~1s
    /// cadence). A newly-reported position that differs from the last one
    /// always wins immediately — that's a real seek (user scrub, track change,
    /// the app's own seek), so it must take effect instantly, not be smoothed away.
    /// </summary>
    private TimeSpan ResolvePosition(
        GlobalSystemMediaTransportControlsSessionTimelineProperties timeline,
        TimeSpan duration,
        bool isPlaying)
    {
        // Position is measured from the timeline's StartTime and then clamped, so the clock works
        // in the same range as duration.
        var reported = timeline.Position - timeline.StartTime;
        reported = ClampPosition(reported, duration);

        // Wall-clock time is used only for the gaps between identical reports.
        var now = DateTimeOffset.Now;

        if (!_clockInitialized)
        {
            _clockInitialized = true;
            _lastReportedPosition = reported;
            _clockPosition = reported;
            _clockAt = now;
            _clockWasPlaying = isPlaying;
            return reported;
        }

        // Example: reported 10 s at the first call, returned as 10 s; 500 ms later still 10 s
        // while playing gives 10.5 s; when a report of 11 s arrives the clock snaps to 11 s.
        if (reported != _lastReportedPosition)
        {
            // A genuinely new report: the session itself moved (seek or a
            // fresh ~1s tick from the OS). Trust it and resync the clock.
            _lastReportedPosition = reported;
            _clockPosition = reported;
        }
        else if (isPlaying && _clockWasPlaying)
        {
            // No new report, but the session is playing and was still playing
            // at the *end* of the last interval: interpolate the in-between
            // time using the wall clock. Gating on _clockWasPlaying (the state
            // that actually applied across the interval just ended), not the
            // current tick, is what makes a pause take effect one interval
            // later instead of freezing the position a beat early.
            var elapsed = now - _clockAt;
            // A backwards clock step gives a negative elapsed time, which is ignored rather than
            // moving the position back.
            if (elapsed > TimeSpan.Zero) _clockPosition += elapsed;
        }
        // Otherwise (paused/stopped and still paused, or just paused): hold the
        // position — no extrapolation across a pause.

        _clockAt = now;
        _clockWasPlaying = isPlaying;
        // Interpolation can overshoot the end of the track, so the result is clamped again;
        // _clockPosition itself stays unclamped.
        return ClampPosition(_clockPosition, duration);
    }

    private static TimeSpan ClampPosition(TimeSpan position, TimeSpan duration)
    {
        // Negative values become zero; with duration 200 s, 205 s becomes 200 s; with an unknown
        // duration (zero or less) there is no upper limit.
        if (position < TimeSpan.Zero) return TimeSpan.Zero;
        if (duration > TimeSpan.Zero && position > duration) return duration;
        return position;
    }

    private static async Task<ImageSource?> LoadArtworkAsync(GlobalSystemMediaTransportControlsSessionMediaProperties properties)
    {
        try
        {
            var stream = properties.Thumbnail;
            if (stream is null) return null;

            using var input = await stream.OpenReadAsync();
            var size = input.Size;
            // Empty thumbnails and ones over 24 MiB give no artwork, so a large stream is never
            // read into memory.
            if (size == 0 || size > 24 * 1024 * 1024) return null;

            var bytes = new byte[size];
            // Reads the whole stream from offset 0 into the buffer; the size check above keeps the
            // cast to uint in range.
            using var reader = new DataReader(input.GetInputStreamAt(0));
            await reader.LoadAsync((uint)size);
            reader.ReadBytes(bytes);
            // Any failure in opening, reading or decoding is logged and treated as no artwork.
            return ImageDecoder.FromBytes(bytes);
        }
        catch (Exception ex)
        {
            Log.Write("Album artwork could not be decoded.", ex);
            return null;
        }
    }

    /// <summary>
    /// Called by the timer and by playback and timeline events; it updates only the playing flag,
    /// position and duration, never the track details.
    /// </summary>
    private void UpdateFromSession()
    {
        var session = _session;
        if (session is null || _disposed) return;
        try
        {
            var playback = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();
            // A null playback info throws here and is swallowed by the catch below, like any
            // session that vanished between calls.
            var isPlaying = playback.PlaybackStatus == GsmtcPlaybackStatus.Playing;

            if (isPlaying) _positionTimer?.Start(); else _positionTimer?.Stop();

            var duration = timeline.EndTime - timeline.StartTime;
            if (duration <= TimeSpan.Zero)
                duration = Current.Duration;

            var position = ResolvePosition(timeline, duration, isPlaying);
            // Nothing changed, for example while paused, so Changed is not raised on every tick.
            if (position == Current.Position && isPlaying == Current.IsPlaying &&
                duration == Current.Duration)
                return;

            Current = Current with
            {
                Position = position,
                Duration = duration,
                IsPlaying = isPlaying,
            };
            Changed?.Invoke();
        }
        catch { /* session went away between calls */ }
    }

    public async Task TogglePlayAsync()
    {
        var session = _session;
        if (session is null) return;
        try
        {
            var info = session.GetPlaybackInfo();
            // The command follows the session's live status, not Current.IsPlaying, which can lag.
            if (info.PlaybackStatus == GsmtcPlaybackStatus.Playing) await session.TryPauseAsync();
            else await session.TryPlayAsync();
        }
        catch (Exception ex) { Log.Write("Play/pause failed.", ex); }
    }

    public async Task NextAsync()
    {
        var session = _session;
        if (session is null) return;
        try { await session.TrySkipNextAsync(); }
        catch (Exception ex) { Log.Write("Skip next failed.", ex); }
    }

    public async Task PreviousAsync()
    {
        var session = _session;
        if (session is null) return;
        try { await session.TrySkipPreviousAsync(); }
        catch (Exception ex) { Log.Write("Skip previous failed.", ex); }
    }

    /// <summary>Seeks the active session to <paramref name="position"/> (absolute, not relative).</summary>
    public async Task SeekAsync(TimeSpan position)
    {
        var session = _session;
        if (session is null) return;
        // TryChangePlaybackPositionAsync takes 100-nanosecond ticks, the same unit as
        // TimeSpan.Ticks; the new position comes back through the timeline event.
        try { await session.TryChangePlaybackPositionAsync(position.Ticks); }
        catch (Exception ex) { Log.Write("Seek failed.", ex); }
    }

    public void Dispose()
    {
        // Set first, so queued dispatcher callbacks and awaits that finish later see it and stop
        // before writing.
        _disposed = true;
        CancelArtworkFetch();
        _positionTimer?.Stop();
        _positionTimer = null;
        if (_manager is not null)
        {
            try { _manager.CurrentSessionChanged -= OnCurrentSessionChanged; }
            catch { }
            _manager = null;
        }
        // Unsubscribes from the session and clears _session, so the commands find no session and
        // do nothing.
        DetachEvents();
    }
}

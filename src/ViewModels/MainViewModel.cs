/*
 * Drives the island's bound state from several background services and polls, turning their
 * changes into property notifications and peek requests. Media changes flow through ApplyMedia,
 * which either treats the update as a new track (full refresh, lyrics reload) or as progress on
 * the same track (live fields, lyric line, resume peek). Volume and power are polled on dispatcher
 * timers, with a short write window and a sync flag so local changes and polled readings don't
 * fight. Lyrics loads are guarded by a per-load cancellation token. Dispose stops the timers,
 * unsubscribes, and disposes most of the injected services.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.Win32;
using Meldevio.Infrastructure;
using Meldevio.Interop.CoreAudio;
using Meldevio.Models;
using Meldevio.Services;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Meldevio.ViewModels;

/// <summary>
/// Owns the lifetime of the media, lyrics, audio, pomodoro, water and shelf services it receives,
/// since Dispose disposes them; settings and power are only used, not disposed.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly SettingsStore _settings;
    private readonly MediaService _media;
    private readonly LyricsService _lyrics;
    private readonly AudioService _audio;
    private readonly PowerService _power;
    private readonly PomodoroService _pomodoro;
    private readonly WaterService _water;
    private readonly ShelfService _shelf;
    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _volumeTimer;
    private readonly DispatcherTimer _powerTimer;
    /// <summary>
    /// Captured at construction, so the view model must be built on the UI thread for the
    /// BeginInvoke in OnPowerModeChanged to reach it.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    private TrackInfo _track = TrackInfo.Empty;
    private TrackInfo _lastLyricsTrack = TrackInfo.Empty;
    /// <summary>
    /// One source per lyrics load; a new load or ClearLyrics cancels the previous one, so a late
    /// result from an older load is discarded.
    /// </summary>
    private CancellationTokenSource? _lyricsCts;
    private IReadOnlyList<LyricLine> _lyricLines = Array.Empty<LyricLine>();
    private LyricsResult _lyricsResult = new() { Status = LyricsStatus.NoMedia };
    /// <summary>
    /// Fingerprint of the shown prev/current/next lines; clearing it to empty forces the next
    /// UpdateLyricIndex call to raise notifications.
    /// </summary>
    private string _lastLyricKey = string.Empty;
    /// <summary>
    /// -1 when no lyric line is active.
    /// </summary>
    private int _lyricIndex = -1;

    /// <summary>
    /// True while PollVolume pushes a device reading into the view model, so the VolumeValue setter
    /// does not write that value back to the device.
    /// </summary>
    private bool _syncingVolume;
    /// <summary>
    /// Time of the last volume or mute write from this view model; PollVolume ignores device
    /// readings for 900 ms after it.
    /// </summary>
    private DateTime _lastVolumeWrite = DateTime.MinValue;
    private bool _isMuted;

    private PowerInfo _lastPower = PowerInfo.Unknown;
    /// <summary>
    /// Gates the power peek in PollPower; the constructor sets it right after the first reading.
    /// </summary>
    private bool _powerSeen;

    private bool _pinned;
    private double _peekProgress;
    private ImageSource? _peekArtwork;
    private PeekKind _peekKind;
    private bool _shelfDropHover;
    private string _clockText = string.Empty;
    private string _dateText = string.Empty;
    private int _volumeValue = 50;
    private string _peekTitle = string.Empty;
    private string _peekSubtitle = string.Empty;
    private string _peekValue = string.Empty;
    private string _lyricPrev = string.Empty;
    private string _lyricCurrent = string.Empty;
    private string _lyricNext = string.Empty;
    private bool _disposed;

    public MainViewModel(
        SettingsStore settings,
        MediaService media,
        LyricsService lyrics,
        AudioService audio,
        PowerService power,
        PomodoroService pomodoro,
        WaterService water,
        ShelfService shelf)
    {
        _settings = settings;
        _media = media;
        _lyrics = lyrics;
        _audio = audio;
        _power = power;
        _pomodoro = pomodoro;
        _water = water;
        _shelf = shelf;

        // Assigned to the field directly so startup neither saves settings nor raises
        // PinRequested.
        _pinned = settings.Current.PinOpen;

        // Every subscription here is removed again in Dispose.
        _media.Changed += ApplyMedia;
        _pomodoro.Updated += RaisePomodoro;
        _pomodoro.Completed += OnPomodoroCompleted;
        _water.Updated += RaiseWater;
        _water.ReminderDue += OnWaterReminder;
        _shelf.Changed += RaiseShelf;

        UpdateClock();
        // Reads volume, mute and power before the timers start, so the first polls compare against
        // real values and don't raise a peek at startup.
        _volumeValue = _audio.GetVolumePercent();
        _isMuted = _audio.GetMuted();
        _lastPower = _power.Read();
        _powerSeen = true;

        // All three timers tick on the dispatcher thread, so their handlers can touch bound
        // properties directly.
        _clockTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();

        // The 900 ms interval matches the write-suppression window in PollVolume.
        _volumeTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(900) };
        _volumeTimer.Tick += (_, _) => PollVolume();
        _volumeTimer.Start();

        _powerTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
        _powerTimer.Tick += (_, _) => PollPower();
        _powerTimer.Start();

        // SystemEvents is static and keeps its subscribers alive, so Dispose must remove this
        // handler.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // Picks up whatever track the media service already reports; a different key takes the
        // new-track path in ApplyMedia.
        ApplyMedia();

        if (_track.HasTrack)
        {
            _ = LoadLyricsAsync(_track);
        }
    }

    public event Action<PeekKind>? PeekRequested;
    public event Action<IslandView>? ViewRequested;
    public event Action<bool>? PinRequested;
    public event Action<string, string>? NotifyRequested;

    public ObservableCollection<ShelfItem> ShelfItems => _shelf.Items;
    public ShelfService Shelf => _shelf;
    public bool IsShelfClearing => _shelf.IsClearing;
    public bool CanClearShelf => HasShelfItems && !_shelf.IsClearing;
    public string ShelfStatus => _shelf.StatusText;
    public event Action<bool>? ShelfClearingChanged;
    public MediaService Media => _media;
    public SettingsStore Settings => _settings;

    public bool ShowIdleClock => _settings.Current.ShowIdleClock;

    public void ApplySettings()
    {
        OnPropertyChanged(nameof(ShowIdleClock));
        RaiseWater();
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread. The disposed check covers disposal while
    /// initialization was pending.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _media.InitializeAsync().ConfigureAwait(true);
        if (_disposed) return;
        ApplyMedia();
    }

    /// <summary>
    /// Falls back to placeholder text when there is no title or no track.
    /// </summary>
    public string TrackTitle => string.IsNullOrWhiteSpace(_track.Title) ? "Tidak ada media" : _track.Title;
    public string TrackArtist => _track.HasTrack ? _track.ArtistAlbum : "Putar musik untuk memulai";
    public string TrackSource => _track.HasTrack ? _track.SourceName : "NILO";
    public bool HasMedia => _track.HasTrack;
    public bool IsPlaying => _track.IsPlaying;
    public ImageSource? Artwork => _track.Artwork;
    public bool HasArtwork => _track.Artwork is not null;
    public string PositionText => TrackInfo.Format(_track.Position);
    /// <summary>
    /// A zero or negative duration shows a placeholder instead of 00:00.
    /// </summary>
    public string DurationText => _track.Duration > TimeSpan.Zero ? TrackInfo.Format(_track.Duration) : "--:--";
    public double TrackProgress => _track.Progress;
    public string PlayGlyph => IsPlaying ? "pause" : "play";

    /// <summary>
    /// Only the returned task is discarded; the shown state changes when ApplyMedia next runs.
    /// </summary>
    public void TogglePlay() => _ = _media.TogglePlayAsync();
    public void NextTrack() => _ = _media.NextAsync();
    public void PreviousTrack() => _ = _media.PreviousAsync();

    /// <summary>
    /// Maps a 0..1 slider fraction to a position. For example, a 3:00 track at fraction 0.5 seeks
    /// to 1:30. Inputs outside 0..1 are clamped. A track without a known duration is ignored,
    /// because there is nothing to scale.
    /// </summary>
    public void SeekToFraction(double fraction)
    {
        if (_track.Duration <= TimeSpan.Zero)
        {
            return;
        }

        fraction = Math.Clamp(fraction, 0, 1);
        var target = TimeSpan.FromTicks((long)(_track.Duration.Ticks * fraction));
        _ = _media.SeekAsync(target);
        // Updates the local position at once, so the displayed time and progress don't jump back
        // before the service reports the seek.
        _track = _track with { Position = target };
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(TrackProgress));
    }

    /// <summary>
    /// Track identity is decided by Key. A changed key refreshes everything, reloads or clears
    /// lyrics, and peeks only when coming from no track. The same key refreshes only the live
    /// fields and the lyric line, and peeks when playback resumes.
    /// </summary>
    private void ApplyMedia()
    {
        // A Changed event already in flight can still arrive after Dispose has unsubscribed.
        if (_disposed) return;

        var current = _media.Current;
        if (current.Key != _track.Key)
        {
            // Must be read before _track is replaced.
            var wasEmpty = !_track.HasTrack;
            _track = current;
            RaiseTrackChanged();
            if (current.HasTrack)
            {
                _ = LoadLyricsAsync(current);
            }
            else
            {
                ClearLyrics(LyricsStatus.NoMedia);
            }

            if (wasEmpty && current.HasTrack)
            {
                PeekRequested?.Invoke(PeekKind.Media);
            }
        }
        else
        {
            // These differences are taken from the old _track before it is overwritten below.
            var wasPlaying = _track.IsPlaying;
            var sourceChanged = _track.SourceApp != current.SourceApp;
            // Compares by reference: a new image instance counts as changed even if its pixels are
            // identical.
            var artChanged = !ReferenceEquals(_track.Artwork, current.Artwork);
            _track = current;
            OnPropertyChanged(nameof(IsPlaying));
            OnPropertyChanged(nameof(PlayGlyph));
            OnPropertyChanged(nameof(PositionText));
            OnPropertyChanged(nameof(DurationText));
            OnPropertyChanged(nameof(TrackProgress));
            // Keeps the media peek's progress bar live while that peek is showing.
            if (PeekKind == PeekKind.Media)
            {
                PeekProgress = current.Progress;
            }
            // Runs on every same-track update, which is what advances the synced lyric line during
            // playback.
            UpdateLyricIndex();

            if (sourceChanged)
            {
                OnPropertyChanged(nameof(TrackSource));
            }

            if (artChanged)
            {
                OnPropertyChanged(nameof(Artwork));
                OnPropertyChanged(nameof(HasArtwork));
                if (PeekKind == PeekKind.Media)
                {
                    PeekArtwork = current.Artwork;
                    OnPropertyChanged(nameof(PeekHasArtwork));
                }
            }

            // Peeks only on a paused-to-playing transition, not on every progress tick.
            if (!wasPlaying && current.IsPlaying)
            {
                PeekRequested?.Invoke(PeekKind.Media);
            }
        }
    }

    private void RaiseTrackChanged()
    {
        OnPropertyChanged(nameof(TrackTitle));
        OnPropertyChanged(nameof(TrackArtist));
        OnPropertyChanged(nameof(TrackSource));
        OnPropertyChanged(nameof(HasMedia));
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(Artwork));
        OnPropertyChanged(nameof(HasArtwork));
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(DurationText));
        OnPropertyChanged(nameof(TrackProgress));
        OnPropertyChanged(nameof(PlayGlyph));
    }

    public bool HasLyrics => _lyricLines.Count > 0;
    public string LyricPrev => _lyricPrev;
    public string LyricCurrent => _lyricCurrent;
    public string LyricNext => _lyricNext;
    public string LyricsMessage => _lyricsResult.Message;
    /// <summary>
    /// The message shows only when there are no lines, for example during Loading, on Error, or
    /// with no media.
    /// </summary>
    public bool ShowLyricsMessage => _lyricLines.Count == 0 && !string.IsNullOrEmpty(LyricsMessage);
    public string LyricOffsetText
    {
        get
        {
            // Milliseconds to seconds, signed. For example, 1500 gives "Offset +1.5s" and -500
            // gives "Offset -0.5s". A small nonzero offset such as 40 ms still takes the signed
            // branch and gives "Offset +0.0s".
            var seconds = _settings.Current.LyricOffsetMs / 1000.0;
            return seconds != 0 ? $"Offset {seconds:+0.0;-0.0}s" : "Offset 0s";
        }
    }

    /// <summary>
    /// Cancels any in-flight load so its result is dropped by the check in LoadLyricsAsync. The
    /// fingerprint is reset as well.
    /// </summary>
    private void ClearLyrics(LyricsStatus status)
    {
        _lyricsCts?.Cancel();
        _lyricsCts?.Dispose();
        _lyricsCts = null;
        _lyricLines = Array.Empty<LyricLine>();
        _lyricIndex = -1;
        _lyricPrev = _lyricCurrent = _lyricNext = string.Empty;
        _lastLyricKey = string.Empty;
        _lyricsResult = new LyricsResult { Status = status };
        RaiseLyrics();
    }

    /// <summary>
    /// Cancels the previous load, then shows an empty Loading state before the fetch. A result is
    /// applied only if this view model is not disposed, this load's token was not cancelled, and
    /// the shown track still has the same key.
    /// </summary>
    private async Task LoadLyricsAsync(TrackInfo track)
    {
        _lyricsCts?.Cancel();
        _lyricsCts?.Dispose();
        var cts = new CancellationTokenSource();
        _lyricsCts = cts;
        _lastLyricsTrack = track;

        _lyricLines = Array.Empty<LyricLine>();
        _lyricIndex = -1;
        _lyricPrev = _lyricCurrent = _lyricNext = string.Empty;
        _lyricsResult = new LyricsResult { Status = LyricsStatus.Loading };
        RaiseLyrics();

        try
        {
            var result = await _lyrics.GetAsync(track, cts.Token).ConfigureAwait(true);
            // Any of these means a newer load, a clear or disposal now owns the lyrics state, so
            // this result is dropped.
            if (_disposed || cts.IsCancellationRequested || _track.Key != track.Key) return;

            _lyricsResult = result;
            _lyricLines = result.Lines;
            // Empties the fingerprint so UpdateLyricIndex always publishes the first line of the
            // new lyrics.
            _lastLyricKey = string.Empty;
            UpdateLyricIndex();
            RaiseLyrics();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged. Error status is shown only if this load is still the current
            // one, so a stale failure cannot overwrite a newer load.
            Log.Write("Loading lyrics failed.", ex);
            if (!_disposed && !cts.IsCancellationRequested)
            {
                _lyricsResult = new LyricsResult { Status = LyricsStatus.Error };
                RaiseLyrics();
            }
        }
    }

    private void UpdateLyricIndex()
    {
        if (_lyricLines.Count == 0) return;

        var index = LyricsService.FindLine(_lyricLines, _track.Position, _settings.Current.LyricOffsetMs);
        var prev = index > 0 ? _lyricLines[index - 1].Text : string.Empty;
        var current = index >= 0 ? _lyricLines[index].Text : string.Empty;
        var next = index + 1 < _lyricLines.Count ? _lyricLines[index + 1].Text : string.Empty;
        // The unit-separator control character keeps the fields apart, so different splits of the
        // same text give different keys.
        var key = $"{index}\u001f{prev}\u001f{current}\u001f{next}";
        if (key == _lastLyricKey) return;

        _lastLyricKey = key;
        _lyricIndex = index;
        _lyricPrev = prev;
        _lyricCurrent = current;
        _lyricNext = next;
        OnPropertyChanged(nameof(LyricPrev));
        OnPropertyChanged(nameof(LyricCurrent));
        OnPropertyChanged(nameof(LyricNext));
    }

    private void RaiseLyrics()
    {
        OnPropertyChanged(nameof(HasLyrics));
        OnPropertyChanged(nameof(LyricPrev));
        OnPropertyChanged(nameof(LyricCurrent));
        OnPropertyChanged(nameof(LyricNext));
        OnPropertyChanged(nameof(LyricsMessage));
        OnPropertyChanged(nameof(ShowLyricsMessage));
        OnPropertyChanged(nameof(LyricOffsetText));
    }

    /// <summary>
    /// Keeps the offset within ±10 s. For example, 9800 + 500 becomes 10000. The offset is saved
    /// immediately, and the fingerprint is cleared so the line is re-picked with the new offset
    /// even if the position has not moved.
    /// </summary>
    public void ShiftLyricOffset(int deltaMs)
    {
        _settings.Current.LyricOffsetMs = Math.Clamp(_settings.Current.LyricOffsetMs + deltaMs, -10000, 10000);
        _settings.Save();
        _lastLyricKey = string.Empty;
        UpdateLyricIndex();
        OnPropertyChanged(nameof(LyricOffsetText));
    }

    public string ClockText
    {
        get => _clockText;
        private set => SetProperty(ref _clockText, value);
    }

    public string DateText
    {
        get => _dateText;
        private set => SetProperty(ref _dateText, value);
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        // "t" is the current culture's short time pattern.
        ClockText = now.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        DateText = now.ToString("ddd, d MMM", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Clamps to 0..100. An unchanged value stops before any device write. During a poll sync it
    /// stops after notifying. A real user change also unmutes, stamps the write time and requests
    /// the volume peek.
    /// </summary>
    public int VolumeValue
    {
        get => _volumeValue;
        set
        {
            var clamped = Math.Clamp(value, 0, 100);
            if (!SetProperty(ref _volumeValue, clamped))
            {
                return;
            }
            OnPropertyChanged(nameof(VolumeText));

            if (_syncingVolume)
            {
                return;
            }

            _audio.SetVolumePercent(clamped);
            _audio.SetMuted(false);
            _isMuted = false;
            OnPropertyChanged(nameof(IsMuted));
            _lastVolumeWrite = DateTime.Now;
            PeekRequested?.Invoke(PeekKind.Volume);
        }
    }

    /// <summary>
    /// Shows the muted text instead of the level while muted.
    /// </summary>
    public string VolumeText => IsMuted ? "Bisu" : $"{VolumeValue}%";

    public bool IsMuted
    {
        get => _isMuted;
        private set
        {
            if (SetProperty(ref _isMuted, value))
            {
                OnPropertyChanged(nameof(VolumeText));
            }
        }
    }

    /// <summary>
    /// Writes the inverted state to the device first, then flips the property. It stamps the write
    /// time so the next poll does not read back a stale mute state.
    /// </summary>
    public void ToggleMute()
    {
        _audio.SetMuted(!_isMuted);
        IsMuted = !_isMuted;
        _lastVolumeWrite = DateTime.Now;
        PeekRequested?.Invoke(PeekKind.Volume);
    }

    /// <summary>
    /// Skips readings within 900 ms of a local write, since the device may still report the old
    /// value. The field is written directly and the flag stays set while notifying, in case a
    /// two-way binding pushes the value back through the setter. A peek is raised only when the
    /// reading differs from what was shown.
    /// </summary>
    private void PollVolume()
    {
        try
        {
            if ((DateTime.Now - _lastVolumeWrite).TotalMilliseconds < 900)
            {
                return;
            }

            var volume = _audio.GetVolumePercent();
            var muted = _audio.GetMuted();
            // Compared before the fields are overwritten below.
            var changed = volume != _volumeValue || muted != _isMuted;

            _syncingVolume = true;
            _volumeValue = volume;
            OnPropertyChanged(nameof(VolumeValue));
            OnPropertyChanged(nameof(VolumeText));
            IsMuted = muted;
            _syncingVolume = false;

            if (changed)
            {
                PeekRequested?.Invoke(PeekKind.Volume);
            }
        }
        catch (Exception ex)
        {
            Log.Write("Volume poll failed.", ex);
        }
    }

    public bool HasBattery => _lastPower.Present;
    /// <summary>
    /// A negative percent is shown as 0.
    /// </summary>
    public int BatteryPercent => _lastPower.Percent >= 0 ? _lastPower.Percent : 0;
    public string BatteryText => _lastPower.PercentText;
    public bool IsCharging => _lastPower.IsPlugged;
    /// <summary>
    /// Scales a percent to 0..1 for progress bars. For example, 73 becomes 0.73.
    /// </summary>
    public double BatteryProgress => _lastPower.Percent > 0 ? _lastPower.Percent / 100.0 : 0;
    public string BatteryStateText => _lastPower.IsPlugged ? "Mengisi daya" : "Baterai";
    public string PowerPeekSubtitle
    {
        get
        {
            if (!_lastPower.IsPlugged) return "Menggunakan baterai";
            // 98% or more while plugged in counts as full.
            return _lastPower.Percent >= 98 ? "Baterai penuh" : "Sedang mengisi daya";
        }
    }

    /// <summary>
    /// Compares the reading with the last one using PowerInfo's ==, and returns early if nothing
    /// changed. Otherwise it raises all battery properties. A peek is raised only when the
    /// plugged-in state flips, not for percent changes. Errors are logged and the previous reading
    /// is kept.
    /// </summary>
    private void PollPower()
    {
        try
        {
            var info = _power.Read();
            if (info == _lastPower)
            {
                return;
            }

            var previous = _lastPower.IsPlugged;
            _lastPower = info;
            OnPropertyChanged(nameof(HasBattery));
            OnPropertyChanged(nameof(BatteryPercent));
            OnPropertyChanged(nameof(BatteryText));
            OnPropertyChanged(nameof(IsCharging));
            OnPropertyChanged(nameof(BatteryProgress));
            OnPropertyChanged(nameof(BatteryStateText));
            OnPropertyChanged(nameof(PowerPeekSubtitle));

            if (_powerSeen && previous != info.IsPlugged)
            {
                PeekRequested?.Invoke(PeekKind.Power);
            }

            _powerSeen = true;
        }
        catch (Exception ex)
        {
            Log.Write("Power poll failed.", ex);
        }
    }

    /// <summary>
    /// SystemEvents may raise this off the UI thread, so the poll is queued on the captured
    /// dispatcher. Disposal is checked again inside, because Dispose can run before the queued
    /// callback.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (_disposed || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            if (!_disposed)
            {
                PollPower();
            }
        });
    }

    public string PomodoroTime => _pomodoro.TimeText;
    public string PomodoroPhaseLabel => _pomodoro.PhaseLabel;
    public double PomodoroProgress => _pomodoro.Progress;
    public string PomodoroSessions => _pomodoro.SessionsText;
    public string PomodoroStartLabel => _pomodoro.StartLabel;
    public bool PomodoroRunning => _pomodoro.IsRunning;
    public string PomodoroDuration => _pomodoro.DurationText;
    public bool PomodoroIsBreak => _pomodoro.Phase == PomodoroPhase.Break;

    public void TogglePomodoro() => _pomodoro.Toggle();
    public void ResetPomodoro() => _pomodoro.Reset();
    public void SkipPomodoro() => _pomodoro.Skip();

    private void RaisePomodoro()
    {
        OnPropertyChanged(nameof(PomodoroTime));
        OnPropertyChanged(nameof(PomodoroPhaseLabel));
        OnPropertyChanged(nameof(PomodoroProgress));
        OnPropertyChanged(nameof(PomodoroSessions));
        OnPropertyChanged(nameof(PomodoroStartLabel));
        OnPropertyChanged(nameof(PomodoroRunning));
        OnPropertyChanged(nameof(PomodoroDuration));
        OnPropertyChanged(nameof(PomodoroIsBreak));
    }

    /// <summary>
    /// The completed phase decides the text: finishing Focus announces a break, and finishing a
    /// break announces the next focus session. Nothing is sent when focus notifications are off.
    /// </summary>
    private void OnPomodoroCompleted(PomodoroPhase completed)
    {
        if (!_settings.Current.FocusNotifications) return;

        var title = completed == PomodoroPhase.Focus ? "Fokus selesai" : "Istirahat selesai";
        var message = completed == PomodoroPhase.Focus ? "Waktunya istirahat sejenak." : "Siap untuk sesi fokus berikutnya.";
        NotifyRequested?.Invoke(title, message);
    }

    public int WaterToday => _water.TodayMl;
    public string WaterAmount => _water.AmountText;
    public string WaterPercent => _water.PercentText;
    public double WaterProgress => _water.Progress;
    public string WaterRemaining => _water.RemainingText;
    public bool WaterGoalReached => _water.GoalReached;
    public IReadOnlyList<WaterDay> WaterDays => _water.LastWeek;
    public string WaterReminderText => $"Pengingat tiap {_settings.Current.WaterReminderMinutes} menit";

    /// <summary>
    /// With no argument, adds 250 ml.
    /// </summary>
    public void AddWater(int milliliters = 250) => _water.Add(milliliters);
    public void ResetWater() => _water.ResetToday();

    private void RaiseWater()
    {
        OnPropertyChanged(nameof(WaterToday));
        OnPropertyChanged(nameof(WaterAmount));
        OnPropertyChanged(nameof(WaterPercent));
        OnPropertyChanged(nameof(WaterProgress));
        OnPropertyChanged(nameof(WaterRemaining));
        OnPropertyChanged(nameof(WaterGoalReached));
        OnPropertyChanged(nameof(WaterDays));
        OnPropertyChanged(nameof(WaterReminderText));
    }

    /// <summary>
    /// Sent only when water notifications are enabled; the text includes today's total and the
    /// remaining text.
    /// </summary>
    private void OnWaterReminder()
    {
        if (_settings.Current.WaterNotifications)
        {
            NotifyRequested?.Invoke("Waktunya minum", $"Sudah {_water.TodayMl} ml hari ini. {_water.RemainingText}.");
        }
    }

    public bool HasShelfItems => _shelf.Items.Count > 0;
    public string ShelfCountText
    {
        get
        {
            var count = _shelf.Items.Count;
            // An empty shelf shows text instead of "0 item".
            return count == 0 ? "Kosong" : $"{count} item";
        }
    }

    public bool ShelfDropHover
    {
        get => _shelfDropHover;
        set => SetProperty(ref _shelfDropHover, value);
    }

    /// <summary>
    /// Returns the count reported by AddMany, and refreshes shelf properties only when the item
    /// count actually changed.
    /// </summary>
    public int AddShelfFiles(IEnumerable<string> paths)
    {
        var before = _shelf.Items.Count;
        var added = _shelf.AddMany(paths);
        if (_shelf.Items.Count != before)
        {
            RaiseShelf();
        }

        return added;
    }

    /// <summary>
    /// These synchronous wrappers discard the task.
    /// </summary>
    public void RemoveShelfItem(ShelfItem item) => _ = RemoveShelfItemAsync(item);

    public Task RemoveShelfItemAsync(ShelfItem item) => _shelf.RemoveAsync(item);

    public void ClearShelf() => _ = ClearShelfAsync();

    public Task ClearShelfAsync() => _shelf.ClearAsync();

    /// <summary>
    /// Opens directories in Explorer with the path quoted, and files with their default handler
    /// through shell execute. Launch failures are logged, not thrown.
    /// </summary>
    public void OpenShelfItem(ShelfItem item)
    {
        try
        {
            if (item.IsDirectory)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{item.Path}\"") { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Log.Write("Could not open shelf item.", ex);
        }
    }

    public void RevealShelfItem(ShelfItem item)
    {
        try
        {
            // For a file, /select opens the parent folder with the file highlighted. A directory
            // is opened directly.
            var args = item.IsDirectory ? $"\"{item.Path}\"" : $"/select,\"{item.Path}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("Could not reveal shelf item.", ex);
        }
    }

    /// <summary>
    /// Also raises ShelfClearingChanged on every shelf change, even when the clearing state is the
    /// same.
    /// </summary>
    private void RaiseShelf()
    {
        OnPropertyChanged(nameof(HasShelfItems));
        OnPropertyChanged(nameof(ShelfCountText));
        OnPropertyChanged(nameof(IsShelfClearing));
        OnPropertyChanged(nameof(CanClearShelf));
        OnPropertyChanged(nameof(ShelfStatus));
        ShelfClearingChanged?.Invoke(_shelf.IsClearing);
    }

    /// <summary>
    /// The three PeekIs flags are derived from this value, so they are raised only when it really
    /// changes.
    /// </summary>
    public PeekKind PeekKind
    {
        get => _peekKind;
        private set
        {
            if (SetProperty(ref _peekKind, value))
            {
                OnPropertyChanged(nameof(PeekIsVolume));
                OnPropertyChanged(nameof(PeekIsPower));
                OnPropertyChanged(nameof(PeekIsMedia));
            }
        }
    }

    public bool PeekIsVolume => PeekKind == PeekKind.Volume;
    public bool PeekIsPower => PeekKind == PeekKind.Power;
    public bool PeekIsMedia => PeekKind == PeekKind.Media;

    public string PeekTitle
    {
        get => _peekTitle;
        private set => SetProperty(ref _peekTitle, value);
    }

    public string PeekSubtitle
    {
        get => _peekSubtitle;
        private set => SetProperty(ref _peekSubtitle, value);
    }

    public string PeekValue
    {
        get => _peekValue;
        private set => SetProperty(ref _peekValue, value);
    }

    public double PeekProgress
    {
        get => _peekProgress;
        private set => SetProperty(ref _peekProgress, value);
    }

    public ImageSource? PeekArtwork
    {
        get => _peekArtwork;
        private set => SetProperty(ref _peekArtwork, value);
    }

    public bool PeekHasArtwork => _peekArtwork is not null;

    /// <summary>
    /// Snapshots the values for the chosen kind into the Peek properties. Afterwards, only media
    /// progress and artwork are kept live, by ApplyMedia. For example, a muted volume peek shows 0%
    /// with empty progress regardless of the stored level. Any other kind blanks the peek.
    /// </summary>
    public void FillPeek(PeekKind kind)
    {
        PeekKind = kind;
        switch (kind)
        {
            case PeekKind.Volume:
                PeekTitle = IsMuted ? "Bisu" : "Volume";
                PeekSubtitle = IsMuted ? "Suara dimatikan" : $"Level suara {_volumeValue}%";
                PeekValue = IsMuted ? "0%" : $"{_volumeValue}%";
                PeekProgress = IsMuted ? 0 : _volumeValue / 100.0;
                PeekArtwork = null;
                break;

            case PeekKind.Power:
                PeekTitle = BatteryStateText;
                PeekSubtitle = PowerPeekSubtitle;
                PeekValue = BatteryText;
                PeekProgress = BatteryProgress;
                PeekArtwork = null;
                break;

            case PeekKind.Media:
                PeekTitle = TrackTitle;
                PeekSubtitle = TrackArtist;
                PeekValue = TrackSource;
                PeekProgress = _track.Progress;
                PeekArtwork = _track.Artwork;
                break;

            default:
                PeekTitle = PeekSubtitle = PeekValue = string.Empty;
                PeekProgress = 0;
                PeekArtwork = null;
                break;
        }

        // Computed from _peekArtwork, so it needs an explicit notification.
        OnPropertyChanged(nameof(PeekHasArtwork));
        OnPropertyChanged(nameof(PeekVolumeGlyph));
        OnPropertyChanged(nameof(PeekPowerGlyph));
    }

    public string PeekVolumeGlyph => IsMuted ? "mute" : "volume";
    public string PeekPowerGlyph => _lastPower.IsPlugged ? "bolt" : "battery";

    /// <summary>
    /// Only a real change is saved and raises PinRequested.
    /// </summary>
    public bool IsPinned
    {
        get => _pinned;
        set
        {
            if (!SetProperty(ref _pinned, value))
            {
                return;
            }
            _settings.Current.PinOpen = value;
            _settings.Save();
            PinRequested?.Invoke(value);
        }
    }

    public void RequestView(IslandView view) => ViewRequested?.Invoke(view);
    public void Notify(string title, string message) => NotifyRequested?.Invoke(title, message);

    /// <summary>
    /// Can be called more than once; later calls return at once. Timers and the lyrics load stop
    /// first, then service events are detached before the services are disposed, so no handler runs
    /// against a disposed service.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _clockTimer.Stop();
        _volumeTimer.Stop();
        _powerTimer.Stop();
        _lyricsCts?.Cancel();
        _lyricsCts?.Dispose();

        _media.Changed -= ApplyMedia;
        _pomodoro.Updated -= RaisePomodoro;
        _pomodoro.Completed -= OnPomodoroCompleted;
        _water.Updated -= RaiseWater;
        _water.ReminderDue -= OnWaterReminder;
        _shelf.Changed -= RaiseShelf;
        _shelf.Dispose();
        _lyrics.Dispose();
        _pomodoro.Dispose();
        _water.Dispose();
        _media.Dispose();
        _audio.Dispose();
    }
}

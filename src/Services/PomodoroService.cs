/*
 * Runs a focus/break countdown against a wall-clock end time, checked every 250 ms, and alternates
 * phases automatically. The UI reads its text properties after the Updated event.
 */
using System.Windows;
using System.Windows.Threading;
using Meldevio.Infrastructure;namespace Meldevio.Services;
public sealed class PomodoroService:IDisposable
{private readonly SettingsStore _settings;private readonly DispatcherTimer _timer;private DateTimeOffset _endsAt;private double _durationSeconds;private bool _running;private TimeSpan _remaining;
/// <summary>
/// Durations are at least one minute, so a zero or negative setting still gives a 60-second phase.
/// </summary>
public PomodoroService(SettingsStore settings){_settings=settings;_durationSeconds=Math.Max(1,settings.Current.FocusMinutes)*60;Remaining=TimeSpan.FromSeconds(_durationSeconds);_timer=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(250)};_timer.Tick+=(_,_)=>Tick();}
public event Action? Updated;public event Action<PomodoroPhase>? Completed;
public PomodoroPhase Phase{get;private set;}public TimeSpan Remaining{get=>_remaining;private set=>_remaining=value<TimeSpan.Zero?TimeSpan.Zero:value;}public bool IsRunning=>_running;public int SessionsCompleted{get;private set;}
public string PhaseLabel=>Phase==PomodoroPhase.Focus?"Fokus":"Istirahat";
/// <summary>
/// Seconds are rounded up; for example, 61.2 s left shows as 62 s, which formats as "01:02".
/// </summary>
public string TimeText{get{var seconds=(int)Math.Ceiling(Remaining.TotalSeconds);return $"{seconds/60:00}:{seconds%60:00}";}}
public double Progress=>_durationSeconds<=0?1:Math.Clamp(Remaining.TotalSeconds/_durationSeconds,0,1);
public string SessionsText=>SessionsCompleted==0?"Belum ada sesi selesai":$"{SessionsCompleted} sesi selesai";
public string StartLabel=>IsRunning?"Jeda":"Mulai";
public string DurationText=>$"{(int)Math.Round(_durationSeconds/60)} menit";
/// <summary>
/// Pausing stores the time still left; resuming from zero first resets the current phase to its
/// full length.
/// </summary>
public void Toggle(){if(_running){Remaining=_endsAt-DateTimeOffset.Now;_running=false;}else{if(Remaining<=TimeSpan.Zero)ResetForPhase(Phase);_endsAt=DateTimeOffset.Now+Remaining;_running=true;}if(_running)_timer.Start();else _timer.Stop();Notify(true);}
public void Reset(){_running=false;_timer.Stop();ResetForPhase(Phase);Notify(true);}public void Skip(){MoveToNextPhase(Phase);if(_running)_endsAt=DateTimeOffset.Now+Remaining;Notify(true);}
/// <summary>
/// When the countdown reaches zero, the next phase starts running at once. Updated fires only when
/// the displayed whole second changes, not on every 250 ms tick.
/// </summary>
private void Tick(){try{if(!_running)return;Remaining=_endsAt-DateTimeOffset.Now;if(Remaining<=TimeSpan.Zero){var completed=Phase;if(completed==PomodoroPhase.Focus)SessionsCompleted++;_running=false;MoveToNextPhase(completed);Completed?.Invoke(completed);_endsAt=DateTimeOffset.Now+Remaining;_running=true;}var seconds=(int)Math.Ceiling(Remaining.TotalSeconds);if(seconds!=_lastShownSeconds){_lastShownSeconds=seconds;Notify(true);}}catch(Exception ex){Log.Write("Pomodoro tick failed.",ex);}}private int _lastShownSeconds=-1;
private void MoveToNextPhase(PomodoroPhase completed){Phase=completed==PomodoroPhase.Focus?PomodoroPhase.Break:PomodoroPhase.Focus;ResetForPhase(Phase);}
/// <summary>
/// Resetting _lastShownSeconds to -1 forces the next tick to notify.
/// </summary>
private void ResetForPhase(PomodoroPhase phase){var minutes=phase==PomodoroPhase.Focus?_settings.Current.FocusMinutes:_settings.Current.BreakMinutes;_durationSeconds=Math.Max(1,minutes)*60;Remaining=TimeSpan.FromSeconds(_durationSeconds);_lastShownSeconds=-1;}
private void Notify(bool force){if(force)Updated?.Invoke();}
public void Dispose(){_timer.Stop();}
}

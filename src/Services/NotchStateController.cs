/*
 * Tracks which view the notch overlay shows and which animation state it is in, using dispatcher
 * timers for hover dwell, auto-collapse, pop-up lifetime, retraction and reveal dwell. Callers
 * report pointer, drag, fullscreen, activity and settings events, and the controller raises
 * TransitionRequested with an increasing version number. The host must call Complete with that
 * version once the animation ends, because Complete is what moves transient states such as
 * Expanding, Collapsing, Retracting and Revealing to their settled states. Queued pop-ups wait in
 * a timestamped map until no hover, pin, drag or shelf clearing blocks them.
 */
using System.Windows.Threading;
using Meldevio.Models;
namespace Meldevio.Services;
public sealed class NotchStateController : IDisposable
{
/// <summary>
/// _version increases on every raised transition and on Dispose, so Complete can ignore reports
/// from superseded animations; _pending keeps only the latest enqueue time per pop-up kind.
/// </summary>
private readonly AppSettings _settings;private readonly DispatcherTimer _hoverTimer=new(){Interval=TimeSpan.FromMilliseconds(70)},_collapseTimer=new(),_peekTimer=new(){Interval=TimeSpan.FromMilliseconds(2400)};private readonly Dictionary<PeekKind,DateTimeOffset>_pending=[]; private IslandView _beforeDrag;private bool _disposed;private int _version,_completedVersion=-1;private bool _dismissedUntilLeave,_dragHover,_dropAccepted,_shelfClearing;private NotchState _baseState;private readonly DispatcherTimer _retractTimer=new(),_revealTimer=new();
/// <summary>
/// RevealPending counts as retracted because the overlay is still hidden while the reveal dwell
/// timer runs.
/// </summary>
public bool IsRetracted=>_baseState is NotchState.Retracting or NotchState.Hidden or NotchState.RevealPending;
public bool IsRevealing=>_baseState is NotchState.Revealing;
private bool _externalActive,_retractAfterCollapse,_interactionHeld;
private IslandView _revealDestination=IslandView.Idle;
/// <summary>
/// Pinned starts from the saved PinOpen setting; every timer tick handler is attached here and
/// detached in Dispose.
/// </summary>
private PeekKind _visiblePeek;public NotchStateController(AppSettings settings){_settings=settings;Pinned=settings.PinOpen;_hoverTimer.Tick+=HoverElapsed;_collapseTimer.Tick+=CollapseElapsed;_peekTimer.Tick+=PeekElapsed;_retractTimer.Tick+=RetractElapsed;_revealTimer.Tick+=RevealElapsed;}
public event Action<NotchTransition>? TransitionRequested;public event Action<PeekKind>? PeekShowing;
/// <summary>
/// Overlay flags take precedence over the stored base state in this order: fullscreen, dragging
/// (hover or armed), accepted drop, shelf clearing (only while on the shelf), then the base state;
/// the setter writes only the base state.
/// </summary>
public NotchState State{get=>FullscreenHidden?NotchState.FullscreenHidden:Dragging?_dragHover?NotchState.DragHover:NotchState.DragArmed:_dropAccepted?NotchState.DropAccepted:_shelfClearing&&View==IslandView.Shelf?NotchState.ShelfClearing:_baseState;private set=>_baseState=value;}
public IslandView View{get;private set;}=IslandView.Idle;public bool Hovered{get;private set;}public bool Pinned{get;private set;}public bool Dragging{get;private set;}public bool FullscreenHidden{get;private set;}
/// <summary>
/// When the default page is Idle but the overlay is pinned, it opens on Hub instead.
/// </summary>
public void Start()=>Navigate(_settings.DefaultPage==IslandView.Idle&&Pinned?IslandView.Hub:_settings.DefaultPage);
/// <summary>
/// While hidden, entering starts a reveal that lands on Hub; while a reveal is already running,
/// only its destination changes, unless a drag is taking it to the Shelf.
/// </summary>
public void PointerEnter(){if(_disposed||FullscreenHidden||_dismissedUntilLeave)return;Hovered=true;CancelRetraction();if(IsRetracted){Reveal(IslandView.Hub);return;}if(IsRevealing){if(!Dragging)_revealDestination=IslandView.Hub;return;}
// Entering over a pop-up turns it into the Hub; over Idle, it waits for the 70 ms hover timer
// before expanding.
_collapseTimer.Stop();if(View==IslandView.Peek){_peekTimer.Stop();Navigate(IslandView.Hub);}if(View!=IslandView.Idle)return;State=NotchState.Hovered;_hoverTimer.Stop();_hoverTimer.Start();}
/// <summary>
/// Leaving always clears the dismissal flag, so the next entry can expand again.
/// </summary>
public void PointerLeave(){_dismissedUntilLeave=false;Hovered=false;_hoverTimer.Stop();if(IsRetracted||IsRevealing)return;if(View==IslandView.Idle)State=NotchState.Resting;ScheduleCollapse();ScheduleRetract();}
/// <summary>
/// Collapse is only scheduled for an expanded, non-pop-up view with nothing holding it open.
/// </summary>
public void ScheduleCollapse(){_collapseTimer.Stop();if(_disposed||Pinned||Dragging||FullscreenHidden||Hovered||_interactionHeld||IsRetracted||IsRevealing||View is IslandView.Idle or IslandView.Peek)return;_collapseTimer.Interval=TimeSpan.FromMilliseconds(_settings.AutoCollapseDelayMs);_collapseTimer.Start();}
/// <summary>
/// Peek is never navigated to directly; it comes only from DrainPeek. While fullscreen-hidden, the
/// view is recorded without raising a transition.
/// </summary>
public void Navigate(IslandView view){if(_disposed||view==IslandView.Peek)return;if(view!=IslandView.Idle)_dismissedUntilLeave=false;_peekTimer.Stop();_hoverTimer.Stop();if(FullscreenHidden){View=view;return;}
CancelRetraction();if(IsRetracted||IsRevealing){Reveal(view);return;}Request(view);ScheduleCollapse();ScheduleRetract();}
/// <summary>
/// After a dismiss, PointerEnter is ignored until PointerLeave clears _dismissedUntilLeave. Pinning
/// is also turned off.
/// </summary>
public void Dismiss(){if(_disposed)return;_hoverTimer.Stop();_collapseTimer.Stop();_peekTimer.Stop();_pending.Clear();Hovered=Dragging=Pinned=false;_dropAccepted=_dragHover=false;_dismissedUntilLeave=true;if(FullscreenHidden)View=IslandView.Idle;else Request(IslandView.Idle);}
/// <summary>
/// Pinning from Idle or a pop-up opens the Hub; otherwise the current view is re-requested so its
/// state becomes Locked.
/// </summary>
public void SetPinned(bool pinned){Pinned=pinned;CancelRetraction();if(pinned)_collapseTimer.Stop();Navigate(pinned&&View is IslandView.Idle or IslandView.Peek?IslandView.Hub:View);}
/// <summary>
/// The view to restore after the drag never records Peek, so an ended drag does not return to an
/// expired pop-up.
/// </summary>
public void BeginDrag(){if(_disposed||FullscreenHidden||Dragging)return;_beforeDrag=View==IslandView.Peek?IslandView.Idle:View;Dragging=true;CancelRetraction();_dragHover=_dropAccepted=false;_hoverTimer.Stop();_peekTimer.Stop();_collapseTimer.Stop();if(IsRetracted||IsRevealing){Reveal(IslandView.Shelf);return;}Request(IslandView.Shelf);}
/// <summary>
/// An accepted drop stays on the shelf with DropAccepted showing until the next Request or Complete
/// clears it.
/// </summary>
public void EndDrag(bool accepted){if(!Dragging)return;Dragging=false;_dragHover=false;_dropAccepted=accepted;Navigate(accepted?IslandView.Shelf:_beforeDrag);}public void DragOver(bool accepted){if(Dragging)_dragHover=accepted;}
public void SetShelfClearing(bool clearing){_shelfClearing=clearing;}
/// <summary>
/// Pop-ups are refused while hidden, retracting or revealing, and a repeated enqueue of one kind
/// only refreshes its timestamp.
/// </summary>
public void EnqueuePeek(PeekKind kind){if(_disposed||kind==PeekKind.None||!PeekEnabled(kind)||FullscreenHidden||IsRetracted||IsRevealing)return;_pending[kind]=DateTimeOffset.UtcNow;
// If the same kind is already on screen, it is refreshed in place and its 2.4 s lifetime restarts;
// a different kind waits in the queue until the current pop-up expires.
if(View==IslandView.Peek&&State==NotchState.NotificationPeek){if(_visiblePeek==kind){_pending.Remove(kind);PeekShowing?.Invoke(kind);_peekTimer.Stop();_peekTimer.Start();}return;}DrainPeek();}
private bool PeekEnabled(PeekKind kind)=>kind switch{PeekKind.Volume=>_settings.VolumeNotifications,PeekKind.Power=>_settings.PowerNotifications,PeekKind.Media=>_settings.MediaNotifications,_=>false};
/// <summary>
/// Kinds are drained in Power, Volume, Media priority. An entry older than 8 seconds is removed but
/// not shown, so the loop moves on to the next kind.
/// </summary>
private bool DrainPeek(){if(_disposed||Pinned||Hovered||Dragging||FullscreenHidden||_shelfClearing)return false;foreach(var kind in new[]{PeekKind.Power,PeekKind.Volume,PeekKind.Media})if(_pending.Remove(kind,out var time)&&DateTimeOffset.UtcNow-time<=TimeSpan.FromSeconds(8)&&PeekEnabled(kind)){
 _visiblePeek=kind;PeekShowing?.Invoke(kind);_collapseTimer.Stop();Request(IslandView.Peek);_peekTimer.Start();return true;}return false;}
/// <summary>
/// Hiding collapses any drag back to its saved view and drops a visible pop-up. Un-hiding returns
/// to Idle unless pinned, in which case the stored view is restored.
/// </summary>
public void SetFullscreenHidden(bool hidden){if(_disposed||FullscreenHidden==hidden)return;FullscreenHidden=hidden;CancelRetraction();_revealTimer.Stop();_hoverTimer.Stop();_collapseTimer.Stop();_peekTimer.Stop();_pending.Clear();Hovered=false;_dropAccepted=false;if(hidden){if(Dragging){Dragging=false;View=_beforeDrag;}if(View==IslandView.Peek)View=IslandView.Idle;State=NotchState.FullscreenHidden;TransitionRequested?.Invoke(new(++_version,View,State));}else
Navigate(Pinned?View:IslandView.Idle);}
/// <summary>
/// The requested state follows the view: DragArmed while dragging, then NotificationPeek,
/// Collapsing for Idle, Locked when pinned, and otherwise Expanding.
/// </summary>
private void Request(IslandView view){if(State==NotchState.FullscreenHidden&&FullscreenHidden)return;View=view;if(view!=IslandView.Shelf)_dropAccepted=false;State=Dragging?NotchState.DragArmed:view==IslandView.Peek?NotchState.NotificationPeek:view==IslandView.Idle?NotchState.Collapsing:Pinned?NotchState.Locked:NotchState.Expanding;TransitionRequested?.Invoke(new(++_version,view,State));}
/// <summary>
/// Only the newest version counts, and only once, so a late or repeated completion cannot change
/// the state.
/// </summary>
public void Complete(int version){if(_disposed||version!=_version||version==_completedVersion||FullscreenHidden)return;_completedVersion=version;
if(_baseState==NotchState.Retracting){State=NotchState.Hidden;return;}
// A finished reveal settles at Resting and then requests any pending destination. A collapse that
// was started by RetractElapsed goes on to retract once it reaches Idle.
if(_baseState==NotchState.Revealing){State=NotchState.Resting;var destination=_revealDestination;if(destination!=IslandView.Idle)Request(destination);ScheduleCollapse();ScheduleRetract();return;}_dropAccepted=false;State=Dragging?NotchState.DragArmed:View==IslandView.Peek?NotchState.NotificationPeek:View==IslandView.Idle?NotchState.Resting:Pinned?NotchState.Locked:NotchState.Expanded;if(_retractAfterCollapse&&View==IslandView.Idle&&CanRetract)Retract();}
/// <summary>
/// Retraction needs adaptive auto-hide enabled and external activity, with no hover, pin, drag,
/// held interaction, shelf clearing or fullscreen.
/// </summary>
private bool CanRetract=>_settings.AdaptiveAutoHideEnabled&&_externalActive&&!_interactionHeld&&!Pinned&&!Hovered&&!Dragging&&!_shelfClearing&&!FullscreenHidden&&!_disposed;
public void SetExternalActivity(bool external){if(_disposed||_externalActive==external)return;_externalActive=external;if(external)ScheduleRetract();else CancelRetraction();}
public void HoldInteraction(bool held){_interactionHeld=held;if(held){CancelRetraction();_collapseTimer.Stop();return;}ScheduleCollapse();ScheduleRetract();}
public void ApplySettings(){CancelRetraction();if(!_settings.AdaptiveAutoHideEnabled&&(IsRetracted||IsRevealing)){Reveal(IslandView.Idle);return;}ScheduleRetract();}
private void CancelRetraction(){_retractTimer.Stop();_retractAfterCollapse=false;}
/// <summary>
/// A timer that is already running is not restarted, so repeated calls do not push the retraction
/// later.
/// </summary>
private void ScheduleRetract(){if(!CanRetract||IsRetracted||IsRevealing||_retractTimer.IsEnabled)return;_retractTimer.Interval=TimeSpan.FromMilliseconds(_settings.RetractDelayMs);_retractTimer.Start();}
/// <summary>
/// The state is checked again at fire time, because conditions may have changed since scheduling.
/// </summary>
private void RetractElapsed(object? _,EventArgs e){_retractTimer.Stop();if(!CanRetract)return;_pending.Clear();_peekTimer.Stop();_hoverTimer.Stop();_collapseTimer.Stop();
 // An expanded view is collapsed first; Complete then finishes the retraction when it sees
 // _retractAfterCollapse.
 if(View!=IslandView.Idle){_retractAfterCollapse=true;Request(IslandView.Idle);return;}
 // A collapse already in flight just gets marked so that Complete retracts after it.
 if(_baseState==NotchState.Collapsing){_retractAfterCollapse=true;return;}Retract();}
private void Retract(){_retractAfterCollapse=false;State=NotchState.Retracting;TransitionRequested?.Invoke(new(++_version,IslandView.Idle,State));}
/// <summary>
/// Pointer dwell in the reveal zone works only from Hidden; leaving before RevealDwellMs elapses
/// returns to Hidden.
/// </summary>
public void ObserveRevealZone(bool inside){if(_disposed||FullscreenHidden||!_settings.AdaptiveAutoHideEnabled)return;if(inside&&_baseState==NotchState.Hidden){State=NotchState.RevealPending;_revealTimer.Interval=TimeSpan.FromMilliseconds(_settings.RevealDwellMs);_revealTimer.Start();}else if(!inside&&_baseState==NotchState.RevealPending){_revealTimer.Stop();State=NotchState.Hidden;}}
private void RevealElapsed(object? _,EventArgs e){_revealTimer.Stop();if(_baseState==NotchState.RevealPending&&!FullscreenHidden)Reveal(IslandView.Idle);}
/// <summary>
/// Repeated calls during a reveal only update the destination; the overlay always first reveals to
/// Idle, and Complete then navigates to the destination.
/// </summary>
private void Reveal(IslandView destination){_revealDestination=destination;CancelRetraction();_revealTimer.Stop();if(IsRevealing)return;View=IslandView.Idle;State=NotchState.Revealing;TransitionRequested?.Invoke(new(++_version,View,NotchState.Revealing));}
/// <summary>
/// A collapse or pop-up expiry first tries to show the next queued pop-up and falls back to Idle
/// only when none is shown.
/// </summary>
private void HoverElapsed(object? _,EventArgs e){_hoverTimer.Stop();if(Hovered)Navigate(IslandView.Hub);}private void CollapseElapsed(object? _,EventArgs e){_collapseTimer.Stop();if(!Pinned&&!Hovered&&!Dragging&&!FullscreenHidden&&!DrainPeek())Navigate(IslandView.Idle);}private void PeekElapsed(object? _,EventArgs e){_peekTimer.Stop();if(!DrainPeek())Navigate(IslandView.Idle);}
/// <summary>
/// Incrementing _version makes any later Complete call from an animation already in progress
/// ignored.
/// </summary>
public void Dispose(){_disposed=true;_version++;_retractTimer.Stop();_revealTimer.Stop();_retractTimer.Tick-=RetractElapsed;_revealTimer.Tick-=RevealElapsed;_hoverTimer.Stop();_collapseTimer.Stop();_peekTimer.Stop();_hoverTimer.Tick-=HoverElapsed;_collapseTimer.Tick-=CollapseElapsed;_peekTimer.Tick-=PeekElapsed;_pending.Clear();TransitionRequested=null;PeekShowing=null;}
}

/*
 * Hosts the notch window and connects the view model, the NotchStateController and the
 * NotchAnimationController. Pointer, drag, wheel, click, settings, display and desktop events
 * become calls on the state controller. Its TransitionRequested event comes back into
 * ApplyTransition, which updates the header, the navigation styling and the published height, then
 * passes the page to the animation controller. The animation's completion callback reports the
 * version back through Complete. A native message hook and a window region rebuilt after each
 * layout keep the window non-activating and limit hit testing to the island and navigation bar.
 * While the startup animation runs, transitions are held back and most input is ignored until
 * Window_Loaded finishes or AbortStartup cancels it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Meldevio.Infrastructure; using Meldevio.Controls; using Meldevio.Models; using Meldevio.Services; using Meldevio.Views; using Meldevio.Interop; using Meldevio.ViewModels;

namespace Meldevio;

public partial class MainWindow:Window
{
/// <summary>
/// Standard Win32 values: WM_MOUSEACTIVATE, WM_WINDOWPOSCHANGED, WM_STYLECHANGED, the MA_NOACTIVATE
/// reply and RGN_OR for CombineRgn.
/// </summary>
private const int WMMouseActivate=0x21,WMWindowPosChanged=0x47,WMStyleChanged=0x7D,MouseActivateNoActivate=3,RgnOr=2;
private readonly MainViewModel _viewModel;
private readonly NotchStateController _state;
private readonly NotchAnimationController _animation;
/// <summary>
/// GetView creates pages lazily and caches them here, so each page control is built once per window
/// and reused by every later transition.
/// </summary>
private readonly Dictionary<IslandView,UserControl> _views=new();
/// <summary>
/// Buttons are keyed by page so ApplyTransition can restyle the active one.
/// </summary>
private readonly Dictionary<IslandView,Button> _navigation=new();
/// <summary>
/// A grace period before a leave is confirmed; PointerEnter stops it, so a brief exit and re-entry
/// within 100 ms produces no leave.
/// </summary>
private readonly DispatcherTimer _leaveTimer=new(){Interval=TimeSpan.FromMilliseconds(100)};
private DesktopEnvironmentService? _desktop;
private HwndSource? _source;
private nint _hwnd;
private bool _closed;
/// <summary>
/// Reentrancy guard, because DesktopSpaceReservation.PositionChanged calls RepositionWindow and can
/// fire while an update is already running.
/// </summary>
private bool _repositioning;
private readonly Func<Point?> _screenPointer;
/// <summary>
/// The last applied scale, speed and motion flag; ApplySettings compares against them to decide
/// whether the current page must be re-navigated.
/// </summary>
private double _appliedScale;
private double _appliedSpeed;
private bool _appliedMotion;
/// <summary>
/// Sets the wheel order, the navigation button order and the order in which PrimeView preloads
/// pages.
/// </summary>
private static readonly IslandView[] Carousel={IslandView.Hub,IslandView.Player,IslandView.Lyrics,IslandView.Focus,IslandView.Water,IslandView.Shelf};
public double SurfaceHeight{get;private set;}=34;
public event Action<string>? ScreenSpaceWarning;
public event Action<double>? SurfaceHeightChanged;
/// <summary>
/// Every drag event increments this; a queued DragLeave handler ends the drag only if no later drag
/// event has changed it.
/// </summary>
private int _dragLeaveVersion;
/// <summary>
/// While retracted the window is click-through and gets no mouse events, so this timer polls the
/// cursor instead.
/// </summary>
private readonly DispatcherTimer _edgeTimer=new(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(80)};
private readonly bool _playStartup;
private readonly bool _manageDesktopSpace;
private bool _introActive;
private bool _introStarted;
private bool _introAborted;
/// <summary>
/// Only the latest transition requested during the intro is kept; it is replayed when the intro
/// ends normally.
/// </summary>
private NotchTransition? _deferredTransition;
private DesktopSpaceReservation? _desktopSpace;
/// <summary>
/// Raises the warning once per failure; it resets after a successful registration or when the
/// reservation is turned off.
/// </summary>
private bool _spaceWarningShown;
private void PublishSurfaceHeight()
{
// Example: Peek at scale 1.5 publishes 76 × 1.5 = 114.
double height=_state.FullscreenHidden?0:_state.IsRetracted?2:SpecFor(_state.View).Height*NotchScale.ScaleY;
// Differences under 0.1 are treated as rounding, so listeners are not notified for them.
if(Math.Abs(SurfaceHeight-height)<.1)return;
SurfaceHeight=height;
SurfaceHeightChanged?.Invoke(height);
}
private void PointerEnter(object sender,MouseEventArgs e)
{
if(_introActive)return;
_leaveTimer.Stop();
ReconcilePointer();
}
/// <summary>
/// The leave is not reported at once; restarting the timer resets the 100 ms interval, and
/// LeaveElapsed then rechecks the real cursor.
/// </summary>
private void PointerLeave(object sender,MouseEventArgs e){_leaveTimer.Stop();_leaveTimer.Start();}
private void LeaveElapsed(object? sender,EventArgs e)
{
_leaveTimer.Stop();
ReconcilePointer(forceLeave:true);
}
/// <summary>
/// Hit-tests the real cursor rather than trusting WPF enter/leave events, and calls the state only
/// on a change; forceLeave sends a leave even when the state is not hovered.
/// </summary>
private void ReconcilePointer(bool forceLeave=false)
{
// Retracted and revealing presentations are driven by edge observation, not by hover.
if(_closed||_introActive||!IsVisible||!IsLoaded||_state.IsRetracted||_state.IsRevealing)return;
var cursor=_screenPointer();
if(cursor is null)
{
if(forceLeave)_state.PointerLeave();//No native coordinate is not evidence that a hover surface is still occupied.
return;
}
// The cursor is in screen pixels; PointFromScreen converts it to Root's device-independent
// coordinates so it can be compared with the transformed bounds.
Point local=Root.PointFromScreen(cursor.Value);
Rect island=IslandHost.TransformToAncestor(Root).TransformBounds(new Rect(IslandHost.RenderSize));
bool occupied=island.Contains(local);
// The navigation bar counts only while it is visible, not faded out and hit-testable.
if(!occupied&&DotsBar.Visibility==Visibility.Visible&&DotsBar.Opacity>.01&&DotsBar.IsHitTestVisible)
{
Rect bar=DotsBar.TransformToAncestor(Root).TransformBounds(new Rect(DotsBar.RenderSize));
// Stretches the bar's rectangle up to the island's bottom so the gap between them stays occupied.
// Example: island bottom 242 and bar top 250 add an 8-unit strip.
bar.Union(new Rect(bar.Left,island.Bottom,bar.Width,Math.Max(0,bar.Top-island.Bottom)));
occupied=bar.Contains(local);
}
if(occupied&&!_state.Hovered)_state.PointerEnter();
else if(!occupied&&(_state.Hovered||forceLeave))_state.PointerLeave();
}
private void Window_DragEnter(object sender,DragEventArgs e)
{
// A file drag cancels the intro and restores the page so the shelf can respond.
if(_introActive)AbortStartup(true);
_dragLeaveVersion++;
if(Accepts(e))
{
_state.BeginDrag();
_state.DragOver(true);
_viewModel.ShelfDropHover=true;
}
e.Effects=Accepts(e)?DragDropEffects.Copy:DragDropEffects.None;
e.Handled=true;
}
private void Window_DragOver(object sender,DragEventArgs e)
{
_dragLeaveVersion++;
_state.DragOver(Accepts(e));
e.Effects=Accepts(e)?DragDropEffects.Copy:DragDropEffects.None;
e.Handled=true;
}
private void Window_DragLeave(object sender,DragEventArgs e)
{
// Leaving one element is often followed by DragEnter or DragOver on another. Deferring the release
// to Background priority lets those events change the version first, which cancels this leave.
int version=++_dragLeaveVersion;
Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>
{
//Internal containers do not own pointer availability. Only the window edge or a drop can release the drag lock.
if(_closed||version!=_dragLeaveVersion)return;
_viewModel.ShelfDropHover=false;
_state.EndDrag(false);
}));
e.Handled=true;
}
private void Window_Drop(object sender,DragEventArgs e)
{
_dragLeaveVersion++;
_viewModel.ShelfDropHover=false;
// The count of files actually added decides the effect and the outcome passed to EndDrag; missing
// file data counts as zero.
int added=Accepts(e)&&e.Data.GetData(DataFormats.FileDrop) is string[] files?_viewModel.AddShelfFiles(files):0;
e.Effects=added>0?DragDropEffects.Copy:DragDropEffects.None;
_state.EndDrag(added>0);
if(added==0)_viewModel.Notify("Shelf","Tidak ada file baru ditambahkan. Periksa duplikat, akses file, atau batas 12 item.");
e.Handled=true;
}
public MainWindow(MainViewModel viewModel,Func<Point?>? screenPointer=null,bool playStartup=false,bool manageDesktopSpace=false)
{
_viewModel=viewModel;
// The intro plays only if the caller asks for it and the setting allows it.
_playStartup=playStartup&&viewModel.Settings.Current.ShowStartupAnimation;
_manageDesktopSpace=manageDesktopSpace;
_introActive=_playStartup;
// The default source reads GetCursorPos in screen pixels and yields null if that call fails;
// callers may inject another source.
_screenPointer=screenPointer??(()=>NativeMethods.GetCursorPos(out var p)?new Point(p.X,p.Y):null);
DataContext=viewModel;
InitializeComponent();
_state=new NotchStateController(viewModel.Settings.Current);
// Kept invisible until the intro takes over, so the docked notch does not flash first.
if(_playStartup)Opacity=0;
// Created after InitializeComponent because it needs the named XAML elements.
_animation=new NotchAnimationController(this,IslandHost,Notch,ContentHost,ContentSlide,ContentScale,DotsBar,DotsSlide,UpdateWindowRegion,ContentStage,OutgoingContent,OutgoingSlide);
_animation.SetEdgeElement(Stack);
_edgeTimer.Tick+=ObserveEdge;
_state.TransitionRequested+=ApplyTransition;
_state.PeekShowing+=viewModel.FillPeek;
viewModel.PeekRequested+=_state.EnqueuePeek;
viewModel.ViewRequested+=OpenView;
viewModel.PinRequested+=_state.SetPinned;
viewModel.Settings.Changed+=ApplySettings;
viewModel.ShelfClearingChanged+=_state.SetShelfClearing;
SystemParameters.StaticPropertyChanged+=SystemSettingChanged;
_leaveTimer.Tick+=LeaveElapsed;
IslandHost.SizeChanged+=RegionChanged;DotsBar.SizeChanged+=RegionChanged;
Stack.MouseEnter+=PointerEnter;Stack.MouseLeave+=PointerLeave;
SourceInitialized+=SourceReady;
DpiChanged+=OnDpiChanged;
Closed+=WindowClosed;
}
public void OpenView(IslandView view)
{
AbortStartup();
if(view==IslandView.Idle){Dismiss();return;}
_state.Navigate(view);
}
/// <summary>
/// Incrementing the drag version drops any queued DragLeave, and pin and drop-hover flags are
/// cleared before the state is dismissed.
/// </summary>
public void Dismiss()
{
AbortStartup();
_dragLeaveVersion++;
_leaveTimer.Stop();
_viewModel.IsPinned=false;
_viewModel.ShelfDropHover=false;
_state.Dismiss();
}

private void SourceReady(object? sender,EventArgs e)
{
_hwnd=new WindowInteropHelper(this).Handle;
_source=HwndSource.FromHwnd(_hwnd);
_source?.AddHook(WindowMessage);
// Applied once the handle exists; WindowMessage reapplies it whenever the position or style
// changes.
WindowStyler.MakeOverlay(_hwnd);
if(_introActive)WindowStyler.SetClickThrough(_hwnd,true);
_desktop=new DesktopEnvironmentService(Dispatcher);
_desktop.Changed+=RefreshDesktop;
_desktop.DisplaysChanged+=DisplayChanged;
// The first ApplySettings waits for the handle because repositioning and fullscreen detection both
// need _hwnd.
ApplySettings();
}
private nint WindowMessage(nint hwnd,int message,nint wParam,nint lParam,ref bool handled)
{
// Answering MA_NOACTIVATE keeps clicks from activating this window and taking focus from the
// foreground application.
if(message==WMMouseActivate){handled=true;return MouseActivateNoActivate;}
if(message is WMWindowPosChanged or WMStyleChanged)WindowStyler.MakeOverlay(hwnd);
return nint.Zero;
}
private async void Window_Loaded(object sender,RoutedEventArgs e)
{
BuildNavigation();
// Yields until layout settles at ContextIdle so the window has a size before positioning; the
// window may have closed, or the intro been aborted, during the wait.
await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ContextIdle);
if(_closed||_introAborted)return;
RepositionWindow();
if(_playStartup&&!_introAborted&&!_state.FullscreenHidden&&MotionPolicy.Enabled)
{
var screen=WindowStyler.ResolveScreen(_viewModel.Settings.Current.MonitorDeviceName);
// DPI is clamped to at least 96; for example, 144 DPI gives a scale of 1.5, used to convert device
// pixels to DIPs.
double deviceScale=Math.Max(96,NativeMethods.GetDpiForWindow(_hwnd))/96d;
double dock=Top;
// The starting point is the screen's vertical midpoint in DIPs raised by 119 scaled units; dock is
// the normal docked Top.
double center=((screen.Bounds.Top+screen.Bounds.Height/2d)/deviceScale)-119*NotchScale.ScaleY;
// Set before awaiting so RepositionWindow leaves the geometry to the animation.
_introStarted=true;
try
{
var welcome=new StartupView();
await welcome.PrepareAsync();
if(_closed||_introAborted)return;
await _animation.PlayStartupAsync(welcome,GetView(IslandView.Idle),center,dock);
}
catch(OperationCanceledException){}
catch(Exception ex){_animation.Cancel();Meldevio.Infrastructure.Log.Write("Startup motion recovered to the dock.",ex);}
finally{_introActive=_introStarted=false;}
if(_closed||_introAborted)return;
}
_introActive=false;Opacity=1;
// Either the last deferred transition is replayed or the state controller starts normally.
var transition=_deferredTransition;if(transition is not null){_deferredTransition=null;ApplyTransition(transition.Value);}else _state.Start();
RepositionWindow();//A deferred shelf or fullscreen state may require closed-presentation geometry before the first frame.
RefreshFullscreen();
// Preloads carousel pages one per ContextIdle turn, each call queueing the next, so input and
// rendering run between page creations.
PrimeView(0);
}
/// <summary>
/// Cancelling discards any deferred transition, so restorePage asks the state to start again and
/// present a page.
/// </summary>
private void AbortStartup(bool restorePage=false)
{
if(!_introActive)return;
_introAborted=true;_introActive=_introStarted=false;_deferredTransition=null;
_animation.Cancel();Opacity=1;
RepositionWindow();
if(restorePage)_state.Start();
}
private void PrimeView(int index)
{
if(index>=Carousel.Length||_closed)return;
Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,new Action(()=>
{
if(_closed)return;
GetView(Carousel[index]);
PrimeView(index+1);
}));
}
private void ApplySettings()
{
if(_closed)return;//The settings window can close while the final change event is still queued. A closed view must not create native notch presentation elements.
var settings=_viewModel.Settings.Current;
MotionPolicy.ReducedMotion=settings.ReducedMotion;
MotionPolicy.Speed=settings.AnimationSpeed;
// A settings change once the intro animation has begun cancels it.
if(_introStarted)AbortStartup(true);
Topmost=settings.AlwaysOnTop;_viewModel.ApplySettings();RepositionWindow();RefreshFullscreen();_state.ApplySettings();
// Example: changing NotchScale from 1 to 1.25 re-navigates to the current page so the new size is
// animated; a transient Peek is replaced by Idle.
if(IsLoaded&&(_appliedScale!=settings.NotchScale||_appliedMotion!=MotionPolicy.Enabled||_appliedSpeed!=settings.AnimationSpeed))_state.Navigate(_state.View==IslandView.Peek?IslandView.Idle:_state.View);
_appliedScale=settings.NotchScale;_appliedMotion=MotionPolicy.Enabled;_appliedSpeed=settings.AnimationSpeed;
}
/// <summary>
/// Queued rather than run inline; ApplySettings then compares MotionPolicy.Enabled with the last
/// applied value.
/// </summary>
private void SystemSettingChanged(object? sender,PropertyChangedEventArgs e){if(e.PropertyName==nameof(SystemParameters.ClientAreaAnimation)&&!_closed)Dispatcher.BeginInvoke(ApplySettings);}
/// <summary>
/// DpiChanged also bubbles from child elements, so only the window's own event counts;
/// repositioning waits for Loaded priority, after the DPI layout pass.
/// </summary>
private void OnDpiChanged(object sender,DpiChangedEventArgs e){if(!ReferenceEquals(e.OriginalSource,this))return;if(_introStarted)AbortStartup(true);if(!_closed)Dispatcher.BeginInvoke(DispatcherPriority.Loaded,RepositionWindow);}
private void DisplayChanged(){if(_introStarted)AbortStartup(true);RepositionWindow();}
private void RepositionWindow()
{
if(_closed||_hwnd==nint.Zero||_repositioning)return;
if(_introStarted)return;//The startup animation owns every intermediate size and position. A concurrent reposition would create a premature silhouette and interrupt its clip.
_repositioning=true;
try
{
var settings=_viewModel.Settings.Current;var screen=WindowStyler.ResolveScreen(settings.MonitorDeviceName);double deviceScale=Math.Max(96,NativeMethods.GetDpiForWindow(_hwnd))/96d;
// Caps the scale so 680 scaled units fit the screen. Example: a 1280-pixel screen at 1.5 is about
// 853 DIPs, 853/680 ≈ 1.25, so a setting of 1.5 becomes 1.25.
double scale=Math.Min(settings.NotchScale,screen.Bounds.Width/deviceScale/680);
NotchScale.ScaleX=NotchScale.ScaleY=scale;
PublishSurfaceHeight();
// The window is 800 × 340 scaled units but never wider than the screen.
Width=Math.Min(800*scale,screen.Bounds.Width/deviceScale);Height=340*scale;
// Space is reserved only when the caller manages it, the setting is on and adaptive auto-hide is
// off; otherwise any reservation is released.
if(_manageDesktopSpace&&settings.ReserveScreenSpace&&!settings.AdaptiveAutoHideEnabled)
{
if(_desktopSpace is null)
{
_desktopSpace=new DesktopSpaceReservation();
_desktopSpace.PositionChanged+=RepositionWindow;
}
// Example: 34 × 1.25 × 1.5 = 63.75, rounded up to 64 device pixels.
_desktopSpace.Update(screen.Bounds,(int)Math.Ceiling(34*scale*deviceScale));//The reservation covers the idle notch height at the current scale.
if(_desktopSpace.IsRegistered)
{
_spaceWarningShown=false;
}
else if(!_spaceWarningShown)
{
_spaceWarningShown=true;
ScreenSpaceWarning?.Invoke("Windows belum menyediakan ruang atas untuk NILO. Pastikan Explorer/taskbar berjalan. NILO tetap di tepi atas; penyesuaian jendela belum aktif.");//The visual island remains usable even when Windows rejects the appbar. The message explains why other windows may overlap the island.
}
}
else
{
_desktopSpace?.Dispose();_desktopSpace=null;_spaceWarningShown=false;
}
// A registered reservation supplies the docking top; otherwise the window sits at the screen's top
// edge.
WindowStyler.PositionTopCenter(_hwnd,Width,Height,settings.MonitorDeviceName,settings.AlwaysOnTop,_desktopSpace?.IsRegistered==true?_desktopSpace.Top:screen.Bounds.Top);
UpdateWindowRegion();
}
finally{_repositioning=false;}
}
private void RefreshFullscreen()
{
if(_closed||_hwnd==nint.Zero)return;
_state.SetFullscreenHidden(_viewModel.Settings.Current.HideInFullscreen&&DesktopEnvironmentService.IsFullscreen(_hwnd,_viewModel.Settings.Current.MonitorDeviceName));
}
private void RefreshDesktop()
{
RefreshFullscreen();
// External foreground activity is not reported during the intro.
if(!_introActive)_state.SetExternalActivity(DesktopEnvironmentService.IsExternalForeground());
if(!_state.FullscreenHidden)RepositionWindow();
}public void HoldDesktopInteraction(bool held)=>_state.HoldInteraction(held);

/// <summary>
/// The reveal zone is a strip 4 pixels tall at the monitor's top, centered, RevealZoneWidth DIPs
/// wide in device pixels. Example: width 300 at 1.5 on a 1920-wide screen spans 735 to 1185.
/// </summary>
private void ObserveEdge(object? sender,EventArgs e)
{
// The timer stops itself when closed or hidden for fullscreen.
if(_closed||_state.FullscreenHidden){_edgeTimer.Stop();return;}
var cursor=_screenPointer();
if(cursor is null){_state.ObserveRevealZone(false);return;}
var screen=WindowStyler.ResolveScreen(_viewModel.Settings.Current.MonitorDeviceName);
double width=_viewModel.Settings.Current.RevealZoneWidth*Math.Max(96,NativeMethods.GetDpiForWindow(_hwnd))/96d;double center=screen.Bounds.Left+screen.Bounds.Width/2d;
_state.ObserveRevealZone(cursor.Value.X>=center-width/2&&cursor.Value.X<=center+width/2&&cursor.Value.Y>=screen.Bounds.Top&&cursor.Value.Y<screen.Bounds.Top+4);
}
private void SyncEdgeObservation()
{
//The edge is observed only while the hidden presentation can recover; it cannot unhide a user-owned fullscreen surface.
bool observable=_state.IsRetracted&&!_state.IsRevealing;
// While retracted and not revealing, clicks pass through the window; the region is rebuilt to
// match.
WindowStyler.SetClickThrough(_hwnd,observable);
if(observable&&!_state.FullscreenHidden)_edgeTimer.Start();else _edgeTimer.Stop();
UpdateWindowRegion();
}
private void ApplyTransition(NotchTransition transition)
{
if(_closed)return;
PublishSurfaceHeight();
// Fullscreen hiding cancels the intro, stops both timers and the animation, and hides the window
// without a transition.
if(transition.State==NotchState.FullscreenHidden)
{
AbortStartup();
_leaveTimer.Stop();_edgeTimer.Stop();_animation.Cancel();_viewModel.ShelfDropHover=false;Visibility=Visibility.Hidden;
return;
}
if(_introActive)
{
_deferredTransition=transition;
return;
}
Visibility=Visibility.Visible;
if(transition.State is NotchState.Retracting or NotchState.Revealing)
{
SyncEdgeObservation();
// Edge transitions slide the whole stack; completion passes the version back to Complete before
// edge observation is resynced.
_animation.TransitionEdge(transition.State==NotchState.Retracting,transition,_viewModel.Settings.Current.ShowHiddenIndicator,version=>
{
_state.Complete(version);
SyncEdgeObservation();
if(!_state.IsRetracted)ReconcilePointer();//A cursor held below the silhouette while the edge slides in has no mouse movement after the reveal completes.
});
return;
}
SyncEdgeObservation();
// Idle and Peek show no header or navigation row.
bool overview=transition.View is IslandView.Idle or IslandView.Peek;
HeaderRow.Height=new GridLength(overview?0:26);
NavigationRow.Height=new GridLength(overview?0:38);
PanelHeader.Visibility=overview?Visibility.Collapsed:Visibility.Visible;
// Any other view falls back to the Shelf label; for Idle and Peek the header is collapsed anyway.
PageLabel.Text=transition.View switch
{
IslandView.Hub=>"Ringkasan",
IslandView.Player=>"Pemutar",
IslandView.Lyrics=>"Lirik",
IslandView.Focus=>"Fokus",
IslandView.Water=>"Air",
_=>"Shelf"
};
foreach(var pair in _navigation)
{
pair.Value.Background=(Brush)FindResource(pair.Key==transition.View?"AccentSubtleBrush":"SurfaceBrush");
pair.Value.Foreground=(Brush)FindResource(pair.Key==transition.View?"AccentBrush":"MistBrush");
}
// GetView is passed as a factory, so the page is created only when the animation needs it;
// completion rechecks the pointer because the layout changed under a cursor that may not move.
_animation.Transition(SpecFor(transition.View),transition,()=>GetView(transition.View),version=>{_state.Complete(version);SyncEdgeObservation();ReconcilePointer();});
UpdateWindowRegion();
}
/// <summary>
/// All full pages share one spec, so moving between them keeps the silhouette size.
/// </summary>
public static NotchSpec SpecFor(IslandView view)=>view switch{IslandView.Idle=>new(198,34,12),IslandView.Peek=>new(362,76,17),_=>new(602,242,22)};
private UserControl GetView(IslandView view)
{
if(_views.TryGetValue(view,out var cached))return cached;
// Peek and any unlisted view map to PeekView.
UserControl value=view switch{IslandView.Idle=>new IdleView(),IslandView.Hub=>new HubView(),IslandView.Player=>new PlayerView(),IslandView.Lyrics=>new LyricsView(),IslandView.Focus=>new FocusView(),IslandView.Water=>new WaterView(),IslandView.Shelf=>new ShelfView(),_=>new PeekView()};
_views[view]=value;return value;
}
private void BuildNavigation()
{
foreach(IslandView view in Carousel)
{
var (label,resource)=view switch{IslandView.Hub=>("Ringkasan","IconHub"),IslandView.Player=>("Pemutar","IconMusic"),IslandView.Lyrics=>("Lirik","IconLyrics"),IslandView.Focus=>("Fokus","IconClock"),IslandView.Water=>("Air","IconDrop"),_=>("Shelf","IconFolder")};
var button=new Button{Width=32,Height=28,Margin=new(2,0,2,0),ToolTip=label,Style=(Style)FindResource("IconButton")};
System.Windows.Automation.AutomationProperties.SetName(button,label);
var icon=new Path{Data=(Geometry)FindResource(resource),Style=(Style)FindResource("StrokeIcon"),Width=14,Height=14};
// The stroke follows the button's Foreground, so restyling in ApplyTransition recolors the icon.
icon.SetBinding(Shape.StrokeProperty,new System.Windows.Data.Binding("Foreground"){Source=button});
button.Content=icon;button.Click+=(_,_)=>_state.Navigate(view);
DotsPanel.Children.Add(button);_navigation[view]=button;
}
}

/// <summary>
/// A click opens Hub only from Idle; on other pages clicks are left to the page's controls.
/// </summary>
private void Island_MouseLeftButtonUp(object sender,MouseButtonEventArgs e){if(_introActive)return;if(_state.View==IslandView.Idle)_state.Navigate(IslandView.Hub);}
private void Island_MouseWheel(object sender,MouseWheelEventArgs e)
{
if(_introActive)return;
//Interior sliders and scrollers own wheel movement.
for(DependencyObject? source=e.OriginalSource as DependencyObject;source is not null&&!ReferenceEquals(source,IslandHost);source=VisualTreeHelper.GetParent(source))if(source is Slider or ScrollViewer)return;
// Wheel up goes back, wheel down goes forward, wrapping around. Idle and Peek are not in the
// carousel, so their -1 becomes 0: down from Idle gives (0+1+6)%6 = 1, Player; up gives 5, Shelf.
int index=Array.IndexOf(Carousel,_state.View);int delta=e.Delta>0?-1:1;
index=(Math.Max(index,0)+delta+Carousel.Length)%Carousel.Length;
_state.Navigate(Carousel[index]);e.Handled=true;
}
private static bool Accepts(DragEventArgs e)=>e.Data.GetDataPresent(DataFormats.FileDrop)&&e.AllowedEffects.HasFlag(DragDropEffects.Copy);
private void RegionChanged(object sender,SizeChangedEventArgs e)=>UpdateWindowRegion();
private void UpdateWindowRegion()
{
if(_closed||_hwnd==nint.Zero||!IsLoaded||IslandHost.ActualWidth<4)return;//A collapsed host reports 0x0; the region is rebuilt at the next layout pass.
if(_introStarted)WindowStyler.SetClickThrough(_hwnd,true);//Keep the window click-through while the startup animation runs.
double radius=Notch.CornerRadius;
// The clip is the union of the full rounded island and a top band rounded with the top corner
// radius, matching the native region built below.
GeometryGroup geometry=new(){FillRule=FillRule.Nonzero};geometry.Children.Add(new RectangleGeometry(new(IslandHost.RenderSize),radius,radius));geometry.Children.Add(new RectangleGeometry(new(0,0,IslandHost.ActualWidth,Math.Min(radius+Notch.TopCornerRadius,IslandHost.ActualHeight)),Notch.TopCornerRadius,Notch.TopCornerRadius));geometry.Freeze();IslandHost.Clip=geometry;
double deviceScale=Math.Max(96,NativeMethods.GetDpiForWindow(_hwnd))/96d;
var bounds=IslandHost.TransformToAncestor(Root).TransformBounds(new Rect(IslandHost.RenderSize));
// Floor on the left and top and ceiling on the right and bottom round outward, so the region never
// cuts into the island.
int left=(int)Math.Floor(bounds.X*deviceScale),top=(int)Math.Floor(bounds.Y*deviceScale),right=(int)Math.Ceiling(bounds.Right*deviceScale),bottom=(int)Math.Ceiling(bounds.Bottom*deviceScale);
int radiusDevicePixels=(int)Math.Round(radius*NotchScale.ScaleX*deviceScale);
// CreateRoundRectRgn excludes its right and bottom edges, hence +1, and takes ellipse diameters,
// hence radius × 2; the radius is multiplied by NotchScale because CornerRadius is unscaled.
IntPtr region=NativeMethods.CreateRoundRectRgn(left,top,right+1,bottom+1,radiusDevicePixels*2,radiusDevicePixels*2);
//The top shoulder stays interactive, including its rounded corners.
int topRadius=(int)Math.Round(Notch.TopCornerRadius*NotchScale.ScaleX*deviceScale);
IntPtr topRegion=NativeMethods.CreateRoundRectRgn(left,top,right+1,top+radiusDevicePixels+topRadius+1,topRadius*2,topRadius*2);
NativeMethods.CombineRgn(region,region,topRegion,RgnOr);NativeMethods.DeleteObject(topRegion);
if(DotsBar.Visibility==Visibility.Visible&&DotsBar.ActualWidth>0)
{
var bar=DotsBar.TransformToAncestor(Root).TransformBounds(new Rect(DotsBar.RenderSize));
// Starts one pixel above the island's bottom so the bar's region overlaps it and no gap breaks hit
// testing.
IntPtr lower=NativeMethods.CreateRoundRectRgn((int)(bar.Left*deviceScale),bottom-1,(int)Math.Ceiling(bar.Right*deviceScale),(int)Math.Ceiling(bar.Bottom*deviceScale)+1,10,10);
NativeMethods.CombineRgn(region,region,lower,RgnOr);NativeMethods.DeleteObject(lower);
}
// After a successful SetWindowRgn the system owns the region; it is deleted here only when the
// call fails.
if(NativeMethods.SetWindowRgn(_hwnd,region,true)==0)NativeMethods.DeleteObject(region);
}
private void WindowClosed(object? sender,EventArgs e)
{
// _closed is set first so queued callbacks exit; timers, services and the hook are then released
// and every event subscription made in the constructor is removed.
_closed=true;_leaveTimer.Stop();_leaveTimer.Tick-=LeaveElapsed;_edgeTimer.Stop();_edgeTimer.Tick-=ObserveEdge;_desktop?.Dispose();_animation.Dispose();_state.Dispose();_source?.RemoveHook(WindowMessage);_desktopSpace?.Dispose();
SystemParameters.StaticPropertyChanged-=SystemSettingChanged;_viewModel.Settings.Changed-=ApplySettings;_viewModel.ShelfClearingChanged-=_state.SetShelfClearing;_viewModel.PeekRequested-=_state.EnqueuePeek;_viewModel.ViewRequested-=OpenView;_viewModel.PinRequested-=_state.SetPinned;
}
}

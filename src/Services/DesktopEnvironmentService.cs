/*
 * Turns a native foreground-window hook and system display, power and session notifications into
 * events on the dispatcher thread, and offers static checks on the current foreground window. Hook
 * callbacks restart a 100 ms debounce timer, while display, resume and session changes raise
 * DisplaysChanged and then Changed directly. Each handler checks _disposed, and queued work checks
 * it again, because Dispose can run between queueing and execution. The static methods read the
 * window state fresh on each call and keep none.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Meldevio.Interop;
using Microsoft.Win32;

namespace Meldevio.Services;

public sealed class DesktopEnvironmentService : IDisposable
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Held in a field so the delegate given to the native hook is not garbage-collected while the
    /// hook can still call it.
    /// </summary>
    private readonly NativeMethods.WinEventProc _callback;
    private readonly DispatcherTimer _fallback,_debounce;
    private readonly IntPtr _foregroundHook;
    private bool _disposed;

    public DesktopEnvironmentService(Dispatcher dispatcher)
    {
        _dispatcher=dispatcher;
        _callback=delegate{RequestRefresh();};
        // Hooks foreground switches only; the callback ignores its arguments and just requests a
        // refresh.
        _foregroundHook=NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND,NativeMethods.EVENT_SYSTEM_FOREGROUND,IntPtr.Zero,_callback,0,0,0);
        _debounce=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};_debounce.Tick+=Debounced;
        _fallback=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromSeconds(2)};_fallback.Tick+=Fallback;_fallback.Start();
        SystemEvents.DisplaySettingsChanged+=DisplayChanged;
        SystemEvents.PowerModeChanged+=PowerChanged;
        SystemEvents.SessionSwitch+=SessionChanged;
    }

    // Raised after a foreground change has settled for 100 milliseconds, after display,
    // power or session changes, and by a two-second fallback timer for missed native hooks.
    public event Action? Changed,DisplaysChanged;

    public static bool IsExternalForeground()
    {
        IntPtr foreground=NativeMethods.GetForegroundWindow();
        if(foreground==IntPtr.Zero)return false;
        NativeMethods.GetWindowThreadProcessId(foreground,out uint foregroundProcess);
        // Windows of this process do not count as external.
        if(foregroundProcess==(uint)Environment.ProcessId)return false;
        var className=new System.Text.StringBuilder(256);
        NativeMethods.GetClassName(foreground,className,className.Capacity);
        string windowClass=className.ToString();
        // The shell desktop, taskbar and menu window classes are not treated as a foreground
        // application.
        return windowClass is not ("Progman" or "WorkerW" or "Shell_TrayWnd"
            or "Shell_SecondaryTrayWnd" or "#32768");
    }

    /// <summary>
    /// Only resume counts; suspend and other power modes are ignored.
    /// </summary>
    private void PowerChanged(object sender,PowerModeChangedEventArgs e){if(e.Mode==PowerModes.Resume)DisplayChanged(sender,e);}
    private void SessionChanged(object sender,SessionSwitchEventArgs e)=>DisplayChanged(sender,e);

    private void RequestRefresh()
    {
        if(_disposed||_dispatcher.HasShutdownStarted)return;
        // Moves to the dispatcher thread; stopping and then starting restarts the interval, so a
        // burst of switches raises Changed once, 100 ms after the last one.
        _dispatcher.BeginInvoke(()=>
        {
            if(_disposed)return;
            _debounce.Stop();
            _debounce.Start();
        });
    }
    private void Debounced(object? sender,EventArgs e)
    {
        _debounce.Stop();
        if(!_disposed)Changed?.Invoke();
    }
    private void Fallback(object? sender,EventArgs e){if(!_disposed)Changed?.Invoke();}

    private void DisplayChanged(object? sender,EventArgs e)
    {
        if(_disposed||_dispatcher.HasShutdownStarted)return;
        _dispatcher.BeginInvoke(()=>{if(_disposed)return;DisplaysChanged?.Invoke();Changed?.Invoke();});
    }

    // A fullscreen application fills the monitor that NILO currently occupies.
    public static bool IsFullscreen(IntPtr ownWindow,string deviceName)
    {
        IntPtr foreground=NativeMethods.GetForegroundWindow();
        if(foreground==IntPtr.Zero||foreground==ownWindow||NativeMethods.IsIconic(foreground))return false;

        NativeMethods.GetWindowThreadProcessId(foreground,out uint foregroundProcess);
        if(foregroundProcess==(uint)Environment.ProcessId)return false;

        var className=new System.Text.StringBuilder(256);
        NativeMethods.GetClassName(foreground,className,className.Capacity);
        string windowClass=className.ToString();
        if(windowClass is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")return false;

        // A maximized window that still has a caption is an ordinary maximized window, not a
        // fullscreen one.
        if(NativeMethods.IsZoomed(foreground))
        {
            IntPtr style=NativeMethods.GetWindowLongPtr(foreground,NativeMethods.GWL_STYLE);
            if((style.ToInt64()&NativeMethods.WS_CAPTION)
                ==NativeMethods.WS_CAPTION)return false;
        }

        // DWM extended frame bounds exclude the invisible resize borders; GetWindowRect is the
        // fallback, and the method returns false when both fail.
        if(NativeMethods.DwmGetWindowAttribute(foreground,
            NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,out NativeMethods.Rect bounds,
            Marshal.SizeOf<NativeMethods.Rect>())!=0&&!NativeMethods.GetWindowRect(foreground,out bounds))
            return false;

        System.Drawing.Rectangle screen=WindowStyler.ResolveScreen(deviceName).Bounds;
        // Allows one pixel of tolerance: on a 1920×1080 monitor at 0,0, a window spanning 1,0 to
        // 1919,1080 counts, but one whose top is at 40 does not.
        return bounds.Left<=screen.Left+1&&bounds.Top<=screen.Top+1
            &&bounds.Right>=screen.Right-1&&bounds.Bottom>=screen.Bottom-1;
    }

    public void Dispose()
    {
        // Set first so callbacks that are already queued find it and do nothing.
        _disposed=true;
        // SystemEvents events are static, so they keep this instance reachable until it
        // unsubscribes.
        SystemEvents.DisplaySettingsChanged-=DisplayChanged;
        SystemEvents.PowerModeChanged-=PowerChanged;
        SystemEvents.SessionSwitch-=SessionChanged;
        if(_foregroundHook!=IntPtr.Zero)NativeMethods.UnhookWinEvent(_foregroundHook);
        _fallback.Stop();_debounce.Stop();
        _fallback.Tick-=Fallback;_debounce.Tick-=Debounced;
        Changed=null;DisplaysChanged=null;
        // Keeps the hook delegate reachable until after the unhook call.
        GC.KeepAlive(_callback);
    }
}

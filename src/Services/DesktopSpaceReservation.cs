/*
 * Keeps a hidden, click-through native window registered as a top-edge appbar sized to a given
 * monitor rectangle and height. Update stores the target and calls Apply, which registers when
 * needed, negotiates a position with the shell and moves the window. The window passes its
 * messages to HandleMessage, which re-registers after the taskbar is recreated and re-applies
 * after shell position notices, raising PositionChanged when the top edge moved. State is not
 * synchronized and is used on the dispatcher thread that constructed the object.
 */
using NativeWindow=System.Windows.Forms.NativeWindow;
using Message=System.Windows.Forms.Message;
using CreateParams=System.Windows.Forms.CreateParams;
using WinFormsScreen=System.Windows.Forms.Screen;
using System.Windows.Threading;
using Meldevio.Infrastructure;
using Meldevio.Interop;

namespace Meldevio.Services;

// Registers a Windows appbar along the top edge of one monitor. Windows
// then reduces the maximized work area for every other window automatically.
public sealed class DesktopSpaceReservation : IDisposable
{
    private const uint SwpNoZOrder=0x0004;
    private readonly Dispatcher _dispatcher=Dispatcher.CurrentDispatcher;
    /// <summary>
    /// The shell sends this appbar's notifications under this registered message id, which
    /// HandleMessage checks.
    /// </summary>
    private readonly uint _callbackMessage=NativeMethods.RegisterWindowMessage("NILO.DesktopSpace.Callback");
    /// <summary>
    /// This message is broadcast when the taskbar is recreated, and that recreation drops existing
    /// appbar registrations.
    /// </summary>
    private readonly uint _taskbarCreated=NativeMethods.RegisterWindowMessage("TaskbarCreated");
    private readonly ReservationWindow _window;
    private NativeMethods.AppBarData _data;
    private bool _registered,_updating,_disposed,_pending;
    private bool _positioned,_reportedFailure;
    private NativeMethods.Rect _lastPosition;
    /// <summary>
    /// A TickCount64 deadline for the next registration attempt; 0 allows one at once.
    /// </summary>
    private long _nextRegistrationAttempt;
    private readonly bool _transparent;
    private System.Drawing.Rectangle _screen;
    private int _height;
    public int Top=>_data.Bounds.Top;
    public bool IsRegistered=>_registered;
    public int ReservedHeight=>_registered?_data.Bounds.Bottom-_data.Bounds.Top:0;
    public event Action? PositionChanged;

    public DesktopSpaceReservation()
    {
        _window=new ReservationWindow(this);
        // Alpha 0 makes the layered window invisible; when this call fails, Apply never adds the
        // show flag.
        _transparent=NativeMethods.SetLayeredWindowAttributes(_window.Handle,0,0,
            NativeMethods.LWA_ALPHA);
        // The shell requires the size of the structure in this field.
        _data.Size=(uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.AppBarData>();
        _data.Hwnd=_window.Handle;
        _data.CallbackMessage=_callbackMessage;
        _data.Edge=NativeMethods.ABE_TOP;
    }

    public void Update(System.Drawing.Rectangle screen,int height)
    {
        if(_disposed)return;
        // Height is capped at one fifth of the monitor and is at least 1: on a 1080-pixel screen,
        // 300 becomes 216 and 0 becomes 1.
        height=Math.Clamp(height,1,Math.Max(1,screen.Height/5));
        // Unchanged input skips Apply only while registered, so an unregistered instance retries
        // on every Update, subject to the backoff.
        if(_registered&&_screen==screen&&_height==height)return;
        _screen=screen;_height=height;Apply();
    }

    private void Apply()
    {
        // _updating blocks reentry from messages the shell sends during these calls; _height is 0
        // only before the first Update.
        if(_disposed||_updating||_height==0)return;
        _updating=true;
        try
        {
            if(!_registered)
            {
                if(Environment.TickCount64<_nextRegistrationAttempt)return;
                _registered=NativeMethods.SHAppBarMessage(NativeMethods.ABM_NEW,
                    ref _data)!=UIntPtr.Zero;
                if(!_registered)
                {
                    // After a failed registration, attempts pause for 5 seconds, and the log line
                    // is written once per run of failures.
                    _nextRegistrationAttempt=Environment.TickCount64+5000;
                    if(!_reportedFailure)Log.Write("Windows did not register the desktop-space appbar. NILO stays at the top; reserved space is unavailable.");
                    _reportedFailure=true;
                    return;
                }
                _positioned=false;_reportedFailure=false;_nextRegistrationAttempt=0;
            }
            _data.Bounds=new NativeMethods.Rect
            {
                Left=_screen.Left,Top=_screen.Top,
                Right=_screen.Right,Bottom=_screen.Top+_height
            };
            // The shell may shift the requested rectangle away from the taskbar or other appbars;
            // Bottom is then reset so the height stays exact, e.g. a query moving Top to 40 gives
            // Bottom 40 plus the height.
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_QUERYPOS,ref _data);
            _data.Bounds.Bottom=_data.Bounds.Top+_height;
            // SETPOS and the window move are skipped when the negotiated rectangle equals the last
            // one applied.
            if(_positioned&&Same(_data.Bounds,_lastPosition))return;
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_SETPOS,ref _data);
            _lastPosition=_data.Bounds;_positioned=true;
            // Moves and resizes without activating the window or changing the z-order; the width
            // is kept at least 1.
            NativeMethods.SetWindowPos(_window.Handle,IntPtr.Zero,_data.Bounds.Left,
                _data.Bounds.Top,Math.Max(1,_data.Bounds.Right-_data.Bounds.Left),
                _height,NativeMethods.SWP_NOACTIVATE|SwpNoZOrder|
                (_transparent?NativeMethods.SWP_SHOWWINDOW:0));
            NativeMethods.SHAppBarMessage(NativeMethods.ABM_WINDOWPOSCHANGED,
                ref _data);
        }
        finally{_updating=false;}
    }

    private IntPtr HandleMessage(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam,
        ref bool handled)
    {
        if(_disposed)return IntPtr.Zero;
        // After the taskbar restarts, the state is reset and the code falls through to schedule a
        // re-registration.
        if(message==_taskbarCreated)
        {
            _registered=false;_positioned=false;_nextRegistrationAttempt=0;
        }
        else if(message!=_callbackMessage||wParam.ToInt32()!=NativeMethods.ABN_POSCHANGED
            ||_updating)return IntPtr.Zero;
        // _pending merges a burst of notifications into one Apply at Background priority.
        if(!_pending)
        {
            _pending=true;
            _dispatcher.BeginInvoke(DispatcherPriority.Background,()=>
            {
                _pending=false;if(_disposed)return;
                // The top edge is compared before and after, so PositionChanged fires only when it
                // actually moved.
                int previous=_data.Bounds.Top;Apply();
                if(previous!=_data.Bounds.Top)PositionChanged?.Invoke();
            });
        }
        return IntPtr.Zero;
    }

    private static bool Same(NativeMethods.Rect a,NativeMethods.Rect b)=>
        a.Left==b.Left&&a.Top==b.Top&&a.Right==b.Right&&a.Bottom==b.Bottom;

    public void Dispose()
    {
        // Repeated calls do nothing, and ABM_REMOVE releases the reserved space.
        if(_disposed)return;_disposed=true;
        if(_registered)NativeMethods.SHAppBarMessage(NativeMethods.ABM_REMOVE,ref _data);
        _registered=false;PositionChanged=null;_window.Dispose();
    }

    /// <summary>
    /// A 1×1 tool window with no-activate and click-through styles; it is owned by the reservation
    /// and destroyed with it.
    /// </summary>
    private sealed class ReservationWindow : NativeWindow,IDisposable
    {
        private readonly DesktopSpaceReservation _owner;
        public ReservationWindow(DesktopSpaceReservation owner)
        {
            _owner=owner;
            CreateHandle(new CreateParams
            {
                Caption="NILO desktop space",Style=unchecked((int)0x80000000),
                ExStyle=WindowStyler.WsExToolWindow
                    |WindowStyler.WsExLayered|WindowStyler.WsExNoActivate
                    |WindowStyler.WsExTransparent,Width=1,Height=1
            });
        }

        /// <summary>
        /// Each message reaches HandleMessage first, then the default processing.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            bool handled=false;
            IntPtr result=_owner.HandleMessage(message.HWnd,message.Msg,message.WParam,
                message.LParam,ref handled);
            if(handled){message.Result=result;return;}
            base.WndProc(ref message);
        }
        public void Dispose()=>DestroyHandle();
    }
}

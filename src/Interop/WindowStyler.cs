/*
 * Extended-style and placement helpers for the overlay windows. Styles are written only when they
 * differ from the current ones, because MainWindow calls MakeOverlay again on every
 * WM_STYLECHANGED and an unconditional write would loop.
 */
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Meldevio.Interop;

public static class WindowStyler
{
    public const int WsExToolWindow = 0x00000080;
    public const int WsExLayered = 0x00080000;
    public const int WsExNoActivate = 0x08000000;
    public const int WsExTransparent = 0x00000020;
    private const long WsExAppWindow = 0x00040000;

    /// <summary>
    /// A tool window is left out of the taskbar and Alt+Tab; no-activate keeps clicks from taking
    /// focus from the foreground application.
    /// </summary>
    public static void MakeOverlay(nint hwnd) => Update(hwnd, WsExToolWindow | WsExNoActivate, WsExAppWindow);

    /// <summary>
    /// Turning click-through off clears only the transparent bit: a WPF window with
    /// AllowsTransparency draws through the layered style and stops drawing without it.
    /// </summary>
    public static void SetClickThrough(nint hwnd, bool enabled)
    {
        if (enabled) Update(hwnd, WsExTransparent | WsExLayered, 0);
        else Update(hwnd, 0, WsExTransparent);
    }

    /// <summary>
    /// The primary screen when the name is empty or no connected monitor has it.
    /// </summary>
    public static WinFormsScreen ResolveScreen(string deviceName) =>
        WinFormsScreen.AllScreens.FirstOrDefault(screen => !string.IsNullOrEmpty(deviceName) && screen.DeviceName == deviceName)
        ?? WinFormsScreen.PrimaryScreen ?? WinFormsScreen.AllScreens[0];

    /// <summary>
    /// Width and height are in DIPs and converted with the window's DPI. For example, 800 × 340 at
    /// 144 DPI on a 1920-wide screen at 0 gives 1200 × 510 device pixels placed at x = 360.
    /// </summary>
    public static void PositionTopCenter(nint hwnd, double width, double height, string deviceName, bool topmost, int top)
    {
        if (hwnd == nint.Zero) return;
        var bounds = ResolveScreen(deviceName).Bounds;
        double scale = Math.Max(96, NativeMethods.GetDpiForWindow(hwnd)) / 96d;
        int pixelWidth = (int)Math.Ceiling(width * scale), pixelHeight = (int)Math.Ceiling(height * scale);
        NativeMethods.SetWindowPos(hwnd, topmost ? NativeMethods.HWND_TOPMOST : NativeMethods.HWND_NOTOPMOST,
            bounds.Left + (bounds.Width - pixelWidth) / 2, top, pixelWidth, pixelHeight, NativeMethods.SWP_NOACTIVATE);
    }

    private static void Update(nint hwnd, long add, long remove)
    {
        if (hwnd == nint.Zero) return;
        long current = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        long next = (current | add) & ~remove;
        if (next != current) NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(next));
    }
}

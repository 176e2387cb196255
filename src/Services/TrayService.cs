/*
 * The notification-area icon and its context menu. Each menu entry only raises an event; AppHost
 * decides what happens. The pin entry's check mark follows SetPinned and is read again from the
 * pin getter whenever the menu opens. InteractionChanged reports the menu being open, so the notch
 * holds its desktop interaction meanwhile. A left click on the icon opens the Hub page. The icon is
 * the stock Windows application icon, since the program ships no icon art.
 */
using Meldevio.Models;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;
using MouseButtons = System.Windows.Forms.MouseButtons;
using SystemIcons = System.Drawing.SystemIcons;

namespace Meldevio.Services;

public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Menu order and labels; the labels are the page names the notch's navigation shows.
    /// </summary>
    private static readonly (string Label, IslandView View)[] Pages =
    [
        ("Ringkasan", IslandView.Hub), ("Pemutar", IslandView.Player), ("Lirik", IslandView.Lyrics),
        ("Fokus", IslandView.Focus), ("Air", IslandView.Water), ("Shelf", IslandView.Shelf)
    ];

    private readonly Func<bool> _isPinned;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _pin;
    private readonly NotifyIcon _icon;
    private bool _disposed;

    /// <summary>
    /// The settings store is part of the signature AppHost uses; nothing in the menu reads it,
    /// because the pin state comes from the getter.
    /// </summary>
    public TrayService(SettingsStore settings, Func<bool> isPinned)
    {
        _isPinned = isPinned;
        foreach (var (label, view) in Pages) _menu.Items.Add(Item(label, () => OpenRequested?.Invoke(view)));
        _menu.Items.Add(new ToolStripSeparator());
        _pin = Item("Sematkan terbuka", () => PinToggleRequested?.Invoke());
        _menu.Items.Add(_pin);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Item("Pembaruan NILO", () => UpdatesRequested?.Invoke()));
        _menu.Items.Add(Item("Pengaturan desktop…", () => DesktopSettingsRequested?.Invoke()));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Item("Mulai ulang", () => RestartRequested?.Invoke()));
        _menu.Items.Add(Item("Keluar", () => ExitRequested?.Invoke()));
        // The pin may have changed from the notch since the last SetPinned, so the getter is the
        // truth at opening time.
        _menu.Opening += (_, _) => { _pin.Checked = _isPinned(); InteractionChanged?.Invoke(true); };
        _menu.Closed += (_, _) => InteractionChanged?.Invoke(false);
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "NILO", ContextMenuStrip = _menu, Visible = true };
        // The right button already opens the menu through ContextMenuStrip.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(IslandView.Hub); };
    }

    public event Action<IslandView>? OpenRequested;
    public event Action? PinToggleRequested, UpdatesRequested, DesktopSettingsRequested, RestartRequested, ExitRequested;
    /// <summary>
    /// True while the context menu is open, false once it closes.
    /// </summary>
    public event Action<bool>? InteractionChanged;

    /// <summary>
    /// Shown as a balloon tip. WinForms rejects an empty balloon text, so such a call shows
    /// nothing.
    /// </summary>
    public void ShowNotification(string title, string message)
    {
        if (_disposed || string.IsNullOrEmpty(message)) return;
        _icon.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);
    }

    public void SetPinned(bool pinned)
    {
        if (!_disposed) _pin.Checked = pinned;
    }

    /// <summary>
    /// Hiding first removes the icon from the notification area at once instead of leaving it
    /// until the pointer passes over it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    private static ToolStripMenuItem Item(string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => action();
        return item;
    }
}

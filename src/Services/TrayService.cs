// SKELETON
using Meldevio.Models;
namespace Meldevio.Services;
public sealed class TrayService : IDisposable
{
    public TrayService(SettingsStore settings, Func<bool> isPinned) => throw new NotImplementedException();
    public event Action<IslandView>? OpenRequested;
    public event Action? PinToggleRequested, UpdatesRequested, DesktopSettingsRequested, RestartRequested, ExitRequested;
    public event Action<bool>? InteractionChanged;
    public void ShowNotification(string title, string message) => throw new NotImplementedException();
    public void SetPinned(bool pinned) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

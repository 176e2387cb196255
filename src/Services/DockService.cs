// SKELETON
using Meldevio.Interop.CoreAudio;
namespace Meldevio.Services;
public sealed class DockService : IDisposable
{
    public DockService(SettingsStore settings, Action openDesktopSettings, AudioService audio, MainWindow window) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

// SKELETON
namespace Meldevio.Interop.CoreAudio;
public sealed class AudioService : IDisposable
{
    public bool IsAvailable => throw new NotImplementedException();
    public int GetVolumePercent() => throw new NotImplementedException();
    public bool GetMuted() => throw new NotImplementedException();
    public void SetVolumePercent(int percent) => throw new NotImplementedException();
    public void SetMuted(bool muted) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

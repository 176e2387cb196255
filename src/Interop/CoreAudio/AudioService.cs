/*
 * Reads and sets the master volume and mute of the default playback device through Core Audio:
 * the MMDeviceEnumerator gives the default render endpoint, and its IAudioEndpointVolume carries
 * the scalar level and the mute flag. No member throws: without a device, after any COM failure,
 * or off Windows the service reports unavailable, 0 % and not muted, and the setters do nothing.
 * The callers use it from the UI thread only.
 */
using System.Runtime.InteropServices;

namespace Meldevio.Interop.CoreAudio;

public sealed class AudioService : IDisposable
{
    private const int ClsCtxAll = 0x17;

    private IMMDeviceEnumerator? _enumerator;
    private IAudioEndpointVolume? _volume;
    /// <summary>
    /// The device _volume was activated on. The default device changes when the user plugs in
    /// headphones or picks another output, so every call compares it with the current default and
    /// activates the endpoint again when they differ.
    /// </summary>
    private string? _deviceId;
    private bool _disposed;

    public bool IsAvailable => Endpoint() is not null;

    public int GetVolumePercent()
    {
        try
        {
            if (Endpoint() is not { } endpoint) return 0;
            endpoint.GetMasterVolumeLevelScalar(out var level);
            return Math.Clamp((int)Math.Round(level * 100), 0, 100);
        }
        catch (Exception)
        {
            Release();
            return 0;
        }
    }

    public bool GetMuted()
    {
        try
        {
            if (Endpoint() is not { } endpoint) return false;
            endpoint.GetMute(out var muted);
            return muted;
        }
        catch (Exception)
        {
            Release();
            return false;
        }
    }

    public void SetVolumePercent(int percent)
    {
        try
        {
            Endpoint()?.SetMasterVolumeLevelScalar(Math.Clamp(percent, 0, 100) / 100f, 0);
        }
        catch (Exception)
        {
            Release();
        }
    }

    public void SetMuted(bool muted)
    {
        try
        {
            Endpoint()?.SetMute(muted, 0);
        }
        catch (Exception)
        {
            Release();
        }
    }

    /// <summary>
    /// The volume interface of the current default render endpoint, or null when there is none.
    /// After a failure everything was released, so the next call starts again from a new
    /// enumerator; this also recovers from a restart of the Windows audio service.
    /// </summary>
    private IAudioEndpointVolume? Endpoint()
    {
        if (_disposed || !OperatingSystem.IsWindows()) return null;
        IMMDevice? device = null;
        try
        {
            _enumerator ??= (IMMDeviceEnumerator)new MMDeviceEnumerator();
            if (_enumerator.GetDefaultAudioEndpoint(EDataFlow.Render, ERole.Multimedia, out device) < 0 || device is null)
            {
                ReleaseEndpoint();
                return null;
            }
            device.GetId(out var id);
            if (_volume is null || id != _deviceId)
            {
                ReleaseEndpoint();
                var iid = typeof(IAudioEndpointVolume).GUID;
                device.Activate(ref iid, ClsCtxAll, 0, out var instance);
                _volume = (IAudioEndpointVolume)instance;
                _deviceId = id;
            }
            return _volume;
        }
        catch (Exception)
        {
            Release();
            return null;
        }
        finally
        {
            if (device is not null) Marshal.ReleaseComObject(device);
        }
    }

    private void ReleaseEndpoint()
    {
        if (_volume is not null) Marshal.ReleaseComObject(_volume);
        _volume = null;
        _deviceId = null;
    }

    private void Release()
    {
        try
        {
            ReleaseEndpoint();
            if (_enumerator is not null) Marshal.ReleaseComObject(_enumerator);
        }
        catch (Exception)
        {
        }
        _volume = null;
        _deviceId = null;
        _enumerator = null;
    }

    public void Dispose()
    {
        _disposed = true;
        Release();
    }
}

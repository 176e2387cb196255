using Meldevio.Interop.CoreAudio;
using Xunit;

namespace Meldevio.Tests;

public sealed class AudioServiceTests
{
    [Fact]
    public void WithoutCoreAudioReportsSilenceAndIgnoresWrites()
    {
        // On Windows this would read and change the real output device.
        if (OperatingSystem.IsWindows()) return;
        using var audio = new AudioService();
        audio.SetVolumePercent(70);
        audio.SetMuted(true);
        Assert.False(audio.IsAvailable);
        Assert.Equal(0, audio.GetVolumePercent());
        Assert.False(audio.GetMuted());
    }
}

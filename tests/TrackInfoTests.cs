using Meldevio.Models;
using Xunit;

namespace Meldevio.Tests;

public sealed class TrackInfoTests
{
    [Theory]
    [InlineData(-5, "0:00")]
    [InlineData(185, "3:05")]
    [InlineData(3725, "1:02:05")]
    public void FormatShowsHoursOnlyFromAnHour(int seconds, string expected) =>
        Assert.Equal(expected, TrackInfo.Format(TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData("Spotify.exe", "Spotify")]
    [InlineData("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "ZuneMusic")]
    [InlineData("", "Media")]
    public void SourceNameIsTheShortPlayerName(string app, string expected) =>
        Assert.Equal(expected, new TrackInfo { SourceApp = app }.SourceName);

    [Fact]
    public void KeyAndProgressFollowTheTrack()
    {
        var track = new TrackInfo { Title = "Hujan", Artist = "Sal", Position = TimeSpan.FromSeconds(30), Duration = TimeSpan.FromSeconds(120) };
        var sameTrackLater = new TrackInfo { Title = "Hujan", Artist = "Sal", Position = TimeSpan.FromSeconds(90) };
        Assert.Equal(track.Key, sameTrackLater.Key);
        Assert.NotEqual(track.Key, new TrackInfo { Title = "Hujan", Artist = "Ria" }.Key);
        Assert.Equal(0.25, track.Progress);
        Assert.Equal(0, sameTrackLater.Progress);
        Assert.False(TrackInfo.Empty.HasTrack);
    }
}

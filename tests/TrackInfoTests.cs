/*
 * Checks TrackInfo's duration text and short player name against fixed cases.
 */
using Meldevio.Models;
using Xunit;

namespace Meldevio.Tests;

public sealed class TrackInfoTests
{
    /// <summary>
    /// A negative duration shows as 0:00, and hours appear only from an hour up: 3725 s is 1 h 2
    /// min 5 s.
    /// </summary>
    [Theory]
    [InlineData(-5, "0:00")]
    [InlineData(185, "3:05")]
    [InlineData(3725, "1:02:05")]
    public void FormatShowsHoursOnlyFromAnHour(int seconds, string expected) =>
        Assert.Equal(expected, TrackInfo.Format(TimeSpan.FromSeconds(seconds)));

    /// <summary>
    /// A .exe suffix is dropped, a packaged app id reduces to ZuneMusic, and an empty source gives
    /// Media.
    /// </summary>
    [Theory]
    [InlineData("Spotify.exe", "Spotify")]
    [InlineData("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "ZuneMusic")]
    [InlineData("", "Media")]
    public void SourceNameIsTheShortPlayerName(string app, string expected) =>
        Assert.Equal(expected, new TrackInfo { SourceApp = app }.SourceName);
}

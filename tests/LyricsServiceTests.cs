using System.IO;
using System.Net;
using System.Text;
using Meldevio.Models;
using Meldevio.Services;
using Meldevio.Stubs;
using Xunit;

namespace Meldevio.Tests;

public sealed class LyricsServiceTests : IDisposable
{
    private static readonly Uri Source = new("https://lyrics.test/");
    private readonly string _folder = Directory.CreateTempSubdirectory("nilo-lyrics-").FullName;

    public LyricsServiceTests()
    {
        // "&" and "#" in the names only reach the server intact when the query is encoded.
        File.WriteAllText(Path.Combine(_folder, "Sal & Ria - Hujan #1.lrc"),
            "[ar:Sal & Ria]\n[offset:+0]\n[00:12.50]Satu\r\n[00:05.00][00:20.000]Dua\n[00:25]\n");
        File.WriteAllText(Path.Combine(_folder, "Sal & Ria - Instrumen.lrc"), "");
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static TrackInfo Track(string title) => new()
    {
        Title = title, Artist = "Sal & Ria", Album = "Musim", Duration = TimeSpan.FromSeconds(184.6),
    };

    private static async Task<LyricsResult> Get(HttpMessageHandler server, TrackInfo track, CancellationToken token = default)
    {
        using var lyrics = new LyricsService(new HttpClient(server), Source);
        return await lyrics.GetAsync(track, token);
    }

    [Fact]
    public async Task FoundTrackGivesItsTimedLinesInOrder()
    {
        var result = await Get(new LyricsServerStub(_folder), Track("Hujan #1"));

        Assert.Equal(LyricsStatus.Found, result.Status);
        Assert.Empty(result.Message);
        Assert.Equal(new[]
        {
            new LyricLine(TimeSpan.FromSeconds(5), "Dua"),
            new LyricLine(TimeSpan.FromSeconds(12.5), "Satu"),
            new LyricLine(TimeSpan.FromSeconds(20), "Dua"),
            new LyricLine(TimeSpan.FromSeconds(25), ""),
        }, result.Lines);
    }

    [Theory]
    [InlineData("Tidak Ada")]
    [InlineData("Instrumen")]
    public async Task MissingOrInstrumentalTrackIsNotFound(string title)
    {
        var result = await Get(new LyricsServerStub(_folder), Track(title));
        Assert.Equal(LyricsStatus.NotFound, result.Status);
        Assert.Empty(result.Lines);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.OK, "{ not json")]
    public async Task FailingServerGivesError(HttpStatusCode status, string body)
    {
        var result = await Get(new Answer(status, body), Track("Hujan #1"));
        Assert.Equal(LyricsStatus.Error, result.Status);
        Assert.NotEmpty(result.Message);
    }

    [Fact]
    public async Task NoTrackIsNoMediaAndCallerCancellationPropagates()
    {
        Assert.Equal(LyricsStatus.NoMedia, (await Get(new LyricsServerStub(_folder), new TrackInfo { Artist = "Sal & Ria" })).Status);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Get(new LyricsServerStub(_folder), Track("Hujan #1"), new CancellationToken(canceled: true)));
    }

    [Theory]
    [InlineData(2000, 0, -1)]
    [InlineData(90000, 0, 2)]
    [InlineData(4000, 1000, 0)]
    public void FindLinePicksTheLastLineAtOrBeforeTheShiftedPosition(int positionMs, int offsetMs, int expected)
    {
        var lines = new[]
        {
            new LyricLine(TimeSpan.FromSeconds(5), "a"),
            new LyricLine(TimeSpan.FromSeconds(12.5), "b"),
            new LyricLine(TimeSpan.FromSeconds(20), "c"),
        };
        Assert.Equal(expected, LyricsService.FindLine(lines, TimeSpan.FromMilliseconds(positionMs), offsetMs));
    }

    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}

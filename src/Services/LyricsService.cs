/*
 * Looks up synced lyrics for the playing track on the public LRCLIB API (api/get by track, artist,
 * album and duration) and turns the LRC text into LyricLine items sorted by time. A missing track
 * gives NoMedia; a 404, an instrumental track or an answer without synced lyrics gives NotFound;
 * server, network and JSON failures give Error. Cancellation by the caller is not turned into a
 * result: it propagates, so the view model can drop a superseded load. FindLine picks the line to
 * show for a playback position.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Meldevio.Models;

namespace Meldevio.Services;

public sealed class LyricsService : IDisposable
{
    public static readonly Uri DefaultSource = new("https://lrclib.net/");

    /// <summary>
    /// One or more leading time tags ([mm:ss], [mm:ss.xx] or [mm:ss.xxx]) and the text after them.
    /// Metadata tags such as [ar:...] or [offset:...] do not match, so those lines are skipped.
    /// </summary>
    private static readonly Regex TimedLine = new(@"^(?:\[(?<time>\d+:\d{1,2}(?:\.\d{1,3})?)\])+(?<text>.*)$");

    private readonly HttpClient _http;
    private readonly Uri _source;
    private readonly string _userAgent = $"NILO/{typeof(LyricsService).Assembly.GetName().Version?.ToString(3) ?? "1.3.0"}";

    public LyricsService(HttpClient? client = null, Uri? source = null)
    {
        _source = source ?? DefaultSource;
        // A client passed in keeps its own settings, and Dispose disposes it either way.
        _http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<LyricsResult> GetAsync(TrackInfo track, CancellationToken token)
    {
        if (!track.HasTrack) return new LyricsResult { Status = LyricsStatus.NoMedia };
        var query = $"api/get?track_name={Uri.EscapeDataString(track.Title)}"
            + $"&artist_name={Uri.EscapeDataString(track.Artist)}"
            + $"&album_name={Uri.EscapeDataString(track.Album)}"
            + $"&duration={(long)Math.Round(track.Duration.TotalSeconds)}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_source, query));
            request.Headers.UserAgent.ParseAdd(_userAgent);
            using var response = await _http.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.NotFound) return new LyricsResult { Status = LyricsStatus.NotFound };
            if (!response.IsSuccessStatusCode) return new LyricsResult { Status = LyricsStatus.Error };
            await using var body = await response.Content.ReadAsStreamAsync(token);
            var entry = await JsonSerializer.DeserializeAsync<LrclibEntry>(body, cancellationToken: token);
            if (entry is null) return new LyricsResult { Status = LyricsStatus.Error };
            var lines = entry.Instrumental ? Array.Empty<LyricLine>() : Parse(entry.SyncedLyrics);
            return lines.Count == 0
                ? new LyricsResult { Status = LyricsStatus.NotFound }
                : new LyricsResult { Status = LyricsStatus.Found, Lines = lines };
        }
        // A cancellation the caller did not ask for is the client's timeout.
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or ObjectDisposedException
            || (exception is OperationCanceledException && !token.IsCancellationRequested))
        {
            return new LyricsResult { Status = LyricsStatus.Error };
        }
    }

    /// <summary>
    /// A line with several time tags yields one item per tag. A tag with empty text is kept as an
    /// empty line: it ends the previous line, so during an instrumental break the current line is
    /// blank (the lyric ticker hides an empty line) instead of the last sung line lingering. The
    /// sort is stable, so lines with the same time keep the file's order.
    /// </summary>
    private static IReadOnlyList<LyricLine> Parse(string? lrc)
    {
        var lines = new List<LyricLine>();
        foreach (var raw in (lrc ?? string.Empty).Split('\n'))
        {
            var match = TimedLine.Match(raw.Trim());
            if (!match.Success) continue;
            var text = match.Groups["text"].Value.Trim();
            foreach (Capture capture in match.Groups["time"].Captures)
            {
                var parts = capture.Value.Split(':', '.');
                // The fraction is read as a decimal fraction of a second: "5" is 500 ms, "50" is
                // 500 ms and "050" is 50 ms.
                var fraction = parts.Length > 2 ? int.Parse(parts[2].PadRight(3, '0'), CultureInfo.InvariantCulture) : 0;
                var time = TimeSpan.FromMinutes(int.Parse(parts[0], CultureInfo.InvariantCulture))
                    + TimeSpan.FromSeconds(int.Parse(parts[1], CultureInfo.InvariantCulture))
                    + TimeSpan.FromMilliseconds(fraction);
                lines.Add(new LyricLine(time, text));
            }
        }
        return lines.OrderBy(line => line.Time).ToArray();
    }

    /// <summary>
    /// A positive offset shows lines earlier. Returns -1 before the first line.
    /// </summary>
    public static int FindLine(IReadOnlyList<LyricLine> lines, TimeSpan position, int offsetMs)
    {
        var target = position + TimeSpan.FromMilliseconds(offsetMs);
        int low = 0, high = lines.Count - 1, found = -1;
        while (low <= high)
        {
            var middle = low + (high - low) / 2;
            if (lines[middle].Time <= target) { found = middle; low = middle + 1; }
            else high = middle - 1;
        }
        return found;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The fields of an LRCLIB track record that decide the result.
    /// </summary>
    private sealed record LrclibEntry(
        [property: JsonPropertyName("instrumental")] bool Instrumental,
        [property: JsonPropertyName("syncedLyrics")] string? SyncedLyrics);
}

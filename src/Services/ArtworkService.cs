/*
 * Finds cover art for a title and artist by querying the Deezer search API, then the iTunes search
 * API only when no Deezer result scores high enough, and downloads the winning image. ParseQuery
 * turns raw input into search text and normalized keys. Those keys drive both Score and a
 * per-instance cache keyed on artist and title. Only successful downloads are cached, so misses
 * and failed downloads are retried on the next call. Network and parse failures are logged and
 * yield null, while cancellation by the caller propagates.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;
using Meldevio.Infrastructure;

namespace Meldevio.Services;

public sealed class ArtworkService
{
    /// <summary>
    /// Keys come from CacheKey over normalized artist and title and are compared without regard to
    /// case; the concurrent dictionary lets overlapping async calls read and store without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<string,ImageSource> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Strips each bracketed part with the whitespace before it, e.g. "Song (Remix) x" becomes
    /// "Song x" once whitespace is collapsed.
    /// </summary>
    private static readonly Regex Brackets = new(@"\s*[\(\[\{][^\)\]\}]*[\)\]\}]",RegexOptions.Compiled);
    /// <summary>
    /// Cuts from a dash followed by a listed tag word to the end, e.g. "Song - Official Video"
    /// becomes "Song"; a dash followed by other words is kept.
    /// </summary>
    private static readonly Regex Suffix = new(@"\s*[-–—]\s*(?:official|lyric|lyrics|audio|video|visualizer|remaster(?:ed)?|live|cover|mv)\b.*$",RegexOptions.IgnoreCase|RegexOptions.Compiled);
    private static readonly Regex Punctuation=new(@"[^\p{L}\p{N}]+",RegexOptions.Compiled);
    private static readonly Regex Whitespace=new(@"\s+",RegexOptions.Compiled);
    private static readonly Regex ArtSize=new(@"\d+x\d+bb",RegexOptions.Compiled);
    private sealed record ArtworkCandidate(string Title,string Artist,string ArtworkUrl);
    /// <summary>
    /// Uses the same ParseQuery and CacheKey as FindAsync, so it hits for any input that normalizes
    /// to a stored key; it never searches or downloads.
    /// </summary>
    public bool TryGetCached(string title,string artist,out ImageSource artwork){(_,_,string titleKey,string artistKey)=ParseQuery(title,artist);return _cache.TryGetValue(CacheKey(titleKey,artistKey),out artwork!);}

    public async Task<ImageSource?> FindAsync(string title,string artist,CancellationToken token)
    {
        (string searchTitle,string searchArtist,string titleKey,string artistKey)=ParseQuery(title,artist);
        // A title that normalizes to nothing, such as pure punctuation, is neither searched nor
        // cached.
        if(titleKey.Length==0)return null;
        string cacheKey=CacheKey(titleKey,artistKey);
        if(_cache.TryGetValue(cacheKey,out ImageSource? cached))return cached;
        // Because of the null-coalescing operator, the iTunes request is made only when PickBest
        // finds nothing in the Deezer list; a failed Deezer request yields an empty list and so
        // also falls through.
        ArtworkCandidate? candidate=PickBest(await SearchDeezerAsync(searchTitle,searchArtist,token),titleKey,artistKey)
            ?? PickBest(await SearchItunesAsync(searchTitle,searchArtist,token),titleKey,artistKey);
        if(candidate is null)return null;
        // A chosen candidate whose image fails to download returns null and leaves the cache
        // untouched.
        ImageSource? art=await DownloadAsync(candidate.ArtworkUrl,token);if(art is not null)_cache[cacheKey]=art;return art;
    }

    private static ArtworkCandidate? PickBest(IReadOnlyList<ArtworkCandidate> candidates,string title,string artist)
    {
        // Starting at 3 with a strict comparison means a winner needs at least 4, e.g. exact title
        // plus partial artist (3+1) or contained title plus exact artist (2+2); on ties the
        // earlier result wins.
        ArtworkCandidate? best=null;int bestScore=3;
        foreach(ArtworkCandidate candidate in candidates)
        {
            int score=Score(candidate,title,artist);
            if(score>bestScore){bestScore=score;best=candidate;}
        }
        return best;
    }

    private static int Score(ArtworkCandidate candidate,string title,string artist)
    {
        string candidateTitle=Normalize(candidate.Title);string candidateArtist=Normalize(candidate.Artist);
        if(candidateTitle.Length==0)return 0;
        // Title tiers are 3 for exact, 2 when either contains the other, 1 for token overlap of at
        // least 0.7, otherwise 0. Containment is by raw characters, so "love" counts as contained
        // in "lovely".
        int titleScore=candidateTitle==title?3:candidateTitle.Contains(title,StringComparison.Ordinal)||title.Contains(candidateTitle,StringComparison.Ordinal)?2:TokenOverlap(candidateTitle,title)>=.7?1:0;
        // With no artist, only an exact title is accepted, and its 4 just clears PickBest's
        // threshold.
        if(artist.Length==0)return titleScore==3?4:0;
        int artistScore=candidateArtist.Length==0?0:candidateArtist==artist?2:candidateArtist.Contains(artist,StringComparison.Ordinal)||artist.Contains(candidateArtist,StringComparison.Ordinal)?1:0;
        // Both parts must match something, so a perfect title with the wrong artist scores 0.
        return titleScore>0&&artistScore>0?titleScore+artistScore:0;
    }

    private static double TokenOverlap(string left,string right)
    {
        HashSet<string> a=left.Split(' ',StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        HashSet<string> b=right.Split(' ',StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // Shared distinct tokens divided by the smaller set's size, e.g. "hello world" against
        // "hello there world" gives 2/2 = 1.0.
        if(a.Count==0||b.Count==0)return 0;return a.Count(b.Contains)/(double)Math.Min(a.Count,b.Count);
    }

    private static async Task<List<ArtworkCandidate>> SearchDeezerAsync(string title,string artist,CancellationToken token)
    {
        string term=Uri.EscapeDataString(string.IsNullOrWhiteSpace(artist)?title:$"{artist} {title}");
        string? json=await GetStringAsync($"https://api.deezer.com/search?q={term}&limit=8",token);
        List<ArtworkCandidate> candidates=[];
        if(json is null)return candidates;
        try
        {
            using JsonDocument document=JsonDocument.Parse(json);
            if(!document.RootElement.TryGetProperty("data",out JsonElement data)||data.ValueKind!=JsonValueKind.Array)return candidates;
            foreach(JsonElement item in data.EnumerateArray())
            {
                string? songTitle=item.TryGetProperty("title",out JsonElement titleElement)?titleElement.GetString():null;
                string? songArtist=item.TryGetProperty("artist",out JsonElement artistElement)&&artistElement.TryGetProperty("name",out JsonElement artistNameElement)?artistNameElement.GetString():null;
                string? imageUrl=item.TryGetProperty("album",out JsonElement albumElement)&&albumElement.TryGetProperty("cover_big",out JsonElement imageElement)?imageElement.GetString():null;
                // Items lacking a title, an artist name or a cover URL are dropped, since scoring
                // and downloading need all three.
                if(!string.IsNullOrWhiteSpace(songTitle)&&!string.IsNullOrWhiteSpace(songArtist)&&!string.IsNullOrWhiteSpace(imageUrl))candidates.Add(new ArtworkCandidate(songTitle,songArtist,imageUrl));
            }
        }
        catch(JsonException ex){Log.Write("Deezer artwork response could not be parsed.",ex);}
        return candidates;
    }

    private static async Task<List<ArtworkCandidate>> SearchItunesAsync(string title,string artist,CancellationToken token)
    {
        string term=Uri.EscapeDataString(string.IsNullOrWhiteSpace(artist)?title:$"{artist} {title}");
        string? json=await GetStringAsync($"https://itunes.apple.com/search?term={term}&media=music&entity=song&limit=8",token);
        List<ArtworkCandidate> candidates=[];
        if(json is null)return candidates;
        try
        {
            using JsonDocument document=JsonDocument.Parse(json);
            if(!document.RootElement.TryGetProperty("results",out JsonElement data)||data.ValueKind!=JsonValueKind.Array)return candidates;
            foreach(JsonElement item in data.EnumerateArray())
            {
                string? songTitle=item.TryGetProperty("trackName",out JsonElement titleElement)?titleElement.GetString():null;
                string? songArtist=item.TryGetProperty("artistName",out JsonElement artistElement)?artistElement.GetString():null;
                string? artworkUrl=item.TryGetProperty("artworkUrl100",out JsonElement artworkElement)?artworkElement.GetString():null;
                // The size token is rewritten, e.g. .../100x100bb.jpg becomes .../600x600bb.jpg.
                if(!string.IsNullOrWhiteSpace(songTitle)&&!string.IsNullOrWhiteSpace(songArtist)&&!string.IsNullOrWhiteSpace(artworkUrl))
                    candidates.Add(new ArtworkCandidate(songTitle,songArtist,ArtSize.Replace(artworkUrl,"600x600bb")));
            }
        }
        catch(JsonException ex){Log.Write("iTunes artwork response could not be parsed.",ex);}
        return candidates;
    }

    private static async Task<string?> GetStringAsync(string url,CancellationToken token)
    {
        try
        {
            using HttpResponseMessage response=await Http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);
            if(!response.IsSuccessStatusCode)return null;
            return await response.Content.ReadAsStringAsync(token);
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
        catch(Exception ex){Log.Write("Artwork search failed.",ex);return null;}
    }

    private static async Task<ImageSource?> DownloadAsync(string url,CancellationToken token)
    {
        try
        {
            using HttpResponseMessage response=await Http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);
            // A declared length over 8 MiB (8 × 1024 × 1024 bytes) is refused before the body is
            // read.
            if(!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is >8_388_608)return null;

            byte[] data=await response.Content.ReadAsByteArrayAsync(token);
            // The real size is rechecked because the header may be absent, and empty bodies are
            // rejected.
            return data.Length is > 0 and <= 8_388_608 ? ImageDecoder.FromBytes(data) : null;
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
        catch(Exception ex){Log.Write("Artwork download failed.",ex);return null;}
    }

    private static (string SearchTitle,string SearchArtist,string TitleKey,string ArtistKey) ParseQuery(string title,string artist)
    {
        // The title loses bracketed parts and tag suffixes, and the artist keeps only the text
        // before the first " - ", though a separator at index 0 keeps the whole value. Runs of
        // punctuation in both are then turned into single spaces.
        string searchTitle=CleanForSearch(RemoveSuffixes(title)),searchArtist=CleanForSearch(PrimaryArtist(artist));
        return (searchTitle,searchArtist,Normalize(searchTitle),Normalize(searchArtist));
    }
    private static string RemoveSuffixes(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return string.Empty;
        return Whitespace.Replace(Suffix.Replace(Brackets.Replace(value," ")," "),
            " ").Trim();
    }
    private static string PrimaryArtist(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return string.Empty;
        int separator=value.IndexOf(" - ",StringComparison.Ordinal);
        return separator>0?value[..separator]:value;
    }
    private static string CleanForSearch(string value)=>Whitespace.Replace(Punctuation.Replace(value??string.Empty," "),
        " ")
        .Trim();
    private static string Normalize(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return string.Empty;
        // FormD splits accented letters into a base letter plus a combining mark, and the loop
        // drops the marks, e.g. "Beyoncé!" becomes "beyonce".
        string decomposed=value.Normalize(NormalizationForm.FormD);
        var builder=new StringBuilder(decomposed.Length);
        foreach(char character in decomposed)
            if(CharUnicodeInfo.GetUnicodeCategory(character)!=UnicodeCategory.NonSpacingMark)builder.Append(char.ToLowerInvariant(character));
        return CleanForSearch(builder.ToString());
    }

    /// <summary>
    /// The separator character keeps pairs apart: artist "a b" with title "c" differs from artist
    /// "a" with title "b c".
    /// </summary>
    private static string CacheKey(string title,string artist)=>$"{artist}\u001F{title}";
    private static HttpClient CreateClient(){var c=new HttpClient{Timeout=TimeSpan.FromSeconds(8)};c.DefaultRequestHeaders.UserAgent.ParseAdd("NILO/1.1 (Windows)");return c;}
}

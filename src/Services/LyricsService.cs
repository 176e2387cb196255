// SKELETON
using Meldevio.Models;
namespace Meldevio.Services;
public sealed class LyricsService : IDisposable
{
    public Task<LyricsResult> GetAsync(TrackInfo track, CancellationToken token) => throw new NotImplementedException();
    public static int FindLine(IReadOnlyList<LyricLine> lines, TimeSpan position, int offsetMs) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

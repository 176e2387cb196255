/*
 * The outcome of one lyrics lookup: its status, the synced lines when found, and the Indonesian
 * message the lyrics page shows when there are no lines.
 */
namespace Meldevio.Models;

public enum LyricsStatus
{
    NoMedia,
    Loading,
    Found,
    NotFound,
    Error,
}

public sealed class LyricsResult
{
    public LyricsStatus Status { get; init; }
    public IReadOnlyList<LyricLine> Lines { get; init; } = Array.Empty<LyricLine>();

    public string Message => Status switch
    {
        LyricsStatus.NoMedia => "Putar musik untuk melihat lirik",
        LyricsStatus.Loading => "Mencari lirik…",
        LyricsStatus.NotFound => "Lirik tidak ditemukan",
        LyricsStatus.Error => "Lirik belum dapat dimuat",
        _ => string.Empty,
    };
}

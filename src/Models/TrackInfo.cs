/*
 * One snapshot of the current media session. MediaService replaces it as a whole, and Key tells a
 * new track from progress on the same one.
 */
using System.Windows.Media;

namespace Meldevio.Models;

public sealed record TrackInfo
{
    public static readonly TrackInfo Empty = new();

    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    /// <summary>
    /// The session's app user model id, such as "Spotify.exe" or "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic".
    /// </summary>
    public string SourceApp { get; init; } = string.Empty;
    public bool IsPlaying { get; init; }
    public TimeSpan Position { get; init; }
    public TimeSpan Duration { get; init; }
    public ImageSource? Artwork { get; init; }

    public bool HasTrack => !string.IsNullOrWhiteSpace(Title);

    /// <summary>
    /// The unit separator keeps the parts apart, so "A" + "BC" and "AB" + "C" differ.
    /// </summary>
    public string Key => $"{SourceApp}\u001f{Artist}\u001f{Title}";

    public string ArtistAlbum => string.Join(" · ", new[] { Artist, Album }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// The last dotted part of the app id, without ".exe": "Spotify.exe" gives "Spotify" and
    /// "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic" gives "ZuneMusic".
    /// </summary>
    public string SourceName
    {
        get
        {
            var name = SourceApp[(SourceApp.LastIndexOf('!') + 1)..];
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            name = name[(name.LastIndexOf('.') + 1)..];
            return name.Length == 0 ? "Media" : char.ToUpperInvariant(name[0]) + name[1..];
        }
    }

    public double Progress => Duration > TimeSpan.Zero ? Math.Clamp(Position / Duration, 0, 1) : 0;

    /// <summary>
    /// 3:05 below an hour and 1:02:05 from an hour; a negative time shows as 0:00.
    /// </summary>
    public static string Format(TimeSpan time)
    {
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }
}

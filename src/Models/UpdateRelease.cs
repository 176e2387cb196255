/*
 * The release description that the update site publishes as aplikasi/release.json. It is read
 * with the serializer's default, case-sensitive options, so the JSON names match these exactly.
 * Every field may be missing; UpdateService.ValidateRelease refuses what it needs and lacks.
 */
namespace Meldevio.Models;

public sealed class UpdateRelease
{
    public string? Version { get; init; }
    public string? Title { get; init; }
    public string? PublishedAt { get; init; }
    public long Bytes { get; init; }
    public string[]? Notes { get; init; }
    public string? Filename { get; init; }
    public string? Sha256 { get; init; }
    public string? PackageType { get; init; }
    public string? Architecture { get; init; }
    public string? Developer { get; init; }
}

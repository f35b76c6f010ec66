/*
 * An immutable record describing one folder: its path, name, subtitle, a count, and whether it
 * holds images.
 */
namespace JalsaLio.Native.Services;

internal sealed record FolderSummary(
    string Path,
    string Name,
    string Subtitle,
    int Count,
    bool HasImages);

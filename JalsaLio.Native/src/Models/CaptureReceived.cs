/*
 * What the receiver hands the window for a capture it has just saved: who sent it, where the file
 * went, its format and size, and the received bytes for the preview. Init-only, so the window
 * updates a copy with `with` after a rename.
 */
namespace JalsaLio.Native.Models;

public sealed record CaptureReceived
{
    public string CaptureId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    /// <summary>
    /// Name of the saved file; FolderPath is the folder it was saved in.
    /// </summary>
    public string FileName { get; init; } = "";
    public string FolderPath { get; init; } = "";
    /// <summary>
    /// "JPEG", "PNG" or "FILE".
    /// </summary>
    public string Format { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public long DataLength { get; init; }
    public DateTimeOffset ReceivedAt { get; init; }
    public byte[] Pixels { get; init; } = [];
}

/*
 * Holds one device's id, display name and HMAC key, all fixed at creation, plus a last sequence
 * number and last-seen time that can be updated later.
 */
namespace JalsaLio.Native.Services;

/// <summary>
/// Per-device key material and replay watermark for continuity capture ingest.
/// </summary>
internal sealed class ContinuitySession
{
    public required string DeviceId { get; init; }

    public required string Name { get; init; }

    public required byte[] HmacKey { get; init; }

    public uint LastSequence { get; set; }

    public DateTimeOffset LastSeen { get; set; }
}

/*
 * Immutable record pairing raw bitmap bytes with session, job, page numbering, device and
 * scan-setting metadata.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed record RawDibFrame
{
    public string ScanSessionId { get; init; } = string.Empty;
    public string JobId { get; init; } = string.Empty;
    public int PageNo { get; init; }
    public int PageSequence { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public int Dpi { get; init; }
    public string ColorMode { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the record is created, unless the initializer supplies a
    /// value.
    /// </summary>
    public DateTimeOffset ReceivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public byte[] DibBytes { get; init; } = [];
}

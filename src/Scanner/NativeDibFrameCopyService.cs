/*
 * Immutable records carrying either a written image's path and content type, or the outcome of a
 * frame copy as bytes with header or a failure reason.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed record DibImageWriteResult(string FilePath, string ContentType);

internal sealed record NativeDibFrameCopyResult
{
    public bool IsSuccess { get; init; }
    public byte[]? Bytes { get; init; }
    /// <summary>
    /// Defaults to "none", so a failed result still reports a copy mode.
    /// </summary>
    public string CopyMode { get; init; } = "none";
    public string? FailureReason { get; init; }
    public string? Warning { get; init; }
    public DibHeaderInfo? Header { get; init; }

    public static NativeDibFrameCopyResult Succeeded(byte[] bytes, string copyMode, DibHeaderInfo header)
    {
        return new NativeDibFrameCopyResult
        {
            IsSuccess = true,
            Bytes = bytes,
            CopyMode = copyMode,
            Header = header
        };
    }

    /// <summary>
    /// Leaves Bytes, Header and Warning null, so readers should check IsSuccess first.
    /// </summary>
    public static NativeDibFrameCopyResult Failed(string reason)
    {
        return new NativeDibFrameCopyResult
        {
            IsSuccess = false,
            FailureReason = reason
        };
    }
}

/*
 * Immutable outcome of one scan, built through the Success or Failure factories. Success fills the
 * file fields and leaves the error fields null, while Failure does the reverse; both carry the
 * device name and the session codes.
 */
using System.IO;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed record ScanResult
{
    public bool IsSuccess { get; init; }

    public string? FilePath { get; init; }

    public string? FileName { get; init; }

    /// <summary>
    /// This default applies whenever an initializer omits ContentType, so a Failure result still
    /// reports "image/bmp".
    /// </summary>
    public string? ContentType { get; init; } = "image/bmp";

    /// <summary>
    /// Only an initializer that skips PageCount gets 1; both factories set it, and Failure defaults
    /// it to 0.
    /// </summary>
    public int PageCount { get; init; } = 1;

    public string? DeviceName { get; init; } = string.Empty;

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    // Session observability fields
    public int TwainState { get; init; }

    public int ResultCode { get; init; }

    public int ConditionCode { get; init; }

    public static ScanResult Success(
        string filePath,
        string contentType,
        string deviceName,
        int pageCount = 1,
        int resultCode = 0,
        int conditionCode = 0,
        int twainState = 0)
    {
        return new ScanResult
        {
            IsSuccess = true,
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            ContentType = contentType,
            PageCount = pageCount,
            DeviceName = deviceName,
            ResultCode = resultCode,
            ConditionCode = conditionCode,
            TwainState = twainState,
        };
    }

    public static ScanResult Failure(
        string errorCode,
        string errorMessage,
        string deviceName,
        int resultCode = 0,
        int conditionCode = 0,
        int twainState = 0,
        int pageCount = 0)
    {
        // FilePath and FileName stay null here.
        return new ScanResult
        {
            IsSuccess = false,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            DeviceName = deviceName,
            ResultCode = resultCode,
            ConditionCode = conditionCode,
            TwainState = twainState,
            PageCount = pageCount,
        };
    }
}

/*
 * Holds the string codes that identify failures in scanning, upload and network handling.
 * Validation is the only code with no area prefix; every other value begins with scanner., upload.
 * or network.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Common;

internal static class ErrorCodes
{
    public const string Validation = "validation";
    public const string DeviceNotReady = "scanner.device_not_ready";
    public const string DeviceUnavailable = "scanner.device_unavailable";
    public const string ScanAlreadyRunning = "scanner.scan_already_running";
    public const string ScanFailed = "scanner.scan_failed";
    public const string ScanIncomplete = "scanner.scan_incomplete";
    public const string ScanCancelled = "scanner.scan_cancelled";
    public const string ScanTimeout = "scanner.scan_timeout";
    public const string QueueDrainTimeout = "scanner.queue_drain_timeout";
    /// <summary>
    /// From here on, the member names carry a Scan prefix that the string values drop, such as
    /// ScanNoMedia to scanner.no_media. Compare against these constants rather than building codes
    /// from member names.
    /// </summary>
    public const string ScanNoMedia = "scanner.no_media";
    public const string ScanPaperJam = "scanner.paper_jam";
    public const string ScanDoubleFeed = "scanner.double_feed";
    public const string ScanInterlock = "scanner.interlock";
    public const string ScanSequenceError = "scanner.sequence_error";
    public const string ScanSdkUnavailable = "scanner.sdk_unavailable";
    /// <summary>
    /// The upload codes keep a retryable failure apart from a permanent one, and an auth failure
    /// apart from missing auth.
    /// </summary>
    public const string UploadRetryable = "upload.retryable";
    public const string UploadPermanent = "upload.permanent";
    public const string UploadAuthFailed = "upload.auth_failed";
    public const string UploadAuthMissing = "upload.auth_missing";
    public const string NetworkOffline = "network.offline";
}

/*
 * Pairs a coarse tray status level with a finer reason. There are far more reasons than levels, so
 * several reasons must share one level.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Models;

internal enum TraySummaryState
{
    NORMAL,
    WORKING,
    WARNING,
    ERROR
}

internal enum TraySummaryReason
{
    /// <summary>
    /// NONE is the zero value, so a default reason means none has been set.
    /// </summary>
    NONE,
    STARTING,
    STOPPING,
    RUNTIME_FAULT,
    SCANNER_ERROR,
    SCANNER_OPEN_FAILED,
    PERMANENT_UPLOAD_FAILURE,
    UPLOAD_AUTH_FAILED,
    AUTH_FAILED,
    SERVER_OFFLINE,
    SERVER_DEGRADED,
    SERVER_CHECKING,
    PENDING_UPLOADS,
    RETRY_WAITING,
    SCANNER_NOT_DETECTED,
    SCANNER_DISCONNECTED,
    SCANNER_UNKNOWN,
    SCANNER_CHECKING,
    SCANNER_PROBE_FAILED_RECENT_SCAN_OK,
    SCANNER_BUSY,
    SCANNING,
    UPLOADING,
    READY
}

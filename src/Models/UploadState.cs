/*
 * Lists upload progress states, with NOT_STARTED as the zero-valued default.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Models;

internal enum UploadState
{
    NOT_STARTED,
    UPLOADING,
    ACKNOWLEDGED,
    RETRY_WAITING,
    FAILED_PERMANENT
}

/*
 * Names where an upload failed; None, the zero value, means no failure.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Upload;

internal enum DocumentUploadFailureKind
{
    None,
    LocalConfiguration,
    Transport,
    Http,
}

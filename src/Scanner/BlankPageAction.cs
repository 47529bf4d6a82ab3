/*
 * Records whether a blank page is uploaded or skipped; UPLOAD is the default.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal enum BlankPageAction
{
    UPLOAD,
    SKIPPED_UPLOAD
}

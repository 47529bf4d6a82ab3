/*
 * Defines numeric codes for TWAIN session states, operation results, file formats and pixel types.
 * Explicit values fix each number regardless of the order of declaration.
 */
using System.Buffers.Binary;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal enum SolvotraTwainState
{
    PreSession = 0,
    SourceManagerLoaded = 1,
    SourceManagerOpen = 2,
    SourceOpen = 3,
    SourceEnabled = 4,
    TransferReady = 5,
    Transferred = 6,
}

internal enum SolvotraTwainResultCode
{
    Success = 0,
    Failure = 1,
    CheckStatus = 2,
    Cancel = 3,
    DSEvent = 4,
    NotDSEvent = 5,
    TransferDone = 6,
    EndOfList = 7,
    InfoNotSupported = 8,
    DataNotAvailable = 9,
}

internal enum SolvotraTwainFileFormat : ushort
{
    /// <summary>
    /// These values are not contiguous, so a format cannot serve as an array index or be stepped
    /// through by incrementing.
    /// </summary>
    Tiff = 0,
    Bmp = 2,
    Jpeg = 4,
    Png = 7,
    Pdf = 10,
}

/// <summary>
/// Like the file formats, pixel types are stored as ushort rather than int.
/// </summary>
internal enum SolvotraTwainPixelType : ushort
{
    BlackWhite = 0,
    Gray = 1,
    Rgb = 2,
}

/*
 * Immutable record of bitmap header fields: sizes, dimensions, bit depth, compression and pixel
 * offset.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed record DibHeaderInfo(
    int HeaderSize,
    int Width,
    int Height,
    ushort BitCount,
    int Compression,
    int ImageSize,
    int PixelOffset);

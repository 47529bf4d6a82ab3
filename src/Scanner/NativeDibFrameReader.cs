using System.Runtime.InteropServices;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// Copies a packed DIB (BITMAPINFOHEADER, colour table or masks, then pixels) out of the native
/// buffer the driver hands to the image-data callback, so nothing keeps the pointer afterwards.
/// </summary>
internal static class NativeDibFrameReader
{
    private const int BitmapInfoHeaderSize = 40;
    private const int BiRgb = 0;
    private const int BiBitfields = 3;
    private const int BiAlphaBitfields = 6;

    /// <summary>
    /// The header gives the DIB's own size. A positive callback length at least that large is
    /// copied in full ("callback_length"); a length of zero or less copies the size the header
    /// gives ("header_size"); a shorter length fails.
    /// </summary>
    public static NativeDibFrameCopyResult TryCopy(nint pointer, int length)
    {
        if (pointer == nint.Zero)
        {
            return NativeDibFrameCopyResult.Failed("null_pointer");
        }

        if (length > 0 && length < BitmapInfoHeaderSize)
        {
            return NativeDibFrameCopyResult.Failed($"length_below_header_size:{length}");
        }

        try
        {
            var headerSize = Marshal.ReadInt32(pointer, 0);
            var width = Marshal.ReadInt32(pointer, 4);
            var height = Marshal.ReadInt32(pointer, 8);
            var bitCount = unchecked((ushort)Marshal.ReadInt16(pointer, 14));
            var compression = Marshal.ReadInt32(pointer, 16);
            var sizeImage = Marshal.ReadInt32(pointer, 20);
            var colorsUsed = Marshal.ReadInt32(pointer, 32);

            if (headerSize < BitmapInfoHeaderSize || (length > 0 && headerSize > length))
            {
                return NativeDibFrameCopyResult.Failed($"invalid_header_size:{headerSize}");
            }

            if (width <= 0 || height == 0 || bitCount is not (1 or 4 or 8 or 16 or 24 or 32))
            {
                return NativeDibFrameCopyResult.Failed($"invalid_header:Width={width},Height={height},BitCount={bitCount}");
            }

            // A plain BITMAPINFOHEADER is followed by its colour masks; the larger headers hold them.
            var maskBytes = headerSize == BitmapInfoHeaderSize
                ? compression switch { BiBitfields => 12, BiAlphaBitfields => 16, _ => 0 }
                : 0;
            var paletteEntries = colorsUsed > 0 ? colorsUsed : bitCount <= 8 ? 1 << bitCount : 0;
            var pixelOffset = headerSize + maskBytes + (paletteEntries * 4);
            var stride = ((width * bitCount) + 31) / 32 * 4;
            var imageSize = compression is BiRgb or BiBitfields or BiAlphaBitfields
                ? stride * Math.Abs(height)
                : sizeImage;
            var dibSize = pixelOffset + imageSize;
            var header = new DibHeaderInfo(headerSize, width, height, bitCount, compression, imageSize, pixelOffset);

            if (length > 0 && length < dibSize)
            {
                return NativeDibFrameCopyResult.Failed($"length_below_dib_size:Length={length},DibSize={dibSize}");
            }

            var copyLength = length > 0 ? length : dibSize;
            var bytes = new byte[copyLength];
            Marshal.Copy(pointer, bytes, 0, copyLength);
            var result = NativeDibFrameCopyResult.Succeeded(bytes, length > 0 ? "callback_length" : "header_size", header);
            return length > dibSize
                ? result with { Warning = $"callback_length_above_dib_size:Length={length},DibSize={dibSize}" }
                : result;
        }
        catch (Exception ex) when (ex is AccessViolationException or ArgumentException or OverflowException or OutOfMemoryException)
        {
            return NativeDibFrameCopyResult.Failed($"{ex.GetType().Name}:{ex.Message}");
        }
    }
}

using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// Writes one raw DIB frame as a single-page raster image. A requested PDF is written as a PNG
/// page, so every page file can be read back as a bitmap for blank-page detection.
/// </summary>
internal sealed class DibImageFileWriter
{
    private const int BitmapFileHeaderSize = 14;

    private readonly FileLogger _logger;

    public DibImageFileWriter(FileLogger logger)
    {
        _logger = logger;
    }

    public static string ResolvePageImageExtension(string fileFormat)
    {
        return UserDisplayText.NormalizeSinglePageFileFormat(fileFormat, "png") switch
        {
            "tif" => "tif",
            "bmp" => "bmp",
            "jpg" => "jpg",
            _ => "png",
        };
    }

    /// <summary>
    /// The file is written with the extension of the format actually used, so the returned path
    /// can differ from the one given. Throws when the frame is not a readable DIB.
    /// </summary>
    public DibImageWriteResult WritePageImage(
        RawDibFrame frame,
        string filePath,
        string requestedFileFormat,
        ScanPerformanceTrace? performanceTrace,
        RawDibFrameQueue? queue)
    {
        var extension = ResolvePageImageExtension(requestedFileFormat);
        var (imageFormat, contentType) = extension switch
        {
            "tif" => (ImageFormat.Tiff, "image/tiff"),
            "bmp" => (ImageFormat.Bmp, "image/bmp"),
            "jpg" => (ImageFormat.Jpeg, "image/jpeg"),
            _ => (ImageFormat.Png, "image/png"),
        };
        var outputPath = Path.ChangeExtension(filePath, extension);

        var header = ReadHeader(frame.DibBytes);
        // A BITMAPFILEHEADER in front of the packed DIB makes it a BMP file that GDI+ decodes.
        var bmpBytes = new byte[BitmapFileHeaderSize + frame.DibBytes.Length];
        bmpBytes[0] = (byte)'B';
        bmpBytes[1] = (byte)'M';
        BitConverter.GetBytes(bmpBytes.Length).CopyTo(bmpBytes, 2);
        BitConverter.GetBytes(BitmapFileHeaderSize + header.PixelOffset).CopyTo(bmpBytes, 10);
        Buffer.BlockCopy(frame.DibBytes, 0, bmpBytes, BitmapFileHeaderSize, frame.DibBytes.Length);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        using (var stream = new MemoryStream(bmpBytes))
        using (var bitmap = new Bitmap(stream))
        {
            bitmap.Save(outputPath, imageFormat);
        }

        var fileSize = new FileInfo(outputPath).Length;
        performanceTrace?.Mark(
            "DibImageFileWriter",
            "dib.image.written",
            callbackPageCount: frame.PageNo,
            queue: queue,
            detail: $"PageNo={frame.PageNo}, FilePath='{outputPath}', Format={extension}, FileSizeBytes={fileSize}");
        _logger.Info(
            "DibImageFileWriter",
            $"Page image written. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, RequestedFileFormat={requestedFileFormat}, Format={extension}, FilePath='{outputPath}', Width={header.Width}, Height={header.Height}, BitCount={header.BitCount}, Compression={header.Compression}, DibBytes={frame.DibBytes.Length}, FileSizeBytes={fileSize}.");
        return new DibImageWriteResult(outputPath, contentType);
    }

    private static DibHeaderInfo ReadHeader(byte[] dibBytes)
    {
        if (dibBytes.Length == 0)
        {
            throw new InvalidDataException("The scanned frame is empty.");
        }

        var handle = GCHandle.Alloc(dibBytes, GCHandleType.Pinned);
        try
        {
            var copy = NativeDibFrameReader.TryCopy(handle.AddrOfPinnedObject(), dibBytes.Length);
            return copy.IsSuccess && copy.Header is not null
                ? copy.Header
                : throw new InvalidDataException($"The scanned frame is not a readable DIB: {copy.FailureReason ?? "unknown"}.");
        }
        finally
        {
            handle.Free();
        }
    }
}

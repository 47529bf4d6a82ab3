/*
 * Simulates a scanner for test mode: it reports a device state, answers open checks and writes a
 * one-page placeholder file instead of driving hardware. Each public method branches on
 * SimulateScan. When it is off, the device is reported as not detected, the open check fails, and
 * a scan returns a failure without touching the disk. A shared _isScanning flag, changed only
 * through Interlocked, lets one scan run at a time and makes the device report BUSY while it is
 * set. The output path's extension picks the format: a hand-built PDF for ".pdf", otherwise a
 * rendered bitmap saved as PNG, JPEG, TIFF or BMP.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Common;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// SimulateScan=true일 때만 동작하는 테스트 전용 스캐너 어댑터입니다.
/// </summary>
internal sealed class StubScannerAdapter : IScannerAdapter
{
    private readonly ScannerSettings _settings;
    private readonly FileLogger _logger;
    /// <summary>
    /// Holds 0 when idle and 1 while a scan runs. It is read and written only through Interlocked,
    /// so concurrent callers see one consistent value.
    /// </summary>
    private int _isScanning;

    public StubScannerAdapter(ScannerSettings settings, FileLogger logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public string AdapterVersion => "stub-1.0";

    public Task<ScannerDeviceInfo> GetPrimaryDeviceAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!_settings.SimulateScan)
        {
            return Task.FromResult(new ScannerDeviceInfo
            {
                DeviceId = "stub-scanner",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.NOT_DETECTED,
                StatusMessage = "테스트 모드가 꺼져 있습니다. 실제 스캐너 연결이 필요합니다.",
                IsSimulated = true,
            });
        }

        // CompareExchange with 0 and 0 is an atomic read: whether or not the flag is 0, it stores
        // back the same value and only returns it.
        var deviceState = Interlocked.CompareExchange(ref _isScanning, 0, 0) == 1
            ? DeviceState.BUSY
            : DeviceState.READY;

        return Task.FromResult(new ScannerDeviceInfo
        {
            DeviceId = "stub-scanner",
            DeviceName = _settings.PreferredDeviceName,
            DeviceState = deviceState,
            StatusMessage = deviceState == DeviceState.BUSY
                ? "테스트 스캐너가 스캔 중입니다."
                : "테스트 스캐너를 사용할 수 있습니다.",
            IsSimulated = true,
        });
    }

    /// <summary>
    /// 테스트 모드에서는 실제 TWAIN Open/Close를 시도하지 않고 선택된 가상 장치의 준비 상태만 검증합니다.
    /// </summary>
    public Task<ScannerOpenCheckResult> VerifyOpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var deviceName = ResolveDeviceName();
        // No TWAIN call is made, so every name field gets the same resolved name. Success, result
        // code (0 or 1), TWAIN state (3 or 0), the DSM flags and the "OpenDS" failure stage all
        // follow SimulateScan.
        return Task.FromResult(new ScannerOpenCheckResult
        {
            IsSuccess = _settings.SimulateScan,
            PreferredDeviceName = _settings.PreferredDeviceName,
            RequestedDataSourceName = deviceName,
            CurrentDataSourceName = deviceName,
            SelectedDeviceName = deviceName,
            ActualOpenedDeviceName = deviceName,
            SetDataSourceNameSucceeded = true,
            ResultCode = _settings.SimulateScan ? 0 : 1,
            ConditionCode = 0,
            TwainState = _settings.SimulateScan ? 3 : 0,
            DsmLoaded = _settings.SimulateScan,
            DsmOpen = _settings.SimulateScan,
            FailureStage = _settings.SimulateScan ? string.Empty : "OpenDS",
            Message = _settings.SimulateScan ? "가상 스캐너 Open 검증이 완료되었습니다." : "가상 스캐너가 비활성화되어 있습니다.",
        });
    }

    public async Task<ScanResult> ScanToFileAsync(ScannerExecutionRequest request, CancellationToken cancellationToken)
    {
        // Unlike the other public methods, cancellation is not checked here up front; the first
        // point that observes the token is the delay below.
        var deviceName = ResolveDeviceName();
        if (!_settings.SimulateScan)
        {
            return ScanResult.Failure(
                "scanner.device_not_ready",
                "스캐너를 찾을 수 없습니다. 실제 스캐너 연결을 확인해 주세요.",
                deviceName,
                0,
                0,
                0,
                0);
        }

        // Exchange sets the flag to 1 and returns the previous value. A 1 means another scan holds
        // it, so this call returns before the try block and its finally never clears the other
        // scan's flag.
        if (Interlocked.Exchange(ref _isScanning, 1) == 1)
        {
            return ScanResult.Failure(
                "scanner.scan_already_running",
                "이미 다른 스캔이 진행 중입니다.",
                deviceName,
                0,
                0,
                0,
                0);
        }

        try
        {
            // Math.Max keeps the wait at one second or more, so a setting of 0 or -5 waits 1
            // second. Cancelling throws OperationCanceledException, which the catch filter lets
            // reach the caller.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _settings.SimulatedScanDelaySeconds)), cancellationToken);
            // CreateDirectory does nothing when the folder already exists, so repeated scans into
            // one folder are fine.
            Directory.CreateDirectory(Path.GetDirectoryName(request.OutputFilePath)!);
            var mimeType = CreateOutputFile(request.OutputFilePath, request);

            _logger.Info(nameof(StubScannerAdapter), $"Created simulated scan file at {request.OutputFilePath}.");
            // Only one page is produced.
            return ScanResult.Success(
                filePath: request.OutputFilePath,
                contentType: mimeType,
                deviceName: deviceName,
                pageCount: 1);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, such as an I/O or GDI+ error while saving, is logged and turned
            // into scan_failed rather than thrown.
            _logger.Error(nameof(StubScannerAdapter), "Simulated scan failed.", ex);
            return ScanResult.Failure(
                "scanner.scan_failed",
                "테스트 스캔 파일을 만드는 중 오류가 발생했습니다.",
                deviceName,
                0,
                0,
                0,
                0);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the next scan can take the flag.
            Interlocked.Exchange(ref _isScanning, 0);
        }
    }

    public void Dispose()
    {
    }


    /// <summary>
    /// Shared by the open check and the scan so both report the same device name for the same
    /// settings.
    /// </summary>
    private string ResolveDeviceName()
    {
        return SolvotraTwainOptionMapper.ResolveDeviceName(_settings);
    }

    private static string CreateOutputFile(string outputFilePath, ScannerExecutionRequest request)
    {
        // The dot is stripped and the result lowercased, so "Scan.JPG" gives "jpg". A missing or
        // unknown extension falls through to BMP, while the file keeps the name it was given.
        var extension = Path.GetExtension(outputFilePath).TrimStart('.').ToLowerInvariant();
        // The PDF branch returns before any bitmap is created.
        if (extension == "pdf")
        {
            CreatePdf(outputFilePath);
            return "application/pdf";
        }

        // The using disposes the bitmap once the chosen Save call has written the file.
        using var bitmap = CreatePreviewBitmap(request);
        switch (extension)
        {
            case "png":
                bitmap.Save(outputFilePath, ImageFormat.Png);
                return "image/png";
            case "jpg":
            case "jpeg":
                bitmap.Save(outputFilePath, ImageFormat.Jpeg);
                return "image/jpeg";
            case "tif":
            case "tiff":
                bitmap.Save(outputFilePath, ImageFormat.Tiff);
                return "image/tiff";
            default:
                bitmap.Save(outputFilePath, ImageFormat.Bmp);
                return "image/bmp";
        }
    }

    private static Bitmap CreatePreviewBitmap(ScannerExecutionRequest request)
    {
        // The pixel size is fixed. At 150 DPI, 1240×1754 pixels come to about 8.27×11.69 inches,
        // the size of A4. SetResolution only changes the stored DPI, so at 300 DPI the same pixels
        // describe a page half as wide and half as tall.
        var bitmap = new Bitmap(1240, 1754);
        bitmap.SetResolution(request.Dpi, request.Dpi);

        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.WhiteSmoke);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using var titleFont = new Font("Malgun Gothic", 28, FontStyle.Bold);
        using var bodyFont = new Font("Malgun Gothic", 16, FontStyle.Regular);
        using var titleBrush = new SolidBrush(Color.FromArgb(0, 92, 169));
        using var bodyBrush = new SolidBrush(Color.FromArgb(32, 32, 32));
        using var borderPen = new Pen(Color.FromArgb(210, 210, 210), 3);

        // Draws a border inset 40 pixels from every edge, hence the 80 subtracted from the width
        // and height.
        graphics.DrawRectangle(borderPen, 40, 40, bitmap.Width - 80, bitmap.Height - 80);
        graphics.DrawString("SOLVOTRA 테스트 스캔 결과", titleFont, titleBrush, new PointF(80, 90));
        graphics.DrawString($"작업 ID: {request.JobId}", bodyFont, bodyBrush, new PointF(80, 190));
        // Uses local time with its UTC offset, taken at render time rather than at request time.
        graphics.DrawString($"생성 시각: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}", bodyFont, bodyBrush, new PointF(80, 235));
        graphics.DrawString($"저장 형식: {UserDisplayText.ToDisplayFileFormat(request.FileFormat)}", bodyFont, bodyBrush, new PointF(80, 280));
        graphics.DrawString($"스캔 방식: {UserDisplayText.ToDisplayScanMode(request.DuplexEnabled ? "duplex" : "simplex")}", bodyFont, bodyBrush, new PointF(80, 325));
        graphics.DrawString($"해상도: {request.Dpi} DPI", bodyFont, bodyBrush, new PointF(80, 370));
        graphics.DrawString($"컬러 모드: {UserDisplayText.ToDisplayColorMode(request.ColorMode)}", bodyFont, bodyBrush, new PointF(80, 415));
        graphics.DrawString($"급지대 사용: {(request.FeederEnabled ? "예" : "아니오")}", bodyFont, bodyBrush, new PointF(80, 460));
        graphics.DrawString("현재 파일은 테스트용으로 생성된 예시 결과입니다.", bodyFont, bodyBrush, new PointF(80, 550));
        return bitmap;
    }

    private static void CreatePdf(string outputFilePath)
    {
        var label = "전자문서추출기 SOLVOTRA 테스트 스캔";
        // The label goes out as UCS-2 (big-endian) hex for a Korean CID font, as an ASCII
        // string would turn its Hangul into question marks.
        var bodyText = $"BT /F1 24 Tf 72 760 Td <{Convert.ToHexString(System.Text.Encoding.BigEndianUnicode.GetBytes(label))}> Tj ET";
        // The hex digits and PDF operators are all ASCII, so this byte count equals the length of
        // the stream body written into /Length.
        var contentBytes = System.Text.Encoding.ASCII.GetBytes(bodyText);
        // Object numbers 1 to 6 must follow array order, because xref entries are written in that
        // order with no numbers of their own.
        var objects = new[]
        {
            "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj",
            "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj",
            "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj",
            "4 0 obj << /Type /Font /Subtype /Type0 /BaseFont /HYGoThic-Medium /Encoding /UniKS-UCS2-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType0 /BaseFont /HYGoThic-Medium /CIDSystemInfo << /Registry (Adobe) /Ordering (Korea1) /Supplement 1 >> /FontDescriptor 6 0 R >>] >> endobj",
            $"5 0 obj << /Length {contentBytes.Length} >> stream\n{bodyText}\nendstream endobj",
            "6 0 obj << /Type /FontDescriptor /FontName /HYGoThic-Medium /Flags 6 /FontBBox [-6 -145 1003 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 58 >> endobj",
        };

        // FileMode.Create replaces any existing file at the path.
        using var stream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        // leaveOpen keeps the FileStream usable for reading Position. The writer is disposed
        // first, which flushes the trailer lines before the stream closes.
        using var writer = new StreamWriter(stream, System.Text.Encoding.ASCII, 1024, leaveOpen: true);
        writer.WriteLine("%PDF-1.4");
        writer.Flush();   // 명시적으로 플러시: StreamWriter 버퍼(1024 바이트)에 갇혀 있으면 FileStream.Position이 0으로 남아 xref offset이 잘못됨

        // Slot 0 stands for the free xref entry, so index i holds the byte offset of object i.
        var offsets = new List<long> { 0 };
        foreach (var obj in objects)
        {
            offsets.Add(stream.Position);
            writer.WriteLine(obj);
            writer.Flush();   // offsets.Add 전에 반드시 플러시하여 오브젝트 바이트가 먼저 기록됨을 보장
        }

        var xrefPosition = stream.Position;
        // Declares 7 entries: the free entry 0 plus objects 1 to 6.
        writer.WriteLine($"xref\n0 {objects.Length + 1}");
        writer.WriteLine($"0000000000 65535 f ");
        for (var i = 1; i < offsets.Count; i++)
        {
            // Offsets are zero-padded to ten digits, so an offset of 9 is written as 0000000009.
            writer.WriteLine($"{offsets[i]:0000000000} 00000 n ");
        }

        writer.WriteLine($"trailer << /Size {objects.Length + 1} /Root 1 0 R >>");
        writer.WriteLine("startxref");
        // The byte offset of the "xref" keyword, which a reader uses to locate the table from the
        // end of the file.
        writer.WriteLine(xrefPosition);
        writer.WriteLine("%%EOF");
    }
}

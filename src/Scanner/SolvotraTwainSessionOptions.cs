/*
 * Holds init-only defaults for one TWAIN scan: PDF output in RGB at 300 dpi, fed from the feeder,
 * with no UI shown.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// 단일 TWAIN 세션/전송 파라미터 묶음이다. UI 표시 여부(ShowUi)와 설정창 선표시 여부(ShowSetupWindowBeforeScan)를 분리한다.
/// </summary>
internal sealed record SolvotraTwainSessionOptions
{
    public string DeviceName { get; init; } = "SOLVOTRA TWAIN 스캐너";
    public string? PreferredDataSourceName { get; init; }
    /// <summary>
    /// Defaults to empty, so no output path exists unless a caller supplies one.
    /// </summary>
    public string OutputFilePath { get; init; } = string.Empty;
    /// <summary>
    /// The extension, content type and format defaults all describe PDF, so changing only one of
    /// them leaves the three mismatched.
    /// </summary>
    public string FileExtension { get; init; } = "pdf";
    public string ContentType { get; init; } = "application/pdf";
    public SolvotraTwainFileFormat FileFormat { get; init; } = SolvotraTwainFileFormat.Pdf;
    public SolvotraTwainPixelType PixelType { get; init; } = SolvotraTwainPixelType.Rgb;
    public int Dpi { get; init; } = 300;
    public bool DuplexEnabled { get; init; }
    public bool FeederEnabled { get; init; } = true;
    public bool ShowUi { get; init; }
    public bool ModalUi { get; init; } = true;
    public bool ShowSetupWindowBeforeScan { get; init; }
    public bool UseThreadMode { get; init; }
    /// <summary>
    /// Zero by default, so no parent window handle is given.
    /// </summary>
    public nint ParentWindowHandle { get; init; }
}

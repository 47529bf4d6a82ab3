namespace SOLVOTRA.ScannerAgent.Tray.Models;

/// <summary>
/// Result of a scan-and-upload run: which document went to which job, and how far the upload got.
/// </summary>
internal sealed record ScanWorkflowOutcome
{
    public string JobId { get; init; } = string.Empty;

    public string LocalDocumentId { get; init; } = string.Empty;

    public string? ScanSessionId { get; init; }

    public UploadState UploadState { get; init; }

    public bool UploadStarted { get; init; }

    public bool UploadCompleted { get; init; }

    public string Message { get; init; } = string.Empty;
}

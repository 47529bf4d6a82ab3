/*
 * Mutable per-job tally of page counts, authentication failure state, and the latest error and
 * outcome, with two flags derived from the counts.
 */
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed record RawDibFrameUploadSummary(string JobId)
{
    public int ProcessedPageCount { get; set; }

    public int UploadedPageCount { get; set; }

    public int SkippedBlankPageCount { get; set; }

    public int PendingOrFailedPageCount { get; set; }

    public int ImageProcessingFailedPageCount { get; set; }

    public bool AuthFailed { get; set; }

    /// <summary>
    /// Null until a page number is assigned.
    /// </summary>
    public int? AuthFailurePageNo { get; set; }

    public int AuthBlockedPageCount { get; set; }

    public string? LastErrorCode { get; set; }

    public string? LastErrorMessage { get; set; }

    public ScanWorkflowOutcome LastOutcome { get; set; }

    public bool HasProcessedPages => ProcessedPageCount > 0;

    /// <summary>
    /// Only pending/failed and image-processing-failed counts make this true; auth-blocked and
    /// skipped blank pages don't.
    /// </summary>
    public bool HasFailures => PendingOrFailedPageCount > 0 || ImageProcessingFailedPageCount > 0;
}

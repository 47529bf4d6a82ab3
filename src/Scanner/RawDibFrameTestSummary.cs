namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>The summary of a RAW_DIB frame TEST-only capture.</summary>
/// <param name="ScanSessionId">The TEST-only scan-session identifier.</param>
sealed record RawDibFrameTestSummary(string ScanSessionId)
{
    public int CallbackPageCount { get; set; }
    public int GeneratedFileCount { get; set; }
    public int BlankPageCount { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    /// <summary>
    /// A with-copy shares this list, and record equality compares it by reference.
    /// </summary>
    public List<Models.ScannerTestPageResult> Pages { get; } = [];
}

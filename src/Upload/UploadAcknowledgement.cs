namespace SOLVOTRA.ScannerAgent.Tray.Upload;

/// <summary>
/// What the server confirmed for an upload: the job, how many documents it took, and their ids.
/// </summary>
internal sealed record UploadAcknowledgement
{
    public string JobId { get; init; } = string.Empty;

    public int UploadedCount { get; init; }

    public IReadOnlyList<string> DocumentIds { get; init; } = Array.Empty<string>();

    public string RawResponseBody { get; init; } = string.Empty;
}

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

/// <summary>
/// One local file to upload as one document of a job, with the form fields sent alongside it.
/// </summary>
internal sealed record LocalDocumentPackage
{
    public string LocalDocumentId { get; init; } = string.Empty;

    public string JobId { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;

    public string OriginalFileName { get; init; } = string.Empty;

    public string ContentType { get; init; } = "application/octet-stream";

    public int PageCount { get; init; } = 1;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DocumentUploadMetadata Metadata { get; init; } = new();
}

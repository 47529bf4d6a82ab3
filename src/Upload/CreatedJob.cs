namespace SOLVOTRA.ScannerAgent.Tray.Upload;

/// <summary>
/// A job the server created on request, as read from its response.
/// </summary>
internal sealed record CreatedJob
{
    public string JobId { get; init; } = string.Empty;

    public string JobName { get; init; } = string.Empty;

    public string RawResponseBody { get; init; } = string.Empty;
}

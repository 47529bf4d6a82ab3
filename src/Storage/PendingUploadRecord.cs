using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Storage;

/// <summary>
/// A document whose upload failed, kept as one camelCase JSON file in the pending metadata folder
/// until it is uploaded. RetryCount is the number of failed attempts so far, and Metadata is the
/// upload metadata of the first attempt, so a resend reuses its idempotency key.
/// </summary>
internal sealed record PendingUploadRecord
{
	public string LocalDocumentId { get; init; } = string.Empty;

	public string JobId { get; init; } = string.Empty;

	public string FilePath { get; init; } = string.Empty;

	public string OriginalFileName { get; init; } = string.Empty;

	public string ContentType { get; init; } = "application/octet-stream";

	public int PageCount { get; init; } = 1;

	public UploadState UploadState { get; init; }

	public int RetryCount { get; init; }

	public string? LastErrorCode { get; init; }

	public string? LastErrorMessage { get; init; }

	public DateTimeOffset? LastAttemptAtUtc { get; init; }

	/// <summary>
	/// Null for a permanent failure, which is never retried by the schedule.
	/// </summary>
	public DateTimeOffset? NextRetryAtUtc { get; init; }

	public DateTimeOffset CreatedAtUtc { get; init; }

	public DateTimeOffset UpdatedAtUtc { get; init; }

	public DocumentUploadMetadata Metadata { get; init; } = new();
}

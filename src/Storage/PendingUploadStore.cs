/*
 * Persists failed uploads as one camel-cased, indented JSON record per document, named after
 * LocalDocumentId, so that a later sweep can retry them. AddNewAsync and UpdateAfterFailureAsync
 * build the record and pass it to WriteAsync, which overwrites any earlier file for the same id.
 * GetDueAsync reads every record back and filters by state and retry time. CompleteAsync disposes
 * of the scanned file and then removes the record. Every file-system step runs under one
 * single-slot semaphore, so a sweep and a new failure never touch the folder at the same time. The
 * scanned file itself is moved or deleted only through ScannedFileStore.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Storage;

/// <summary>
/// Keeps failed uploads as one JSON file per document in the pending metadata folder; the file the
/// record points to stays where it is until the upload completes.
/// </summary>
internal sealed class PendingUploadStore
{
	/// <summary>
	/// Enums are written and read as their names, such as RETRY_WAITING, and the same options are
	/// used in both directions, so any change here affects records already on disk.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() }
	};

	private readonly AppPaths _paths;
	private readonly ScannedFileStore _scannedFileStore;
	// The background sweep and new uploads share the folder; one operation at a time.
	private readonly SemaphoreSlim _gate = new(1, 1);

	public PendingUploadStore(AppPaths paths, ScannedFileStore scannedFileStore)
	{
		_paths = paths;
		_scannedFileStore = scannedFileStore;
	}

	/// <summary>
	/// Records the first failed attempt of a document: RETRY_WAITING when the attempt was retryable,
	/// otherwise FAILED_PERMANENT, with RetryCount 1.
	/// </summary>
	public async Task<PendingUploadRecord> AddNewAsync(
		LocalDocumentPackage package,
		UploadAttemptResult attempt,
		DateTimeOffset? nextRetryAtUtc,
		CancellationToken cancellationToken)
	{
		// One timestamp feeds both LastAttemptAtUtc and UpdatedAtUtc, so the two are equal for a
		// first failure.
		var now = DateTimeOffset.UtcNow;
		// CreatedAtUtc is copied from the package rather than set to now, so GetDueAsync orders
		// retries by when the document was made, not by when it first failed.
		var record = new PendingUploadRecord
		{
			LocalDocumentId = package.LocalDocumentId,
			JobId = package.JobId,
			FilePath = package.FilePath,
			OriginalFileName = package.OriginalFileName,
			ContentType = package.ContentType,
			PageCount = package.PageCount,
			UploadState = ToUploadState(attempt),
			RetryCount = 1,
			LastErrorCode = attempt.ErrorCode,
			LastErrorMessage = attempt.ErrorMessage,
			LastAttemptAtUtc = now,
			NextRetryAtUtc = nextRetryAtUtc,
			CreatedAtUtc = package.CreatedAtUtc,
			UpdatedAtUtc = now,
			Metadata = package.Metadata
		};

		// WriteAsync takes the gate itself, so this method must not already hold it.
		await WriteAsync(record, cancellationToken);
		return record;
	}

	public async Task<PendingUploadRecord> UpdateAfterFailureAsync(
		PendingUploadRecord record,
		UploadAttemptResult attempt,
		DateTimeOffset? nextRetryAtUtc,
		CancellationToken cancellationToken)
	{
		var now = DateTimeOffset.UtcNow;
		// The with expression copies the record and changes only the attempt fields; the id, file
		// path, metadata and CreatedAtUtc carry over. RetryCount counts failed attempts: a record
		// created with 1 becomes 2 after the next failure.
		var updatedRecord = record with
		{
			UploadState = ToUploadState(attempt),
			RetryCount = record.RetryCount + 1,
			LastErrorCode = attempt.ErrorCode,
			LastErrorMessage = attempt.ErrorMessage,
			LastAttemptAtUtc = now,
			NextRetryAtUtc = nextRetryAtUtc,
			UpdatedAtUtc = now
		};

		await WriteAsync(updatedRecord, cancellationToken);
		return updatedRecord;
	}

	/// <summary>
	/// The uploaded file is moved to the completed folder or deleted, then the record is removed.
	/// </summary>
	public async Task CompleteAsync(
		PendingUploadRecord record,
		UploadAcknowledgement acknowledgement,
		bool keepCompletedFiles,
		CancellationToken cancellationToken)
	{
		// CompleteAsync holds the gate for the file step and the record removal together, so a
		// concurrent GetDueAsync never sees the record after its file has gone.
		await _gate.WaitAsync(cancellationToken);
		try
		{
			if (keepCompletedFiles)
			{
				// A file that is already missing is skipped here, while the delete branch leaves
				// that case to DeleteIfExists.
				if (File.Exists(record.FilePath))
				{
					_scannedFileStore.MoveToCompleted(record.FilePath, record.OriginalFileName);
				}
			}
			else
			{
				_scannedFileStore.DeleteIfExists(record.FilePath);
			}

			// The record is removed only after the file step. If MoveToCompleted throws, the
			// record file stays and the document is offered again by GetDueAsync.
			var metadataFilePath = GetMetadataFilePath(record.LocalDocumentId);
			if (File.Exists(metadataFilePath))
			{
				File.Delete(metadataFilePath);
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<int> CountAsync(CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			// Counts record files without parsing them, so an unreadable file is counted here even
			// though GetDueAsync skips it.
			return Directory.Exists(_paths.PendingMetadataDirectory)
				? Directory.EnumerateFiles(_paths.PendingMetadataDirectory, "*.json", SearchOption.TopDirectoryOnly).Count()
				: 0;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// RETRY_WAITING records whose retry time has come (or has none), oldest first; FAILED_PERMANENT
	/// records only when includePermanentFailures is set. Files that cannot be read are left out.
	/// </summary>
	public async Task<IReadOnlyList<PendingUploadRecord>> GetDueAsync(
		DateTimeOffset now,
		bool includePermanentFailures,
		CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			if (!Directory.Exists(_paths.PendingMetadataDirectory))
			{
				return Array.Empty<PendingUploadRecord>();
			}

			var dueRecords = new List<PendingUploadRecord>();
			// ToArray takes the file list once before any record is read, so the loop works on a
			// fixed set of files.
			foreach (var metadataFilePath in Directory.EnumerateFiles(_paths.PendingMetadataDirectory, "*.json", SearchOption.TopDirectoryOnly).ToArray())
			{
				cancellationToken.ThrowIfCancellationRequested();
				var record = await TryReadAsync(metadataFilePath, cancellationToken);
				if (record is null)
				{
					continue;
				}

				// A RETRY_WAITING record with no NextRetryAtUtc is always due. One with a time is
				// due once now reaches it: next retry 10:05 and now 10:05 counts as due. Any state
				// other than these two is never due.
				var isDue = record.UploadState switch
				{
					UploadState.RETRY_WAITING => record.NextRetryAtUtc is null || record.NextRetryAtUtc <= now,
					UploadState.FAILED_PERMANENT => includePermanentFailures,
					_ => false
				};
				if (isDue)
				{
					dueRecords.Add(record);
				}
			}

			// OrderBy is stable, so records with equal CreatedAtUtc keep the order in which they
			// were enumerated.
			return dueRecords.OrderBy(record => record.CreatedAtUtc).ToArray();
		}
		finally
		{
			_gate.Release();
		}
	}

	private async Task WriteAsync(PendingUploadRecord record, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			Directory.CreateDirectory(_paths.PendingMetadataDirectory);
			var json = JsonSerializer.Serialize(record, JsonOptions);
			// FileMode.Create truncates an existing record for the same id, so an update replaces
			// the file rather than appending to it. FileShare.None keeps readers out while the
			// write is in progress.
			using var stream = new FileStream(GetMetadataFilePath(record.LocalDocumentId), FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
			// UTF8Encoding(false) writes the JSON without a byte-order mark.
			var bytes = new UTF8Encoding(false).GetBytes(json);
			await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Returns null for malformed JSON, or for file-system errors that
	/// AppPaths.IsRecoverableFileSystemException accepts; a file holding the JSON literal null also
	/// yields null. Any other exception propagates to the caller.
	/// </summary>
	private static async Task<PendingUploadRecord?> TryReadAsync(string metadataFilePath, CancellationToken cancellationToken)
	{
		try
		{
			using var stream = new FileStream(metadataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
			return await JsonSerializer.DeserializeAsync<PendingUploadRecord>(stream, JsonOptions, cancellationToken);
		}
		catch (Exception exception) when (exception is JsonException || AppPaths.IsRecoverableFileSystemException(exception))
		{
			return null;
		}
	}

	private string GetMetadataFilePath(string localDocumentId)
	{
		// Writing and completion both derive the path this way, so the file WriteAsync creates is
		// the one CompleteAsync deletes.
		return Path.Combine(_paths.PendingMetadataDirectory, ScannedFileStore.ToSafeFileName(localDocumentId) + ".json");
	}

	private static UploadState ToUploadState(UploadAttemptResult attempt)
	{
		// Only IsRetryable decides the state. The error code and message are recorded but never
		// consulted.
		return attempt.IsRetryable ? UploadState.RETRY_WAITING : UploadState.FAILED_PERMANENT;
	}
}

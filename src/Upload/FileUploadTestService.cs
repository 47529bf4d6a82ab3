/*
 * Runs a manual upload test for a file the user picks. The file is copied to a working path for
 * the job, described with a ScanRequest and upload metadata as if it had been scanned, and passed
 * as a LocalDocumentPackage to UploadCoordinator.ProcessNewDocumentAsync. The coordinator's result
 * becomes a FileUploadTestOutcome; on failure the outcome is flagged as registered pending, with
 * FAILED_PERMANENT or RETRY_WAITING chosen from the error code. A missing source file returns a
 * validation outcome before anything is copied.
 */
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

internal sealed class FileUploadTestService
{
    private readonly AppSettings _settings;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly UploadCoordinator _uploadCoordinator;

    public FileUploadTestService(AppSettings settings, ScannedFileStore scannedFileStore, UploadCoordinator uploadCoordinator)
    {
        _settings = settings;
        _scannedFileStore = scannedFileStore;
        _uploadCoordinator = uploadCoordinator;
    }

    public async Task<FileUploadTestOutcome> ExecuteAsync(string jobId, string sourceFilePath, CancellationToken cancellationToken, string testMode = "file_upload_test")
    {
        // The value returned by Guard, not the raw argument, is used from here on.
        var normalizedJobId = Guard.NotNullOrWhiteSpace(jobId, nameof(jobId));

        if (!File.Exists(sourceFilePath))
        {
            return new FileUploadTestOutcome
            {
                IsSuccess = false,
                JobId = normalizedJobId,
                FilePath = sourceFilePath,
                ErrorCode = "validation",
                ErrorMessage = "선택한 파일을 찾을 수 없습니다.",
                Message = "선택한 파일을 찾을 수 없습니다."
            };
        }

        // Example: "scan.PDF" gives "PDF"; a name with no extension gives an empty string, and the
        // working file then uses "bin".
        var extension = Path.GetExtension(sourceFilePath).TrimStart('.');
        var workingFilePath = _scannedFileStore.CreateWorkingFilePath(normalizedJobId, string.IsNullOrWhiteSpace(extension) ? "bin" : extension);
        // Working on a copy leaves the user's file untouched; overwrite replaces any file already
        // at the working path.
        File.Copy(sourceFilePath, workingFilePath, overwrite: true);

        // UTC timestamp plus a GUID keeps local ids distinct even for two runs in the same
        // millisecond.
        var localDocumentId = $"file_upload_test_{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}";
        var originalFileName = Path.GetFileName(sourceFilePath);
        var fileFormat = ResolveFileFormat(extension);
        var request = new ScanRequest
        {
            JobId = normalizedJobId,
            FileFormat = fileFormat,
            Dpi = _settings.Scanner.DefaultDpi,
            ColorMode = _settings.Scanner.ColorMode,
            DuplexEnabled = false,
            FeederEnabled = false,
            ScannerId = _settings.Identity.ScannerId,
            Source = "file_upload_test"
        };
        // The file is always described as a single page from a "local-file" source.
        var metadata = DocumentUploadMetadata.Create(_settings, request, "local-file", localDocumentId, 1);
        metadata.TestMode = testMode;
        var package = new LocalDocumentPackage
        {
            LocalDocumentId = localDocumentId,
            JobId = normalizedJobId,
            FilePath = workingFilePath,
            OriginalFileName = originalFileName,
            ContentType = ResolveContentType(extension),
            PageCount = 1,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Metadata = metadata
        };

        var result = await _uploadCoordinator.ProcessNewDocumentAsync(package, cancellationToken);
        // Success also requires a value, so a successful result without one is reported as a
        // failure.
        if (result.IsSuccess && result.Value is not null)
        {
            return new FileUploadTestOutcome
            {
                IsSuccess = true,
                JobId = normalizedJobId,
                LocalDocumentId = localDocumentId,
                FilePath = workingFilePath,
                OriginalFileName = originalFileName,
                UploadState = result.Value.UploadState,
                PendingRegistered = false,
                Message = result.Value.Message
            };
        }

        // Example: "upload.auth_failed" maps to FAILED_PERMANENT, while any other code, including
        // a null one, maps to RETRY_WAITING.
        return new FileUploadTestOutcome
        {
            IsSuccess = false,
            JobId = normalizedJobId,
            LocalDocumentId = localDocumentId,
            FilePath = workingFilePath,
            OriginalFileName = originalFileName,
            UploadState = IsPermanentFailure(result.ErrorCode) ? UploadState.FAILED_PERMANENT : UploadState.RETRY_WAITING,
            PendingRegistered = true,
            Message = result.ErrorMessage ?? "파일 업로드 테스트가 pending 또는 failed 상태로 저장되었습니다.",
            ErrorCode = result.ErrorCode,
            ErrorMessage = result.ErrorMessage
        };
    }

    private static string ResolveFileFormat(string extension)
        => UserDisplayText.NormalizeSinglePageFileFormat(extension, "pdf");

    private static string ResolveContentType(string extension)
    {
        // Case-insensitive: "TIF" and "tiff" both map to image/tiff, and anything unlisted,
        // including an empty extension, is sent as application/octet-stream.
        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "pdf" => "application/pdf",
            "tif" or "tiff" => "image/tiff",
            "png" => "image/png",
            "jpg" or "jpeg" => "image/jpeg",
            "bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Only these three codes count as permanent.
    /// </summary>
    private static bool IsPermanentFailure(string? errorCode)
        => errorCode is "upload.permanent" or "upload.auth_failed" or "upload.auth_missing";
}

/*
 * Runs a single upload attempt for a scanned document and records the outcome for the tray. The
 * response from DocumentUploadClient is classified into an UploadAttemptResult. On success the
 * local file is moved or deleted; on failure the document goes into PendingUploadStore with a
 * next-retry time taken from the configured minute schedule. Pending records are resent through
 * the same client and classifier, and an auth preflight check maps its result onto server status.
 * Every path updates the shared AgentStatusStore and logs the result. The pending count is
 * refreshed only after the store has changed, so the displayed count includes that change.
 */
using System.Net;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

internal sealed class UploadCoordinator
{
    private readonly AppSettings _settings;
    private readonly AgentStatusStore _statusStore;
    private readonly FileLogger _logger;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly PendingUploadStore _pendingUploadStore;
    private readonly DocumentUploadClient _documentUploadClient;
    private readonly UploadAuthPreflightClient _authPreflightClient;

    public UploadCoordinator(
        AppSettings settings,
        AgentStatusStore statusStore,
        FileLogger logger,
        ScannedFileStore scannedFileStore,
        PendingUploadStore pendingUploadStore,
        DocumentUploadClient documentUploadClient,
        UploadAuthPreflightClient authPreflightClient)
    {
        _settings = settings;
        _statusStore = statusStore;
        _logger = logger;
        _scannedFileStore = scannedFileStore;
        _pendingUploadStore = pendingUploadStore;
        _documentUploadClient = documentUploadClient;
        _authPreflightClient = authPreflightClient;
    }

    /// <summary>
    /// Success sets the server state to ONLINE with the current time. An auth failure sets
    /// AUTH_FAILED and also marks the job's upload as FAILED_PERMANENT. A retryable failure only
    /// sets DEGRADED. Any other result changes no status. In every case the preflight result is
    /// returned unchanged.
    /// </summary>
    public async Task<UploadAuthPreflightResult> CheckAuthenticationAsync(string? jobId, string phase, CancellationToken cancellationToken)
    {
        var result = await _authPreflightClient.CheckAsync(phase, jobId, cancellationToken);
        if (result.IsSuccess)
        {
            _statusStore.SetServerState(ServerConnectivityState.ONLINE, "서버 연결과 Agent API Key 인증이 정상입니다.", DateTimeOffset.UtcNow);
            return result;
        }

        if (result.IsAuthFailure)
        {
            // BuildUploadFailureMessage replaces the message with a fixed re-key instruction only
            // for the two auth error codes. For any other code it keeps the preflight message or
            // the default shown here.
            var message = BuildUploadFailureMessage(result.ErrorCode, result.Message ?? "인증 실패: Agent API Key를 다시 설정해 주세요.");
            _statusStore.SetServerState(ServerConnectivityState.AUTH_FAILED, message, null);
            _statusStore.SetUploadState(UploadState.FAILED_PERMANENT, jobId, message);
            return result;
        }

        if (result.IsRetryable)
        {
            _statusStore.SetServerState(ServerConnectivityState.DEGRADED, result.Message ?? "서버 인증 확인이 일시적으로 실패했습니다.", null);
        }

        return result;
    }

    public async Task<Common.Result<ScanWorkflowOutcome>> ProcessNewDocumentAsync(LocalDocumentPackage package, CancellationToken cancellationToken)
    {
        _statusStore.SetUploadState(UploadState.UPLOADING, package.JobId, "스캔 파일을 업로드하는 중입니다.");
        // An attempt counts as a success only when it also carries an acknowledgement. A success
        // flag without one goes down the failure path.
        var attemptResult = ToAttemptResult(await _documentUploadClient.UploadAsync(package, cancellationToken));
        LogAttemptResult(package.JobId, package.LocalDocumentId, attemptResult, false, "new-upload");

        if (attemptResult.IsSuccess && attemptResult.Acknowledgement is not null)
        {
            await CompleteNewDocumentAsync(package, attemptResult.Acknowledgement, cancellationToken);
            return Common.Result<ScanWorkflowOutcome>.Success(new ScanWorkflowOutcome
            {
                JobId = package.JobId,
                LocalDocumentId = package.LocalDocumentId,
                ScanSessionId = string.IsNullOrWhiteSpace(package.Metadata.ScanSessionId) ? null : package.Metadata.ScanSessionId,
                UploadState = UploadState.ACKNOWLEDGED,
                UploadStarted = true,
                UploadCompleted = true,
                Message = "스캔 파일 업로드가 완료되었습니다."
            });
        }

        // This is the first failure, so a retryable result waits for the first schedule entry and
        // a permanent one gets no retry time. The pending store chooses the record's UploadState,
        // and that choice is what the status store then shows.
        var pendingRecord = await _pendingUploadStore.AddNewAsync(
            package,
            attemptResult,
            GetNextRetryAtUtc(1, attemptResult.IsRetryable),
            cancellationToken);
        // The count is refreshed after the record is added, so it includes this document.
        await RefreshPendingCountAsync(cancellationToken);
        _statusStore.SetUploadState(
            pendingRecord.UploadState,
            package.JobId,
            BuildUploadFailureMessage(attemptResult.ErrorCode, attemptResult.ErrorMessage));
        _logger.Warn(
            nameof(UploadCoordinator),
            $"Upload pending record registered. JobId={package.JobId}, LocalDocumentId={pendingRecord.LocalDocumentId}, UploadState={pendingRecord.UploadState}, Retryable={attemptResult.IsRetryable}, PendingRegistered=True, RetryCount={pendingRecord.RetryCount}, NextRetryAtUtc={pendingRecord.NextRetryAtUtc?.ToString("O") ?? "none"}, HttpStatus={FormatHttpStatus(attemptResult.StatusCode)}, ErrorCode={attemptResult.ErrorCode ?? "none"}.");

        // When the attempt carries no error code, the failure is reported as "upload.retryable".
        return Common.Result<ScanWorkflowOutcome>.Failure(
            attemptResult.ErrorCode ?? "upload.retryable",
            BuildUploadFailureMessage(attemptResult.ErrorCode, attemptResult.ErrorMessage));
    }

    /// <summary>
    /// Handles an upload that is blocked before any HTTP call. It registers a permanent failure
    /// with no retry time, so the record waits in the pending store without a scheduled resend.
    /// </summary>
    public async Task<Common.Result<ScanWorkflowOutcome>> RegisterPermanentFailureAsync(LocalDocumentPackage package, string errorCode, string errorMessage, CancellationToken cancellationToken)
    {
        var attemptResult = UploadAttemptResult.PermanentFailure(errorCode, errorMessage, null);
        LogAttemptResult(package.JobId, package.LocalDocumentId, attemptResult, false, "upload-blocked");
        var pendingRecord = await _pendingUploadStore.AddNewAsync(package, attemptResult, null, cancellationToken);
        await RefreshPendingCountAsync(cancellationToken);
        _statusStore.SetUploadState(
            pendingRecord.UploadState,
            package.JobId,
            BuildUploadFailureMessage(errorCode, errorMessage));
        _logger.Warn(
            nameof(UploadCoordinator),
            $"Upload blocked and pending record registered without HTTP request. JobId={package.JobId}, LocalDocumentId={pendingRecord.LocalDocumentId}, UploadState={pendingRecord.UploadState}, Retryable=False, PendingRegistered=True, RetryCount={pendingRecord.RetryCount}, NextRetryAtUtc=none, HttpStatus=none, ErrorCode={errorCode}.");
        return Common.Result<ScanWorkflowOutcome>.Failure(errorCode, BuildUploadFailureMessage(errorCode, errorMessage));
    }

    public async Task<Common.Result> ProcessPendingRecordAsync(PendingUploadRecord record, CancellationToken cancellationToken)
    {
        // The package is rebuilt from the stored record so the same upload client path can be
        // used. The stored metadata, including its idempotency key, is reused rather than created
        // again.
        var package = new LocalDocumentPackage
        {
            LocalDocumentId = record.LocalDocumentId,
            JobId = record.JobId,
            FilePath = record.FilePath,
            OriginalFileName = record.OriginalFileName,
            ContentType = record.ContentType,
            PageCount = record.PageCount,
            CreatedAtUtc = record.CreatedAtUtc,
            Metadata = record.Metadata
        };

        _statusStore.SetUploadState(UploadState.UPLOADING, record.JobId, $"보류 업로드를 다시 전송하는 중입니다. ({record.LocalDocumentId})");
        var attemptResult = ToAttemptResult(await _documentUploadClient.UploadAsync(package, cancellationToken));
        LogAttemptResult(record.JobId, record.LocalDocumentId, attemptResult, true, "pending-retry");

        if (attemptResult.IsSuccess && attemptResult.Acknowledgement is not null)
        {
            // For resent records, the pending store's CompleteAsync moves or deletes the file
            // according to KeepCompletedFiles. For new documents, CompleteNewDocumentAsync does
            // this instead.
            await _pendingUploadStore.CompleteAsync(record, attemptResult.Acknowledgement, _settings.Upload.KeepCompletedFiles, cancellationToken);
            await RefreshPendingCountAsync(cancellationToken);
            _statusStore.SetUploadState(UploadState.ACKNOWLEDGED, record.JobId, $"보류 업로드가 완료되었습니다. ({record.LocalDocumentId})");
            _logger.Info(
                nameof(UploadCoordinator),
                $"Pending upload completed. JobId={record.JobId}, LocalDocumentId={record.LocalDocumentId}, PendingRegistered=False, HttpStatus={FormatHttpStatus(attemptResult.StatusCode)}.");
            return Common.Result.Success();
        }

        // RetryCount + 1 counts this failure as well. For example, a record with RetryCount 2 that
        // fails again uses failureCount 3, which is schedule index 2.
        var updatedRecord = await _pendingUploadStore.UpdateAfterFailureAsync(record, attemptResult, GetNextRetryAtUtc(record.RetryCount + 1, attemptResult.IsRetryable), cancellationToken);
        await RefreshPendingCountAsync(cancellationToken);
        _statusStore.SetUploadState(updatedRecord.UploadState, record.JobId, BuildUploadFailureMessage(attemptResult.ErrorCode, attemptResult.ErrorMessage));
        _logger.Warn(
            nameof(UploadCoordinator),
            $"Pending upload remains registered. JobId={record.JobId}, LocalDocumentId={updatedRecord.LocalDocumentId}, UploadState={updatedRecord.UploadState}, Retryable={attemptResult.IsRetryable}, PendingRegistered=True, RetryCount={updatedRecord.RetryCount}, NextRetryAtUtc={updatedRecord.NextRetryAtUtc?.ToString("O") ?? "none"}, HttpStatus={FormatHttpStatus(attemptResult.StatusCode)}, ErrorCode={attemptResult.ErrorCode ?? "none"}.");

        return Common.Result.Failure(
            attemptResult.ErrorCode ?? "upload.retryable",
            BuildUploadFailureMessage(attemptResult.ErrorCode, attemptResult.ErrorMessage));
    }

    /// <summary>
    /// KeepCompletedFiles decides whether the file is moved to the completed area or deleted. The
    /// pending count is refreshed after this, and the status message lists the acknowledged
    /// document ids, or a placeholder if there are none.
    /// </summary>
    private async Task CompleteNewDocumentAsync(LocalDocumentPackage package, UploadAcknowledgement acknowledgement, CancellationToken cancellationToken)
    {
        if (_settings.Upload.KeepCompletedFiles)
        {
            _scannedFileStore.MoveToCompleted(package.FilePath, package.OriginalFileName);
        }
        else
        {
            _scannedFileStore.DeleteIfExists(package.FilePath);
        }

        await RefreshPendingCountAsync(cancellationToken);

        var ids = acknowledgement.DocumentIds.Count > 0
            ? string.Join(", ", acknowledgement.DocumentIds)
            : "문서 ID 없음";
        _statusStore.SetUploadState(UploadState.ACKNOWLEDGED, package.JobId, $"업로드가 완료되었습니다. 문서 ID: {ids}");
    }

    /// <summary>
    /// Returns null when the failure is not retryable, which leaves the record with no retry time.
    /// </summary>
    private DateTimeOffset? GetNextRetryAtUtc(int failureCount, bool isRetryable)
    {
        if (!isRetryable)
        {
            return null;
        }

        var schedule = _settings.Upload.RetryScheduleMinutes;
        // The failure count is clamped into the schedule's range, so the schedule needs at least
        // one entry. With [1, 5, 15]: failure 1 uses index 0 (1 minute), failure 2 uses index 1 (5
        // minutes), and failure 9 is capped at index 2 (15 minutes).
        var index = Math.Min(Math.Max(failureCount - 1, 0), schedule.Length - 1);
        return DateTimeOffset.UtcNow.AddMinutes(schedule[index]);
    }

    private async Task RefreshPendingCountAsync(CancellationToken cancellationToken)
    {
        var count = await _pendingUploadStore.CountAsync(cancellationToken);
        _statusStore.SetPendingUploadCount(count, count == 0 ? "보류 중인 업로드가 없습니다." : $"보류 중인 업로드 {count}건이 있습니다.");
    }

    /// <summary>
    /// Transport errors become a retryable "network.offline" failure, and LocalConfiguration
    /// becomes a permanent "upload.auth_missing". HTTP failures are passed to MapHttpFailure. Any
    /// other kind is a permanent failure.
    /// </summary>
    private static UploadAttemptResult ToAttemptResult(DocumentUploadResponse response)
    {
        if (response.IsSuccess && response.Acknowledgement is not null)
        {
            return UploadAttemptResult.Success(response.Acknowledgement, response.StatusCode);
        }

        return response.FailureKind switch
        {
            DocumentUploadFailureKind.Transport => UploadAttemptResult.RetryableFailure(
                "network.offline",
                response.Message ?? "업로드 중 네트워크 오류가 발생했습니다.",
                response.StatusCode),
            DocumentUploadFailureKind.LocalConfiguration => UploadAttemptResult.PermanentFailure(
                "upload.auth_missing",
                response.Message ?? "업로드 인증 정보가 설정되지 않았습니다.",
                response.StatusCode),
            DocumentUploadFailureKind.Http => MapHttpFailure(response.StatusCode, response.Message),
            _ => UploadAttemptResult.PermanentFailure(
                "upload.permanent",
                response.Message ?? "업로드에 실패했습니다.",
                response.StatusCode)
        };
    }

    /// <summary>
    /// 401 and 403 give a permanent auth failure with a fixed message that ignores the server's
    /// text. 400 and 404 are permanent. 408, 429 and any 5xx status are retryable. Anything else,
    /// including a null status, is permanent. When the server sends no message, a null status
    /// appears in the text as HTTP 0.
    /// </summary>
    private static UploadAttemptResult MapHttpFailure(HttpStatusCode? statusCode, string? responseMessage)
    {
        var message = !string.IsNullOrWhiteSpace(responseMessage)
            ? responseMessage
            : $"업로드 요청이 HTTP {((int?)statusCode).GetValueOrDefault()} 상태 코드로 실패했습니다.";

        return statusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => UploadAttemptResult.PermanentFailure(
                "upload.auth_failed",
                "인증 실패: 저장된 Agent API Key가 유효하지 않습니다. 설정에서 운영 Agent 서버 접속 키를 다시 저장해야 하며, 보류 업로드 재전송만으로는 해결되지 않습니다.",
                statusCode),
            HttpStatusCode.BadRequest or HttpStatusCode.NotFound => UploadAttemptResult.PermanentFailure("upload.permanent", message, statusCode),
            HttpStatusCode.RequestTimeout or (HttpStatusCode)429 => UploadAttemptResult.RetryableFailure("upload.retryable", message, statusCode),
            _ when (int?)statusCode is >= 500 and <= 599 => UploadAttemptResult.RetryableFailure("upload.retryable", message, statusCode),
            _ => UploadAttemptResult.PermanentFailure("upload.permanent", message, statusCode)
        };
    }

    /// <summary>
    /// Successes are logged at Info level and everything else at Warn. pendingRegistered reflects
    /// the state before the attempt: false for new uploads and true for pending retries.
    /// </summary>
    private void LogAttemptResult(string jobId, string localDocumentId, UploadAttemptResult attemptResult, bool pendingRegistered, string phase)
    {
        var message = $"Upload attempt classified. Phase={phase}, JobId={jobId}, LocalDocumentId={localDocumentId}, Succeeded={attemptResult.IsSuccess}, Retryable={attemptResult.IsRetryable}, PendingRegistered={pendingRegistered}, HttpStatus={FormatHttpStatus(attemptResult.StatusCode)}, ErrorCode={attemptResult.ErrorCode ?? "none"}.";
        if (attemptResult.IsSuccess)
        {
            _logger.Info(nameof(UploadCoordinator), message);
        }
        else
        {
            _logger.Warn(nameof(UploadCoordinator), message);
        }
    }

    private static bool IsAuthFailureCode(string? errorCode)
    {
        // This covers both a server rejection of the key and missing local credentials. Either
        // case needs the key re-entered, not just a resend.
        return errorCode is "upload.auth_failed" or "upload.auth_missing";
    }

    private static string BuildUploadFailureMessage(string? errorCode, string? fallbackMessage)
    {
        if (IsAuthFailureCode(errorCode))
        {
            return "인증 실패: 저장된 Agent API Key를 다시 설정해 주세요. 이 상태는 보류 업로드 재전송만으로 해결되지 않습니다.";
        }

        return fallbackMessage ?? "업로드에 실패해 로컬 보류함에 저장했습니다.";
    }

    private static string FormatHttpStatus(HttpStatusCode? statusCode)
    {
        // Writes the numeric code followed by the enum name, for example "503 ServiceUnavailable",
        // or "none" when there was no response status.
        return statusCode is null ? "none" : $"{(int)statusCode.Value} {statusCode}";
    }
}

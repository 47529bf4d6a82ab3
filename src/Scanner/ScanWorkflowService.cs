/*
 * Drives one scan job end to end and keeps the status store in step: PREPARING, then SCANNING with
 * the device marked BUSY, then FINALIZING, and finally COMPLETED, FAILED or CANCELLED. The upload
 * worker is started on its own task before the adapter scans, so pages are taken from the shared
 * queue while later pages are still arriving. The queue is completed only after the adapter
 * returns or throws, and the worker then gets a bounded time to drain. The outcome is built from
 * the worker's summary, unless no frames arrived and the adapter left a file on disk, which then
 * goes to the upload coordinator as one document.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

using System.Diagnostics;
using System.Runtime.ExceptionServices;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Upload;

/// <summary>
/// Runs one scan for a job: checks the agent's upload authentication, scans through the adapter
/// into a raw frame queue, and lets the upload worker write, blank-check and upload each page. An
/// adapter that returns one file instead of frames has that file uploaded as one document.
/// </summary>
internal sealed class ScanWorkflowService
{
    private readonly AppSettings _settings;
    private readonly AgentStatusStore _statusStore;
    private readonly FileLogger _logger;
    private readonly IScannerAdapter _scannerAdapter;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly UploadCoordinator _uploadCoordinator;
    /// <summary>
    /// Created once in the constructor from the same settings, logger, file store and coordinator,
    /// so every scan through this service shares one worker instance.
    /// </summary>
    private readonly RawDibFrameUploadWorker _uploadWorker;
    /// <summary>
    /// A single slot, taken without waiting in ExecuteAsync and released only in its finally, so at
    /// most one scan runs in this service at a time.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);

    public ScanWorkflowService(
        AppSettings settings,
        AgentStatusStore statusStore,
        FileLogger logger,
        IScannerAdapter scannerAdapter,
        ScannedFileStore scannedFileStore,
        UploadCoordinator uploadCoordinator)
    {
        _settings = settings;
        _statusStore = statusStore;
        _logger = logger;
        _scannerAdapter = scannerAdapter;
        _scannedFileStore = scannedFileStore;
        _uploadCoordinator = uploadCoordinator;
        _uploadWorker = new RawDibFrameUploadWorker(settings, logger, scannedFileStore, uploadCoordinator);
    }

    public async Task<Result<ScanWorkflowOutcome>> ExecuteAsync(ScanRequest request, CancellationToken cancellationToken)
    {
        // Times the whole call, drain and upload included, for the elapsed values written to the
        // logs.
        var stopwatch = Stopwatch.StartNew();
        // As in ScannerTestService, a second request is turned away at once rather than queued,
        // and this return comes before the try so the finally never releases a gate it did not take.
        var gateAcquired = await _scanGate.WaitAsync(0, cancellationToken);
        // With a zero timeout, false means only that the slot is held. A token that is already
        // cancelled makes WaitAsync throw instead, before the try, so that case reaches the caller
        // as an exception rather than as a ScanCancelled result.
        if (!gateAcquired)
        {
            _logger.Warn(nameof(ScanWorkflowService), $"Scan request rejected because another scan is running. JobId={request.JobId}, Source={request.Source}.");
            return Result<ScanWorkflowOutcome>.Failure(ErrorCodes.ScanAlreadyRunning, "이미 진행 중인 스캔 작업이 있습니다.");
        }

        // UTC start time to the millisecond, followed by a dash-free GUID that keeps two sessions
        // started in the same millisecond apart. The id goes to the adapter and the trace, and it
        // names the single-file document.
        var scanSessionId = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}";
        var performanceTrace = new ScanPerformanceTrace(_logger, scanSessionId, request.JobId);
        // Held outside the try so the catch blocks can put the device state back once it was set
        // to BUSY.
        ScannerDeviceInfo? preScanDevice = null;
        try
        {
            _logger.Info(
                nameof(ScanWorkflowService),
                $"ScanWorkflowService start. JobId={request.JobId}, ScanSessionId={scanSessionId}, Source={request.Source}, " +
                $"Adapter={_scannerAdapter.AdapterVersion}, Dpi={request.Dpi}, ColorMode={request.ColorMode}, FileFormat={request.FileFormat}, " +
                $"Duplex={request.DuplexEnabled}, Feeder={request.FeederEnabled}, ScannerId={request.ScannerId ?? "(default)"}.");
            _statusStore.SetScanState(ScanJobState.PREPARING, request.JobId, "스캔 작업을 준비하는 중입니다.");

            // The key is checked before the device is touched, so a rejected key never leaves
            // scanned pages behind that could not be uploaded. Only an auth failure stops the
            // scan; a server that cannot be reached leaves the pages to the pending store.
            var authPreflight = await _uploadCoordinator.CheckAuthenticationAsync(request.JobId, "scan-preflight", cancellationToken);
            performanceTrace.Mark(
                nameof(ScanWorkflowService),
                "scan_workflow.auth_preflight.end",
                detail: $"Succeeded={authPreflight.IsSuccess}, AuthFailure={authPreflight.IsAuthFailure}, Retryable={authPreflight.IsRetryable}, ErrorCode={authPreflight.ErrorCode ?? "none"}");
            if (authPreflight.IsAuthFailure)
            {
                var authMessage = authPreflight.Message ?? "인증 실패: Agent API Key를 다시 설정해 주세요.";
                _logger.Warn(
                    nameof(ScanWorkflowService),
                    $"Scan stopped before scanning because upload auth preflight failed. JobId={request.JobId}, ScanSessionId={scanSessionId}, ErrorCode={authPreflight.ErrorCode ?? ErrorCodes.UploadAuthFailed}, DeviceTouched=False.");
                // The device state is left alone on this path, because the probe has not run and
                // nothing was set to BUSY.
                _statusStore.SetScanState(ScanJobState.FAILED, request.JobId, authMessage);
                return Result<ScanWorkflowOutcome>.Failure(authPreflight.ErrorCode ?? ErrorCodes.UploadAuthFailed, authMessage);
            }

            if (!authPreflight.IsSuccess)
            {
                _logger.Warn(
                    nameof(ScanWorkflowService),
                    $"Upload auth preflight did not succeed; scanning continues and failed pages stay pending. JobId={request.JobId}, ScanSessionId={scanSessionId}, ErrorCode={authPreflight.ErrorCode ?? "none"}, Retryable={authPreflight.IsRetryable}.");
            }

            preScanDevice = await _scannerAdapter.GetPrimaryDeviceAsync(cancellationToken);
            performanceTrace.Mark(
                nameof(ScanWorkflowService),
                "scan_workflow.device_probe.end",
                preScanDevice.TwainState,
                preScanDevice.ConditionCode,
                detail: $"DeviceName='{preScanDevice.DeviceName}', DeviceState={preScanDevice.DeviceState}, IsSimulated={preScanDevice.IsSimulated}");
            _logger.Info(
                nameof(ScanWorkflowService),
                $"Scan pre-scan probe completed. JobId={request.JobId}, ScanSessionId={scanSessionId}, Adapter={_scannerAdapter.AdapterVersion}, " +
                $"DeviceName='{preScanDevice.DeviceName}', DeviceState={preScanDevice.DeviceState}, TwainState={preScanDevice.TwainState}, " +
                $"ConditionCode={preScanDevice.ConditionCode}, IsSimulated={preScanDevice.IsSimulated}. ProceedingToScan=True.");
            _statusStore.SetDeviceState(DeviceState.BUSY, preScanDevice.DeviceName, _scannerAdapter.AdapterVersion, "스캐너로 문서를 스캔하는 중입니다.");
            _statusStore.SetScanState(ScanJobState.SCANNING, request.JobId, "문서를 스캔하는 중입니다.");

            // Each scan gets a fresh queue and summary. The adapter receives the queue as its
            // frame sink, and the worker reads from it. If the worker does not finish in time,
            // this same summary object is what gets reported.
            var rawDibFrameQueue = new RawDibFrameQueue(_logger);
            var summary = new RawDibFrameUploadSummary(request.JobId);
            // The drain timeout cancels only the worker; a caller cancellation still reaches it.
            using var workerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Started before the adapter call so frames are consumed while scanning continues.
            // Passing CancellationToken.None to Task.Run means the delegate always starts, even if
            // the caller has already cancelled, so the worker always sees the queue and its own
            // token.
            var workerTask = Task.Run(
                () => _uploadWorker.ProcessAsync(
                    rawDibFrameQueue,
                    request,
                    summary,
                    performanceTrace,
                    workerCancellation.Token),
                CancellationToken.None);
            // The working path is handed to the adapter in every case. The single-file branch
            // below uploads the path the adapter reports in its result, not this one.
            var outputExtension = SolvotraTwainOptionMapper.ResolveOutputExtension(request.FileFormat);
            var outputFilePath = _scannedFileStore.CreateWorkingFilePath(request.JobId, outputExtension);

            ScanResult scanResult = ScanResult.Failure(ErrorCodes.ScanFailed, "스캔 결과가 반환되지 않았습니다.", preScanDevice.DeviceName);
            Exception? scanException = null;
            try
            {
                performanceTrace.Mark(
                    nameof(ScanWorkflowService),
                    "scan_workflow.adapter.scan.start",
                    preScanDevice.TwainState,
                    preScanDevice.ConditionCode,
                    queue: rawDibFrameQueue,
                    detail: $"Adapter={_scannerAdapter.AdapterVersion}, OutputFilePath='{outputFilePath}'");
                // The frames carry this job id, and the upload worker sends each page to it.
                scanResult = await _scannerAdapter.ScanToFileAsync(new ScannerExecutionRequest
                {
                    JobId = request.JobId,
                    OutputFilePath = outputFilePath,
                    ParentWindowHandle = request.ParentWindowHandle,
                    FileFormat = request.FileFormat,
                    Dpi = request.Dpi,
                    ColorMode = request.ColorMode,
                    DuplexEnabled = request.DuplexEnabled,
                    FeederEnabled = request.FeederEnabled,
                    ScannerId = request.ScannerId,
                    ScanSessionId = scanSessionId,
                    RawDibFrameSink = rawDibFrameQueue,
                    PerformanceTrace = performanceTrace,
                }, cancellationToken);
                performanceTrace.Mark(
                    nameof(ScanWorkflowService),
                    "scan_workflow.adapter.scan.returned",
                    scanResult.TwainState,
                    scanResult.ConditionCode,
                    scanResult.PageCount,
                    rawDibFrameQueue,
                    $"IsSuccess={scanResult.IsSuccess}, ResultCode={scanResult.ResultCode}, ErrorCode={scanResult.ErrorCode ?? "none"}");
                _logger.Info(
                    nameof(ScanWorkflowService),
                    $"Scan adapter returned. JobId={request.JobId}, ScanSessionId={scanSessionId}, IsSuccess={scanResult.IsSuccess}, ResultCode={scanResult.ResultCode}, ConditionCode={scanResult.ConditionCode}, TwainState={scanResult.TwainState}, PageCount={scanResult.PageCount}, FilePath='{scanResult.FilePath}', ErrorCode={scanResult.ErrorCode ?? "none"}, ElapsedMs={stopwatch.ElapsedMilliseconds}.");
            }
            catch (Exception exception)
            {
                // Held until the queue is completed and the worker drained, so pages already
                // received are still written and uploaded.
                scanException = exception;
            }

            // FINALIZING is set on both the normal and the exception path, because both still wait
            // for the worker.
            _statusStore.SetScanState(ScanJobState.FINALIZING, request.JobId, "스캔한 페이지를 처리하는 중입니다.");
            // Completed before the drain wait, whatever the adapter did, so the worker is told
            // that no more frames are coming before it is waited on.
            rawDibFrameQueue.Complete();
            var drainResult = await WaitForWorkerDrainAsync(workerTask, workerCancellation, rawDibFrameQueue, summary, request.JobId, performanceTrace);
            // On a clean drain this is the summary the worker returned. On a timeout it is the
            // same object that was passed in, as it stood at that moment.
            summary = drainResult.Summary;
            if (scanException is not null)
            {
                // ExceptionDispatchInfo keeps the adapter's original stack trace. An
                // OperationCanceledException from the adapter therefore reaches the cancellation
                // catch below, and anything else reaches the general one.
                ExceptionDispatchInfo.Capture(scanException).Throw();
            }

            // A device name reported by the adapter wins; otherwise the probed name is kept.
            var deviceName = string.IsNullOrWhiteSpace(scanResult.DeviceName) ? preScanDevice.DeviceName : scanResult.DeviceName!;

            // No frames reached the queue, but the adapter produced a file (the stub adapter, or a
            // driver that saved the aggregate file itself): that file is uploaded as one document.
            if (rawDibFrameQueue.EnqueuedCount == 0 &&
                scanResult.IsSuccess &&
                !string.IsNullOrWhiteSpace(scanResult.FilePath) &&
                File.Exists(scanResult.FilePath))
            {
                // The scan is marked successful before the upload, so the device shows as working
                // even if the upload then fails. The job still ends COMPLETED, carrying the
                // upload's error message.
                _statusStore.MarkScanSucceeded(deviceName, _scannerAdapter.AdapterVersion, "스캔이 정상 완료되었습니다.");
                // The caller's token is passed on, so a cancellation during this upload ends in
                // the cancellation catch, which restores the probed device state and marks the job
                // cancelled.
                var documentResult = await UploadSingleFileAsync(request, scanResult, deviceName, scanSessionId, cancellationToken);
                var documentMessage = documentResult.IsSuccess
                    ? documentResult.Value?.Message ?? "스캔 파일 업로드가 완료되었습니다."
                    : documentResult.ErrorMessage;
                _statusStore.SetScanState(ScanJobState.COMPLETED, request.JobId, documentMessage);
                _logger.Info(
                    nameof(ScanWorkflowService),
                    $"ScanWorkflowService completed with a single file. JobId={request.JobId}, ScanSessionId={scanSessionId}, FilePath='{scanResult.FilePath}', UploadSucceeded={documentResult.IsSuccess}, ErrorCode={documentResult.ErrorCode ?? "none"}, TotalElapsedMs={stopwatch.ElapsedMilliseconds}.");
                // The coordinator's result is returned unchanged, so a failed upload yields a
                // failure with its own error code while the scan state reads COMPLETED.
                return documentResult;
            }

            return CompleteFromFrames(request, scanSessionId, preScanDevice, scanResult, deviceName, summary, drainResult, stopwatch, performanceTrace, rawDibFrameQueue);
        }
        catch (OperationCanceledException)
        {
            // Reached by cancellation from any awaited step that honours the caller's token,
            // including an adapter cancellation rethrown after the drain. An adapter that instead
            // returns a ScanCancelled code is handled in CompleteFromFrames.
            _logger.Warn(nameof(ScanWorkflowService), $"Scan workflow cancelled. JobId={request.JobId}, ScanSessionId={scanSessionId}.");
            RestoreDeviceState(preScanDevice, "스캔이 취소되었습니다.");
            _statusStore.SetScanState(ScanJobState.CANCELLED, request.JobId, "스캔이 취소되었습니다.");
            return Result<ScanWorkflowOutcome>.Failure(ErrorCodes.ScanCancelled, "스캔이 취소되었습니다.");
        }
        catch (Exception exception)
        {
            _logger.Error(nameof(ScanWorkflowService), $"Scan workflow failed. JobId={request.JobId}, ScanSessionId={scanSessionId}.", exception);
            // The exception message becomes both the device message and the job message, and the
            // error code is always ScanFailed, whatever was thrown.
            RestoreDeviceState(preScanDevice, exception.Message);
            _statusStore.SetScanState(ScanJobState.FAILED, request.JobId, exception.Message);
            return Result<ScanWorkflowOutcome>.Failure(ErrorCodes.ScanFailed, exception.Message);
        }
        finally
        {
            // Runs on every path once the gate was taken, including the early auth-failure return
            // inside the try.
            _scanGate.Release();
        }
    }

    /// <summary>
    /// Decides the job's end from the drained summary. With no pages handled, the result is a
    /// failure. With pages but a timeout or any page failure, the job is COMPLETED but the result
    /// is a failure. Otherwise the result is success, even when every page was blank.
    /// </summary>
    private Result<ScanWorkflowOutcome> CompleteFromFrames(
        ScanRequest request,
        string scanSessionId,
        ScannerDeviceInfo preScanDevice,
        ScanResult scanResult,
        string deviceName,
        RawDibFrameUploadSummary summary,
        WorkerDrainResult drainResult,
        Stopwatch stopwatch,
        ScanPerformanceTrace performanceTrace,
        RawDibFrameQueue queue)
    {
        // As in the scanner test, pages handled mean the scan produced output even when the
        // adapter reported an error afterwards; with no pages the adapter's error is the result.
        var scanProducedPages = summary.HasProcessedPages || summary.ImageProcessingFailedPageCount > 0;
        _logger.Info(
            nameof(ScanWorkflowService),
            $"ScanWorkflowService completed. JobId={request.JobId}, ScanSessionId={scanSessionId}, ScanSucceeded={scanResult.IsSuccess}, " +
            $"DrainTimedOut={drainResult.TimedOut}, EnqueuedFrames={queue.EnqueuedCount}, ProcessedPages={summary.ProcessedPageCount}, " +
            $"UploadedPages={summary.UploadedPageCount}, SkippedBlankPages={summary.SkippedBlankPageCount}, PendingOrFailedPages={summary.PendingOrFailedPageCount}, " +
            $"ImageProcessingFailedPages={summary.ImageProcessingFailedPageCount}, AuthFailed={summary.AuthFailed}, AuthBlockedPages={summary.AuthBlockedPageCount}, " +
            $"ErrorCode={drainResult.ErrorCode ?? summary.LastErrorCode ?? scanResult.ErrorCode ?? "none"}, TotalElapsedMs={stopwatch.ElapsedMilliseconds}.");
        performanceTrace.Mark(
            nameof(ScanWorkflowService),
            "scan_workflow.completed",
            scanResult.TwainState,
            scanResult.ConditionCode,
            summary.ProcessedPageCount,
            queue,
            $"UploadedPages={summary.UploadedPageCount}, SkippedBlankPages={summary.SkippedBlankPageCount}, PendingOrFailedPages={summary.PendingOrFailedPageCount}, TotalElapsedMs={stopwatch.ElapsedMilliseconds}");

        if (!scanProducedPages)
        {
            // The drain timeout's error comes first, then the adapter's, then a generic
            // ScanFailed. For example, an adapter that returns ScanCancelled with no pages ends as
            // CANCELLED below.
            var errorCode = drainResult.ErrorCode ?? scanResult.ErrorCode ?? ErrorCodes.ScanFailed;
            var errorMessage = drainResult.ErrorMessage ?? scanResult.ErrorMessage ?? "스캔에 실패했습니다.";
            // The device state is set from the adapter's TWAIN state and condition code when it
            // reported either, rather than simply restored to the probed state.
            _statusStore.SetDeviceState(ResolveFailureDeviceState(preScanDevice, scanResult), deviceName, _scannerAdapter.AdapterVersion, errorMessage);
            _statusStore.SetScanState(errorCode == ErrorCodes.ScanCancelled ? ScanJobState.CANCELLED : ScanJobState.FAILED, request.JobId, errorMessage);
            return Result<ScanWorkflowOutcome>.Failure(errorCode, errorMessage);
        }

        _statusStore.MarkScanSucceeded(deviceName, _scannerAdapter.AdapterVersion, "스캔이 정상 완료되었습니다.");
        // Image-processing failures are added into the pending-or-failed figure. For example, 3
        // uploaded, 1 blank, 1 pending and 1 image failure reads as 3, 1 and 2 pages.
        var countsMessage = $"업로드 {summary.UploadedPageCount}페이지, 빈 페이지 제외 {summary.SkippedBlankPageCount}페이지, 보류 또는 실패 {summary.PendingOrFailedPageCount + summary.ImageProcessingFailedPageCount}페이지.";

        // A drain timeout cancels the worker, so frames still queued were neither uploaded nor
        // stored; that is reported even when some pages went through.
        if (drainResult.TimedOut || summary.HasFailures)
        {
            // The job state stays COMPLETED because pages were scanned, but the result is a
            // failure so the caller learns that not every page went through. The code falls back
            // to UploadRetryable when neither the drain nor the worker supplied one.
            var errorCode = drainResult.ErrorCode ?? summary.LastErrorCode ?? ErrorCodes.UploadRetryable;
            var errorMessage = $"{drainResult.ErrorMessage ?? summary.LastErrorMessage ?? "일부 페이지를 업로드하지 못했습니다."} {countsMessage}";
            _statusStore.SetScanState(ScanJobState.COMPLETED, request.JobId, errorMessage);
            return Result<ScanWorkflowOutcome>.Failure(errorCode, errorMessage);
        }

        // Zero uploads with no failures and no timeout means every handled page was judged blank,
        // and that still counts as success.
        var message = summary.UploadedPageCount > 0
            ? $"스캔 문서 업로드가 완료되었습니다. {countsMessage}"
            : $"모든 페이지가 빈 페이지로 판단되어 업로드하지 않았습니다. {countsMessage}";
        _statusStore.SetScanState(ScanJobState.COMPLETED, request.JobId, message);
        // LocalDocumentId comes from the summary's last outcome, so for a multi-page scan only the
        // last page's id is returned, or empty when there is no outcome. The upload flags are all
        // true exactly when at least one page was uploaded.
        return Result<ScanWorkflowOutcome>.Success(new ScanWorkflowOutcome
        {
            JobId = request.JobId,
            LocalDocumentId = summary.LastOutcome?.LocalDocumentId ?? string.Empty,
            ScanSessionId = scanSessionId,
            UploadState = summary.UploadedPageCount > 0 ? UploadState.ACKNOWLEDGED : UploadState.NOT_STARTED,
            UploadStarted = summary.UploadedPageCount > 0,
            UploadCompleted = summary.UploadedPageCount > 0,
            Message = message
        });
    }

    /// <summary>
    /// Wraps the adapter's file in a local document package and passes it to the upload
    /// coordinator. The task is returned without awaiting, so any exception from the coordinator
    /// surfaces at the await inside ExecuteAsync's try.
    /// </summary>
    private Task<Result<ScanWorkflowOutcome>> UploadSingleFileAsync(
        ScanRequest request,
        ScanResult scanResult,
        string deviceName,
        string scanSessionId,
        CancellationToken cancellationToken)
    {
        // Tied to the scan session, so the document id is scan_ followed by the session id.
        var localDocumentId = $"scan_{scanSessionId}";
        // An adapter that reports 0 pages is counted as 1, since a file exists on disk.
        var pageCount = Math.Max(1, scanResult.PageCount);
        var metadata = DocumentUploadMetadata.Create(_settings, request, deviceName, localDocumentId, pageCount);
        // Create takes no session id, so it is set on the metadata afterwards.
        metadata.ScanSessionId = scanSessionId;
        var package = new LocalDocumentPackage
        {
            LocalDocumentId = localDocumentId,
            JobId = request.JobId,
            FilePath = scanResult.FilePath!,
            OriginalFileName = scanResult.FileName ?? Path.GetFileName(scanResult.FilePath!),
            ContentType = scanResult.ContentType ?? "application/octet-stream",
            PageCount = pageCount,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Metadata = metadata
        };

        _logger.Info(
            nameof(ScanWorkflowService),
            $"Scan produced a single file; uploading it as one document. JobId={request.JobId}, ScanSessionId={scanSessionId}, LocalDocumentId={localDocumentId}, FilePath='{package.FilePath}', ContentType={package.ContentType}, PageCount={pageCount}.");
        return _uploadCoordinator.ProcessNewDocumentAsync(package, cancellationToken);
    }

    private async Task<WorkerDrainResult> WaitForWorkerDrainAsync(
        Task<RawDibFrameUploadSummary> workerTask,
        CancellationTokenSource workerCancellation,
        RawDibFrameQueue queue,
        RawDibFrameUploadSummary summary,
        string jobId,
        ScanPerformanceTrace performanceTrace)
    {
        // The configured value is a minimum wait, as in ScannerTestService.
        var timeoutMs = Math.Max(5_000, _settings.Scanner.QueueDrainTimeoutMs);
        var stopwatch = Stopwatch.StartNew();
        performanceTrace.Mark(
            nameof(ScanWorkflowService),
            "scan_workflow.worker_drain.start",
            callbackPageCount: summary.ProcessedPageCount,
            queue: queue,
            detail: $"TimeoutMs={timeoutMs}");
        // Task.Delay is not given the caller's token, so a caller cancellation does not shorten
        // this wait; it reaches the worker through the linked token instead. A setting of 2000
        // gives timeoutMs 5000, while 30000 stays 30000.
        var completedTask = await Task.WhenAny(workerTask, Task.Delay(timeoutMs));
        if (!ReferenceEquals(completedTask, workerTask))
        {
            _logger.Warn(
                nameof(ScanWorkflowService),
                $"Scan upload worker drain timeout. JobId={jobId}, TimeoutMs={timeoutMs}, DrainElapsedMs={stopwatch.ElapsedMilliseconds}, EnqueuedCount={queue.EnqueuedCount}, DequeuedCount={queue.DequeuedCount}, PendingCount={queue.PendingCount}, ProcessedPages={summary.ProcessedPageCount}.");
            // Cancelling only the linked source stops the worker without cancelling the caller's
            // token. The worker task is left unawaited, and the summary returned is the shared
            // object at this moment.
            workerCancellation.Cancel();
            return new WorkerDrainResult(
                summary,
                TimedOut: true,
                ErrorCode: ErrorCodes.QueueDrainTimeout,
                ErrorMessage: $"스캔 이미지 처리 대기 시간이 초과되었습니다. 처리된 페이지 {summary.ProcessedPageCount}개를 확인해 주세요.");
        }

        // The worker returns its summary instead of throwing, so awaiting it here cannot fail.
        var resultSummary = await workerTask;
        performanceTrace.Mark(
            nameof(ScanWorkflowService),
            "scan_workflow.worker_drain.end",
            callbackPageCount: resultSummary.ProcessedPageCount,
            queue: queue,
            detail: $"TimedOut=False, DrainElapsedMs={stopwatch.ElapsedMilliseconds}");
        return new WorkerDrainResult(resultSummary, TimedOut: false);
    }

    private void RestoreDeviceState(ScannerDeviceInfo? preScanDevice, string message)
    {
        // The device was set to BUSY only after the probe; without a probe it was never touched.
        if (preScanDevice is null)
        {
            return;
        }

        // Writes back the probed state and name with the given message, so the tray shows the
        // device as it was before BUSY, together with the reason the scan ended.
        _statusStore.SetDeviceState(preScanDevice.DeviceState, preScanDevice.DeviceName, _scannerAdapter.AdapterVersion, message);
    }

    /// <summary>
    /// The state mapped from the adapter's TWAIN state and condition code if either is non-zero,
    /// else the state seen before the scan, as in ScannerTestService.
    /// </summary>
    private static DeviceState ResolveFailureDeviceState(ScannerDeviceInfo preScanDevice, ScanResult scanResult)
    {
        if (scanResult.TwainState != 0 || scanResult.ConditionCode != 0)
        {
            return ScannerErrorMapper.MapDeviceState(scanResult.TwainState, scanResult.ConditionCode);
        }

        return preScanDevice.DeviceState;
    }

    /// <summary>
    /// Carries the summary to report and, on a timeout, an error that takes priority over both the
    /// worker's and the adapter's errors.
    /// </summary>
    private sealed record WorkerDrainResult(
        RawDibFrameUploadSummary Summary,
        bool TimedOut,
        string? ErrorCode = null,
        string? ErrorMessage = null);
}

/*
 * Runs one scanner test at a time and turns it into a ScannerTestOutcome instead of an exception.
 * A background worker drains raw DIB frames from a queue while the adapter scans into one
 * aggregate file. After the scan returns or throws, the queue is completed and the worker is
 * awaited up to a bounded timeout. Results come from three places: the worker's summary, the
 * adapter's ScanResult and, if the worker wrote no files, a blank-page check of the aggregate
 * file. The order matters: start the worker, scan, complete the queue, drain, then rethrow any
 * scan exception.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

using System.Diagnostics;
using System.Runtime.ExceptionServices;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Storage;

internal sealed class ScannerTestService
{
    private readonly ScannerSettings _settings;
    private readonly FileLogger _logger;
    private readonly IScannerAdapter _scannerAdapter;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly RawDibFrameTestWorker _testWorker;
    /// <summary>
    /// A count of one with a zero-timeout wait means a second request is refused at once instead of
    /// queueing behind the running test.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);

    public ScannerTestService(
        ScannerSettings settings,
        FileLogger logger,
        IScannerAdapter scannerAdapter,
        ScannedFileStore scannedFileStore)
    {
        _settings = settings;
        _logger = logger;
        _scannerAdapter = scannerAdapter;
        _scannedFileStore = scannedFileStore;
        // The worker is built once and reused for every test, so it shares the settings, logger
        // and file store with this service.
        _testWorker = new RawDibFrameTestWorker(settings, logger, scannedFileStore);
    }

    /// <summary>
    /// Most failures come back as an outcome with an error code instead of a thrown exception; the
    /// gate is released in the finally for every path that acquired it.
    /// </summary>
    public async Task<ScannerTestOutcome> ExecuteAsync(ScanRequest request, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // A zero timeout returns false immediately when another test holds the gate. A token that
        // is already cancelled makes WaitAsync throw here, before the try, so that exception
        // reaches the caller and no gate is held.
        var gateAcquired = await _scanGate.WaitAsync(0, cancellationToken);
        if (!gateAcquired)
        {
            // This early return does not release the gate because this call never took it.
            return new ScannerTestOutcome
            {
                ErrorCode = "scanner.scan_already_running",
                ErrorMessage = "이미 진행 중인 스캐너 테스트가 있습니다.",
            };
        }

        // A UTC timestamp to the millisecond plus a GUID keeps two ids made in the same
        // millisecond distinct. The same value serves as job id, session id and output folder
        // name.
        var scanSessionId = $"scanner_test_{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}";
        // The output directory is created first inside the try, so a folder that cannot be made
        // is a failed outcome and the finally still releases the gate.
        var outputDirectory = string.Empty;
        var performanceTrace = new ScanPerformanceTrace(_logger, scanSessionId, scanSessionId);
        try
        {
            outputDirectory = _scannedFileStore.CreateTestScanDirectory(scanSessionId);
            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.command.start",
                detail:
                    $"Adapter={_scannerAdapter.AdapterVersion}, " +
                    $"OutputDirectory='{outputDirectory}', " +
                    $"Dpi={request.Dpi}, " +
                    $"ColorMode={request.ColorMode}, " +
                    $"FileFormat={request.FileFormat}, " +
                    $"Duplex={request.DuplexEnabled}, " +
                    $"Feeder={request.FeederEnabled}");
            _logger.Info(
                "ScannerTestService",
                $"ScannerTestService start. ScanSessionId={scanSessionId}, " +
                $"Adapter={_scannerAdapter.AdapterVersion}, " +
                $"OutputDirectory='{outputDirectory}', " +
                $"Dpi={request.Dpi}, " +
                $"ColorMode={request.ColorMode}, " +
                $"FileFormat={request.FileFormat}, " +
                $"Duplex={request.DuplexEnabled}, " +
                $"Feeder={request.FeederEnabled}, " +
                $"ElapsedMs={stopwatch.ElapsedMilliseconds}.");
            _logger.Info(
                "ScannerTestService",
                $"Scan option resolved duplex={request.DuplexEnabled}, feeder={request.FeederEnabled}, dpi={request.Dpi}, colorMode={request.ColorMode}, fileFormat={request.FileFormat}, source={request.Source}, scanSessionId={scanSessionId}.");

            // The probe result is only traced and logged; the scan goes ahead whatever state the
            // device reports.
            var preScanDevice = await _scannerAdapter.GetPrimaryDeviceAsync(cancellationToken);
            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.device_probe.end",
                preScanDevice.TwainState,
                preScanDevice.ConditionCode,
                detail: $"DeviceName='{preScanDevice.DeviceName}', DeviceState={preScanDevice.DeviceState}, IsSimulated={preScanDevice.IsSimulated}");
            _logger.Info(
                "ScannerTestService",
                $"Scanner test pre-scan probe completed. " +
                $"ScanSessionId={scanSessionId}, " +
                $"Adapter={_scannerAdapter.AdapterVersion}, " +
                $"DeviceName='{preScanDevice.DeviceName}', " +
                $"DeviceState={preScanDevice.DeviceState}, " +
                $"TwainState={preScanDevice.TwainState}, " +
                $"ConditionCode={preScanDevice.ConditionCode}, " +
                $"IsSimulated={preScanDevice.IsSimulated}. " +
                "ProceedingToSdkScan=True.");

            // The adapter writes frames into this queue as its sink, and the worker reads them
            // from it, so pages are processed while scanning continues.
            var rawDibFrameQueue = new RawDibFrameQueue(_logger);
            var summary = new RawDibFrameTestSummary(scanSessionId)
            {
                OutputDirectory = outputDirectory,
            };
            // The linked source lets a drain timeout cancel only the worker while the caller's
            // cancellation still reaches it; it is disposed when the try block ends.
            using var workerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Passing CancellationToken.None makes sure the task is always scheduled; the worker
            // watches its own linked token. It starts before the scan so it is already consuming
            // when the first frame arrives.
            var workerTask = Task.Run(
                () => _testWorker.ProcessAsync(
                    rawDibFrameQueue,
                    scanSessionId,
                    request.FileFormat,
                    summary,
                    performanceTrace,
                    workerCancellation.Token),
                CancellationToken.None);
            var outputExtension = SolvotraTwainOptionMapper.ResolveOutputExtension(request.FileFormat);
            var aggregateOutputFilePath = _scannedFileStore.CreateTestScanAggregateFilePath(scanSessionId, outputExtension);

            // Gives scanResult a value before the inner try. If the adapter throws, the exception
            // is rethrown after the drain, so this placeholder never reaches a returned outcome.
            ScanResult scanResult = ScanResult.Failure("scanner.scan_failed", "스캔 결과가 반환되지 않았습니다.", preScanDevice.DeviceName);
            Exception? scanException = null;
            // Exceptions are caught and held here so the queue is always completed and the worker
            // drained before anything propagates. Otherwise the worker would be left waiting on a
            // queue that is never completed.
            try
            {
                performanceTrace.Mark(
                    "ScannerTestService",
                    "scanner_test.sdk_adapter.scan.start",
                    preScanDevice.TwainState,
                    preScanDevice.ConditionCode,
                    queue: rawDibFrameQueue,
                    detail: $"Adapter={_scannerAdapter.AdapterVersion}, AggregateOutputFilePath='{aggregateOutputFilePath}'");
                _logger.Info(
                    "ScannerTestService",
                    $"Scanner test SDK adapter scan start. ScanSessionId={scanSessionId}, Adapter={_scannerAdapter.AdapterVersion}, AggregateOutputFilePath='{aggregateOutputFilePath}', ElapsedMs={stopwatch.ElapsedMilliseconds}.");
                scanResult = await _scannerAdapter.ScanToFileAsync(new ScannerExecutionRequest
                {
                    JobId = scanSessionId,
                    OutputFilePath = aggregateOutputFilePath,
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
                    "ScannerTestService",
                    "scanner_test.sdk_adapter.scan.returned",
                    scanResult.TwainState,
                    scanResult.ConditionCode,
                    scanResult.PageCount,
                    rawDibFrameQueue,
                    $"IsSuccess={scanResult.IsSuccess}, ResultCode={scanResult.ResultCode}, ErrorCode={scanResult.ErrorCode ?? "none"}");
                _logger.Info(
                    "ScannerTestService",
                    $"Scanner test SDK adapter scan returned. ScanSessionId={scanSessionId}, IsSuccess={scanResult.IsSuccess}, ResultCode={scanResult.ResultCode}, ConditionCode={scanResult.ConditionCode}, TwainState={scanResult.TwainState}, ErrorCode={scanResult.ErrorCode ?? "none"}, ElapsedMs={stopwatch.ElapsedMilliseconds}.");
            }
            catch (Exception exception)
            {
                // This also captures OperationCanceledException, which after the rethrow ends up
                // in the outer cancelled branch.
                scanException = exception;
            }

            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.queue.complete.called",
                callbackPageCount: summary.CallbackPageCount,
                queue: rawDibFrameQueue);
            _logger.Info(
                "ScannerTestService",
                $"Scanner test queue complete called. ScanSessionId={scanSessionId}, EnqueuedCount={rawDibFrameQueue.EnqueuedCount}, DequeuedCount={rawDibFrameQueue.DequeuedCount}, PendingCount={rawDibFrameQueue.PendingCount}, ElapsedMs={stopwatch.ElapsedMilliseconds}.");
            // Complete tells the worker no more frames will come; it must run before the drain
            // wait, or the worker could only stop by timeout.
            rawDibFrameQueue.Complete();
            var drainResult = await WaitForWorkerDrainAsync(
                workerTask,
                workerCancellation,
                rawDibFrameQueue,
                summary,
                scanSessionId,
                performanceTrace);
            // After a normal drain this is the summary the worker returned. After a timeout or
            // failure it is the same object that was passed in.
            summary = drainResult.Summary;
            if (scanException is not null)
            {
                // Capture keeps the original stack trace. An OperationCanceledException becomes
                // scan_cancelled and anything else becomes scan_failed in the outer catches.
                ExceptionDispatchInfo.Capture(scanException).Throw();
            }

            // This is a fallback for when the worker wrote nothing but the adapter produced an
            // existing aggregate file. For example, a successful scan with no callback frames
            // still yields GeneratedFileCount 1 and one page with PageNo 1, while
            // CallbackPageCount keeps the worker's value.
            if (summary.GeneratedFileCount == 0 &&
                scanResult.IsSuccess &&
                !string.IsNullOrWhiteSpace(scanResult.FilePath) &&
                File.Exists(scanResult.FilePath))
            {
                var aggregateDetection = DetectAggregateBlankPage(scanResult.FilePath);
                summary.GeneratedFileCount = 1;
                if (aggregateDetection.BlankDetected)
                {
                    summary.BlankPageCount = 1;
                }

                summary.Pages.Add(new ScannerTestPageResult
                {
                    PageNo = 1,
                    FilePath = scanResult.FilePath,
                    BlankDetected = aggregateDetection.BlankDetected,
                    WhiteRatio = aggregateDetection.WhiteRatio,
                    InkRatio = aggregateDetection.InkRatio,
                });
            }

            // Success is judged by files written, not by scanResult.IsSuccess. A failed adapter
            // result with 3 worker files is still a success, and both error fields are then null.
            var isSuccess = summary.GeneratedFileCount > 0;
            var outcomeDeviceState = ResolveOutcomeDeviceState(
                preScanDevice,
                scanResult,
                generatedFiles: isSuccess);
            var outcome = new ScannerTestOutcome
            {
                IsSuccess = isSuccess,
                ScanSessionId = scanSessionId,
                DeviceName = string.IsNullOrWhiteSpace(scanResult.DeviceName) ? preScanDevice.DeviceName : scanResult.DeviceName,
                DeviceState = outcomeDeviceState,
                CallbackPageCount = summary.CallbackPageCount,
                GeneratedFileCount = summary.GeneratedFileCount,
                BlankPageCount = summary.BlankPageCount,
                OutputDirectory = outputDirectory,
                ErrorCode = isSuccess ? null : drainResult.ErrorCode ?? scanResult.ErrorCode,
                ErrorMessage = isSuccess ? null : drainResult.ErrorMessage ?? scanResult.ErrorMessage,
                ResultCode = scanResult.ResultCode,
                ConditionCode = scanResult.ConditionCode,
                TwainState = scanResult.TwainState,
                Pages = summary.Pages.ToArray(),
            };
            _logger.Info(
                "ScannerTestService",
                $"ScannerTestService completed. " +
                $"ScanSessionId={scanSessionId}, " +
                $"Succeeded={outcome.IsSuccess}, " +
                $"PreScanDeviceState={preScanDevice.DeviceState}, " +
                $"OutcomeDeviceState={outcome.DeviceState}, " +
                $"ScanSucceeded={scanResult.IsSuccess}, " +
                $"DrainTimedOut={drainResult.TimedOut}, " +
                $"CallbackPageCount={outcome.CallbackPageCount}, " +
                $"GeneratedFileCount={outcome.GeneratedFileCount}, " +
                $"BlankPageCount={outcome.BlankPageCount}, " +
                $"OutputDirectory='{outcome.OutputDirectory}', " +
                $"ResultCode={outcome.ResultCode}, " +
                $"ConditionCode={outcome.ConditionCode}, " +
                $"TwainState={outcome.TwainState}, " +
                $"ErrorCode={outcome.ErrorCode ?? "none"}, " +
                $"TotalElapsedMs={stopwatch.ElapsedMilliseconds}.");
            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.completed",
                outcome.TwainState,
                outcome.ConditionCode,
                outcome.CallbackPageCount,
                rawDibFrameQueue,
                $"Succeeded={outcome.IsSuccess}, GeneratedFileCount={outcome.GeneratedFileCount}, BlankPageCount={outcome.BlankPageCount}, OutputDirectory='{outcome.OutputDirectory}', TotalElapsedMs={stopwatch.ElapsedMilliseconds}");

            return outcome;
        }
        catch (OperationCanceledException)
        {
            return new ScannerTestOutcome
            {
                IsSuccess = false,
                ScanSessionId = scanSessionId,
                OutputDirectory = outputDirectory,
                ErrorCode = "scanner.scan_cancelled",
                ErrorMessage = "스캐너 테스트가 취소되었습니다.",
            };
        }
        catch (Exception exception)
        {
            _logger.Error("ScannerTestService", $"Scanner test failed. ScanSessionId={scanSessionId}.", exception);
            return new ScannerTestOutcome
            {
                IsSuccess = false,
                ScanSessionId = scanSessionId,
                OutputDirectory = outputDirectory,
                ErrorCode = "scanner.scan_failed",
                ErrorMessage = exception.Message,
            };
        }
        finally
        {
            // Runs on every path that got past the gate, including the cancelled and failed
            // returns, so the next test can start.
            _scanGate.Release();
        }
    }

    /// <summary>
    /// Waits a bounded time for the worker and converts a timeout or worker exception into a
    /// WorkerDrainResult, so nothing from the worker propagates to ExecuteAsync.
    /// </summary>
    private async Task<WorkerDrainResult> WaitForWorkerDrainAsync(
        Task<RawDibFrameTestSummary> workerTask,
        CancellationTokenSource workerCancellation,
        RawDibFrameQueue queue,
        RawDibFrameTestSummary summary,
        string scanSessionId,
        ScanPerformanceTrace performanceTrace)
    {
        var timeoutMs = ResolveQueueDrainTimeoutMs();
        var stopwatch = Stopwatch.StartNew();
        performanceTrace.Mark(
            "ScannerTestService",
            "scanner_test.worker_drain.start",
            detail: $"TimeoutMs={timeoutMs}",
            callbackPageCount: summary.CallbackPageCount,
            queue: queue);
        _logger.Info(
            "ScannerTestService",
            $"Scanner test worker drain wait start. ScanSessionId={scanSessionId}, TimeoutMs={timeoutMs}, EnqueuedCount={queue.EnqueuedCount}, DequeuedCount={queue.DequeuedCount}, PendingCount={queue.PendingCount}.");
        // WhenAny races the worker against a timer that is not cancelled. If the worker wins, the
        // timer simply expires later with no effect.
        var completedTask = await Task.WhenAny(workerTask, Task.Delay(timeoutMs));
        if (!ReferenceEquals(completedTask, workerTask))
        {
            _logger.Warn(
                "ScannerTestService",
                $"Scanner test worker drain timeout. ScanSessionId={scanSessionId}, TimeoutMs={timeoutMs}, DrainElapsedMs={stopwatch.ElapsedMilliseconds}, EnqueuedCount={queue.EnqueuedCount}, DequeuedCount={queue.DequeuedCount}, PendingCount={queue.PendingCount}, GeneratedFileCount={summary.GeneratedFileCount}.");
            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.worker_drain.timeout",
                callbackPageCount: summary.CallbackPageCount,
                queue: queue,
                detail: $"TimeoutMs={timeoutMs}, DrainElapsedMs={stopwatch.ElapsedMilliseconds}, GeneratedFileCount={summary.GeneratedFileCount}");
            // Cancellation is only requested and the method returns without awaiting the worker.
            // The returned summary is the object the worker was given, so its counts are those
            // reached so far, which the error message quotes.
            workerCancellation.Cancel();
            return new WorkerDrainResult(
                summary,
                TimedOut: true,
                ErrorCode: "scanner.queue_drain_timeout",
                ErrorMessage: $"스캔 이미지 처리 대기 시간이 초과되었습니다. 처리된 파일 {summary.GeneratedFileCount}개를 확인해 주세요.");
        }

        try
        {
            // The worker task has already finished at this point, so this await only unwraps its
            // summary or rethrows its exception into the catch below.
            var resultSummary = await workerTask;
            _logger.Info(
                "ScannerTestService",
                $"Scanner test worker drain wait end. ScanSessionId={scanSessionId}, TimedOut=False, DrainElapsedMs={stopwatch.ElapsedMilliseconds}, EnqueuedCount={queue.EnqueuedCount}, DequeuedCount={queue.DequeuedCount}, PendingCount={queue.PendingCount}.");
            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.worker_drain.end",
                callbackPageCount: resultSummary.CallbackPageCount,
                queue: queue,
                detail: $"TimedOut=False, DrainElapsedMs={stopwatch.ElapsedMilliseconds}");
            return new WorkerDrainResult(resultSummary, TimedOut: false);
        }
        catch (Exception exception)
        {
            _logger.Error(
                "ScannerTestService",
                $"Scanner test worker drain failed. ScanSessionId={scanSessionId}, EnqueuedCount={queue.EnqueuedCount}, DequeuedCount={queue.DequeuedCount}, PendingCount={queue.PendingCount}.",
                exception);
            performanceTrace.Mark(
                "ScannerTestService",
                "scanner_test.worker_drain.failed",
                callbackPageCount: summary.CallbackPageCount,
                queue: queue,
                detail: $"Error={exception.Message}");
            // The summary passed in is returned so the caller still sees whatever counts the
            // worker recorded before failing.
            return new WorkerDrainResult(
                summary,
                TimedOut: false,
                ErrorCode: "scanner.scan_failed",
                ErrorMessage: exception.Message);
        }
    }

    private int ResolveQueueDrainTimeoutMs()
    {
        // The configured value is floored at 5000 ms. A setting of 2000, 0 or a negative number
        // gives 5000, while 30000 stays 30000.
        return Math.Max(5_000, _settings.QueueDrainTimeoutMs);
    }

    /// <summary>
    /// TimedOut is true only on the timeout path; both error fields are null after a normal drain.
    /// </summary>
    private sealed record WorkerDrainResult(
        RawDibFrameTestSummary Summary,
        bool TimedOut,
        string? ErrorCode = null,
        string? ErrorMessage = null);

    /// <summary>
    /// Picks the state in priority order: READY when files were written, then a state mapped from
    /// nonzero TWAIN or condition codes, otherwise the pre-scan probe state. For example, no files
    /// with TwainState 0 and ConditionCode 0 reports whatever the probe saw.
    /// </summary>
    private static DeviceState ResolveOutcomeDeviceState(
        ScannerDeviceInfo preScanDevice,
        ScanResult scanResult,
        bool generatedFiles)
    {
        if (generatedFiles)
        {
            return DeviceState.READY;
        }

        if (scanResult.TwainState != 0 || scanResult.ConditionCode != 0)
        {
            return ScannerErrorMapper.MapDeviceState(scanResult.TwainState, scanResult.ConditionCode);
        }

        return preScanDevice.DeviceState;
    }

    /// <summary>
    /// Any detector exception is swallowed so a failed check cannot discard an aggregate file that
    /// already exists. The fallback result carries the configured thresholds, Action UPLOAD and the
    /// reason upload:blank_detection_failed. It sets no BlankDetected, WhiteRatio or InkRatio, so
    /// those keep the result type's defaults.
    /// </summary>
    private BlankPageDetectionResult DetectAggregateBlankPage(string filePath)
    {
        try
        {
            return new BlankPageDetector(_settings.BlankPageDetection).Detect(filePath);
        }
        catch
        {
            return new BlankPageDetectionResult
            {
                FilePath = filePath,
                Enabled = _settings.BlankPageDetection.Enabled,
                Action = BlankPageAction.UPLOAD,
                MinWhiteRatioThreshold = _settings.BlankPageDetection.MinWhiteRatio,
                MaxInkRatioThreshold = _settings.BlankPageDetection.MaxInkRatio,
                MaxInkPixelsThreshold = _settings.BlankPageDetection.MaxInkPixels,
                MaxActiveTilesThreshold = _settings.BlankPageDetection.MaxActiveTiles,
                MaxInkPixelsPerTileThreshold = _settings.BlankPageDetection.MaxInkPixelsPerTile,
                EdgeCropRatio = _settings.BlankPageDetection.EdgeCropRatio,
                WhiteRgbThreshold = _settings.BlankPageDetection.WhiteRgbThreshold,
                InkRgbThreshold = _settings.BlankPageDetection.InkRgbThreshold,
                DecisionRegion = "central_crop",
                DecisionReason = "upload:blank_detection_failed",
            };
        }
    }
}

/*
 * Drains a queue of raw DIB page frames for one scan request, one frame at a time. Each frame is
 * turned into an image file and checked for blankness. A blank page is moved to skipped storage;
 * any other page is packaged and handed to the upload coordinator. ProcessAsync owns the drain
 * loop and job-level error handling, and ProcessFrameAsync handles a single page. Both read and
 * change the summary object the caller passes in, which holds the page counters, the last error or
 * outcome, and the auth-failure flag that stops later pages from being sent over HTTP.
 */
using System.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// The worker keeps only collaborators in readonly fields; every per-job counter, error field and
/// the auth flag live in the summary argument of ProcessAsync.
/// </summary>
internal sealed class RawDibFrameUploadWorker
{
    private readonly AppSettings _settings;
    private readonly FileLogger _logger;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly UploadCoordinator _uploadCoordinator;
    /// <summary>
    /// The writer and detector are created here rather than passed in. The detector is built once
    /// from the blank-detection settings section, which DetectBlankPage's fallback reads again from
    /// _settings.
    /// </summary>
    private readonly DibImageFileWriter _imageFileWriter;
    private readonly BlankPageDetector _blankPageDetector;

    public RawDibFrameUploadWorker(
        AppSettings settings,
        FileLogger logger,
        ScannedFileStore scannedFileStore,
        UploadCoordinator uploadCoordinator)
    {
        _settings = settings;
        _logger = logger;
        _scannedFileStore = scannedFileStore;
        _uploadCoordinator = uploadCoordinator;
        _imageFileWriter = new DibImageFileWriter(logger);
        _blankPageDetector = new BlankPageDetector(settings.Scanner.BlankPageDetection);
    }

    /// <summary>
    /// Returns the same summary instance it was given, after changing it in place. Counts already
    /// present in it are kept and added to. Cancellation does not propagate: the method returns
    /// normally with the counts reached so far. Any other exception that escapes the loop is
    /// recorded in the summary rather than rethrown.
    /// </summary>
    public async Task<RawDibFrameUploadSummary> ProcessAsync(
        RawDibFrameQueue queue,
        ScanRequest scanRequest,
        RawDibFrameUploadSummary summary,
        ScanPerformanceTrace? performanceTrace,
        CancellationToken cancellationToken)
    {
        // The page count shows how many
        // pages the summary had already counted when this worker started.
        performanceTrace?.Mark(
            category: "RawDibFrameUploadWorker",
            operation: "upload_worker.start",
            callbackPageCount: summary.ProcessedPageCount,
            queue: queue,
            detail: $"JobId={scanRequest.JobId}, UploadConcurrency=1");

        // UploadConcurrency=1 is a literal in the log text; it matches the sequential await in the
        // loop below, where only one frame is in flight.
        _logger.Info("RawDibFrameUploadWorker", $"Raw DIB upload worker started. JobId={scanRequest.JobId}, UploadConcurrency=1.");

        try
        {
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "upload_worker.drain.start",
                callbackPageCount: summary.ProcessedPageCount,
                queue: queue);

            // The token is passed to ReadAllAsync, so a cancelled scan surfaces as
            // OperationCanceledException from this enumeration. The loop ends normally when the
            // queue reports completion.
            await foreach (RawDibFrame frame in queue.ReadAllAsync(cancellationToken))
            {
                // Each frame is awaited before the next is read. The auth fail-fast logic depends
                // on this order: a flag set while handling page N must be visible when page N+1
                // starts.
                await ProcessFrameAsync(frame, scanRequest, summary, performanceTrace, queue, cancellationToken);
            }

            // Reached only when the queue completes without cancellation or an escaping exception,
            // so these totals describe a fully drained queue.
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "upload_worker.drain.end",
                callbackPageCount: summary.ProcessedPageCount,
                queue: queue,
                detail: $"UploadedPages={summary.UploadedPageCount}, SkippedBlankPages={summary.SkippedBlankPageCount}, PendingOrFailedPages={summary.PendingOrFailedPageCount}, " +
                         $"ImageProcessingFailedPages={summary.ImageProcessingFailedPageCount}, AuthFailed={summary.AuthFailed}, " +
                         $"AuthBlockedPages={summary.AuthBlockedPageCount}");

            _logger.Info("RawDibFrameUploadWorker", $"Raw DIB upload worker drained. JobId={scanRequest.JobId}, ProcessedPages={summary.ProcessedPageCount}, UploadedPages={summary.UploadedPageCount}, SkippedBlankPages={summary.SkippedBlankPageCount}, PendingOrFailedPages={summary.PendingOrFailedPageCount}, ImageProcessingFailedPages={summary.ImageProcessingFailedPageCount}, AuthFailed={summary.AuthFailed}, AuthFailurePageNo={summary.AuthFailurePageNo?.ToString() ?? "none"}, AuthBlockedPages={summary.AuthBlockedPageCount}.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the queue or from a page (ProcessFrameAsync's catch filter lets it
            // through) ends here. It is traced and logged as a warning, no error code is written
            // to the summary, and the partial summary is returned.
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "upload_worker.drain.cancelled",
                callbackPageCount: summary.ProcessedPageCount,
                queue: queue,
                detail: $"UploadedPages={summary.UploadedPageCount}, SkippedBlankPages={summary.SkippedBlankPageCount}, PendingOrFailedPages={summary.PendingOrFailedPageCount}");

            _logger.Warn("RawDibFrameUploadWorker", $"Raw DIB upload worker cancelled. JobId={scanRequest.JobId}, ProcessedPages={summary.ProcessedPageCount}, UploadedPages={summary.UploadedPageCount}, SkippedBlankPages={summary.SkippedBlankPageCount}, PendingOrFailedPages={summary.PendingOrFailedPageCount}, ImageProcessingFailedPages={summary.ImageProcessingFailedPageCount}.");
        }
        catch (Exception ex)
        {
            // Exceptions reaching this handler came from outside per-page handling, because
            // ProcessFrameAsync catches its own non-cancellation errors. An example is a failure
            // while reading the queue. Such an error still adds one to the image-processing
            // failure count and overwrites the last error fields.
            summary.ImageProcessingFailedPageCount++;
            summary.LastErrorCode = "raw_dib_worker_failed";
            summary.LastErrorMessage = ex.Message;

            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "upload_worker.failed",
                callbackPageCount: summary.ProcessedPageCount,
                queue: queue,
                detail: $"Error={ex.Message}");

            _logger.Error("RawDibFrameUploadWorker", $"Raw DIB upload worker failed. JobId={scanRequest.JobId}.", ex);
        }

        // The same object that came in is returned, so the caller's reference and the return value
        // both show the final counts.
        return summary;
    }

    /// <summary>
    /// Runs the per-page pipeline in a fixed order: choose a working path, write the image, detect
    /// a blank page, then skip or upload. ProcessedPageCount is incremented once, either on the
    /// blank path or after the upload call. A page that throws before either point is counted only
    /// in ImageProcessingFailedPageCount.
    /// </summary>
    private async Task ProcessFrameAsync(
        RawDibFrame frame,
        ScanRequest scanRequest,
        RawDibFrameUploadSummary summary,
        ScanPerformanceTrace? performanceTrace,
        RawDibFrameQueue queue,
        CancellationToken cancellationToken)
    {
        // Computed before the try block so the catch handler can still include the document ID in
        // its trace and log.
        string localDocumentId = BuildLocalDocumentId(frame);
        // Declared outside the try but started at its first statement; it times the whole frame,
        // including upload, and is logged only on the skip and success paths.
        Stopwatch? frameProcessingStopwatch = null;

        try
        {
            frameProcessingStopwatch = Stopwatch.StartNew();

            // The file extension follows the requested output format. The writer below gets the
            // same format, so the name and the contents agree.
            string imageExtension = DibImageFileWriter.ResolvePageImageExtension(scanRequest.FileFormat);
            // The image is first written to a per-job working path. It is later either moved to
            // skipped storage or handed to the upload coordinator by its path.
            string filePath = _scannedFileStore.CreateWorkingFilePath(frame.JobId, imageExtension);

            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "upload_worker.frame.process.start",
                callbackPageCount: frame.PageNo,
                queue: queue,
                detail: $"PageNo={frame.PageNo}, PageSequence={frame.PageSequence}, LocalDocumentId={localDocumentId}, OutputFilePath='{filePath}'");

            _logger.Info("RawDibFrameUploadWorker", $"Processing raw DIB frame. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, PageSequence={frame.PageSequence}, LocalDocumentId={localDocumentId}, OutputFilePath='{filePath}'.");

            // A separate stopwatch times only the conversion, so DibConvertElapsedMs can be
            // compared with the whole-frame and blank-detection times.
            Stopwatch dibConvertStopwatch = Stopwatch.StartNew();
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "dib.convert.start",
                callbackPageCount: frame.PageNo,
                queue: queue,
                detail: $"PageNo={frame.PageNo}, SourceBytes={frame.DibBytes.Length}, OutputFilePath='{filePath}'");
            _logger.Info("RawDibFrameUploadWorker", $"DIB convert start. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, SourceBytes={frame.DibBytes.Length}, OutputFilePath='{filePath}'.");

            // From here on the code uses imageResult.FilePath rather than filePath, and both the
            // blank check and the upload package read the path the writer reports.
            DibImageWriteResult imageResult = _imageFileWriter.WritePageImage(
                frame,
                filePath,
                scanRequest.FileFormat,
                performanceTrace,
                queue);

            // Stopped before the trace and log calls, so the reported conversion time does not
            // include logging.
            dibConvertStopwatch.Stop();
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "dib.convert.end",
                callbackPageCount: frame.PageNo,
                queue: queue,
                detail: $"PageNo={frame.PageNo}, FilePath='{imageResult.FilePath}', DibConvertElapsedMs={dibConvertStopwatch.ElapsedMilliseconds}");
            _logger.Info("RawDibFrameUploadWorker", $"DIB convert end. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, FilePath='{imageResult.FilePath}', DibConvertElapsedMs={dibConvertStopwatch.ElapsedMilliseconds}.");

            Stopwatch blankDetectionStopwatch = Stopwatch.StartNew();
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "blank_detection.start",
                callbackPageCount: frame.PageNo,
                queue: queue,
                detail: $"PageNo={frame.PageNo}, FilePath='{imageResult.FilePath}'");
            _logger.Info("RawDibFrameUploadWorker", $"Blank page detection start. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, FilePath='{imageResult.FilePath}'.");

            // DetectBlankPage catches detection errors and returns an upload decision instead, so
            // a failure in pixel analysis never reaches this method's catch handler.
            BlankPageDetectionResult blankDetection = DetectBlankPage(frame, imageResult.FilePath);

            // Stopped before logging, so BlankDetectionElapsedMs covers only the detector call.
            blankDetectionStopwatch.Stop();
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "blank_detection.end",
                callbackPageCount: frame.PageNo,
                queue: queue,
                detail: $"PageNo={frame.PageNo}, BlankDetected={blankDetection.BlankDetected}, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, CroppedActiveTiles={blankDetection.CroppedActiveTileCount}, BlankDetectionElapsedMs={blankDetectionStopwatch.ElapsedMilliseconds}, Action={blankDetection.Action}");
            _logger.Info("RawDibFrameUploadWorker", $"Blank page detection completed. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, FilePath='{imageResult.FilePath}', OriginalImageWidth={blankDetection.OriginalImageWidth}, OriginalImageHeight={blankDetection.OriginalImageHeight}, CropLeft={blankDetection.CropLeft}, CropTop={blankDetection.CropTop}, CropRight={blankDetection.CropRight}, CropBottom={blankDetection.CropBottom}, CroppedWidth={blankDetection.CroppedWidth}, CroppedHeight={blankDetection.CroppedHeight}, FileSizeBytes={blankDetection.FileSizeBytes}, BlankDetected={blankDetection.BlankDetected}, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, InkPixels={blankDetection.InkPixels}, EffectiveInkPixels={blankDetection.EffectiveInkPixels}, MinWhiteRatioThreshold={blankDetection.MinWhiteRatioThreshold:0.000000}, MaxInkRatioThreshold={blankDetection.MaxInkRatioThreshold:0.000000}, MaxInkPixelsThreshold={blankDetection.MaxInkPixelsThreshold}, BackgroundNoiseMinWhiteRatioThreshold={blankDetection.BackgroundNoiseMinWhiteRatioThreshold:0.000000}, MaxEffectiveInkRatioThreshold={blankDetection.MaxEffectiveInkRatioThreshold:0.000000}, MaxEffectiveInkPixelsThreshold={blankDetection.MaxEffectiveInkPixelsThreshold}, FullActiveTiles={blankDetection.FullActiveTileCount}, CroppedActiveTiles={blankDetection.CroppedActiveTileCount}, MaxActiveTilesThreshold={blankDetection.MaxActiveTilesThreshold}, MaxTileInkPixels={blankDetection.MaxTileInkPixels}, MaxInkPixelsPerTileThreshold={blankDetection.MaxInkPixelsPerTileThreshold}, EdgeCropRatio={blankDetection.EdgeCropRatio:0.000000}, WhiteRgbThreshold={blankDetection.WhiteRgbThreshold}, InkRgbThreshold={blankDetection.InkRgbThreshold}, BlankDetectionElapsedMs={blankDetectionStopwatch.ElapsedMilliseconds}, Action={blankDetection.Action}.");

            // Blank path: the file is moved into skipped storage under the local document ID and
            // counted as processed and skipped. No package is built and the upload coordinator is
            // never called, so the auth flag is neither read nor changed for this page.
            if (blankDetection.BlankDetected)
            {
                string skippedPath = _scannedFileStore.MoveToSkipped(imageResult.FilePath, localDocumentId);

                // Incremented before the trace mark, so callbackPageCount there already includes
                // this page. For example, it reads 3 for the third page handled since the summary
                // started at 0.
                summary.ProcessedPageCount++;
                summary.SkippedBlankPageCount++;

                performanceTrace?.Mark(
                    category: "RawDibFrameUploadWorker",
                    operation: "upload_worker.blank_page.skipped",
                    callbackPageCount: summary.ProcessedPageCount,
                    queue: queue,
                    detail: $"PageNo={frame.PageNo}, FilePath='{skippedPath}', FrameProcessingElapsedMs={frameProcessingStopwatch.ElapsedMilliseconds}, Action=SKIPPED_UPLOAD");

                // The Threshold field in this message is only the maximum ink ratio threshold, not
                // the other limits the detector reports.
                _logger.Info("RawDibFrameUploadWorker", $"Blank page skipped before upload. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, FilePath='{skippedPath}', BlankDetected=True, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, Threshold={blankDetection.MaxInkRatioThreshold:0.000000}, FrameProcessingElapsedMs={frameProcessingStopwatch.ElapsedMilliseconds}, Action=SKIPPED_UPLOAD.");

                return;
            }

            // The not-blank case uses the same detection fields as the skip message, so the two
            // messages can be compared directly when tuning thresholds.
            _logger.Info("RawDibFrameUploadWorker", $"Page selected for upload. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, FilePath='{imageResult.FilePath}', BlankDetected=False, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, Threshold={blankDetection.MaxInkRatioThreshold:0.000000}, Action=UPLOAD.");

            // One package per page, so PageCount is always 1. CreatedAtUtc is when the frame was
            // received, not when the image was written. The metadata carries the session, page
            // number and page sequence so the receiving side can tell pages of the same scan
            // apart.
            LocalDocumentPackage localDocument = new()
            {
                LocalDocumentId = localDocumentId,
                JobId = frame.JobId,
                FilePath = imageResult.FilePath,
                OriginalFileName = Path.GetFileName(imageResult.FilePath),
                ContentType = imageResult.ContentType,
                PageCount = 1,
                CreatedAtUtc = frame.ReceivedAtUtc,
                Metadata = DocumentUploadMetadata.CreatePage(
                    _settings,
                    scanRequest,
                    frame.DeviceName,
                    localDocumentId,
                    frame.ScanSessionId,
                    frame.PageNo,
                    frame.PageSequence)
            };

            // Assigned in both branches below, so success and failure handling is shared whether
            // or not the HTTP upload was attempted.
            Result<ScanWorkflowOutcome> uploadResult;

            // Once an earlier page reports an auth failure, later pages are never sent over HTTP.
            // Each is handed to RegisterPermanentFailureAsync with the auth error code, so it
            // stays stored for a later retry instead of producing another rejected request per
            // page. This relies on pages being handled strictly one at a time, so the flag set
            // below is seen by the very next frame.
            if (summary.AuthFailed)
            {
                // Passes a fixed error code and a fixed user-facing message. The returned result
                // goes through the same success or failure handling below as a normal upload
                // result.
                uploadResult = await _uploadCoordinator.RegisterPermanentFailureAsync(
                    localDocument,
                    "upload.auth_failed",
                    "인증 실패가 감지되어 남은 페이지 업로드 요청을 중단했습니다. 설정에서 Agent API Key를 다시 저장해 주세요.",
                    cancellationToken);

                // Counted in addition to the processed count and the pending-or-failed count that
                // follow, so a blocked page appears in all three totals when its result is a
                // failure.
                summary.AuthBlockedPageCount++;

                _logger.Warn(
                    "RawDibFrameUploadWorker",
                    $"Page upload skipped because previous page detected auth failure. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, PendingStoreUsed=True, ErrorCode=upload.auth_failed, FailFast=True.");
            }
            else
            {
                uploadResult = await _uploadCoordinator.ProcessNewDocumentAsync(localDocument, cancellationToken);
            }

            // Every page that reaches this point counts as processed, whatever the upload result.
            summary.ProcessedPageCount++;

            // On success LastOutcome is overwritten each time, so after the drain it holds the
            // outcome of the most recently uploaded page.
            if (uploadResult.IsSuccess)
            {
                summary.UploadedPageCount++;
                summary.LastOutcome = uploadResult.Value;

                performanceTrace?.Mark(
                    category: "RawDibFrameUploadWorker",
                    operation: "upload_worker.page.upload.completed",
                    callbackPageCount: summary.ProcessedPageCount,
                    queue: queue,
                    detail: $"PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, FrameProcessingElapsedMs={frameProcessingStopwatch.ElapsedMilliseconds}");

                _logger.Info("RawDibFrameUploadWorker", $"Page upload completed. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, FrameProcessingElapsedMs={frameProcessingStopwatch.ElapsedMilliseconds}.");
            }
            else
            {
                // LastErrorCode and LastErrorMessage are overwritten on each failure, so they
                // describe the latest failing page, not the first one.
                summary.PendingOrFailedPageCount++;
                summary.LastErrorCode = uploadResult.ErrorCode;
                summary.LastErrorMessage = uploadResult.ErrorMessage;

                // Both the failed and the missing auth codes trip the flag. A blocked page whose
                // stored result carries the auth code comes back through here too. Setting
                // AuthFailed again changes nothing, and ??= keeps the page number from the first
                // failure. For example, if page 3 fails auth and pages 4 and 5 are blocked,
                // AuthFailurePageNo stays 3.
                if (IsAuthFailure(uploadResult.ErrorCode))
                {
                    summary.AuthFailed = true;
                    summary.AuthFailurePageNo ??= frame.PageNo;

                    _logger.Warn(
                        "RawDibFrameUploadWorker",
                        $"Upload auth failure detected; remaining page HTTP uploads will be skipped. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, ErrorCode={uploadResult.ErrorCode}, FailFast=True.");
                }

                performanceTrace?.Mark(
                    category: "RawDibFrameUploadWorker",
                    operation: "upload_worker.page.upload.pending_or_failed",
                    callbackPageCount: summary.ProcessedPageCount,
                    queue: queue,
                    detail: $"PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, ErrorCode={uploadResult.ErrorCode ?? "none"}");

                _logger.Warn("RawDibFrameUploadWorker", $"Page upload did not complete immediately. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, PendingStoreUsed=True, ErrorCode={uploadResult.ErrorCode ?? "none"}, Error={uploadResult.ErrorMessage ?? "none"}.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException propagate to ProcessAsync, which stops
            // the drain. Any other error is recorded here and the loop moves on to the next frame.
            // The page is not counted as processed when the error happens before the skip or
            // upload step.
            summary.ImageProcessingFailedPageCount++;
            summary.LastErrorCode = "raw_dib_page_failed";
            summary.LastErrorMessage = ex.Message;

            // Unlike the other per-frame marks, which pass frame.PageNo, this one passes the
            // summary's processed count as callbackPageCount.
            performanceTrace?.Mark(
                category: "RawDibFrameUploadWorker",
                operation: "upload_worker.page.failed",
                callbackPageCount: summary.ProcessedPageCount,
                queue: queue,
                detail: $"PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}, Error={ex.Message}");

            _logger.Error("RawDibFrameUploadWorker", $"Raw DIB page processing failed. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, LocalDocumentId={localDocumentId}.", ex);
        }
    }

    private static string BuildLocalDocumentId(RawDibFrame frame)
    {
        // The page number is padded to at least four digits: session "abc" with page 7 gives
        // "scan_abc_page_0007", and page 12345 gives "scan_abc_page_12345". The same ID names the
        // skipped file and the upload package, so two frames with the same session and page number
        // would produce the same ID.
        return $"scan_{frame.ScanSessionId}_page_{frame.PageNo:0000}";
    }

    private static bool IsAuthFailure(string? errorCode)
    {
        // Exact, case-sensitive string comparison against the two auth codes used above. A null or
        // any other code returns false, so the page counts as an ordinary pending or failed page.
        return errorCode == "upload.auth_failed" ||
               errorCode == "upload.auth_missing";
    }

    /// <summary>
    /// Wraps the detector so a detection exception never stops the page. On failure it returns a
    /// not-blank, upload result. The thresholds are copied from settings so the completion log
    /// still shows the configured limits. The measured ratios, pixel counts and tile counts keep
    /// their default values.
    /// </summary>
    private BlankPageDetectionResult DetectBlankPage(RawDibFrame frame, string filePath)
    {
        try
        {
            return _blankPageDetector.Detect(filePath);
        }
        catch (Exception ex)
        {
            // Logged as a warning rather than an error because the page still goes through the
            // normal upload path.
            _logger.Warn(
                "RawDibFrameUploadWorker",
                $"Blank page detection failed; page will be uploaded. ScanSessionId={frame.ScanSessionId}, JobId={frame.JobId}, PageNo={frame.PageNo}, FilePath='{filePath}', Action=UPLOAD, Error={ex.Message}");

            // Fail open: when pixel-level analysis is unavailable, upload the
            // already-created image instead of dropping a possible page.
            return new BlankPageDetectionResult
            {
                FilePath = filePath,
                Enabled = _settings.Scanner.BlankPageDetection.Enabled,
                BlankDetected = false,
                Action = BlankPageAction.UPLOAD,
                MaxInkRatioThreshold = _settings.Scanner.BlankPageDetection.MaxInkRatio,
                MinWhiteRatioThreshold = _settings.Scanner.BlankPageDetection.MinWhiteRatio,
                MaxInkPixelsThreshold = _settings.Scanner.BlankPageDetection.MaxInkPixels,
                BackgroundNoiseMinWhiteRatioThreshold = _settings.Scanner.BlankPageDetection.BackgroundNoiseMinWhiteRatio,
                MaxEffectiveInkRatioThreshold = _settings.Scanner.BlankPageDetection.MaxEffectiveInkRatio,
                MaxEffectiveInkPixelsThreshold = _settings.Scanner.BlankPageDetection.MaxEffectiveInkPixels,
                MaxActiveTilesThreshold = _settings.Scanner.BlankPageDetection.MaxActiveTiles,
                MaxInkPixelsPerTileThreshold = _settings.Scanner.BlankPageDetection.MaxInkPixelsPerTile,
                EdgeCropRatio = _settings.Scanner.BlankPageDetection.EdgeCropRatio,
                WhiteRgbThreshold = _settings.Scanner.BlankPageDetection.WhiteRgbThreshold,
                InkRgbThreshold = _settings.Scanner.BlankPageDetection.InkRgbThreshold,
                DecisionRegion = "central_crop",
                DecisionReason = "upload:blank_detection_failed:" + ex.GetType().Name
            };
        }
    }
}

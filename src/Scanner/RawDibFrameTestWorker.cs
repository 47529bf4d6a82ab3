/*
 * Drains a queue of raw DIB scan frames for a scanner test run, turning each frame into an image
 * file and checking that file for a blank page. ProcessAsync reads frames one at a time and hands
 * each to ProcessFrame. ProcessFrame builds the output path, writes the image through
 * DibImageFileWriter, runs BlankPageDetector on the written file and records the outcome in the
 * shared summary. The summary passed in is changed in place and the same instance is returned, so
 * its counters and page list reflect every frame finished before the drain ended. Each stage is
 * timed with its own stopwatch and reported to both the optional performance trace and the file
 * logger.
 */
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// Keeps no per-run counters of its own; all counts for a run live in the summary supplied to
/// ProcessAsync, and the fields are set once in the constructor.
/// </summary>
internal sealed class RawDibFrameTestWorker
{
    private readonly ScannerSettings _settings;
    private readonly FileLogger _logger;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly DibImageFileWriter _imageFileWriter;
    /// <summary>
    /// Built once from the blank-detection settings at construction, while the fallback result in
    /// DetectBlankPage reads that same settings section directly from _settings at the time of the
    /// failure.
    /// </summary>
    private readonly BlankPageDetector _blankPageDetector;

    public RawDibFrameTestWorker(ScannerSettings settings, FileLogger logger, ScannedFileStore scannedFileStore)
    {
        _settings = settings;
        _logger = logger;
        _scannedFileStore = scannedFileStore;
        _imageFileWriter = new DibImageFileWriter(logger);
        _blankPageDetector = new BlankPageDetector(settings.BlankPageDetection);
    }

    /// <summary>
    /// Returns when the queue's async enumeration completes or when an OperationCanceledException
    /// is raised. Cancellation is caught and logged as a warning, so the caller still receives the
    /// partly filled summary rather than an exception. Any other exception from a frame, such as a
    /// failed image write, is not caught here and ends the drain.
    /// </summary>
    public async Task<RawDibFrameTestSummary> ProcessAsync(
        RawDibFrameQueue queue,
        string scanSessionId,
        string requestedFileFormat,
        RawDibFrameTestSummary summary,
        ScanPerformanceTrace? performanceTrace,
        CancellationToken cancellationToken)
    {
        // Never stopped, so each log line reads the running time since the worker started.
        var workerStopwatch = System.Diagnostics.Stopwatch.StartNew();
        performanceTrace?.Mark("RawDibFrameTestWorker", "test_worker.start",
            callbackPageCount: summary.CallbackPageCount,
            queue: queue,
            detail: $"OutputDirectory='{summary.OutputDirectory}'");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"Raw DIB scanner test worker started. ScanSessionId={scanSessionId}, OutputDirectory='{summary.OutputDirectory}', ElapsedMs={workerStopwatch.ElapsedMilliseconds}.");
        try
        {
            performanceTrace?.Mark("RawDibFrameTestWorker", "test_worker.drain.start",
                callbackPageCount: summary.CallbackPageCount,
                queue: queue);
            _logger.Info(
                "RawDibFrameTestWorker",
                $"Raw DIB scanner test worker drain start. ScanSessionId={scanSessionId}.");
            // Frames are handled strictly one after another: the next frame is not read until
            // ProcessFrame returns for the current one, so slow writes or slow detection leave
            // later frames waiting in the queue.
            await foreach (var frame in queue.ReadAllAsync(cancellationToken))
            {
                ProcessFrame(frame, requestedFileFormat, summary, performanceTrace, queue);
            }
            performanceTrace?.Mark(
                "RawDibFrameTestWorker",
                "test_worker.drain.end",
                callbackPageCount: summary.CallbackPageCount,
                queue: queue,
                detail:
                    $"GeneratedFiles={summary.GeneratedFileCount}, BlankPages={summary.BlankPageCount}, WorkerElapsedMs={workerStopwatch.ElapsedMilliseconds}");
            _logger.Info(
                "RawDibFrameTestWorker",
                $"Raw DIB scanner test worker drain end. ScanSessionId={scanSessionId}, CallbackPages={summary.CallbackPageCount}, GeneratedFiles={summary.GeneratedFileCount}, BlankPages={summary.BlankPageCount}, WorkerElapsedMs={workerStopwatch.ElapsedMilliseconds}.");
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught, and the counts reported here cover just the frames
            // fully processed before it was raised.
            performanceTrace?.Mark(
                "RawDibFrameTestWorker",
                "test_worker.drain.cancelled",
                callbackPageCount: summary.CallbackPageCount,
                queue: queue,
                detail: $"GeneratedFiles={summary.GeneratedFileCount}, BlankPages={summary.BlankPageCount}");
            _logger.Warn(
                "RawDibFrameTestWorker",
                $"Raw DIB scanner test worker drain cancelled. ScanSessionId={scanSessionId}, CallbackPages={summary.CallbackPageCount}, GeneratedFiles={summary.GeneratedFileCount}, BlankPages={summary.BlankPageCount}.");
        }

        return summary;
    }

    private void ProcessFrame(
        RawDibFrame frame,
        string requestedFileFormat,
        RawDibFrameTestSummary summary,
        ScanPerformanceTrace? performanceTrace,
        RawDibFrameQueue? queue)
    {
        // Derived again for each frame from the requested format. The path below uses this
        // normalized extension, while the writer receives the raw format string.
        var normalizedExtension = DibImageFileWriter.ResolvePageImageExtension(requestedFileFormat);
        // The path is keyed by the frame's own ScanSessionId and PageNo, not the scanSessionId
        // argument, which ProcessAsync uses only in its log lines.
        var testFilePath = _scannedFileStore.CreateTestScanFilePath(
            frame.ScanSessionId,
            frame.PageNo,
            normalizedExtension);
        // Not stopped, so its reading in the final trace covers the write, the detection and the
        // summary updates for this page.
        var frameProcessingStopwatch = System.Diagnostics.Stopwatch.StartNew();
        performanceTrace?.Mark(
            "RawDibFrameTestWorker",
            "test_worker.frame.process.start",
            callbackPageCount: frame.PageNo,
            queue: queue,
            detail: $"PageNo={frame.PageNo}, RequestedFileFormat={requestedFileFormat}, OutputFilePath='{testFilePath}'");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"Raw DIB scanner test worker processing start. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, RequestedFileFormat={requestedFileFormat}, OutputFilePath='{testFilePath}'.");

        // Times only the WritePageImage call below.
        var dibConvertStopwatch = System.Diagnostics.Stopwatch.StartNew();
        performanceTrace?.Mark(
            "RawDibFrameTestWorker",
            "dib.convert.start",
            callbackPageCount: frame.PageNo,
            queue: queue,
            detail: $"PageNo={frame.PageNo}, SourceBytes={frame.DibBytes.Length}, OutputFilePath='{testFilePath}'");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"DIB convert start. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, SourceBytes={frame.DibBytes.Length}, OutputFilePath='{testFilePath}'.");
        // If this throws, the summary is left unchanged for this page, because the counters are
        // updated only further down; unless it is a cancellation, the exception propagates out of
        // ProcessAsync.
        var writeResult = _imageFileWriter.WritePageImage(
            frame,
            testFilePath,
            requestedFileFormat,
            performanceTrace,
            queue);
        dibConvertStopwatch.Stop();
        performanceTrace?.Mark(
            "RawDibFrameTestWorker",
            "dib.convert.end",
            callbackPageCount: frame.PageNo,
            queue: queue,
            detail:
                $"PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}', DibConvertElapsedMs={dibConvertStopwatch.ElapsedMilliseconds}");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"DIB convert end. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}', DibConvertElapsedMs={dibConvertStopwatch.ElapsedMilliseconds}.");

        var blankDetectionStopwatch = System.Diagnostics.Stopwatch.StartNew();
        performanceTrace?.Mark(
            "RawDibFrameTestWorker",
            "blank_detection.start",
            callbackPageCount: frame.PageNo,
            queue: queue,
            detail: $"PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}'");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"Blank detection start. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}'.");
        // Detection runs on writeResult.FilePath, the path the writer reports, not on
        // testFilePath; every later step, including the summary entry, uses that reported path.
        var blankDetection = DetectBlankPage(frame, writeResult.FilePath);
        blankDetectionStopwatch.Stop();
        performanceTrace?.Mark(
            "RawDibFrameTestWorker",
            "blank_detection.end",
            callbackPageCount: frame.PageNo,
            queue: queue,
            detail:
                $"PageNo={frame.PageNo}, BlankDetected={blankDetection.BlankDetected}, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, CroppedActiveTiles={blankDetection.CroppedActiveTileCount}, BlankDetectionElapsedMs={blankDetectionStopwatch.ElapsedMilliseconds}");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"Blank detection end. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}', OriginalImageWidth={blankDetection.OriginalImageWidth}, OriginalImageHeight={blankDetection.OriginalImageHeight}, CropLeft={blankDetection.CropLeft}, CropTop={blankDetection.CropTop}, CropRight={blankDetection.CropRight}, CropBottom={blankDetection.CropBottom}, CroppedWidth={blankDetection.CroppedWidth}, CroppedHeight={blankDetection.CroppedHeight}, FileSizeBytes={blankDetection.FileSizeBytes}, BlankDetected={blankDetection.BlankDetected}, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, InkPixels={blankDetection.InkPixels}, EffectiveInkPixels={blankDetection.EffectiveInkPixels}, FullActiveTiles={blankDetection.FullActiveTileCount}, CroppedActiveTiles={blankDetection.CroppedActiveTileCount}, MaxTileInkPixels={blankDetection.MaxTileInkPixels}, MinWhiteRatioThreshold={blankDetection.MinWhiteRatioThreshold:0.000000}, MaxInkRatioThreshold={blankDetection.MaxInkRatioThreshold:0.000000}, MaxInkPixelsThreshold={blankDetection.MaxInkPixelsThreshold}, BackgroundNoiseMinWhiteRatioThreshold={blankDetection.BackgroundNoiseMinWhiteRatioThreshold:0.000000}, MaxEffectiveInkRatioThreshold={blankDetection.MaxEffectiveInkRatioThreshold:0.000000}, MaxEffectiveInkPixelsThreshold={blankDetection.MaxEffectiveInkPixelsThreshold}, MaxActiveTilesThreshold={blankDetection.MaxActiveTilesThreshold}, MaxInkPixelsPerTileThreshold={blankDetection.MaxInkPixelsPerTileThreshold}, EdgeCropRatio={blankDetection.EdgeCropRatio:0.000000}, WhiteRgbThreshold={blankDetection.WhiteRgbThreshold}, InkRgbThreshold={blankDetection.InkRgbThreshold}, BlankDetectionElapsedMs={blankDetectionStopwatch.ElapsedMilliseconds}.");

        // Counters move only after the file is written and detection has returned, so a page
        // counts as generated even when detection threw and the fallback result was used.
        // CallbackPageCount grows by one per processed frame, on top of whatever value the summary
        // already held.
        summary.CallbackPageCount++;
        summary.GeneratedFileCount++;
        if (blankDetection.BlankDetected)
        {
            summary.BlankPageCount++;
        }

        // The page entry stores WhiteRatio and InkRatio from the detection result; these are
        // separate properties from the cropped, full and effective ratios written to the log.
        summary.Pages.Add(new ScannerTestPageResult
        {
            PageNo = frame.PageNo,
            FilePath = writeResult.FilePath,
            BlankDetected = blankDetection.BlankDetected,
            WhiteRatio = blankDetection.WhiteRatio,
            InkRatio = blankDetection.InkRatio
        });
        // The earlier marks pass frame.PageNo as callbackPageCount, but this one passes the
        // running summary count.
        performanceTrace?.Mark(
            "RawDibFrameTestWorker",
            "test_worker.page.generated",
            callbackPageCount: summary.CallbackPageCount,
            queue: queue,
            detail:
                $"PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}', BlankDetected={blankDetection.BlankDetected}, FrameProcessingElapsedMs={frameProcessingStopwatch.ElapsedMilliseconds}, Action=SCAN_TEST_SAVE");
        _logger.Info(
            "RawDibFrameTestWorker",
            $"Scanner test page generated. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, FilePath='{writeResult.FilePath}', BlankDetected={blankDetection.BlankDetected}, DecisionRegion={blankDetection.DecisionRegion}, DecisionReason={blankDetection.DecisionReason}, CroppedWhiteRatio={blankDetection.CroppedWhiteRatio:0.000000}, CroppedInkRatio={blankDetection.CroppedInkRatio:0.000000}, FullWhiteRatio={blankDetection.FullWhiteRatio:0.000000}, FullInkRatio={blankDetection.FullInkRatio:0.000000}, EffectiveInkRatio={blankDetection.EffectiveInkRatio:0.000000}, FrameProcessingElapsedMs={frameProcessingStopwatch.ElapsedMilliseconds}, Action=SCAN_TEST_SAVE.");
    }

    /// <summary>
    /// Wraps detection so that any exception from the detector is logged and replaced with a built
    /// result, letting the drain go on to the next frame.
    /// </summary>
    private BlankPageDetectionResult DetectBlankPage(RawDibFrame frame, string filePath)
    {
        try
        {
            return _blankPageDetector.Detect(filePath);
        }
        catch (Exception exception)
        {
            _logger.Warn(
                "RawDibFrameTestWorker",
                $"Blank page detection failed during scanner test. ScanSessionId={frame.ScanSessionId}, PageNo={frame.PageNo}, FilePath='{filePath}', Error={exception.Message}");
            // The fallback result uses Action UPLOAD and copies the configured thresholds, so the
            // log line in ProcessFrame still shows them. The image measurements and BlankDetected
            // are not assigned here. The reason string names the exception type, so an IOException
            // gives 'upload:blank_detection_failed:IOException'.
            return new BlankPageDetectionResult
            {
                FilePath = filePath,
                Enabled = _settings.BlankPageDetection.Enabled,
                Action = BlankPageAction.UPLOAD,
                MinWhiteRatioThreshold = _settings.BlankPageDetection.MinWhiteRatio,
                MaxInkRatioThreshold = _settings.BlankPageDetection.MaxInkRatio,
                MaxInkPixelsThreshold = _settings.BlankPageDetection.MaxInkPixels,
                BackgroundNoiseMinWhiteRatioThreshold = _settings.BlankPageDetection.BackgroundNoiseMinWhiteRatio,
                MaxEffectiveInkRatioThreshold = _settings.BlankPageDetection.MaxEffectiveInkRatio,
                MaxEffectiveInkPixelsThreshold = _settings.BlankPageDetection.MaxEffectiveInkPixels,
                MaxActiveTilesThreshold = _settings.BlankPageDetection.MaxActiveTiles,
                MaxInkPixelsPerTileThreshold = _settings.BlankPageDetection.MaxInkPixelsPerTile,
                EdgeCropRatio = _settings.BlankPageDetection.EdgeCropRatio,
                WhiteRgbThreshold = _settings.BlankPageDetection.WhiteRgbThreshold,
                InkRgbThreshold = _settings.BlankPageDetection.InkRgbThreshold,
                DecisionRegion = "central_crop",
                DecisionReason = "upload:blank_detection_failed:" + exception.GetType().Name
            };
        }
    }
}

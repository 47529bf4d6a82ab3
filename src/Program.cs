/*
 * Chooses between running the tray application and one of several one-shot console debug commands,
 * each of which calls an AppBootstrapper method and prints its outcome as key=value lines. Main
 * accepts at most one debug flag from anywhere in the argument list. Except for the redaction
 * self-test, it then builds the bootstrapper, registers global exception handling and dispatches.
 * GetOptionValue reads option values such as the job id and file path from the argument that
 * follows the option name. Exit code 2 means invalid usage and 1 means a failed operation, or a
 * non-blank page for blank detection.
 */
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray;

internal static class Program
{
    /// <summary>
    /// Flag and option names are compared case-insensitively wherever they are read, so
    /// "--DEBUG-SCAN-ONLY" or "--Job-Id" match these constants too.
    /// </summary>
    private const string DebugStubUploadCommand = "--debug-stub-upload";
    private const string DebugScanUploadCommand = "--debug-scan-upload";
    private const string DebugScanOnlyCommand = "--debug-scan-only";
    private const string DebugUploadFileCommand = "--debug-upload-file";
    private const string DebugCreateJobUploadFileCommand = "--debug-create-job-upload-file";
    private const string DebugDetectBlankCommand = "--debug-detect-blank";
    private const string DiagnosticRedactionSelfTestCommand = "--self-test-diagnostic-redaction";
    private const string JobIdOption = "--job-id";
    private const string FileOption = "--file";
    private const string JobNameOption = "--job-name";

    /// <summary>
    /// Windows Forms expects its UI thread to be a single-threaded apartment. The debug commands
    /// run synchronously on this same thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Each flag counts if it appears anywhere in args, not only in the first position.
        var debugStub = args.Any(argument => string.Equals(argument, DebugStubUploadCommand, StringComparison.OrdinalIgnoreCase));
        var debugScan = args.Any(argument => string.Equals(argument, DebugScanUploadCommand, StringComparison.OrdinalIgnoreCase));
        var debugScanOnly = args.Any(argument => string.Equals(argument, DebugScanOnlyCommand, StringComparison.OrdinalIgnoreCase));
        var debugUploadFile = args.Any(argument => string.Equals(argument, DebugUploadFileCommand, StringComparison.OrdinalIgnoreCase));
        var debugCreateJobUploadFile = args.Any(argument => string.Equals(argument, DebugCreateJobUploadFileCommand, StringComparison.OrdinalIgnoreCase));
        var debugDetectBlank = args.Any(argument => string.Equals(argument, DebugDetectBlankCommand, StringComparison.OrdinalIgnoreCase));
        var diagnosticRedactionSelfTest = args.Any(argument => string.Equals(argument, DiagnosticRedactionSelfTestCommand, StringComparison.OrdinalIgnoreCase));
        // Counting the set flags rejects mixed commands with exit code 2 before any bootstrapper
        // exists, so nothing needs disposing on that path.
        var debugCommandCount = new[] { debugStub, debugScan, debugScanOnly, debugUploadFile, debugCreateJobUploadFile, debugDetectBlank, diagnosticRedactionSelfTest }
            .Count(isEnabled => isEnabled);
        if (debugCommandCount > 1)
        {
            Console.Error.WriteLine($"Use only one debug command: {DebugStubUploadCommand}, {DebugScanUploadCommand}, {DebugScanOnlyCommand}, {DebugUploadFileCommand}, {DebugCreateJobUploadFileCommand}, {DebugDetectBlankCommand}, or {DiagnosticRedactionSelfTestCommand}.");
            return 2;
        }

        if (diagnosticRedactionSelfTest)
        {
            // The self-test returns before the bootstrapper is constructed, so it needs no
            // configuration or cleanup.
            return RunDiagnosticRedactionSelfTest();
        }

        // The nullable argument is true for the stub upload, false for scan upload and scan-only,
        // and null for every other mode, including the tray application.
        using var bootstrapper = new AppBootstrapper(
            debugStub
                ? true
                : debugScan || debugScanOnly
                    ? false
                    : null);
        // This is set only after Application.Run returns normally. Every debug return, and any
        // exception from the tray loop, therefore takes the ordinary Dispose path in the finally
        // block.
        var shouldForceExit = false;

        try
        {
            // Registration happens before dispatch, so the debug commands are covered as well as
            // the tray loop.
            bootstrapper.RegisterGlobalExceptionHandling();
            if (debugStub)
            {
                return RunDebugUpload(bootstrapper, args, DebugStubUploadCommand);
            }

            if (debugScan)
            {
                return RunDebugUpload(bootstrapper, args, DebugScanUploadCommand);
            }

            if (debugScanOnly)
            {
                return RunDebugScanOnly(bootstrapper);
            }

            if (debugUploadFile)
            {
                return RunDebugUploadFile(bootstrapper, args);
            }

            if (debugCreateJobUploadFile)
            {
                return RunDebugCreateJobUploadFile(bootstrapper, args);
            }

            if (debugDetectBlank)
            {
                return RunDebugDetectBlank(bootstrapper, args);
            }

            // This blocks until the application context ends the message loop.
            Application.Run(bootstrapper.BuildApplicationContext());
            shouldForceExit = true;
            return 0;
        }
        finally
        {
            // After the tray loop ends, cleanup time is bounded and Environment.Exit(0) ends the
            // process, even if foreground threads started during the run are still alive. The 0
            // returned above is not what ends this path.
            if (shouldForceExit)
            {
                DisposeBootstrapperForTrayExit(bootstrapper);
                Environment.Exit(0);
            }
            else
            {
                bootstrapper.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs Dispose on a thread-pool task and waits at most five seconds, so a hung cleanup cannot
    /// stall tray exit. On timeout the task is left running and the caller's Environment.Exit ends
    /// it. Failures are only written to stderr and never rethrown, so the exit still proceeds.
    /// </summary>
    private static void DisposeBootstrapperForTrayExit(AppBootstrapper bootstrapper)
    {
        try
        {
            var disposeTask = Task.Run(() => bootstrapper.Dispose());
            var completed = disposeTask.Wait(TimeSpan.FromSeconds(5));
            if (!completed)
            {
                Console.Error.WriteLine("Scanner Agent shutdown cleanup exceeded 5 seconds; forcing process exit.");
            }
        }
        catch (AggregateException ex)
        {
            // Task.Wait wraps an exception thrown by Dispose in an AggregateException, and
            // GetBaseException gives the innermost one for the message.
            Console.Error.WriteLine($"Scanner Agent shutdown cleanup failed: {ex.GetBaseException().Message}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Scanner Agent shutdown cleanup failed: {ex.Message}");
        }
    }

    private static int RunDebugScanOnly(AppBootstrapper bootstrapper)
    {
        // GetAwaiter().GetResult() blocks synchronously and rethrows the original exception
        // instead of an AggregateException.
        var outcome = bootstrapper
            .RunDebugScanOnlyAsync(CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        // Every outcome field is printed even when the scan failed, so partial results such as
        // page counts stay visible before the error line.
        Console.WriteLine($"{DebugScanOnlyCommand} completed.");
        Console.WriteLine($"success={outcome.IsSuccess}");
        Console.WriteLine($"scanSessionId={outcome.ScanSessionId}");
        Console.WriteLine($"deviceState={outcome.DeviceState}");
        Console.WriteLine($"deviceName={outcome.DeviceName}");
        Console.WriteLine($"callbackPageCount={outcome.CallbackPageCount}");
        Console.WriteLine($"generatedFileCount={outcome.GeneratedFileCount}");
        Console.WriteLine($"blankPageCount={outcome.BlankPageCount}");
        Console.WriteLine($"outputDirectory={outcome.OutputDirectory}");
        Console.WriteLine($"resultCode={outcome.ResultCode}");
        Console.WriteLine($"conditionCode={outcome.ConditionCode}");
        Console.WriteLine($"twainState={outcome.TwainState}");

        foreach (var page in outcome.Pages)
        {
            // The ratios are printed with six fixed decimals; for example, 0.0123456 is printed as
            // 0.012346.
            Console.WriteLine(
                $"page={page.PageNo} filePath={page.FilePath} blankDetected={page.BlankDetected} whiteRatio={page.WhiteRatio:0.000000} inkRatio={page.InkRatio:0.000000}");
        }

        if (!outcome.IsSuccess)
        {
            Console.Error.WriteLine($"{DebugScanOnlyCommand} failed: {outcome.ErrorCode} {outcome.ErrorMessage}");
            return 1;
        }

        return 0;
    }

    private static int RunDiagnosticRedactionSelfTest()
    {
        // Passes a fixed sample string holding several kinds of sensitive-looking values through
        // the same redaction used for diagnostic bundles.
        var redacted = SOLVOTRA.ScannerAgent.Tray.Diagnostics.DiagnosticBundleService.RedactForDiagnosticBundle(
            "Authorization: Bearer secret-token-123 apiKey=\"abc123\" email=patient@example.com url=https://idp.sample-vendor.example/api/users C:\\Users\\patient\\scan.pdf 900101-1234567 010-1234-5678");
        // The test passes only if none of these six exact substrings survives. If any one is
        // found, the redacted text goes to stderr and the method returns 1.
        var leaked = new[]
        {
            "secret-token-123",
            "abc123",
            "patient@example.com",
            "C:\\Users\\patient",
            "900101-1234567",
            "010-1234-5678"
        }.Any(redacted.Contains);

        if (leaked)
        {
            Console.Error.WriteLine("Diagnostic redaction self-test failed.");
            Console.Error.WriteLine(redacted);
            return 1;
        }

        Console.WriteLine("Diagnostic redaction self-test passed.");
        Console.WriteLine(redacted);
        return 0;
    }

    private static int RunDebugUploadFile(AppBootstrapper bootstrapper, string[] args)
    {
        var jobId = GetOptionValue(args, JobIdOption);
        var file = GetOptionValue(args, FileOption);

        // Both options are checked before the bootstrapper is called, and a missing or
        // whitespace-only value gives exit code 2.
        if (string.IsNullOrWhiteSpace(jobId))
        {
            Console.Error.WriteLine($"Missing required option: {JobIdOption}");
            return 2;
        }

        if (string.IsNullOrWhiteSpace(file))
        {
            Console.Error.WriteLine($"Missing required option: {FileOption}");
            return 2;
        }

        var outcome = bootstrapper
            .RunDebugUploadFileAsync(jobId, file, CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        Console.WriteLine($"{DebugUploadFileCommand} completed for job {jobId}.");
        Console.WriteLine($"success={outcome.IsSuccess}");
        Console.WriteLine($"fileName={outcome.OriginalFileName}");
        Console.WriteLine($"uploadState={outcome.UploadState}");
        Console.WriteLine($"pendingRegistered={outcome.PendingRegistered}");
        Console.WriteLine($"localDocumentId={outcome.LocalDocumentId}");

        if (!outcome.IsSuccess)
        {
            Console.Error.WriteLine($"{DebugUploadFileCommand} failed for job {jobId}: {outcome.ErrorCode} {outcome.ErrorMessage}");
            return 1;
        }

        return 0;
    }

    private static int RunDebugCreateJobUploadFile(AppBootstrapper bootstrapper, string[] args)
    {
        var file = GetOptionValue(args, FileOption);
        // Only the file path is required here. The job name may be missing and is then passed on
        // as null.
        var jobName = GetOptionValue(args, JobNameOption);
        if (string.IsNullOrWhiteSpace(file))
        {
            Console.Error.WriteLine($"Missing required option: {FileOption}");
            return 2;
        }

        var outcome = bootstrapper
            .RunDebugCreateJobUploadFileAsync(file, jobName, CancellationToken.None)
            .GetAwaiter()
            .GetResult();

        Console.WriteLine($"{DebugCreateJobUploadFileCommand} completed.");
        Console.WriteLine($"success={outcome.IsSuccess}");
        Console.WriteLine($"jobCreated={outcome.JobCreated}");
        Console.WriteLine($"jobId={outcome.JobId}");
        Console.WriteLine($"jobName={outcome.JobName}");
        // When UploadOutcome is null, the null-conditional access makes these lines print an empty
        // value instead of throwing.
        Console.WriteLine($"uploadState={outcome.UploadOutcome?.UploadState}");
        Console.WriteLine($"pendingRegistered={outcome.UploadOutcome?.PendingRegistered}");

        if (!outcome.IsSuccess)
        {
            Console.Error.WriteLine($"{DebugCreateJobUploadFileCommand} failed: {outcome.ErrorCode} {outcome.ErrorMessage}");
            return 1;
        }

        return 0;
    }

    private static int RunDebugDetectBlank(AppBootstrapper bootstrapper, string[] args)
    {
        var file = GetOptionValue(args, FileOption);
        if (string.IsNullOrWhiteSpace(file))
        {
            Console.Error.WriteLine($"Missing required option: {FileOption}");
            return 2;
        }

        // Unlike the other commands, blank detection is called synchronously and returns a result
        // object with no success flag.
        var result = bootstrapper.RunDebugDetectBlank(file);

        Console.WriteLine($"{DebugDetectBlankCommand} completed.");
        Console.WriteLine($"filePath={result.FilePath}");
        Console.WriteLine($"blankDetected={result.BlankDetected}");
        Console.WriteLine($"action={result.Action}");
        Console.WriteLine($"decisionRegion={result.DecisionRegion}");
        Console.WriteLine($"decisionReason={result.DecisionReason}");
        Console.WriteLine($"originalImageSize={result.OriginalImageWidth}x{result.OriginalImageHeight}");
        Console.WriteLine($"cropLeft={result.CropLeft}");
        Console.WriteLine($"cropTop={result.CropTop}");
        Console.WriteLine($"cropRight={result.CropRight}");
        Console.WriteLine($"cropBottom={result.CropBottom}");
        Console.WriteLine($"croppedSize={result.CroppedWidth}x{result.CroppedHeight}");
        Console.WriteLine($"fullWhiteRatio={result.FullWhiteRatio:0.000000}");
        Console.WriteLine($"fullInkRatio={result.FullInkRatio:0.000000}");
        Console.WriteLine($"croppedWhiteRatio={result.CroppedWhiteRatio:0.000000}");
        Console.WriteLine($"croppedInkRatio={result.CroppedInkRatio:0.000000}");
        Console.WriteLine($"effectiveInkRatio={result.EffectiveInkRatio:0.000000}");
        Console.WriteLine($"croppedActiveTiles={result.CroppedActiveTileCount}");
        Console.WriteLine($"maxTileInkPixels={result.MaxTileInkPixels}");
        Console.WriteLine($"minWhiteRatioThreshold={result.MinWhiteRatioThreshold:0.000000}");
        Console.WriteLine($"maxInkRatioThreshold={result.MaxInkRatioThreshold:0.000000}");
        Console.WriteLine($"maxActiveTilesThreshold={result.MaxActiveTilesThreshold}");
        Console.WriteLine($"maxInkPixelsPerTileThreshold={result.MaxInkPixelsPerTileThreshold}");
        Console.WriteLine($"edgeCropRatio={result.EdgeCropRatio:0.000000}");
        Console.WriteLine($"whiteRgbThreshold={result.WhiteRgbThreshold}");
        Console.WriteLine($"inkRgbThreshold={result.InkRgbThreshold}");

        // The exit code reports the verdict, not an error: 0 when the page is judged blank and 1
        // when it is not, so scripts can branch on it.
        return result.BlankDetected ? 0 : 1;
    }

    private static int RunDebugUpload(AppBootstrapper bootstrapper, string[] args, string commandName)
    {
        var jobId = GetOptionValue(args, JobIdOption);
        if (string.IsNullOrWhiteSpace(jobId))
        {
            Console.Error.WriteLine($"Missing required option: {JobIdOption}");
            return 2;
        }

        // Only the scan-upload command name, in any letter case, selects the scan path. Any other
        // name, including the stub command, runs the stub upload.
        var outcome = string.Equals(commandName, DebugScanUploadCommand, StringComparison.OrdinalIgnoreCase)
            ? bootstrapper
                .RunDebugScanUploadAsync(jobId, CancellationToken.None)
                .GetAwaiter()
                .GetResult()
            : bootstrapper
                .RunDebugStubUploadAsync(jobId, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

        if (outcome.IsSuccess)
        {
            Console.WriteLine($"{commandName} completed for job {jobId}.");
            return 0;
        }

        // Only ErrorMessage is printed here, without the error code that the other commands show.
        Console.Error.WriteLine($"{commandName} failed for job {jobId}: {outcome.ErrorMessage}");
        return 1;
    }

    /// <summary>
    /// Returns the argument right after the first occurrence of optionName, or null if there is
    /// none. The loop stops one short of the end, so a trailing option with no value yields null;
    /// for example, [--job-id, 42, --file] gives 42 for --job-id and null for --file. The following
    /// argument is taken as it is, even if it is another option name.
    /// </summary>
    private static string? GetOptionValue(string[] args, string optionName)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], optionName, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}

/*
 * Runs one scan job through the native TWAIN SDK wrapper and turns the outcome into a ScanResult.
 * ExecuteAsync checks for the DLL, takes the native session lease and starts a callback-bridge
 * session. It then registers callbacks, picks the data source, opens it, applies capabilities and
 * makes the blocking Scan call, guarded by a one-shot timeout timer and a cancellation
 * registration. WaitForOutputFileAsync then polls until callback frames are confirmed by
 * TransferDone and an idle period, or until the aggregate output file appears. CloseWithGuardAsync
 * waits out TransferReady and bounds Close with a timeout, and the bridge session is ended on
 * every path after it began.
 */
using System.Diagnostics;
using System.IO;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// Keeps no per-scan state of its own apart from the shared callback bridge. A second concurrent
/// scan is turned away by the native session lease in ExecuteAsync, before the bridge is touched.
/// </summary>
internal sealed class ScanSessionService
{
    /// <summary>
    /// Read on each call for the device name, timeouts and settle periods. The Resolve methods put
    /// Math.Max floors on these values, so a low or zero setting still gives a usable minimum.
    /// </summary>
    private readonly ScannerSettings _settings;
    private readonly FileLogger _logger;
    /// <summary>
    /// One bridge instance is reused for every scan. ExecuteAsync resets it and begins a session
    /// before the native callbacks are registered, and ends that session in its outermost finally.
    /// </summary>
    private readonly SolvotraTwainCallbackBridge _callbackBridge;
    /// <summary>
    /// Used only to put the native log directory and the newest native log file path into the
    /// device-open log line.
    /// </summary>
    private readonly string _nativeLogDirectory;

    /// <summary>
    /// Stores the four dependencies as given. Nothing native is called until ExecuteAsync runs.
    /// </summary>
    public ScanSessionService(
        ScannerSettings settings,
        FileLogger logger,
        SolvotraTwainCallbackBridge callbackBridge,
        string nativeLogDirectory)
    {
        _settings = settings;
        _logger = logger;
        _callbackBridge = callbackBridge;
        _nativeLogDirectory = nativeLogDirectory;
    }

    /// <summary>
    /// Returns a ScanResult for each outcome the try block covers. SDK errors, timeout,
    /// cancellation and unexpected exceptions all become Failure results with a code and a
    /// user-facing message. Success comes only from callback frames confirmed complete or from a
    /// found output file. The token is checked before Scan, reaches the SDK through StopScan while
    /// Scan blocks, and is observed again inside the output wait.
    /// </summary>
    public async Task<ScanResult> ExecuteAsync(ScannerExecutionRequest request, CancellationToken cancellationToken)
    {
        var startedAt = Stopwatch.StartNew();
        // A caller-supplied session id is kept. A missing or blank one is replaced by a new GUID
        // in the "N" format (32 hex digits, no hyphens), so trace and bridge entries for the job
        // share one id.
        var scanSessionId = string.IsNullOrWhiteSpace(request.ScanSessionId) ? Guid.NewGuid().ToString("N") : request.ScanSessionId!;
        // The requested device name comes from settings alone, while the session options merge
        // settings with the request. The two can differ, which is why RequestedDeviceName and
        // SelectedDeviceName are logged separately.
        var requestedDeviceName = SolvotraTwainOptionMapper.ResolveDeviceName(_settings);
        var options = SolvotraTwainOptionMapper.CreateSessionOptions(_settings, request);
        // Only the path is built here, next to the application's own binaries. A file that exists
        // but cannot be loaded shows up later as BadImageFormatException or DllNotFoundException,
        // which the catch blocks turn into scanner.sdk_unavailable.
        var dllPath = Path.Combine(AppContext.BaseDirectory, "SolvotraTwainScan.dll");
        // The as-cast gives null when no sink was supplied or when the sink is another type. With
        // a null queue, the queue counts read as zero and page counts rest on the bridge alone.
        var callbackFrameQueue = request.RawDibFrameSink as RawDibFrameQueue;
        // A trace passed in by the caller is reused, so marks from earlier stages and this service
        // share one timeline. Otherwise a new trace is created for this session id and job.
        var performanceTrace = request.PerformanceTrace ?? new ScanPerformanceTrace(_logger, scanSessionId, request.JobId);
        // This first mark already queries TWAIN state and condition code, before the DLL's
        // presence has been checked. SafeGetTwainState turns any exception from that query into 0.
        performanceTrace.Mark(
            "ScanSessionService",
            "sdk.init.start",
            SafeGetTwainState(),
            SafeGetConditionCode(),
            _callbackBridge.TransferredPageCount,
            callbackFrameQueue,
            $"Adapter=solvotra-twain-sdk, Device='{options.DeviceName}', DllPath='{dllPath}', DllExists={File.Exists(dllPath)}");
        _logger.Info(
            nameof(ScanSessionService),
            $"SDK scan init start. JobId={request.JobId}, Adapter=solvotra-twain-sdk, ScannerId='{request.ScannerId ?? "(default)"}', PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{options.PreferredDataSourceName ?? "default"}', RequestedDeviceName='{requestedDeviceName}', SelectedDeviceName='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}, DllPath='{dllPath}', DllExists={File.Exists(dllPath)}, Options=[{SolvotraTwainOptionMapper.Describe(options)}], Output='{options.OutputFilePath}'.");
        _logger.Info(
            nameof(ScanSessionService),
            $"Scan option resolved duplex={options.DuplexEnabled}, feeder={options.FeederEnabled}, dpi={options.Dpi}, colorMode={request.ColorMode}, pixelType={options.PixelType}, fileFormat={options.FileFormat}, showUi={options.ShowUi}, modalUi={options.ModalUi}, threadMode={options.UseThreadMode}, parentWindowHandle={options.ParentWindowHandle}, jobId={request.JobId}.");

        // This check runs before the native lease is taken and before the bridge session begins.
        // The early return therefore leaves both untouched, and the outer finally with EndSession
        // is never entered on this path.
        if (!File.Exists(dllPath))
        {
            performanceTrace.Mark(
                "ScanSessionService",
                "sdk.init.end.missing_dll",
                SafeGetTwainState(),
                SafeGetConditionCode(),
                _callbackBridge.TransferredPageCount,
                callbackFrameQueue,
                $"DllPath='{dllPath}'");
            _logger.Warn(
                nameof(ScanSessionService),
                $"SDK scan init end. JobId={request.JobId}, Adapter=solvotra-twain-sdk, DllLoadSucceeded=False, DsmOpen=False, ResultCode=none, ConditionCode=none, TwainState=none, Device='{requestedDeviceName}', ThreadId={Environment.CurrentManagedThreadId}, DllPath='{dllPath}'.");
            return ScanResult.Failure(
                "scanner.sdk_unavailable",
                "스캐너 제어 모듈 파일을 찾을 수 없습니다.",
                requestedDeviceName);
        }

        // A null lease means another TWAIN session holds the native side. The using declaration
        // disposes the lease when the method exits, which is after the outer finally has ended the
        // bridge session.
        using var nativeSessionLease = SolvotraTwainNative.TryBeginScanSession();
        if (nativeSessionLease is null)
        {
            _logger.Warn(
                nameof(ScanSessionService),
                $"SDK scan rejected because another TWAIN session is active. JobId={request.JobId}, Adapter=solvotra-twain-sdk, Device='{options.DeviceName}'.");
            return ScanResult.Failure(
                "scanner.scan_already_running",
                "Another scanner operation is already running.",
                options.DeviceName);
        }

        // Reset clears counters from any earlier scan. BeginSession then binds this job's id,
        // device, DPI, colour mode, frame sink and trace. Both run before PrepareCallbacks, so the
        // first native callback already sees this session. From here on, every exit passes through
        // the outer finally and EndSession.
        _callbackBridge.Reset();
        _callbackBridge.BeginSession(scanSessionId, request.JobId, options.DeviceName, options.Dpi, request.ColorMode, request.RawDibFrameSink, performanceTrace);

        try
        {
            // Callbacks and pre-open settings are applied before Open, while no data source is
            // open yet. SetDataSourceName or SelectScanner decides which source Open will open.
            performanceTrace.Mark("ScanSessionService", "callback.register.start", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue);
            PrepareCallbacks(options);
            performanceTrace.Mark("ScanSessionService", "callback.register.end", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue);
            performanceTrace.Mark("ScanSessionService", "source.preopen.config.start", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue);
            var preOpenDataSourceResult = ApplyPreOpenConfiguration(options);
            performanceTrace.Mark("ScanSessionService", "source.preopen.config.end", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue);
            performanceTrace.Mark("ScanSessionService", "dsm.open.start", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue);
            // The condition code and state are read right after Open, so the logged and returned
            // values belong to Open and not to a later call.
            var openResult = SolvotraTwainNative.Open();
            var conditionCode = SafeGetConditionCode();
            var twainState = SafeGetTwainState();
            LogSdkCall("Open", openResult, conditionCode, twainState, options);
            // Two open logs are written: a source-manager summary, and a detailed device line that
            // also reads back the data source name and names a failure stage.
            LogDsmOpenResult(request.JobId, openResult, conditionCode, twainState, options);
            LogScannerOpenResult(request.JobId, request.ScannerId, openResult, conditionCode, twainState, options, preOpenDataSourceResult);
            // DsmOpen is true only when Open returned Success and the state is at least
            // SourceManagerOpen. LogDsmOpenResult makes the same test.
            performanceTrace.Mark("ScanSessionService", "dsm.open.end", twainState, conditionCode, _callbackBridge.TransferredPageCount, callbackFrameQueue, $"ResultCode={openResult}, DsmOpen={openResult == (int)SolvotraTwainResultCode.Success && twainState >= (int)SolvotraTwainState.SourceManagerOpen}");
            // A failed Open returns before the inner try. CloseWithGuardAsync is not called on
            // this path, and only the bridge session is ended in the outer finally.
            if (openResult != (int)SolvotraTwainResultCode.Success)
            {
                return BuildFailure(openResult, conditionCode, twainState, options.DeviceName);
            }

            // Everything after a successful Open sits in this try, so CloseWithGuardAsync runs on
            // each exit. That includes returns, the OperationCanceledException thrown for
            // cancellation, and unexpected exceptions, all before the outer catch blocks see them.
            try
            {
                performanceTrace.Mark(
                    "ScanSessionService",
                    "capability.setup.start",
                    SafeGetTwainState(),
                    SafeGetConditionCode(),
                    _callbackBridge.TransferredPageCount,
                    callbackFrameQueue,
                    $"Duplex={options.DuplexEnabled}, Feeder={options.FeederEnabled}, Dpi={options.Dpi}, PixelType={options.PixelType}, FileFormat={options.FileFormat}, ShowUi={options.ShowUi}");
                // Capabilities are set only after Open, against the opened source. The caller uses
                // the returned result only for IsSuccess. A failure carries the mapped result
                // code, condition code and state of the first capability that failed.
                var configResult = ApplySessionConfiguration(options);
                performanceTrace.Mark("ScanSessionService", "capability.setup.end", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Succeeded={configResult.IsSuccess}");
                if (!configResult.IsSuccess)
                {
                    return configResult;
                }

                // The optional setup window runs before the timeout timer is created, so time
                // spent in it is not counted against the scan timeout. A non-Success result ends
                // the session with a mapped failure.
                if (options.ShowSetupWindowBeforeScan)
                {
                    var setupStopwatch = Stopwatch.StartNew();
                    performanceTrace.Mark("ScanSessionService", "setup_ui.open.start", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Device='{options.DeviceName}'");
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"Driver setup UI open start. JobId={request.JobId}, ElapsedMs={startedAt.ElapsedMilliseconds}, Device='{options.DeviceName}'.");
                    var setupResult = SolvotraTwainNative.ShowSetupWindow();
                    setupStopwatch.Stop();
                    var setupConditionCode = SafeGetConditionCode();
                    var setupTwainState = SafeGetTwainState();
                    LogSdkCall("ShowSetupWindow", setupResult, setupConditionCode, setupTwainState, options);
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"Driver setup UI open end. JobId={request.JobId}, ElapsedMs={startedAt.ElapsedMilliseconds}, OperationElapsedMs={setupStopwatch.ElapsedMilliseconds}, ResultCode={setupResult}, ConditionCode={setupConditionCode}, TwainState={setupTwainState}, Device='{options.DeviceName}'.");
                    performanceTrace.Mark("ScanSessionService", "setup_ui.open.end", setupTwainState, setupConditionCode, _callbackBridge.TransferredPageCount, callbackFrameQueue, $"ResultCode={setupResult}, OperationElapsedMs={setupStopwatch.ElapsedMilliseconds}");
                    if (setupResult != (int)SolvotraTwainResultCode.Success)
                    {
                        return BuildFailure(setupResult, setupConditionCode, setupTwainState, options.DeviceName);
                    }
                }

                // Last direct cancellation check before the blocking Scan call. After this point,
                // cancellation reaches the SDK only through StopScan from the registration below.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.Info(
                    nameof(ScanSessionService),
                    $"Scan start request. JobId={request.JobId}, Adapter=solvotra-twain-sdk, SelectedDeviceName='{options.DeviceName}', Dpi={options.Dpi}, ColorMode={request.ColorMode}, PixelType={options.PixelType}, FileFormat={options.FileFormat}, Duplex={options.DuplexEnabled}, Feeder={options.FeederEnabled}, ShowDriverUi={options.ShowUi}, ModalDriverUi={options.ModalUi}, ParentWindowHandle={options.ParentWindowHandle}, ThreadId={Environment.CurrentManagedThreadId}, ElapsedMs={startedAt.ElapsedMilliseconds}, Output='{options.OutputFilePath}'.");
                performanceTrace.Mark("ScanSessionService", "scan.command.start", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Device='{options.DeviceName}', Dpi={options.Dpi}, ColorMode={request.ColorMode}, FileFormat={options.FileFormat}, Duplex={options.DuplexEnabled}, Feeder={options.FeederEnabled}, ShowDriverUi={options.ShowUi}");
                // With ShowUi, the driver dialog is expected inside the Scan call. Any time Scan
                // spends while that dialog is open therefore counts against the scan timeout.
                if (options.ShowUi)
                {
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"Driver scan UI expected during SDK Scan call. JobId={request.JobId}, ElapsedMs={startedAt.ElapsedMilliseconds}, Device='{options.DeviceName}'.");
                    performanceTrace.Mark("ScanSessionService", "driver_ui.expected", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Device='{options.DeviceName}'");
                }
                // The timeout is at least 10 000 ms whatever the setting: a configured 3 000 gives
                // 10 000, while 60 000 stays 60 000. The settle idle period is only logged here;
                // WaitForOutputFileAsync computes it again for its own use.
                var scanTimeoutMs = ResolveScanTimeoutMs();
                var callbackSettleIdleMs = ResolveCallbackSettleIdleMs(options);
                // Flag shared by this method, the timer and the cancellation callback: 0 means
                // neither fired, 1 means timeout, 2 means cancellation. CompareExchange lets only
                // the first of the two move it from 0, so StopScan is requested by at most one of
                // them.
                var scanTimeoutState = 0;
                // One-shot timer: the due time is scanTimeoutMs and the period is
                // Timeout.Infinite. It fires on a thread-pool thread while this thread is still
                // blocked in Scan, and asks the SDK to stop from there.
                using var scanTimeoutTimer = new System.Threading.Timer(_ =>
                {
                    // If cancellation already set the flag, the timer returns without logging or
                    // stopping.
                    if (Interlocked.CompareExchange(ref scanTimeoutState, 1, 0) != 0)
                    {
                        return;
                    }

                    _logger.Warn(
                        nameof(ScanSessionService),
                        $"SDK scan timeout elapsed. JobId={request.JobId}, Adapter=solvotra-twain-sdk, TimeoutMs={scanTimeoutMs}, Device='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}. StopScan will be requested.");
                    performanceTrace.Mark("ScanSessionService", "scan.timeout.elapsed", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"TimeoutMs={scanTimeoutMs}, Device='{options.DeviceName}'");
                    TryStopScan(options, "scan-timeout", performanceTrace, callbackFrameQueue);
                }, null, scanTimeoutMs, Timeout.Infinite);
                performanceTrace.Mark(
                    "ScanSessionService",
                    "transfer_done.wait.policy",
                    SafeGetTwainState(),
                    SafeGetConditionCode(),
                    _callbackBridge.TransferredPageCount,
                    callbackFrameQueue,
                    $"CallbackSettleIdleMs={callbackSettleIdleMs}, Feeder={options.FeederEnabled}, Duplex={options.DuplexEnabled}, CompletionRequiresTransferDone=True");

                // If the token is already cancelled when Register is called, .NET runs the
                // callback at once on this thread, before Scan is entered. The registration and
                // the timer are disposed when the inner try block ends, before CloseWithGuardAsync
                // runs.
                using var cancellationRegistration = cancellationToken.Register(() =>
                {
                    // Loses to a timeout that already set the flag. The result is then reported as
                    // a timeout, even though the token check after Scan also sees cancellation.
                    if (Interlocked.CompareExchange(ref scanTimeoutState, 2, 0) != 0)
                    {
                        return;
                    }

                    _logger.Warn(
                        nameof(ScanSessionService),
                        $"SDK scan cancellation requested. JobId={request.JobId}, Adapter=solvotra-twain-sdk, Device='{options.DeviceName}'. StopScan will be requested.");
                    performanceTrace.Mark("ScanSessionService", "scan.cancellation.requested", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Device='{options.DeviceName}'");
                    TryStopScan(options, "cancellation", performanceTrace, callbackFrameQueue);
                });

                _logger.Info(
                    nameof(ScanSessionService),
                    $"SDK scan call entering. JobId={request.JobId}, Adapter=solvotra-twain-sdk, TimeoutMs={scanTimeoutMs}, TransferDoneSettleIdleMs={callbackSettleIdleMs}, ThreadId={Environment.CurrentManagedThreadId}, ElapsedMs={startedAt.ElapsedMilliseconds}, Device='{options.DeviceName}'.");
                performanceTrace.Mark("ScanSessionService", "sdk.scan.call.entering", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"TimeoutMs={scanTimeoutMs}, TransferDoneSettleIdleMs={callbackSettleIdleMs}, Device='{options.DeviceName}'");
                var scanCallStopwatch = Stopwatch.StartNew();
                // Scan blocks until the SDK returns. Image data arrives through the bridge
                // callbacks registered earlier, and the wait below keeps reading it after this
                // call returns.
                var scanResultCode = SolvotraTwainNative.Scan();
                scanCallStopwatch.Stop();
                // The timer is disabled as soon as Scan returns, so the output wait below is
                // bounded only by its own deadline and not by scanTimeoutMs.
                scanTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                var scanConditionCode = SafeGetConditionCode();
                var scanTwainState = SafeGetTwainState();
                // Volatile reads pick up a flag set on another thread. The token is also checked
                // directly, so a cancellation that lost the race to the timer still reads as
                // cancelled. The timeout branch is tested first, though, and wins.
                var timedOut = Volatile.Read(ref scanTimeoutState) == 1;
                var cancelled = Volatile.Read(ref scanTimeoutState) == 2 || cancellationToken.IsCancellationRequested;

                // Frames count as received only when a sink was supplied, matching the
                // callbackModeEnabled flag later passed to the wait.
                var callbackFrameStatus = GetCallbackFrameStatus(callbackFrameQueue);
                var callbackFramesReceived = request.RawDibFrameSink is not null && callbackFrameStatus.HasFrames;
                var transferStatus = _callbackBridge.GetTransferStatus();
                LogSdkCall("Scan", scanResultCode, scanConditionCode, scanTwainState, options);
                _logger.Info(
                    nameof(ScanSessionService),
                    $"SDK scan call returned. JobId={request.JobId}, Adapter=solvotra-twain-sdk, ResultCode={scanResultCode}, ConditionCode={scanConditionCode}, TwainState={scanTwainState}, TimedOut={timedOut}, Cancelled={cancelled}, TransferDoneReceived={transferStatus.TransferDoneReceived || scanResultCode == (int)SolvotraTwainResultCode.TransferDone}, TransferDoneCount={transferStatus.TransferDoneCount}, LastResultCode={transferStatus.LastResultCode}, CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}, CallbackPages={callbackFrameStatus.PageCount}, CallbackFramesReceived={callbackFramesReceived}, ScanCallElapsedMs={scanCallStopwatch.ElapsedMilliseconds}, ElapsedMs={startedAt.ElapsedMilliseconds}, ThreadId={Environment.CurrentManagedThreadId}.");
                // Success with the source still enabled, yet neither a TransferDone nor any frame,
                // means the SDK accepted the command but no transfer events reached the bridge.
                // This only logs a warning; the wait below still decides the result.
                if (scanResultCode == (int)SolvotraTwainResultCode.Success && scanTwainState == (int)SolvotraTwainState.SourceEnabled && !transferStatus.TransferDoneReceived && !callbackFramesReceived)
                {
                    _logger.Warn(
                        nameof(ScanSessionService),
                        $"TWAIN scan command returned with source enabled but no transfer events. JobId={request.JobId}, ExpectedNativeEvent=DAT_EVENT/MSG_PROCESSEVENT, NativeMessage=0x0601, ThreadMode={options.UseThreadMode}, ShowUi={options.ShowUi}, ModalUi={options.ModalUi}, ParentWindowHandle={options.ParentWindowHandle}, ResultCode={scanResultCode}, ConditionCode={scanConditionCode}, TwainState={scanTwainState}, CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}.");
                }
                performanceTrace.Mark(
                    "ScanSessionService",
                    "sdk.scan.call.returned",
                    scanTwainState,
                    scanConditionCode,
                    callbackFrameStatus.PageCount,
                    callbackFrameQueue,
                    $"ResultCode={scanResultCode}, TimedOut={timedOut}, Cancelled={cancelled}, TransferDoneReceived={transferStatus.TransferDoneReceived || scanResultCode == (int)SolvotraTwainResultCode.TransferDone}, TransferDoneCount={transferStatus.TransferDoneCount}, CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}, CallbackFramesReceived={callbackFramesReceived}, ScanCallElapsedMs={scanCallStopwatch.ElapsedMilliseconds}");

                // Checks run in a fixed order: timeout, then cancellation, then the SDK result
                // code. Cancellation is rethrown so the inner finally closes the SDK first; the
                // outer catch then requests StopScan and returns scanner.scan_cancelled.
                if (timedOut)
                {
                    return ScanResult.Failure("scanner.scan_timeout", $"스캔 제한 시간({scanTimeoutMs}ms)을 초과했습니다.", options.DeviceName, scanResultCode, scanConditionCode, scanTwainState);
                }

                if (cancelled)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                // Success and TransferDone both count as a usable return from Scan. Any other code
                // becomes a mapped failure without waiting for output.
                if (scanResultCode is not (int)SolvotraTwainResultCode.Success and not (int)SolvotraTwainResultCode.TransferDone)
                {
                    return BuildFailure(scanResultCode, scanConditionCode, scanTwainState, options.DeviceName);
                }

                // The wait outcome picks the result. Confirmed callback frames give Success with
                // the callback page count. Frames without confirmed completion give
                // scanner.scan_incomplete. A found file gives Success with one page, and no file
                // gives scanner.scan_failed.
                var outputPathResult = await WaitForOutputFileAsync(options, callbackFrameQueue, request.RawDibFrameSink is not null, performanceTrace, cancellationToken);
                if (outputPathResult.CallbackFramesReceived)
                {
                    var callbackStatus = outputPathResult.CallbackStatus;
                    performanceTrace.Mark(
                        "ScanSessionService",
                        "image.transfer.completed",
                        scanTwainState,
                        scanConditionCode,
                        callbackStatus.PageCount,
                        callbackFrameQueue,
                        $"SuccessReason=transfer_done, scan_completion_reason={outputPathResult.CompletionReason}, AggregateOutputWaitInterrupted=True, ResultCode={scanResultCode}");
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"Scan end via callback pages. JobId={request.JobId}, Adapter=solvotra-twain-sdk, Succeeded=True, SuccessReason=transfer_done, scan_completion_reason={outputPathResult.CompletionReason}, CallbackBridgePages={callbackStatus.BridgePageCount}, CallbackQueueFrames={callbackStatus.QueueFrameCount}, CallbackPages={callbackStatus.PageCount}, AggregateOutputWaitInterrupted=True, AggregateOutputFilePath='{options.OutputFilePath}', ResultCode={scanResultCode}, ConditionCode={scanConditionCode}, TwainState={scanTwainState}, Device='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}.");
                    // The aggregate output path is passed even though the pages came through
                    // callbacks. The page count is the larger of the bridge and queue counts from
                    // the wait's last status.
                    return ScanResult.Success(options.OutputFilePath, options.ContentType, options.DeviceName, callbackStatus.PageCount, scanResultCode, scanConditionCode, scanTwainState);
                }
                if (outputPathResult.CallbackCompletionIncomplete)
                {
                    var callbackStatus = outputPathResult.CallbackStatus;
                    _logger.Warn(
                        nameof(ScanSessionService),
                        $"Scan session incomplete after callback pages. JobId={request.JobId}, Adapter=solvotra-twain-sdk, Succeeded=False, CompletionReason={outputPathResult.CompletionReason}, CallbackBridgePages={callbackStatus.BridgePageCount}, CallbackQueueFrames={callbackStatus.QueueFrameCount}, CallbackPages={callbackStatus.PageCount}, ResultCode={scanResultCode}, ConditionCode={scanConditionCode}, TwainState={scanTwainState}, Device='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}.");
                    // The failure still carries the callback page count, so the caller sees how
                    // many pages reached the sink before completion stalled.
                    return ScanResult.Failure(
                        "scanner.scan_incomplete",
                        $"일부 페이지는 처리됐지만 스캔 세션 종료가 확인되지 않았습니다. CompletionReason={outputPathResult.CompletionReason}.",
                        options.DeviceName,
                        scanResultCode,
                        scanConditionCode,
                        scanTwainState,
                        callbackStatus.PageCount);
                }
                var outputPath = outputPathResult.OutputFilePath;
                if (outputPath is null)
                {
                    // Status is read again here instead of reusing the values from before the
                    // wait, because callbacks may have arrived during it. When neither a
                    // TransferDone nor a frame was seen, the message points to missing TWAIN
                    // transfer events rather than a missing file.
                    var callbackStatus = GetCallbackFrameStatus(callbackFrameQueue);
                    var latestTransferStatus = _callbackBridge.GetTransferStatus();
                    var noFrames = !latestTransferStatus.TransferDoneReceived && !callbackStatus.HasFrames;
                    var failureMessage = noFrames
                        ? "스캔 명령 후 TWAIN 전송 이벤트가 수신되지 않았습니다. Native 로그에서 DAT_EVENT/MSG_PROCESSEVENT 흐름을 확인해 주세요."
                        : "스캔은 끝났지만 생성된 파일을 찾을 수 없습니다.";
                    _logger.Warn(
                        nameof(ScanSessionService),
                        $"Scan end. JobId={request.JobId}, Adapter=solvotra-twain-sdk, Succeeded=False, GeneratedFilePath=none, PageCount=0, ResultCode={scanResultCode}, ConditionCode={scanConditionCode}, TwainState={scanTwainState}, TransferEventsMissing={noFrames}, TransferDoneReceived={latestTransferStatus.TransferDoneReceived}, TransferDoneCount={latestTransferStatus.TransferDoneCount}, CallbackBridgePages={callbackStatus.BridgePageCount}, CallbackQueueFrames={callbackStatus.QueueFrameCount}, Device='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}.");
                    return ScanResult.Failure("scanner.scan_failed", failureMessage, options.DeviceName, scanResultCode, scanConditionCode, scanTwainState);
                }

                _logger.Info(
                    nameof(ScanSessionService),
                    $"Scan end. JobId={request.JobId}, Adapter=solvotra-twain-sdk, Succeeded=True, GeneratedFilePath='{outputPath}', PageCount=1, ResultCode={scanResultCode}, ConditionCode={scanConditionCode}, TwainState={scanTwainState}, Device='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}.");

                // A found aggregate file is always reported as one page; its contents are not
                // inspected.
                return ScanResult.Success(outputPath, options.ContentType, options.DeviceName, 1, scanResultCode, scanConditionCode, scanTwainState);
            }
            finally
            {
                // Close runs before the outer catch and finally. For a cancellation the order is
                // therefore Close, then StopScan in the catch, then EndSession.
                await CloseWithGuardAsync(options, performanceTrace, callbackFrameQueue);
            }
        }
        catch (OperationCanceledException)
        {
            // Catches the explicit throw after Scan, ThrowIfCancellationRequested, and cancelled
            // Task.Delay calls in the wait, since TaskCanceledException derives from
            // OperationCanceledException. Each becomes scanner.scan_cancelled after a StopScan
            // attempt that swallows its own errors.
            TryStopScan(options, "operation-cancelled", performanceTrace, callbackFrameQueue);
            return ScanResult.Failure("scanner.scan_cancelled", "스캔이 취소되었습니다.", options.DeviceName);
        }
        catch (BadImageFormatException ex)
        {
            // Here the DLL file exists but cannot be loaded into this process because of a bitness
            // mismatch. The returned message mentions x86 mode.
            _logger.Error(nameof(ScanSessionService), "SolvotraTwainScan.dll bitness mismatch.", ex);
            return ScanResult.Failure("scanner.sdk_unavailable", "스캐너 제어 모듈과 프로그램 실행 환경이 맞지 않습니다. x86 모드 실행 여부를 확인해 주세요.", options.DeviceName);
        }
        catch (DllNotFoundException ex)
        {
            // Can occur even though File.Exists passed earlier, for example when a library the DLL
            // itself depends on cannot be found.
            _logger.Error(nameof(ScanSessionService), "SolvotraTwainScan.dll could not be loaded.", ex);
            return ScanResult.Failure("scanner.sdk_unavailable", "스캐너 제어 모듈을 불러오지 못했습니다.", options.DeviceName);
        }
        catch (Exception ex)
        {
            // Any other exception becomes a generic scanner.scan_failed result, with the exception
            // written to the log.
            _logger.Error(nameof(ScanSessionService), "Unexpected TWAIN scan failure.", ex);
            return ScanResult.Failure("scanner.scan_failed", "스캔 중 오류가 발생했습니다.", options.DeviceName);
        }
        finally
        {
            // Runs on every path after BeginSession, including returns inside the try and the
            // catch results. EndSession closes the bridge session begun above, before the using
            // declaration disposes the native lease.
            performanceTrace.Mark("ScanSessionService", "callback.session.closing", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue);
            _logger.Info(
                nameof(ScanSessionService),
                $"Callback session closing. JobId={request.JobId}, Adapter=solvotra-twain-sdk.");
            _callbackBridge.EndSession();
        }
    }

    /// <summary>
    /// Registers the bridge's image-data, result-code and state-event callbacks with the SDK. These
    /// calls return nothing, so only the condition code and state read afterwards are logged.
    /// </summary>
    private void PrepareCallbacks(SolvotraTwainSessionOptions options)
    {
        SolvotraTwainNative.SetImageDataCallbackFunc(_callbackBridge.ImageDataCallback);
        LogSdkVoidCall("SetImageDataCallbackFunc", SafeGetConditionCode(), SafeGetTwainState(), options);
        SolvotraTwainNative.SetResultCodeCallbackFunc(_callbackBridge.ResultCodeCallback);
        LogSdkVoidCall("SetResultCodeCallbackFunc", SafeGetConditionCode(), SafeGetTwainState(), options);
        SolvotraTwainNative.SetStateEventCallbackFunc(_callbackBridge.StateEventCallback);
        LogSdkVoidCall("SetStateEventCallbackFunc", SafeGetConditionCode(), SafeGetTwainState(), options);
    }

    /// <summary>
    /// Decides which data source Open will use, in priority order. An explicit
    /// PreferredDataSourceName is set directly. Otherwise, with ShowUi, the SDK's scanner selection
    /// is shown. Otherwise the SDK default is kept and the current name is only read back. The
    /// parent window handle is set first in every case.
    /// </summary>
    private PreOpenDataSourceResult ApplyPreOpenConfiguration(SolvotraTwainSessionOptions options)
    {
        SolvotraTwainNative.SetParentHandle(options.ParentWindowHandle);
        LogSdkVoidCall("SetParentHandle", SafeGetConditionCode(), SafeGetTwainState(), options);
        if (!string.IsNullOrWhiteSpace(options.PreferredDataSourceName))
        {
            // The diagnostics result carries separate Unicode and ANSI outcomes and a read-back
            // taken after the set; Succeeded is its overall flag.
            var dataSourceSetResult = SolvotraTwainNative.SetDataSourceNameWithDiagnostics(options.PreferredDataSourceName);
            var dataSourceSucceeded = dataSourceSetResult.Succeeded;
            LogSdkBooleanCall("SetDataSourceName", dataSourceSucceeded, SafeGetConditionCode(), SafeGetTwainState(), options);
            return LogDataSourceName("SetDataSourceName", options, dataSourceSucceeded, dataSourceSetResult);
        }

        if (options.ShowUi)
        {
            var selectResult = SolvotraTwainNative.SelectScanner();
            LogSdkCall("SelectScanner", selectResult, SafeGetConditionCode(), SafeGetTwainState(), options);
            // Counts as succeeded only for a Success result code. Any other code is logged as
            // failed but does not stop the scan here; Open is attempted regardless.
            return LogDataSourceName("SelectScanner", options, selectResult == (int)SolvotraTwainResultCode.Success);
        }

        // With no name set and no selection shown, the step is reported as succeeded. The
        // requested name is empty when none was given, and the current name is read from the SDK,
        // empty if that read fails.
        return new PreOpenDataSourceResult("DefaultDataSource", true, options.PreferredDataSourceName ?? string.Empty, TryGetDataSourceName());
    }

    /// <summary>
    /// Logs which data source the SDK now holds and returns the summary LogScannerOpenResult later
    /// uses to pick a failure stage. When a set result is given, its read-back from right after the
    /// set is used; otherwise the name is read now.
    /// </summary>
    private PreOpenDataSourceResult LogDataSourceName(
        string operation,
        SolvotraTwainSessionOptions options,
        bool succeeded,
        DataSourceNameSetResult? setResult = null)
    {
        var dataSourceRead = setResult?.AfterSet ?? ReadDataSourceName();
        var currentDataSourceName = dataSourceRead.Value;
        // The encoding fields are appended only on the SetDataSourceName path, because
        // SelectScanner passes no set result.
        var setDiagnostics = setResult is null
            ? string.Empty
            : $", InputEncoding={setResult.Value.InputEncoding}, UnicodeSetSucceeded={setResult.Value.UnicodeSucceeded}, AnsiSetSucceeded={setResult.Value.AnsiSucceeded}, UnicodeSetException={FormatEmpty(setResult.Value.UnicodeException)}, AnsiSetException={FormatEmpty(setResult.Value.AnsiException)}";
        _logger.Info(
            nameof(ScanSessionService),
            $"TWAIN data source resolved. Operation={operation}, PreferredDataSourceName='{options.PreferredDataSourceName ?? "none"}', RequestedDataSourceName='{options.PreferredDataSourceName ?? "none"}', RequestedDataSourceNameLength={(options.PreferredDataSourceName ?? string.Empty).Length}, SetDataSourceNameSucceeded={succeeded}{setDiagnostics}, SelectedDeviceName='{options.DeviceName}', {DescribeDataSourceRead("ActualDataSourceName", dataSourceRead)}, TwainState={SafeGetTwainState()}, ConditionCode={SafeGetConditionCode()}.");
        // A null requested name is stored as an empty string, so later Length reads on it need no
        // null check.
        return new PreOpenDataSourceResult(operation, succeeded, options.PreferredDataSourceName ?? string.Empty, currentDataSourceName);
    }

    /// <summary>
    /// Applies options in two passes. The five setters in the first pass return nothing, so they
    /// can only fail by throwing. The capability setters return result codes, and the first code
    /// other than Success stops the pass, leaving later capabilities unset. The final Success only
    /// signals the caller; its path and page count are not used.
    /// </summary>
    private ScanResult ApplySessionConfiguration(SolvotraTwainSessionOptions options)
    {
        var configSteps = new (string Operation, Action Execute)[]
        {
            ("SetShowUI", () => SolvotraTwainNative.SetShowUI(options.ShowUi)),
            ("SetModalUI", () => SolvotraTwainNative.SetModalUI(options.ModalUi)),
            ("SetThreadMode", () => SolvotraTwainNative.SetThreadMode(options.UseThreadMode)),
            ("SetFileFormat", () => SolvotraTwainNative.SetFileFormat((ushort)options.FileFormat)),
            ("SetFileName", () => SolvotraTwainNative.SetFileName(options.OutputFilePath))
        };

        foreach (var step in configSteps)
        {
            step.Execute();
            LogSdkVoidCall(step.Operation, SafeGetConditionCode(), SafeGetTwainState(), options);
        }

        // DPI is clamped to at least 1 before the unsigned cast, so 0 or a negative value is sent
        // as 1 instead of wrapping to a huge uint. Feeder and duplex are sent as TWAIN booleans 1
        // or 0.
        var capabilityOperations = new (string Operation, Func<int> Execute)[]
        {
            ("SetFeederEnabled", () => SolvotraTwainNative.SetFeederEnabled(ToTwBool(options.FeederEnabled))),
            ("SetDuplexEnabled", () => SolvotraTwainNative.SetDuplexEnabled(ToTwBool(options.DuplexEnabled))),
            ("SetPixelType", () => SolvotraTwainNative.SetPixelType((ushort)options.PixelType)),
            ("SetDPI", () => SolvotraTwainNative.SetDpi((uint)Math.Max(1, options.Dpi)))
        };

        foreach (var operation in capabilityOperations)
        {
            var resultCode = operation.Execute();
            var conditionCode = SafeGetConditionCode();
            var twainState = SafeGetTwainState();
            LogSdkCall(operation.Operation, resultCode, conditionCode, twainState, options);
            // The read-back is logged before the result check, so even a failed capability shows
            // what the source reports for it.
            LogAppliedScanOption(operation.Operation, options);
            if (resultCode != (int)SolvotraTwainResultCode.Success)
            {
                return BuildFailure(resultCode, conditionCode, twainState, options.DeviceName);
            }
        }

        return ScanResult.Success(options.OutputFilePath, options.ContentType, options.DeviceName, 1);
    }

    /// <summary>
    /// ScannerErrorMapper chooses the error code and message from the result code, condition code
    /// and state; the three raw values are kept on the result.
    /// </summary>
    private ScanResult BuildFailure(int resultCode, int conditionCode, int twainState, string deviceName)
    {
        var (code, message) = ScannerErrorMapper.MapFailure(resultCode, conditionCode, twainState, deviceName);
        return ScanResult.Failure(code, message, deviceName, resultCode, conditionCode, twainState);
    }

    /// <summary>
    /// Combines two views of progress. The queue count is the larger of enqueued and dequeued, and
    /// the page count is the larger of that and the bridge count. Example: bridge 3, enqueued 2 and
    /// dequeued 2 gives queue 2 and pages 3. With no queue, pages equal the bridge count.
    /// </summary>
    private CallbackFrameStatus GetCallbackFrameStatus(RawDibFrameQueue? callbackFrameQueue)
    {
        var bridgePageCount = _callbackBridge.TransferredPageCount;
        var queueFrameCount = callbackFrameQueue is null ? 0 : Math.Max(callbackFrameQueue.EnqueuedCount, callbackFrameQueue.DequeuedCount);
        var pageCount = Math.Max(bridgePageCount, queueFrameCount);
        return new CallbackFrameStatus(bridgePageCount, queueFrameCount, pageCount);
    }

    /// <summary>
    /// Polls every 250 ms until a deadline. In callback mode, once any frame is seen, the file
    /// check is skipped. Success then needs a TransferDone, an image-data idle period of at least
    /// the settle time, and a state other than TransferReady. Without frames, it looks for the
    /// aggregate file. At the deadline: frames with TransferDone are forced complete after
    /// StopScan, frames without it are incomplete, and no frames gives NotFound.
    /// </summary>
    private async Task<AggregateOutputWaitResult> WaitForOutputFileAsync(
        SolvotraTwainSessionOptions options,
        RawDibFrameQueue? callbackFrameQueue,
        bool callbackModeEnabled,
        ScanPerformanceTrace performanceTrace,
        CancellationToken cancellationToken)
    {
        // The configured output path is the only candidate, and blank paths are dropped. With no
        // output path, the file check never finds anything.
        var candidates = new[] { options.OutputFilePath }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The wait is 120 s when the settings' ShowUi is set and 45 s otherwise; this reads
        // _settings rather than the session options. The deadline is wall-clock UTC and is fixed
        // once here.
        var timeoutSeconds = Math.Max(15, _settings.ShowUi ? 120 : 45);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(timeoutSeconds);
        var callbackSettleIdleMs = ResolveCallbackSettleIdleMs(options);
        // Ensures the interruption is marked and logged once, on the first poll that sees frames.
        var aggregateWaitInterruptedByCallback = false;
        _logger.Info(nameof(ScanSessionService), $"Waiting for SDK aggregate output file or callback transfer completion. Device='{options.DeviceName}', TimeoutSeconds={timeoutSeconds}, CallbackSettleIdleMs={callbackSettleIdleMs}, CompletionRequiresTransferDone=True, Candidates=[{string.Join(", ", candidates.Select(path => $"'{path}'"))}].");

        while (DateTimeOffset.UtcNow < deadline)
        {
            // Cancellation is checked each round, and the token also ends the Task.Delay calls
            // below. Their TaskCanceledException propagates to ExecuteAsync.
            cancellationToken.ThrowIfCancellationRequested();

            if (callbackModeEnabled)
            {
                var callbackFrameStatus = GetCallbackFrameStatus(callbackFrameQueue);
                if (callbackFrameStatus.HasFrames)
                {
                    if (!aggregateWaitInterruptedByCallback)
                    {
                        aggregateWaitInterruptedByCallback = true;
                        performanceTrace.Mark(
                            nameof(ScanSessionService),
                            "aggregate_output_wait.interrupted",
                            SafeGetTwainState(),
                            SafeGetConditionCode(),
                            callbackFrameStatus.PageCount,
                            callbackFrameQueue,
                            $"CallbackFramesReceived=True, CompletionRequiresTransferDone=True, CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}, CallbackSettleIdleMs={callbackSettleIdleMs}");
                        _logger.Info(
                            nameof(ScanSessionService),
                            $"Aggregate output wait interrupted because callback frames were received. TransferDone will be awaited before scan success. Device='{options.DeviceName}', CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}, CallbackPages={callbackFrameStatus.PageCount}, CallbackSettleIdleMs={callbackSettleIdleMs}.");
                    }

                    // Frames alone never complete the wait. Without a TransferDone, the loop keeps
                    // polling until the deadline.
                    var transferStatus = _callbackBridge.GetTransferStatus();
                    if (!transferStatus.TransferDoneReceived)
                    {
                        await Task.Delay(250, cancellationToken);
                        continue;
                    }

                    // With no image-data time recorded, now is used, which makes the idle time
                    // zero. Because the settle period is at least 1000 ms, such a round always
                    // waits. Example: with settle 3000 ms and the last image 3200 ms ago, idle is
                    // 3200, which passes.
                    var lastCallbackAt = _callbackBridge.LastImageDataAtUtc ?? DateTimeOffset.UtcNow;
                    var callbackIdle = DateTimeOffset.UtcNow - lastCallbackAt;
                    var callbackIdleMs = callbackIdle.TotalMilliseconds;
                    if (callbackIdleMs >= callbackSettleIdleMs)
                    {
                        var twainState = SafeGetTwainState();
                        // The source still reports TransferReady after settling, so completion
                        // waits for the state to change or for the deadline.
                        if (twainState == (int)SolvotraTwainState.TransferReady)
                        {
                            performanceTrace.Mark(
                                nameof(ScanSessionService),
                                "transfer_done.close_ready.waiting",
                                twainState,
                                SafeGetConditionCode(),
                                callbackFrameStatus.PageCount,
                                callbackFrameQueue,
                                $"TransferDoneReceived=True, TransferDoneCount={transferStatus.TransferDoneCount}, CallbackIdleMs={callbackIdleMs:0}, CallbackSettleIdleMs={callbackSettleIdleMs}, TwainState={twainState}");
                            await Task.Delay(250, cancellationToken);
                            continue;
                        }

                        performanceTrace.Mark(
                            nameof(ScanSessionService),
                            "transfer_done.settle.completed",
                            twainState,
                            SafeGetConditionCode(),
                            callbackFrameStatus.PageCount,
                            callbackFrameQueue,
                            $"scan_completion_reason=transfer_done, TransferDoneReceived=True, TransferDoneCount={transferStatus.TransferDoneCount}, TransferDoneTimestamp={transferStatus.TransferDoneAtUtc:O}, CallbackIdleMs={callbackIdleMs:0}, CallbackSettleIdleMs={callbackSettleIdleMs}, CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}");
                        _logger.Info(
                            nameof(ScanSessionService),
                            $"Callback scan completion confirmed after TransferDone. scan_completion_reason=transfer_done, Device='{options.DeviceName}', TransferDoneCount={transferStatus.TransferDoneCount}, TransferDoneTimestamp={transferStatus.TransferDoneAtUtc:O}, CallbackIdleMs={callbackIdleMs:0}, CallbackSettleIdleMs={callbackSettleIdleMs}, CallbackBridgePages={callbackFrameStatus.BridgePageCount}, CallbackQueueFrames={callbackFrameStatus.QueueFrameCount}, CallbackPages={callbackFrameStatus.PageCount}, TwainState={twainState}.");
                        // Completion reason transfer_done; ExecuteAsync turns this into Success
                        // with the callback page count.
                        return AggregateOutputWaitResult.FromCallbackFrames(callbackFrameStatus, "transfer_done");
                    }

                    await Task.Delay(250, cancellationToken);
                    continue;
                }
            }

            // Reached only when callback mode is off or no frame has been seen yet. A file written
            // before any callback therefore still ends the wait.
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    _logger.Info(nameof(ScanSessionService), $"SDK aggregate output file detected. Device='{options.DeviceName}', FilePath='{candidate}'.");
                    return AggregateOutputWaitResult.OutputFile(candidate);
                }
            }

            await Task.Delay(250, cancellationToken);
        }

        _logger.Warn(nameof(ScanSessionService), $"SDK aggregate output wait timed out. Device='{options.DeviceName}', Candidates=[{string.Join(", ", candidates.Select(path => $"'{path}'"))}].");
        // Status is read once more after the deadline, because frames or a TransferDone may have
        // arrived in the last round.
        var finalCallbackStatus = GetCallbackFrameStatus(callbackFrameQueue);
        if (callbackModeEnabled && finalCallbackStatus.HasFrames)
        {
            var finalTransferStatus = _callbackBridge.GetTransferStatus();
            if (finalTransferStatus.TransferDoneReceived)
            {
                performanceTrace.Mark(
                    nameof(ScanSessionService),
                    "transfer_done.settle.force_completed",
                    SafeGetTwainState(),
                    SafeGetConditionCode(),
                    finalCallbackStatus.PageCount,
                    callbackFrameQueue,
                    $"scan_completion_reason=callback_settle_timeout, TransferDoneReceived=True, TransferDoneCount={finalTransferStatus.TransferDoneCount}, CallbackBridgePages={finalCallbackStatus.BridgePageCount}, CallbackQueueFrames={finalCallbackStatus.QueueFrameCount}");
                _logger.Warn(
                    nameof(ScanSessionService),
                    $"Callback frames and TransferDone were received, but TWAIN stayed in transfer state until settle timeout. Treating scan as completed because pages were already handed to the upload queue. Device='{options.DeviceName}', CallbackBridgePages={finalCallbackStatus.BridgePageCount}, CallbackQueueFrames={finalCallbackStatus.QueueFrameCount}, CallbackPages={finalCallbackStatus.PageCount}, TransferDoneCount={finalTransferStatus.TransferDoneCount}, LastResultCode={finalTransferStatus.LastResultCode}, TwainState={SafeGetTwainState()}.");
                // StopScan is requested because the source stayed in a transfer state. The result
                // still counts as completed, with reason callback_settle_timeout.
                TryStopScan(options, "callback-settle-timeout-after-pages", performanceTrace, callbackFrameQueue);
                return AggregateOutputWaitResult.FromCallbackFrames(finalCallbackStatus, "callback_settle_timeout");
            }

            _logger.Warn(
                nameof(ScanSessionService),
                $"Callback frames were received but scan completion was not confirmed. Device='{options.DeviceName}', CallbackBridgePages={finalCallbackStatus.BridgePageCount}, CallbackQueueFrames={finalCallbackStatus.QueueFrameCount}, CallbackPages={finalCallbackStatus.PageCount}, TransferDoneReceived={finalTransferStatus.TransferDoneReceived}, TransferDoneCount={finalTransferStatus.TransferDoneCount}, LastResultCode={finalTransferStatus.LastResultCode}.");
            // TransferDoneReceived is false here, since the true case returned above, so the
            // reason recorded is transfer_done_not_received.
            return AggregateOutputWaitResult.IncompleteCallbackFrames(finalCallbackStatus, finalTransferStatus.TransferDoneReceived ? "callback_settle_timeout" : "transfer_done_not_received");
        }

        // NotFound also covers callback mode with no frames at all; ExecuteAsync then builds
        // scanner.scan_failed.
        return AggregateOutputWaitResult.NotFound();
    }

    /// <summary>
    /// Best-effort stop used by the timeout timer, the cancellation callback, the cancellation
    /// catch, the settle-timeout path and the close guard. StopScan returns nothing, so only its
    /// elapsed time, condition code and state are recorded. Any exception is logged and swallowed,
    /// so it never escapes onto the timer or callback threads.
    /// </summary>
    private void TryStopScan(
        SolvotraTwainSessionOptions options,
        string reason,
        ScanPerformanceTrace? performanceTrace = null,
        RawDibFrameQueue? callbackFrameQueue = null)
    {
        try
        {
            performanceTrace?.Mark("ScanSessionService", "stop_scan.requested", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Reason={reason}, Device='{options.DeviceName}'");
            var stopStopwatch = Stopwatch.StartNew();
            SolvotraTwainNative.StopScan();
            stopStopwatch.Stop();
            performanceTrace?.Mark("ScanSessionService", "stop_scan.returned", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Reason={reason}, ResultCode=void, StopScanElapsedMs={stopStopwatch.ElapsedMilliseconds}");
            _logger.Warn(nameof(ScanSessionService), $"StopScan requested. Reason={reason}, ResultCode=void, StopScanElapsedMs={stopStopwatch.ElapsedMilliseconds}, ConditionCode={SafeGetConditionCode()}, TwainState={SafeGetTwainState()}, Device='{options.DeviceName}'.");
        }
        catch (Exception ex)
        {
            performanceTrace?.Mark("ScanSessionService", "stop_scan.failed", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, $"Reason={reason}, Error={ex.Message}");
            _logger.Warn(nameof(ScanSessionService), $"StopScan failed. Reason={reason}, Error={ex.Message}");
        }
    }

    /// <summary>
    /// Closes the SDK without letting the agent hang. While the state is TransferReady, it polls
    /// every 250 ms for up to closeReadyWaitMs. If the state has not moved by then, it requests
    /// StopScan and waits 500 ms. Close then races closeTimeoutMs. None of these delays take a
    /// cancellation token, so the sequence runs in full even for a cancelled job.
    /// </summary>
    private async Task CloseWithGuardAsync(SolvotraTwainSessionOptions options, ScanPerformanceTrace performanceTrace, RawDibFrameQueue? callbackFrameQueue)
    {
        var closeTimeoutMs = ResolveSdkCloseTimeoutMs();
        // The ready wait is half the close timeout, kept between 1000 and 5000 ms. Examples: close
        // timeout 1000 gives 500, raised to 1000; 4000 gives 2000; 30000 gives 15000, capped at
        // 5000.
        var closeReadyWaitMs = Math.Min(5000, Math.Max(1000, closeTimeoutMs / 2));
        var closeReadyDeadline = DateTimeOffset.UtcNow.AddMilliseconds(closeReadyWaitMs);
        var closeTwainState = SafeGetTwainState();
        var closeConditionCode = SafeGetConditionCode();
        var closeTransferStatus = _callbackBridge.GetTransferStatus();
        // Each round refreshes the state, condition code and transfer status, so the exit test and
        // the log lines see current values.
        while (closeTwainState == (int)SolvotraTwainState.TransferReady && DateTimeOffset.UtcNow < closeReadyDeadline)
        {
            performanceTrace.Mark(
                nameof(ScanSessionService),
                "sdk.close.waiting_transfer_ready",
                closeTwainState,
                closeConditionCode,
                _callbackBridge.TransferredPageCount,
                callbackFrameQueue,
                BuildCloseDiagnosticDetail(options, closeTransferStatus, callbackFrameQueue, $"CloseReadyWaitMs={closeReadyWaitMs}"));
            _logger.Warn(nameof(ScanSessionService), "SDK close delayed because TWAIN is still TransferReady. " + BuildCloseDiagnosticDetail(options, closeTransferStatus, callbackFrameQueue, $"CloseReadyWaitMs={closeReadyWaitMs}"));
            await Task.Delay(250);
            closeTwainState = SafeGetTwainState();
            closeConditionCode = SafeGetConditionCode();
            closeTransferStatus = _callbackBridge.GetTransferStatus();
        }

        if (closeTwainState == (int)SolvotraTwainState.TransferReady)
        {
            _logger.Warn(nameof(ScanSessionService), "SDK close guard still sees TransferReady. StopScan will be requested before Close. " + BuildCloseDiagnosticDetail(options, closeTransferStatus, callbackFrameQueue, "Reason=close-guard-transfer-ready"));
            TryStopScan(options, "close-guard-transfer-ready", performanceTrace, callbackFrameQueue);
            await Task.Delay(500);
            // Values are read again after StopScan, so the sdk.close.start mark shows the state
            // Close actually starts from.
            closeTwainState = SafeGetTwainState();
            closeConditionCode = SafeGetConditionCode();
            closeTransferStatus = _callbackBridge.GetTransferStatus();
        }

        performanceTrace.Mark(
            nameof(ScanSessionService),
            "sdk.close.start",
            closeTwainState,
            closeConditionCode,
            _callbackBridge.TransferredPageCount,
            callbackFrameQueue,
            BuildCloseDiagnosticDetail(options, closeTransferStatus, callbackFrameQueue, $"CloseTimeoutMs={closeTimeoutMs}"));
        _logger.Info(nameof(ScanSessionService), "SDK close start. " + BuildCloseDiagnosticDetail(options, closeTransferStatus, callbackFrameQueue, $"CloseTimeoutMs={closeTimeoutMs}"));
        var closeStopwatch = Stopwatch.StartNew();
        // Close runs on the thread pool and races a delay of closeTimeoutMs. If the delay wins,
        // the Close task is left running and is never awaited. Its result or exception is then not
        // observed here, but the native session stays taken until it returns, so no other session
        // opens the SDK while it still closes.
        var closeTask = Task.Run(SolvotraTwainNative.Close);
        var completedTask = await Task.WhenAny(closeTask, Task.Delay(closeTimeoutMs));
        // On timeout, the Close task is handed to HoldScanSessionUntil and the method returns
        // without a result code. The caller sees only a completed task; the timeout is visible in
        // the log and trace alone.
        if (!ReferenceEquals(completedTask, closeTask))
        {
            SolvotraTwainNative.HoldScanSessionUntil(closeTask);
            closeStopwatch.Stop();
            performanceTrace.Mark(nameof(ScanSessionService), "scanner.close_timeout", SafeGetTwainState(), SafeGetConditionCode(), _callbackBridge.TransferredPageCount, callbackFrameQueue, BuildCloseDiagnosticDetail(options, _callbackBridge.GetTransferStatus(), callbackFrameQueue, $"CloseTimeoutMs={closeTimeoutMs}, CloseElapsedMs={closeStopwatch.ElapsedMilliseconds}"));
            _logger.Error(nameof(ScanSessionService), "SDK close timeout. Close call was abandoned to avoid blocking the Agent. " + BuildCloseDiagnosticDetail(options, _callbackBridge.GetTransferStatus(), callbackFrameQueue, $"CloseTimeoutMs={closeTimeoutMs}, CloseElapsedMs={closeStopwatch.ElapsedMilliseconds}"));
            return;
        }

        int closeResultCode;
        try
        {
            // closeTask has already completed here, so this await only unwraps its result or
            // rethrows its exception. A throwing Close is logged and not rethrown, so the scan
            // result built earlier is kept.
            closeResultCode = await closeTask;
        }
        catch (Exception ex)
        {
            closeStopwatch.Stop();
            _logger.Error(nameof(ScanSessionService), "SDK close failed. " + BuildCloseDiagnosticDetail(options, _callbackBridge.GetTransferStatus(), callbackFrameQueue, $"CloseElapsedMs={closeStopwatch.ElapsedMilliseconds}"), ex);
            return;
        }

        closeStopwatch.Stop();
        // The close result code is only logged. A non-Success close does not change the scan
        // result.
        var conditionCode = SafeGetConditionCode();
        var twainState = SafeGetTwainState();
        LogSdkCall("Close", closeResultCode, conditionCode, twainState, options);
        performanceTrace.Mark(nameof(ScanSessionService), "sdk.close.end", twainState, conditionCode, _callbackBridge.TransferredPageCount, callbackFrameQueue, BuildCloseDiagnosticDetail(options, _callbackBridge.GetTransferStatus(), callbackFrameQueue, $"ResultCode={closeResultCode}, CloseElapsedMs={closeStopwatch.ElapsedMilliseconds}"));
    }

    /// <summary>
    /// Builds one diagnostic string for close logging. IdleMs is the milliseconds since the last
    /// image-data callback, truncated to int, or -1 when none arrived. Queue counts read 0 without
    /// a queue. TwainState and ConditionCode are read fresh here, so they can differ from values
    /// passed alongside to a trace mark.
    /// </summary>
    private string BuildCloseDiagnosticDetail(SolvotraTwainSessionOptions options, CallbackTransferStatus transferStatus, RawDibFrameQueue? callbackFrameQueue, string extra)
    {
        var now = DateTimeOffset.UtcNow;
        var idleMs = transferStatus.LastImageDataAtUtc is { } lastImageDataAtUtc
            ? (int)(now - lastImageDataAtUtc).TotalMilliseconds
            : -1;
        var queueEnqueued = callbackFrameQueue?.EnqueuedCount ?? 0;
        var queueDequeued = callbackFrameQueue?.DequeuedCount ?? 0;
        var queuePending = callbackFrameQueue?.PendingCount ?? 0;
        return $"Device='{options.DeviceName}', TwainState={SafeGetTwainState()}, ConditionCode={SafeGetConditionCode()}, LastResultCode={transferStatus.LastResultCode}, TransferDoneReceived={transferStatus.TransferDoneReceived}, TransferDoneCount={transferStatus.TransferDoneCount}, CallbackPageCount={transferStatus.TransferredPageCount}, QueueEnqueued={queueEnqueued}, QueueDequeued={queueDequeued}, QueuePending={queuePending}, LastCallbackAt={(transferStatus.LastImageDataAtUtc is { } last ? last.ToString("O") : "none")}, IdleMs={idleMs}, {extra}";
    }

    private int ResolveScanTimeoutMs()
    {
        // At least 10 000 ms; larger settings are used as they are.
        return Math.Max(10000, _settings.ScanTimeoutMs);
    }

    /// <summary>
    /// Feeder or duplex jobs use the ADF setting with a 3000 ms floor; other jobs use the plain
    /// setting with a 1000 ms floor. Example: AdfCallbackSettleIdleMs 2000 with duplex on gives
    /// 3000, and CallbackSettleIdleMs 1500 with neither feeder nor duplex gives 1500.
    /// </summary>
    private int ResolveCallbackSettleIdleMs(SolvotraTwainSessionOptions options)
    {
        return options.FeederEnabled || options.DuplexEnabled
            ? Math.Max(3000, _settings.AdfCallbackSettleIdleMs)
            : Math.Max(1000, _settings.CallbackSettleIdleMs);
    }

    private int ResolveSdkCloseTimeoutMs()
    {
        // At least 1000 ms, so Close always gets at least a second before it is abandoned.
        return Math.Max(1000, _settings.SdkCloseTimeoutMs);
    }

    /// <summary>
    /// Reads back the value the source reports for one capability and logs it next to the requested
    /// value. Only the four capability names are handled; any other name does nothing. Exceptions
    /// from the getters are logged as warnings and not passed on, so a failed read-back does not
    /// fail the scan.
    /// </summary>
    private void LogAppliedScanOption(string operation, SolvotraTwainSessionOptions options)
    {
        try
        {
            switch (operation)
            {
                case "SetFeederEnabled":
                {
                    // Any non-zero TWAIN boolean read back is shown as applied true.
                    var getResultCode = SolvotraTwainNative.GetFeederEnabled(out var appliedValue);
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"SDK scan option applied feeder. Requested={options.FeederEnabled}, Applied={appliedValue != 0}, GetResultCode={getResultCode}, ConditionCode={SafeGetConditionCode()}, TwainState={SafeGetTwainState()}, Device='{options.DeviceName}'.");
                    break;
                }
                case "SetDuplexEnabled":
                {
                    var getResultCode = SolvotraTwainNative.GetDuplexEnabled(out var appliedValue);
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"SDK scan option applied duplex. Requested={options.DuplexEnabled}, Applied={appliedValue != 0}, GetResultCode={getResultCode}, ConditionCode={SafeGetConditionCode()}, TwainState={SafeGetTwainState()}, Device='{options.DeviceName}'.");
                    break;
                }
                case "SetPixelType":
                {
                    var getResultCode = SolvotraTwainNative.GetPixelType(out var appliedPixelType);
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"SDK scan option applied color. RequestedPixelType={(ushort)options.PixelType}, AppliedPixelType={appliedPixelType}, GetResultCode={getResultCode}, ConditionCode={SafeGetConditionCode()}, TwainState={SafeGetTwainState()}, Device='{options.DeviceName}'.");
                    break;
                }
                case "SetDPI":
                {
                    var getResultCode = SolvotraTwainNative.GetDpi(out var appliedDpi);
                    _logger.Info(
                        nameof(ScanSessionService),
                        $"SDK scan option applied dpi. Requested={options.Dpi}, Applied={appliedDpi}, GetResultCode={getResultCode}, ConditionCode={SafeGetConditionCode()}, TwainState={SafeGetTwainState()}, Device='{options.DeviceName}'.");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(
                nameof(ScanSessionService),
                $"SDK scan option applied check failed. Operation={operation}, Device='{options.DeviceName}', Error={ex.Message}");
        }
    }

    /// <summary>
    /// Common log line for SDK calls that return a result code. Each line repeats the full options
    /// description and the output path.
    /// </summary>
    private void LogSdkCall(
        string operation,
        int resultCode,
        int conditionCode,
        int twainState,
        SolvotraTwainSessionOptions options)
    {
        _logger.Info(
            nameof(ScanSessionService),
            $"{operation} => ResultCode={resultCode}, ConditionCode={conditionCode}, TwainState={twainState}, Device='{options.DeviceName}', Options=[{SolvotraTwainOptionMapper.Describe(options)}], Output='{options.OutputFilePath}'.");
    }

    /// <summary>
    /// Same line for calls that return nothing, with ResultCode shown as void.
    /// </summary>
    private void LogSdkVoidCall(string operation, int conditionCode, int twainState, SolvotraTwainSessionOptions options)
    {
        _logger.Info(
            nameof(ScanSessionService),
            $"{operation} => ResultCode=void, ConditionCode={conditionCode}, TwainState={twainState}, Device='{options.DeviceName}', Options=[{SolvotraTwainOptionMapper.Describe(options)}], Output='{options.OutputFilePath}'.");
    }

    /// <summary>
    /// For calls that report only a boolean, printed as true or false in the ResultCode field.
    /// </summary>
    private void LogSdkBooleanCall(string operation, bool succeeded, int conditionCode, int twainState, SolvotraTwainSessionOptions options)
    {
        _logger.Info(
            nameof(ScanSessionService),
            $"{operation} => ResultCode={(succeeded ? "true" : "false")}, ConditionCode={conditionCode}, TwainState={twainState}, Device='{options.DeviceName}', Options=[{SolvotraTwainOptionMapper.Describe(options)}], Output='{options.OutputFilePath}'.");
    }

    private void LogDsmOpenResult(string jobId, int resultCode, int conditionCode, int twainState, SolvotraTwainSessionOptions options)
    {
        // Uses the same DsmOpen test as the dsm.open.end trace mark in ExecuteAsync.
        var dsmOpen = resultCode == (int)SolvotraTwainResultCode.Success && twainState >= (int)SolvotraTwainState.SourceManagerOpen;
        _logger.Info(
            nameof(ScanSessionService),
            $"SDK scan init end. JobId={jobId}, Adapter=solvotra-twain-sdk, DsmOpen={dsmOpen}, ResultCode={resultCode}, ConditionCode={conditionCode}, TwainState={twainState}, Device='{options.DeviceName}', ThreadId={Environment.CurrentManagedThreadId}, Options=[{SolvotraTwainOptionMapper.Describe(options)}].");
    }

    /// <summary>
    /// Logs one open summary, as info on success and as a warning on failure. failureStage names
    /// the first cause it can identify: a failed SetDataSourceName, else a state below
    /// SourceManagerOpen (OpenDSM), else the data source (OpenDS). Example: Open fails after a
    /// successful SetDataSourceName with the state at SourceManagerOpen, giving OpenDS.
    /// </summary>
    private void LogScannerOpenResult(
        string jobId,
        string? scannerId,
        int resultCode,
        int conditionCode,
        int twainState,
        SolvotraTwainSessionOptions options,
        PreOpenDataSourceResult preOpenDataSourceResult)
    {
        var succeeded = resultCode == (int)SolvotraTwainResultCode.Success;
        var dsmLoaded = twainState >= (int)SolvotraTwainState.SourceManagerLoaded;
        var dsmOpen = twainState >= (int)SolvotraTwainState.SourceManagerOpen;
        var dataSourceRead = ReadDataSourceName();
        var actualDataSourceName = dataSourceRead.Value;
        // When the SDK reports no data source name, the selected device name from the options is
        // shown instead.
        var actualOpenedDisplayName = string.IsNullOrWhiteSpace(actualDataSourceName) ? options.DeviceName : actualDataSourceName;
        var failureStage = succeeded
            ? "none"
            : !preOpenDataSourceResult.Succeeded && preOpenDataSourceResult.Operation == "SetDataSourceName"
                ? "SetDataSourceName"
                : twainState < (int)SolvotraTwainState.SourceManagerOpen
                    ? "OpenDSM"
                    : "OpenDS";
        // The native log file path is resolved at logging time from _nativeLogDirectory; blank
        // values print as none.
        var detail = $"JobId={jobId}, ScannerId='{scannerId ?? "(default)"}', PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(preOpenDataSourceResult.RequestedDataSourceName)}', RequestedDataSourceNameLength={preOpenDataSourceResult.RequestedDataSourceName.Length}, {DescribeDataSourceRead("CurrentDataSourceName", dataSourceRead)}, SetDataSourceNameOperation={preOpenDataSourceResult.Operation}, SetDataSourceNameSucceeded={preOpenDataSourceResult.Succeeded}, SelectedDeviceName='{options.DeviceName}', ActualOpenedDeviceName='{FormatEmpty(actualOpenedDisplayName)}', ActualOpenedDeviceNameLength={actualOpenedDisplayName.Length}, TwainState={twainState}, DsmLoaded={dsmLoaded}, DsmOpen={dsmOpen}, ResultCode={resultCode}, NativeErrorCode=none, ConditionCode={conditionCode}, FailureStage={failureStage}, NativeLogDirectory='{FormatEmpty(_nativeLogDirectory)}', NativeLogFilePath='{FormatEmpty(SolvotraTwainNative.ResolveLatestNativeLogFile(_nativeLogDirectory))}'.";

        if (succeeded)
        {
            _logger.Info(nameof(ScanSessionService), "scanner.device.open.succeeded " + detail);
            return;
        }

        _logger.Warn(nameof(ScanSessionService), "scanner.device.open.failed " + detail);
    }

    private static int SafeGetConditionCode()
    {
        // Returns 0 when the SDK cannot report a condition code, so logging and trace calls always
        // get a number without handling failure.
        return SolvotraTwainNative.TryGetConditionCode(out var conditionCode) ? conditionCode : 0;
    }

    private static int SafeGetTwainState()
    {
        // Any exception from the state query yields 0, so the many log and trace calls that read
        // the state cannot throw from here.
        try
        {
            return SolvotraTwainNative.GetTwainState();
        }
        catch
        {
            return 0;
        }
    }

    private static string TryGetDataSourceName()
    {
        // Empty string when the name cannot be read; used only for the default data source path.
        return SolvotraTwainNative.TryGetDataSourceName(out var dataSourceName) ? dataSourceName : string.Empty;
    }

    private static DataSourceNameReadResult ReadDataSourceName()
    {
        // Falls back to DataSourceNameReadResult.Empty when the read fails, so callers always get
        // a result to format.
        return SolvotraTwainNative.TryGetDataSourceNameRead(out var result) ? result : DataSourceNameReadResult.Empty;
    }

    private static string FormatEmpty(string? value)
    {
        // Null or blank prints as none, so empty values stay visible in log lines.
        return string.IsNullOrWhiteSpace(value) ? "none" : value;
    }

    private static string DescribeDataSourceRead(string label, DataSourceNameReadResult result)
    {
        // Formats a read result under one label: the chosen value, its encoding, and both the
        // Unicode and ANSI candidates, each with its length.
        return $"{label}='{FormatEmpty(result.Value)}', {label}Length={result.Value.Length}, {label}Encoding={result.Encoding}, {label}UnicodeCandidate='{FormatEmpty(result.UnicodeValue)}', {label}UnicodeCandidateLength={result.UnicodeValue.Length}, {label}AnsiCandidate='{FormatEmpty(result.AnsiValue)}', {label}AnsiCandidateLength={result.AnsiValue.Length}";
    }

    /// <summary>
    /// TWAIN boolean as a ushort: true gives 1, false gives 0.
    /// </summary>
    private static ushort ToTwBool(bool value) => (ushort)(value ? 1 : 0);

    private sealed record CallbackFrameStatus(int BridgePageCount, int QueueFrameCount, int PageCount)
    {
        /// <summary>
        /// True once either the bridge or the queue has counted a page, since PageCount is their
        /// maximum.
        /// </summary>
        public bool HasFrames => PageCount > 0;
    }

    /// <summary>
    /// Summary of the pre-open data source step: which operation ran, whether it succeeded, the
    /// requested name (empty if none) and the name read back.
    /// </summary>
    private sealed record PreOpenDataSourceResult(
        string Operation,
        bool Succeeded,
        string RequestedDataSourceName,
        string CurrentDataSourceName);

    /// <summary>
    /// Result of WaitForOutputFileAsync. Its four factories give a found file, confirmed callback
    /// frames, unconfirmed callback frames, or nothing.
    /// </summary>
    private sealed record AggregateOutputWaitResult(
        string? OutputFilePath,
        CallbackFrameStatus CallbackStatus,
        bool CallbackCompletionConfirmed,
        bool CallbackCompletionIncomplete,
        string CompletionReason)
    {
        /// <summary>
        /// True only for results built by FromCallbackFrames with at least one page. ExecuteAsync
        /// tests this before CallbackCompletionIncomplete and before the output path.
        /// </summary>
        public bool CallbackFramesReceived => CallbackStatus.HasFrames && CallbackCompletionConfirmed;

        /// <summary>
        /// A file result carries zero callback counts, so its page count comes from ExecuteAsync,
        /// which reports one page.
        /// </summary>
        public static AggregateOutputWaitResult OutputFile(string filePath) => new(filePath, new CallbackFrameStatus(0, 0, 0), false, false, "aggregate_output_file");

        public static AggregateOutputWaitResult FromCallbackFrames(CallbackFrameStatus callbackStatus, string completionReason) => new(null, callbackStatus, true, false, completionReason);

        public static AggregateOutputWaitResult IncompleteCallbackFrames(CallbackFrameStatus callbackStatus, string completionReason) => new(null, callbackStatus, false, true, completionReason);

        public static AggregateOutputWaitResult NotFound() => new(null, new CallbackFrameStatus(0, 0, 0), false, false, "not_found");
    }
}

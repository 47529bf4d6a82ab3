/*
 * Turns three native scanner callbacks (image data, result codes and state events) into
 * thread-safe status counters and copied DIB frames for the current scan session. The constructor
 * builds the callback delegates once and exposes them as properties to be handed to native code.
 * Every callback updates the shared fields under one lock, takes a snapshot of the session and
 * values it needs, and then traces and logs outside the lock. BeginSession must run before image
 * callbacks arrive for frames to reach a sink. EndSession detaches it, and Reset or
 * GetTransferStatus clear or snapshot the counters at any time.
 */
using System.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed class SolvotraTwainCallbackBridge
{
    private readonly FileLogger _logger;
    /// <summary>
    /// Guards every status property and ActiveSession, because the native callbacks and the public
    /// methods can run on different threads.
    /// </summary>
    private readonly object _sync = new();

    public SolvotraTwainCallbackBridge(FileLogger logger)
    {
        _logger = logger;
        // Each method group is turned into a delegate once, so the get-only properties keep the
        // same delegate instances reachable for as long as the bridge lives.
        ImageDataCallback = OnImageData;
        ResultCodeCallback = OnResultCode;
        StateEventCallback = OnStateEvent;
    }

    public SolvotraTwainNative.ImageDataCallback ImageDataCallback { get; }

    public SolvotraTwainNative.ResultCodeCallback ResultCodeCallback { get; }

    public SolvotraTwainNative.StateEventCallback StateEventCallback { get; }

    public int LastResultCode { get; private set; }

    public int LastConditionCode { get; private set; }

    public int LastTwainState { get; private set; }

    /// <summary>
    /// Counts image callbacks since the last BeginSession or Reset, including callbacks whose copy
    /// failed or that arrived with no sink, so it is also the source of page numbers.
    /// </summary>
    public int TransferredPageCount { get; private set; }

    public DateTimeOffset? LastImageDataAtUtc { get; private set; }

    public DateTimeOffset? LastResultCodeAtUtc { get; private set; }

    /// <summary>
    /// Stays true once a TransferDone result arrives, until Reset. BeginSession does not clear it.
    /// </summary>
    public bool TransferDoneReceived { get; private set; }

    public DateTimeOffset? TransferDoneAtUtc { get; private set; }

    public int TransferDoneCount { get; private set; }

    /// <summary>
    /// Null outside a session. Callbacks read it under the lock and then work on their local copy,
    /// so EndSession can clear it while a callback is still running.
    /// </summary>
    private CallbackSession? ActiveSession { get; set; }

    /// <summary>
    /// Clears the counters, timestamps and TransferDone flags but leaves ActiveSession in place, so
    /// a running session keeps receiving frames.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            LastResultCode = 0;
            LastConditionCode = 0;
            LastTwainState = 0;
            TransferredPageCount = 0;
            LastImageDataAtUtc = null;
            LastResultCodeAtUtc = null;
            TransferDoneReceived = false;
            TransferDoneAtUtc = null;
            TransferDoneCount = 0;
        }
    }

    /// <summary>
    /// Builds all fields under one lock so the snapshot never mixes values from before and after a
    /// concurrent callback.
    /// </summary>
    public CallbackTransferStatus GetTransferStatus()
    {
        lock (_sync)
        {
            return new CallbackTransferStatus(
                LastResultCode,
                LastConditionCode,
                LastTwainState,
                TransferredPageCount,
                LastImageDataAtUtc,
                LastResultCodeAtUtc,
                TransferDoneReceived,
                TransferDoneAtUtc,
                TransferDoneCount);
        }
    }

    /// <summary>
    /// Replaces any current session without ending it, so the earlier session gets no end trace or
    /// log. Only the page counter is zeroed here.
    /// </summary>
    public void BeginSession(
        string scanSessionId,
        string jobId,
        string deviceName,
        int dpi,
        string colorMode,
        IRawDibFrameSink? frameSink,
        ScanPerformanceTrace? performanceTrace)
    {
        lock (_sync)
        {
            // The session record starts its stopwatch on construction, so elapsed times in later
            // traces count from this call.
            ActiveSession = new CallbackSession(
                scanSessionId,
                jobId,
                deviceName,
                dpi,
                colorMode,
                frameSink,
                performanceTrace);
            TransferredPageCount = 0;
        }

        // Traced and logged after the lock is released, so slow tracing or logging cannot block
        // callbacks waiting on _sync.
        performanceTrace?.Mark(
            "SolvotraTwainCallbackBridge",
            "callback.session.start",
            queue: frameSink as RawDibFrameQueue,
            detail: $"DeviceName='{deviceName}', HasFrameSink={frameSink is not null}");

        _logger.Info(
            "SolvotraTwainCallbackBridge",
            $"ImageData callback session started. ScanSessionId={scanSessionId}, JobId={jobId}, DeviceName='{deviceName}', HasFrameSink={frameSink is not null}.");
    }

    /// <summary>
    /// Swaps the session out under the lock and reports it afterwards. A second call finds null and
    /// does nothing.
    /// </summary>
    public void EndSession()
    {
        CallbackSession? session;
        int transferredPageCount;

        lock (_sync)
        {
            session = ActiveSession;
            transferredPageCount = TransferredPageCount;
            ActiveSession = null;
        }

        if (session is not null)
        {
            session.PerformanceTrace?.Mark(
                "SolvotraTwainCallbackBridge",
                "callback.session.end",
                callbackPageCount: transferredPageCount,
                queue: session.FrameSink as RawDibFrameQueue,
                detail: $"DeviceName='{session.DeviceName}'");
            _logger.Info(
                "SolvotraTwainCallbackBridge",
                $"ImageData callback session ended. ScanSessionId={session.ScanSessionId}, JobId={session.JobId}, TransferredPageCount={transferredPageCount}.");
        }
    }

    /// <summary>
    /// Runs for each page the native side delivers: it numbers the page, copies the unmanaged DIB
    /// into managed bytes, wraps it in a RawDibFrame and offers it to the session sink. Copy and
    /// enqueue failures are traced and logged, not thrown.
    /// </summary>
    private void OnImageData(nint imageDataPointer, int dataLength)
    {
        CallbackSession? session;
        int pageNo;
        int conditionCode;
        int twainState;

        lock (_sync)
        {
            // The counter goes up before the sink check, so a page that is skipped still uses a
            // number. If the second of three callbacks fails to copy, the queued frames get PageNo
            // 1 and 3.
            TransferredPageCount++;
            pageNo = TransferredPageCount;
            LastImageDataAtUtc = DateTimeOffset.UtcNow;
            session = ActiveSession;
            conditionCode = LastConditionCode;
            twainState = LastTwainState;
        }

        // With no session or no sink the page is still counted and timestamped, but nothing is
        // copied, traced or logged.
        if (session?.FrameSink is null)
        {
            return;
        }

        var elapsedBeforeCopy = session.ElapsedMilliseconds;
        var frameQueue = session.FrameSink as RawDibFrameQueue;

        // Only page 1 gets the first_received event name, so the first arrival can be told apart
        // in traces.
        session.PerformanceTrace?.Mark(
            "SolvotraTwainCallbackBridge",
            pageNo == 1 ? "callback.image.first_received" : "callback.image.received",
            twainState,
            conditionCode,
            pageNo,
            frameQueue,
            $"PageNo={pageNo}, Pointer={FormatPointer(imageDataPointer)}, DataLength={dataLength}, DataLengthHex=0x{dataLength:X8}");

        _logger.Info(
            "SolvotraTwainCallbackBridge",
            $"ImageData callback received. ScanSessionId={session.ScanSessionId}, JobId={session.JobId}, PageNo={pageNo}, Pointer={FormatPointer(imageDataPointer)}, DataLength={dataLength}, DataLengthHex=0x{dataLength:X8}, ThreadId={Environment.CurrentManagedThreadId}, TwainState={twainState}, ConditionCode={conditionCode}, ElapsedMs={elapsedBeforeCopy}, FirstCallback={pageNo == 1}.");

        var dibCopyStopwatch = Stopwatch.StartNew();
        // The copy has to finish inside this callback, because the pointer comes from native code
        // and the frame keeps only the copied bytes.
        var nativeCopyResult = NativeDibFrameReader.TryCopy(imageDataPointer, dataLength);
        dibCopyStopwatch.Stop();

        // A copy that reports success but returns no bytes is treated as a failure too.
        if (!nativeCopyResult.IsSuccess || nativeCopyResult.Bytes is null)
        {
            session.PerformanceTrace?.Mark(
                "SolvotraTwainCallbackBridge",
                "callback.dib.copy.failed",
                twainState,
                conditionCode,
                pageNo,
                frameQueue,
                $"PageNo={pageNo}, DibCopyElapsedMs={dibCopyStopwatch.ElapsedMilliseconds}, FailureReason={nativeCopyResult.FailureReason ?? "unknown"}");
            _logger.Warn(
                "SolvotraTwainCallbackBridge",
                $"ImageData callback frame skipped. ScanSessionId={session.ScanSessionId}, JobId={session.JobId}, PageNo={pageNo}, Pointer={FormatPointer(imageDataPointer)}, DataLength={dataLength}, DibCopyElapsedMs={dibCopyStopwatch.ElapsedMilliseconds}, FailureReason={nativeCopyResult.FailureReason ?? "unknown"}, ThreadId={Environment.CurrentManagedThreadId}, TwainState={twainState}, ConditionCode={conditionCode}.");

            // A failed copy overwrites the result and condition codes with these fixed values, so
            // GetTransferStatus reports them until the next result callback or Reset.
            lock (_sync)
            {
                LastResultCode = 1;
                LastConditionCode = 5;
            }

            return;
        }

        // The header may be null even after a successful copy, which is why every header field
        // below is read with ?. and may log as empty.
        var header = nativeCopyResult.Header;
        session.PerformanceTrace?.Mark(
            "SolvotraTwainCallbackBridge",
            "callback.dib.copy.completed",
            twainState,
            conditionCode,
            pageNo,
            frameQueue,
            $"PageNo={pageNo}, CopiedBytes={nativeCopyResult.Bytes.Length}, DibCopyElapsedMs={dibCopyStopwatch.ElapsedMilliseconds}, Width={header?.Width}, Height={header?.Height}, BitCount={header?.BitCount}");

        _logger.Info(
            "SolvotraTwainCallbackBridge",
            $"ImageData callback frame copied. ScanSessionId={session.ScanSessionId}, JobId={session.JobId}, PageNo={pageNo}, CopyMode={nativeCopyResult.CopyMode}, CopiedBytes={nativeCopyResult.Bytes.Length}, DibCopyElapsedMs={dibCopyStopwatch.ElapsedMilliseconds}, Warning={nativeCopyResult.Warning ?? "none"}, DibHeaderSize={header?.HeaderSize}, Width={header?.Width}, Height={header?.Height}, BitCount={header?.BitCount}, Compression={header?.Compression}, PixelOffset={header?.PixelOffset}.");

        // PageNo and PageSequence both take the callback counter, so gaps left by skipped pages
        // show in both.
        var frame = new RawDibFrame
        {
            ScanSessionId = session.ScanSessionId,
            JobId = session.JobId,
            PageNo = pageNo,
            PageSequence = pageNo,
            DeviceName = session.DeviceName,
            Dpi = session.Dpi,
            ColorMode = session.ColorMode,
            ReceivedAtUtc = DateTimeOffset.UtcNow,
            DibBytes = nativeCopyResult.Bytes,
        };

        var enqueueStopwatch = Stopwatch.StartNew();
        // If the sink refuses the frame, the copied bytes are dropped here. Only a trace and a
        // warning record it, and the status fields are not changed.
        var enqueued = session.FrameSink.TryEnqueue(frame);
        enqueueStopwatch.Stop();

        if (enqueued)
        {
            session.PerformanceTrace?.Mark(
                "SolvotraTwainCallbackBridge",
                "callback.queue.enqueue.completed",
                twainState,
                conditionCode,
                pageNo,
                frameQueue,
                $"PageNo={pageNo}, QueueEnqueueElapsedMs={enqueueStopwatch.ElapsedMilliseconds}, CopiedBytes={nativeCopyResult.Bytes.Length}");
            _logger.Info(
                "SolvotraTwainCallbackBridge",
                $"ImageData callback frame enqueued. ScanSessionId={session.ScanSessionId}, JobId={session.JobId}, PageNo={pageNo}, CopiedBytes={nativeCopyResult.Bytes.Length}, QueueEnqueueElapsedMs={enqueueStopwatch.ElapsedMilliseconds}.");
        }
        else
        {
            session.PerformanceTrace?.Mark(
                "SolvotraTwainCallbackBridge",
                "callback.queue.enqueue.failed",
                twainState,
                conditionCode,
                pageNo,
                frameQueue,
                $"PageNo={pageNo}, QueueEnqueueElapsedMs={enqueueStopwatch.ElapsedMilliseconds}, CopiedBytes={nativeCopyResult.Bytes.Length}");
            _logger.Warn(
                "SolvotraTwainCallbackBridge",
                $"ImageData callback frame enqueue failed. ScanSessionId={session.ScanSessionId}, JobId={session.JobId}, PageNo={pageNo}, CopiedBytes={nativeCopyResult.Bytes.Length}, QueueEnqueueElapsedMs={enqueueStopwatch.ElapsedMilliseconds}.");
        }
    }

    /// <summary>
    /// Stores the latest result and condition codes and, for TransferDone, raises the flag, stamps
    /// the time and bumps the count. It logs even when no session is active, writing (none) for the
    /// IDs.
    /// </summary>
    private void OnResultCode(int resultCode, int conditionCode)
    {
        // The time is taken once, so LastResultCodeAtUtc, TransferDoneAtUtc and the logged
        // timestamp are the same.
        var now = DateTimeOffset.UtcNow;
        var isTransferDone = resultCode == (int)SolvotraTwainResultCode.TransferDone;
        CallbackSession? session;
        int callbackPageCount;
        int twainState;
        int transferDoneCount = 0;

        lock (_sync)
        {
            LastResultCode = resultCode;
            LastConditionCode = conditionCode;
            LastResultCodeAtUtc = now;
            if (isTransferDone)
            {
                TransferDoneReceived = true;
                TransferDoneAtUtc = now;
                TransferDoneCount++;
            }

            session = ActiveSession;
            callbackPageCount = TransferredPageCount;
            // Read inside the lock so the logged count is the value this call produced, even if
            // another TransferDone arrives at once.
            transferDoneCount = TransferDoneCount;
            twainState = LastTwainState;
        }

        // The trace is written only while a session with a performance trace exists. The session's
        // ElapsedMilliseconds gives the time from BeginSession to TransferDone.
        session?.PerformanceTrace?.Mark(
            "SolvotraTwainCallbackBridge",
            isTransferDone ? "transfer_done.received" : "callback.result.received",
            twainState,
            conditionCode,
            callbackPageCount,
            session.FrameSink as RawDibFrameQueue,
            isTransferDone
                ? $"ResultCode={resultCode}, TransferDoneReceived=True, TransferDoneCount={transferDoneCount}, TransferDoneTimestamp={now:O}, TransferDoneElapsedMs={session.ElapsedMilliseconds}, scan_completion_reason=transfer_done"
                : $"ResultCode={resultCode}");

        _logger.Info(
            "SolvotraTwainCallbackBridge",
            isTransferDone
                ? $"TransferDone result callback received. ScanSessionId={session?.ScanSessionId ?? "(none)"}, JobId={session?.JobId ?? "(none)"}, Result={resultCode}, Condition={conditionCode}, TransferDoneCount={transferDoneCount}, TransferDoneTimestamp={now:O}, TransferDoneElapsedMs={session?.ElapsedMilliseconds ?? 0}, CallbackPageCount={callbackPageCount}, scan_completion_reason=transfer_done."
                : $"ResultCode callback received. Result={resultCode}, Condition={conditionCode}.");
    }

    /// <summary>
    /// Records the latest state the native side reports. Image and result traces later reuse this
    /// value, so they show the state seen most recently and not the state at the moment of that
    /// callback.
    /// </summary>
    private void OnStateEvent(int twainState)
    {
        CallbackSession? session;
        int callbackPageCount;
        int conditionCode;

        lock (_sync)
        {
            LastTwainState = twainState;
            session = ActiveSession;
            callbackPageCount = TransferredPageCount;
            conditionCode = LastConditionCode;
        }

        session?.PerformanceTrace?.Mark(
            "SolvotraTwainCallbackBridge",
            "callback.state.received",
            twainState,
            conditionCode,
            callbackPageCount,
            session.FrameSink as RawDibFrameQueue,
            null);

        _logger.Info("SolvotraTwainCallbackBridge", $"StateEvent callback received. TwainState={twainState}.");
    }

    /// <summary>
    /// Casting to an unsigned type prints addresses with the high bit set as hex and not as
    /// negative numbers. On a 32-bit process an address whose int value is -1 prints as 0xFFFFFFFF,
    /// and 64-bit addresses get 16 digits.
    /// </summary>
    private static string FormatPointer(nint pointer)
    {
        return IntPtr.Size == 4
            ? $"0x{unchecked((uint)pointer.ToInt32()):X8}"
            : $"0x{unchecked((ulong)pointer.ToInt64()):X16}";
    }

    /// <summary>
    /// Holds the settings and sink fixed at BeginSession. The callbacks read it without the lock
    /// after taking it from ActiveSession, and this is sound because its properties are init-only.
    /// </summary>
    private sealed record CallbackSession(
        string ScanSessionId,
        string JobId,
        string DeviceName,
        int Dpi,
        string ColorMode,
        IRawDibFrameSink? FrameSink,
        ScanPerformanceTrace? PerformanceTrace)
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;
    }
}

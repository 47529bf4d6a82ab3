/*
 * Writes one timed performance line to the file log per scan step, giving milliseconds since this
 * trace was created and since the previous mark, plus TWAIN and optional queue counters.
 */
using System.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed class ScanPerformanceTrace
{
    private readonly FileLogger _logger;
    private readonly string _scanSessionId;
    private readonly string _jobId;
    /// <summary>
    /// Started at construction, so every elapsed value counts from when the trace object was made.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private long _previousElapsedMs;

    public ScanPerformanceTrace(FileLogger logger, string scanSessionId, string jobId)
    {
        _logger = logger;
        _scanSessionId = scanSessionId;
        _jobId = jobId;
    }

    public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

    public void Mark(string category, string operation, int twainState = 0, int conditionCode = 0, int callbackPageCount = 0, RawDibFrameQueue? queue = null, string? detail = null)
    {
        var elapsed = _stopwatch.ElapsedMilliseconds;
        // The atomic swap means concurrent marks each take a distinct previous value.
        var previous = Interlocked.Exchange(ref _previousElapsedMs, elapsed);
        // A racing thread can store a later time first, e.g. previous 105 against elapsed 100,
        // giving -5, clamped to 0.
        var delta = Math.Max(0, elapsed - previous);
        // Without a queue, all four counters log as zero.
        var queueEnqueued = queue?.EnqueuedCount ?? 0;
        var queueDequeued = queue?.DequeuedCount ?? 0;
        var queuePending = queue?.PendingCount ?? 0;
        var queueRejected = queue?.RejectedCount ?? 0;
        // Detail is appended only when it has non-whitespace text.
        var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : $", {detail}";
        _logger.Info(category, $"PERF Timestamp={DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}, Operation={operation}, ScanSessionId={_scanSessionId}, JobId={_jobId}, ElapsedFromScanStartMs={elapsed}, ElapsedFromPreviousStepMs={delta}, ThreadId={Environment.CurrentManagedThreadId}, TwainState={twainState}, ConditionCode={conditionCode}, CallbackPageCount={callbackPageCount}, QueueEnqueued={queueEnqueued}, QueueDequeued={queueDequeued}, QueuePending={queuePending}, QueueRejected={queueRejected}{suffix}.");
    }
}

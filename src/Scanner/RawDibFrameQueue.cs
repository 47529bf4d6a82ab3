/*
 * Buffers raw DIB frames between many writers and one reader in an unbounded channel, counting
 * frames accepted, handed out and refused. Producers call TryEnqueue, the single consumer drains
 * ReadAllAsync, and a Complete overload ends the stream and logs the counts.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed class RawDibFrameQueue : IRawDibFrameSink
{
    private readonly Channel<RawDibFrame> _channel;
    private readonly FileLogger _logger;
    private int _enqueuedCount;
    private int _dequeuedCount;
    private int _rejectedCount;

    public RawDibFrameQueue(FileLogger logger)
    {
        _logger = logger;
        // Being unbounded, the channel never refuses a write for capacity; SingleReader requires
        // that only one ReadAllAsync loop runs at a time.
        _channel = Channel.CreateUnbounded<RawDibFrame>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
    }

    public int EnqueuedCount => Volatile.Read(ref _enqueuedCount);

    public int DequeuedCount => Volatile.Read(ref _dequeuedCount);

    public int RejectedCount => Volatile.Read(ref _rejectedCount);

    /// <summary>
    /// The two counters are read separately, so a racing read can make the difference negative; it
    /// is clamped to zero.
    /// </summary>
    public int PendingCount => Math.Max(0, EnqueuedCount - DequeuedCount);

    public bool TryEnqueue(RawDibFrame frame)
    {
        // On this unbounded channel a write is refused only once the writer has been completed.
        if (!_channel.Writer.TryWrite(frame))
        {
            Interlocked.Increment(ref _rejectedCount);
            return false;
        }

        Interlocked.Increment(ref _enqueuedCount);
        return true;
    }

    public async IAsyncEnumerable<RawDibFrame> ReadAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (RawDibFrame frame in _channel.Reader.ReadAllAsync(cancellationToken))
        {
            Interlocked.Increment(ref _dequeuedCount);
            yield return frame;
        }
    }

    public void Complete()
    {
        // TryComplete lets a second call pass without throwing; the reader still drains frames
        // already queued.
        _channel.Writer.TryComplete();
        _logger.Info(nameof(RawDibFrameQueue),
            $"Raw DIB frame queue completed. EnqueuedCount={EnqueuedCount}, DequeuedCount={DequeuedCount}, PendingCount={PendingCount}, RejectedCount={RejectedCount}.");
    }

    public void Complete(Exception exception)
    {
        // The reader's loop rethrows this exception after reading the remaining frames.
        _channel.Writer.TryComplete(exception);
        _logger.Warn(nameof(RawDibFrameQueue),
            $"Raw DIB frame queue completed with error. EnqueuedCount={EnqueuedCount}, DequeuedCount={DequeuedCount}, PendingCount={PendingCount}, RejectedCount={RejectedCount}, Error={exception.Message}.");
    }
}

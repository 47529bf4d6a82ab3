/*
 * Runs a background loop that, on a fixed interval, publishes the pending-upload count and resends
 * due pending uploads through the upload coordinator. Start launches the loop once, and Dispose
 * cancels it and waits briefly for it to finish. ProcessDueUploadsAsync is public, so it can also
 * be called directly with includePermanentFailures set. Before resending records that failed
 * permanently on authentication, it runs a single auth preflight and drops those records if
 * authentication still fails. Errors in a cycle, other than cancellation, are logged and shown in
 * status so that the loop keeps ticking.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Upload;

using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;

internal sealed class PendingUploadRetryService : IDisposable
{
    /// <summary>
    /// Upper bound on how long Dispose waits for the loop to end; past it, the token source is left
    /// undisposed because the loop may still be reading its token.
    /// </summary>
    private static readonly TimeSpan StopWaitTimeout = TimeSpan.FromSeconds(3);
    private readonly AppSettings _settings;
    private readonly AgentStatusStore _statusStore;
    private readonly FileLogger _logger;
    private readonly PendingUploadStore _pendingUploadStore;
    private readonly UploadCoordinator _uploadCoordinator;
    private CancellationTokenSource? _loopCancellationTokenSource;
    private Task? _loopTask;

    public PendingUploadRetryService(
        AppSettings settings,
        AgentStatusStore statusStore,
        FileLogger logger,
        PendingUploadStore pendingUploadStore,
        UploadCoordinator uploadCoordinator)
    {
        _settings = settings;
        _statusStore = statusStore;
        _logger = logger;
        _pendingUploadStore = pendingUploadStore;
        _uploadCoordinator = uploadCoordinator;
    }

    public void Start()
    {
        // A non-null token source marks the loop as running, so a repeated Start does not launch a
        // second loop. Dispose clears the field, which lets Start run again afterwards.
        if (_loopCancellationTokenSource is not null)
        {
            return;
        }

        _loopCancellationTokenSource = new CancellationTokenSource();
        // The task is kept rather than awaited so that Dispose can wait on it; RunAsync runs
        // synchronously until its first await.
        _loopTask = RunAsync(_loopCancellationTokenSource.Token);
    }

    public async Task ProcessDueUploadsAsync(bool includePermanentFailures, CancellationToken cancellationToken)
    {
        // ToList copies the due records into a mutable list so that auth-failed records can be
        // removed below.
        var dueRecords = (await _pendingUploadStore.GetDueAsync(DateTimeOffset.UtcNow, includePermanentFailures, cancellationToken)).ToList();
        var authFailureRecords = dueRecords.Where(IsPermanentAuthFailure).ToArray();
        if (authFailureRecords.Length > 0)
        {
            // One preflight covers every auth-failed record. If it succeeds, or fails for a reason
            // that is not authentication (for example a network error), those records stay in the
            // list and are resent.
            var authPreflight = await _uploadCoordinator.CheckAuthenticationAsync(null, "pending-auth-failure-retry-preflight", cancellationToken).ConfigureAwait(false);
            if (authPreflight.IsAuthFailure)
            {
                // Removes the records only from this call's working list; the store itself is not
                // changed here.
                dueRecords.RemoveAll(IsPermanentAuthFailure);
                var message = $"인증 실패 보류 업로드 {authFailureRecords.Length}건은 Agent API Key 재설정 전에는 재전송하지 않습니다. 설정에서 Agent API Key를 다시 저장해 주세요.";
                _statusStore.SetUploadState(UploadState.FAILED_PERMANENT, null, message);
                _logger.Warn(nameof(PendingUploadRetryService), $"Auth-failed pending uploads skipped because auth preflight still fails. Count={authFailureRecords.Length}, ErrorCode={authPreflight.ErrorCode ?? "upload.auth_failed"}, RetrySkipped=True.");
            }
        }

        foreach (var record in dueRecords)
        {
            // Checked before each record, so cancellation stops the sweep between uploads instead
            // of after the whole batch.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await _uploadCoordinator.ProcessPendingRecordAsync(record, cancellationToken);
            if (!result.IsSuccess)
            {
                _logger.Warn(nameof(PendingUploadRetryService), $"Pending upload {record.LocalDocumentId} remains pending: {result.ErrorMessage}");
            }
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // The interval is clamped to at least 10 seconds. For example, a setting of 0 or 5 gives a
        // 10 s interval, and 60 stays 60 s.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(10, _settings.Upload.PendingSweepIntervalSeconds)));
        // The first cycle runs immediately instead of waiting one full interval for the first
        // tick.
        await ProcessCycleAsync(cancellationToken);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            await ProcessCycleAsync(cancellationToken);
        }
    }

    private async Task ProcessCycleAsync(CancellationToken cancellationToken)
    {
        try
        {
            _statusStore.SetPendingUploadCount(await _pendingUploadStore.CountAsync(cancellationToken), "보류 업로드를 확인하는 중입니다.");
            await ProcessDueUploadsAsync(includePermanentFailures: false, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation ends RunAsync. Any other error is swallowed so that
            // the next tick still runs.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(nameof(PendingUploadRetryService), "Pending retry loop failed.", ex);
            _statusStore.SetUploadState(UploadState.RETRY_WAITING, null, "보류 업로드 재시도 중 오류가 발생했습니다.");
        }
    }


    public void Dispose()
    {
        // Snapshots both fields before the finally block clears them.
        var cancellationTokenSource = _loopCancellationTokenSource;
        var loopTask = _loopTask;
        if (cancellationTokenSource is null)
        {
            return;
        }

        cancellationTokenSource.Cancel();
        var canDisposeCancellationTokenSource = true;
        try
        {
            // Wait returns false on timeout. A loop that ended canceled or faulted makes Wait
            // throw AggregateException, which the catch blocks below absorb.
            canDisposeCancellationTokenSource = loopTask is null || loopTask.Wait(StopWaitTimeout);
            if (!canDisposeCancellationTokenSource)
            {
                _logger.Warn(nameof(PendingUploadRetryService), $"Pending upload retry service stop did not complete within {StopWaitTimeout.TotalMilliseconds:0}ms; continuing shutdown.");
            }
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(inner => inner is OperationCanceledException or ObjectDisposedException))
        {
        }
        catch
        {
            // Shutdown must not fail because the retry loop faulted.
        }
        finally
        {
            if (canDisposeCancellationTokenSource)
            {
                cancellationTokenSource.Dispose();
            }

            // Clearing both fields lets a later Start begin a fresh loop.
            _loopCancellationTokenSource = null;
            _loopTask = null;
        }
    }

    /// <summary>
    /// Only records that failed permanently with one of these two auth error codes count; other
    /// permanent failures are not gated by the preflight.
    /// </summary>
    private static bool IsPermanentAuthFailure(PendingUploadRecord record)
    {
        return record.UploadState == UploadState.FAILED_PERMANENT
            && record.LastErrorCode is "upload.auth_failed" or "upload.auth_missing";
    }
}

using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.LocalHttp;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Integration;

/// <summary>
/// Starts and stops the agent's background parts (local HTTP endpoint, device monitor, server
/// health monitor, pending-upload sweep) and runs the checks the tray asks for. Each action
/// records its result in the status store, where the tray reads it.
/// </summary>
internal sealed class ScannerAgentRuntime : IDisposable
{
    private readonly AgentStatusStore _statusStore;
    private readonly FileLogger _logger;
    private readonly PendingUploadStore _pendingUploadStore;
    private readonly DeviceMonitorService _deviceMonitor;
    private readonly ServerHealthMonitor _healthMonitor;
    private readonly PendingUploadRetryService _retryService;
    private readonly LocalHttpAgentServer _localHttpServer;
    private bool _started;
    private bool _disposed;

    /// <summary>
    /// The dispatcher is not used here: the local HTTP server already holds it, and the tray is
    /// handed it directly.
    /// </summary>
    public ScannerAgentRuntime(
        AgentStatusStore statusStore,
        FileLogger logger,
        PendingUploadStore pendingUploadStore,
        DeviceMonitorService deviceMonitor,
        ServerHealthMonitor healthMonitor,
        PendingUploadRetryService retryService,
        AgentCommandDispatcher dispatcher,
        LocalHttpAgentServer localHttpServer)
    {
        _statusStore = statusStore;
        _logger = logger;
        _pendingUploadStore = pendingUploadStore;
        _deviceMonitor = deviceMonitor;
        _healthMonitor = healthMonitor;
        _retryService = retryService;
        _localHttpServer = localHttpServer;
    }

    /// <summary>
    /// Returns at once; the parts do their first checks in the background. A part that throws while
    /// starting faults the runtime instead of ending the tray.
    /// </summary>
    public void Start()
    {
        if (_started || _disposed)
        {
            return;
        }

        _started = true;
        _statusStore.SetRuntimeState(AgentRuntimeState.STARTING, "에이전트를 시작하는 중입니다.");
        try
        {
            _localHttpServer.Start();
            _deviceMonitor.Start();
            _healthMonitor.Start();
            _retryService.Start();
        }
        catch (Exception exception)
        {
            _logger.Error(nameof(ScannerAgentRuntime), "Agent runtime failed to start.", exception);
            _statusStore.SetFault("에이전트 시작 중 오류가 발생했습니다. 로그를 확인하세요.");
            return;
        }

        _statusStore.SetRuntimeState(AgentRuntimeState.RUNNING, "에이전트가 실행 중입니다.");
        _logger.Info(nameof(ScannerAgentRuntime), "Agent runtime started.");
    }

    /// <summary>
    /// Probes the scanner and verifies that it opens; the device state and message land in the
    /// status store.
    /// </summary>
    public Task RecheckScannerAsync(CancellationToken cancellationToken)
    {
        _logger.Info(nameof(ScannerAgentRuntime), "Scanner recheck requested.");
        return _deviceMonitor.RecheckAsync(cancellationToken);
    }

    /// <summary>
    /// Runs the health and key check now; the server state and message land in the status store.
    /// </summary>
    public Task CheckServerAsync(CancellationToken cancellationToken)
    {
        _logger.Info(nameof(ScannerAgentRuntime), "Server check requested.");
        return _healthMonitor.CheckNowAsync(cancellationToken);
    }

    /// <summary>
    /// Resends every due pending upload now, permanent failures included; auth-failed ones are held
    /// back while the key still fails. The remaining count is recorded afterwards.
    /// </summary>
    public async Task RetryPendingUploadsAsync(CancellationToken cancellationToken)
    {
        _logger.Info(nameof(ScannerAgentRuntime), "Pending upload resend requested.");
        await Task.Run(() => _retryService.ProcessDueUploadsAsync(includePermanentFailures: true, cancellationToken), cancellationToken);
        var count = await _pendingUploadStore.CountAsync(cancellationToken);
        _statusStore.SetPendingUploadCount(count, count == 0 ? "보류 문서를 모두 재전송했습니다." : $"보류 문서 {count}건이 남아 있습니다.");
        _logger.Info(nameof(ScannerAgentRuntime), $"Pending upload resend completed. Remaining={count}.");
    }

    /// <summary>
    /// Marks the runtime STOPPING and stops every part, within the 5 seconds Program allows.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _statusStore.SetRuntimeState(AgentRuntimeState.STOPPING, "에이전트를 종료하는 중입니다.");
        try
        {
            // The parts stop side by side, so the longest wait (the sweep's 3 s) bounds the whole
            // stop instead of the sum of all waits.
            Task.WaitAll(
                Task.Run(_localHttpServer.Dispose),
                Task.Run(_deviceMonitor.Dispose),
                Task.Run(_healthMonitor.Dispose),
                Task.Run(_retryService.Dispose));
        }
        catch (AggregateException exception)
        {
            _logger.Error(nameof(ScannerAgentRuntime), "Agent runtime stop failed.", exception.GetBaseException());
        }

        _logger.Info(nameof(ScannerAgentRuntime), "Agent runtime stopped.");
    }
}

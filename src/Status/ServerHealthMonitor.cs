using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Status;

/// <summary>
/// Checks the server's health and the agent key in the background and records each result in the
/// status store.
/// </summary>
internal sealed class ServerHealthMonitor : IDisposable
{
    private static readonly TimeSpan StopWaitTimeout = TimeSpan.FromSeconds(1);
    private readonly AppSettings _settings;
    private readonly AgentStatusStore _statusStore;
    private readonly FileLogger _logger;
    private readonly ServerHealthProbe _probe;
    private CancellationTokenSource? _loopCancellationTokenSource;
    private Task? _loopTask;

    public ServerHealthMonitor(AppSettings settings, AgentStatusStore statusStore, FileLogger logger, ServerHealthProbe probe)
    {
        _settings = settings;
        _statusStore = statusStore;
        _logger = logger;
        _probe = probe;
    }

    public void Start()
    {
        if (_loopCancellationTokenSource is not null)
        {
            return;
        }

        _loopCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _loopCancellationTokenSource.Token;
        _loopTask = Task.Run(() => RunAsync(cancellationToken));
    }

    /// <summary>
    /// A check asked for by the user shows CHECKING while it runs. The background checks do not,
    /// so a slow or offline server does not hide its last known state between rounds.
    /// </summary>
    public Task CheckNowAsync(CancellationToken cancellationToken)
    {
        _statusStore.SetServerState(ServerConnectivityState.CHECKING, "서버 연결 상태를 확인하는 중입니다.");
        return Task.Run(() => CheckAsync(cancellationToken), cancellationToken);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_settings.Startup.RunHealthCheckOnStartup)
            {
                await CheckAsync(cancellationToken).ConfigureAwait(false);
            }

            while (true)
            {
                // Read on every round, so an interval changed in the settings applies from the next
                // check.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _settings.Api.HealthCheckIntervalSeconds)), cancellationToken).ConfigureAwait(false);
                await CheckAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        // The probe turns every failure except cancellation into a state, so nothing else is
        // caught here.
        var (state, statusText, checkedAt) = await _probe.CheckAsync(cancellationToken).ConfigureAwait(false);
        _statusStore.SetServerState(state, statusText, checkedAt);
        _logger.Info(nameof(ServerHealthMonitor), $"Server health checked. BaseUrl={_settings.Api.BaseUrl}, State={state}, Message='{statusText}'.");
    }

    public void Dispose()
    {
        var cancellationTokenSource = _loopCancellationTokenSource;
        var loopTask = _loopTask;
        if (cancellationTokenSource is null)
        {
            return;
        }

        _loopCancellationTokenSource = null;
        _loopTask = null;
        cancellationTokenSource.Cancel();
        try
        {
            if (loopTask is not null && !loopTask.Wait(StopWaitTimeout))
            {
                _logger.Warn(nameof(ServerHealthMonitor), $"Server health monitor stop did not complete within {StopWaitTimeout.TotalMilliseconds:0}ms; continuing shutdown.");
            }
        }
        catch
        {
            // Shutdown must not fail because the check loop faulted.
        }
    }
}

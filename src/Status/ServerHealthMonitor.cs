using SOLVOTRA.ScannerAgent.Tray.Common;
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
    private readonly AppSettings _settings;
    private readonly AgentStatusStore _statusStore;
    private readonly FileLogger _logger;
    private readonly ServerHealthProbe _probe;
    private readonly PeriodicLoop _loop;

    public ServerHealthMonitor(AppSettings settings, AgentStatusStore statusStore, FileLogger logger, ServerHealthProbe probe)
    {
        _settings = settings;
        _statusStore = statusStore;
        _logger = logger;
        _probe = probe;
        _loop = new PeriodicLoop(nameof(ServerHealthMonitor), logger);
    }

    public void Start()
    {
        _loop.Start(
            _settings.Startup.RunHealthCheckOnStartup,
            () => TimeSpan.FromSeconds(Math.Max(1, _settings.Api.HealthCheckIntervalSeconds)),
            CheckAsync);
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
        _loop.Dispose();
    }
}

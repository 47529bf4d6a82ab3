using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Status;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// Polls the configured adapter for its device in the background and records each probe in the
/// status store. A recheck also opens the device once to confirm that the driver works.
/// </summary>
internal sealed class DeviceMonitorService : IDisposable
{
    private readonly AppSettings _settings;
    private readonly AgentStatusStore _statusStore;
    private readonly IScannerAdapter _adapter;
    private readonly FileLogger _logger;
    // A poll and a recheck never run at the same time, so neither sees the other's SDK session as
    // a busy scanner.
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private readonly PeriodicLoop _loop;

    public DeviceMonitorService(AppSettings settings, AgentStatusStore statusStore, IScannerAdapter adapter, FileLogger logger)
    {
        _settings = settings;
        _statusStore = statusStore;
        _adapter = adapter;
        _logger = logger;
        _loop = new PeriodicLoop(nameof(DeviceMonitorService), logger);
    }

    public void Start()
    {
        _loop.Start(
            _settings.Startup.RunDeviceDetectionOnStartup,
            () => TimeSpan.FromSeconds(Math.Max(1, _settings.Scanner.DevicePollIntervalSeconds)),
            ProbeAsync);
    }

    /// <summary>
    /// Probes the device, then verifies that it opens. An open skipped because a scan holds the
    /// scanner is not recorded as an open failure.
    /// </summary>
    public Task RecheckAsync(CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            await _checkLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await ProbeCoreAsync(cancellationToken).ConfigureAwait(false);
                var openResult = await _adapter.VerifyOpenAsync(cancellationToken).ConfigureAwait(false);
                _logger.Info(nameof(DeviceMonitorService), $"Scanner open check completed. Adapter={_adapter.AdapterVersion}, IsSuccess={openResult.IsSuccess}, FailureStage={openResult.FailureStage}, ResultCode={openResult.ResultCode}, ConditionCode={openResult.ConditionCode}, Message='{openResult.Message}'.");
                if (openResult.IsSuccess)
                {
                    _statusStore.MarkScannerOpenSucceeded(openResult, _adapter.AdapterVersion, openResult.Message);
                }
                else if (openResult.FailureStage != "ActiveScan")
                {
                    _statusStore.MarkScannerOpenFailed(openResult, _adapter.AdapterVersion, openResult.Message);
                }
            }
            finally
            {
                _checkLock.Release();
            }
        }, cancellationToken);
    }

    private async Task ProbeAsync(CancellationToken cancellationToken)
    {
        await _checkLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ProbeCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // One failed poll is logged and the next one still runs.
            _logger.Error(nameof(DeviceMonitorService), "Device probe failed.", exception);
        }
        finally
        {
            _checkLock.Release();
        }
    }

    private async Task ProbeCoreAsync(CancellationToken cancellationToken)
    {
        var device = await _adapter.GetPrimaryDeviceAsync(cancellationToken).ConfigureAwait(false);
        var isAuthoritative = ScannerDeviceMonitor.IsProbeAuthoritative(device.DeviceState);
        _statusStore.SetDeviceProbeResult(
            device.DeviceState,
            device.DeviceName,
            _adapter.AdapterVersion,
            device.StatusMessage,
            _settings.Scanner.PreferredDeviceName,
            isAuthoritative);
        _logger.Info(nameof(DeviceMonitorService), $"Device probe recorded. Adapter={_adapter.AdapterVersion}, DeviceName='{device.DeviceName}', DeviceState={device.DeviceState}, IsAuthoritative={isAuthoritative}, IsSimulated={device.IsSimulated}.");
    }

    public void Dispose()
    {
        _loop.Dispose();
    }
}

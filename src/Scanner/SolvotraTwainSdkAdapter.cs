/*
 * Serves scanner requests through the TWAIN SDK. Native logging is set up once when the adapter is
 * built, and the outcome is logged. The constructor then creates a device monitor and a scan
 * session service, which share the log directory returned by that setup. Device probing, open
 * checks and scans are handed to those two objects.
 */
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed class SolvotraTwainSdkAdapter : IScannerAdapter, IDisposable
{
    private readonly ScannerDeviceMonitor _deviceMonitor;
    private readonly ScanSessionService _scanSessionService;

    public SolvotraTwainSdkAdapter(
        ScannerSettings settings,
        FileLogger logger,
        string nativeLogDirectory)
    {
        // The returned result, not the given argument, supplies the log directory for the monitor
        // and the session service. It also reports whether setup had already run.
        var nativeInitialization = SolvotraTwainNative.InitializeNativeLoggingOnce(nativeLogDirectory, enabled: true);
        // A blank native log path is written to the log as "none" instead of an empty quote.
        var nativeLogFilePath = string.IsNullOrWhiteSpace(nativeInitialization.LatestLogFilePath) ? "none" : nativeInitialization.LatestLogFilePath!;
        logger.Info(
            nameof(SolvotraTwainSdkAdapter),
            $"scanner.native.initialize LogDirectory='{nativeInitialization.LogDirectory}', LogEnabled={nativeInitialization.LogEnabled}, " +
            "CallingConvention=StdCall/WINAPI, CallbackCallingConvention=Cdecl/native callback typedef, " +
            $"CharsetMode=SetInitialize:ANSI/LPStr, TCHAR:MBCS/ANSI, SetDataSourceName:ANSI-first-with-UTF16-diagnostic-fallback, Succeeded={nativeInitialization.Initialized}, AlreadyInitialized={nativeInitialization.AlreadyInitialized}, " +
            $"NativeLogFilePath='{nativeLogFilePath}', Error='{nativeInitialization.Error ?? "none"}'.");
        // Only the scan session service gets this bridge; the device monitor is built without it.
        var callbackBridge = new SolvotraTwainCallbackBridge(logger);
        _deviceMonitor = new ScannerDeviceMonitor(settings, logger, nativeInitialization.LogDirectory);
        _scanSessionService = new ScanSessionService(settings, logger, callbackBridge, nativeInitialization.LogDirectory);
    }

    public string AdapterVersion => "solvotra-twain-sdk";

    public Task<ScannerDeviceInfo> GetPrimaryDeviceAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once before Probe, which then runs on the caller's thread and
        // cannot be stopped partway.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_deviceMonitor.Probe());
    }

    public Task<ScannerOpenCheckResult> VerifyOpenAsync(CancellationToken cancellationToken)
    {
        // VerifyOpen runs on the thread pool. The token can stop the task before it starts and is
        // checked again inside, but not while VerifyOpen is running.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return _deviceMonitor.VerifyOpen();
        }, cancellationToken);
    }

    public Task<ScanResult> ScanToFileAsync(ScannerExecutionRequest request, CancellationToken cancellationToken)
    {
        return _scanSessionService.ExecuteAsync(request, cancellationToken);
    }

    public void Dispose()
    {
    }
}

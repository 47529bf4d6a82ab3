/*
 * Builds the tray agent's whole object graph once, in the constructor: storage paths, settings,
 * logging, stores, one shared HttpClient, two scanner adapters, upload and scan workflows,
 * background monitors and the runtime. The tray UI receives most of these through
 * BuildApplicationContext, while the Run* methods let command-line debug modes drive the same
 * instances directly. There are two scan pipelines: one over the adapter that SimulateScan
 * selects, reached through the command dispatcher, and one always over the TWAIN SDK adapter. The
 * build and Run* methods throw once the object is disposed. Dispose stops the runtime first and
 * releases the shared HttpClient last, after everything that sends requests through it.
 */
using System.Net.Http;
using System.Threading.Tasks;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.LocalHttp;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Tray;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray;

internal sealed class AppBootstrapper : IDisposable
{
    private readonly AppPaths _paths;
    private readonly AppSettingsLoader _settingsLoader;
    private readonly AppSettings _settings;
    private readonly FileLogger _logger;
    private readonly ProtectedSecretStore _secretStore;
    private readonly AgentStatusStore _statusStore;
    private readonly HttpClient _httpClient;
    private readonly ScannedFileStore _scannedFileStore;
    private readonly PendingUploadStore _pendingUploadStore;
    /// <summary>
    /// Depends on SimulateScan, which chooses the stub or the TWAIN SDK adapter, so when
    /// SimulateScan is false this is a second, separate TWAIN adapter instance alongside
    /// _sdkScannerAdapter.
    /// </summary>
    private readonly IScannerAdapter _scannerAdapter;
    /// <summary>
    /// Always the TWAIN SDK adapter, whatever SimulateScan says.
    /// </summary>
    private readonly IScannerAdapter _sdkScannerAdapter;
    private readonly JobCreationClient _jobCreationClient;
    private readonly DocumentUploadClient _documentUploadClient;
    private readonly UploadAuthPreflightClient _uploadAuthPreflightClient;
    private readonly UploadCoordinator _uploadCoordinator;
    private readonly ScanWorkflowService _scanWorkflowService;
    /// <summary>
    /// Shares the stores and upload coordinator with _scanWorkflowService and differs only in the
    /// adapter it scans with.
    /// </summary>
    private readonly ScanWorkflowService _sdkScanWorkflowService;
    private readonly ScannerTestService _scannerTestService;
    private readonly FileUploadTestService _fileUploadTestService;
    private readonly TestJobFileUploadService _testJobFileUploadService;
    private readonly AgentCommandDispatcher _commandDispatcher;
    private readonly LocalHttpAgentServer _localHttpAgentServer;
    private readonly DeviceMonitorService _deviceMonitorService;
    private readonly ServerHealthMonitor _serverHealthMonitor;
    private readonly PendingUploadRetryService _pendingUploadRetryService;
    private readonly DiagnosticBundleService _diagnosticBundleService;
    private readonly ScannerAgentRuntime _runtime;
    private bool _disposed;

    public AppBootstrapper(
        bool? simulatedScannerOverride = null)
    {
        // The directories must exist before the settings loader and the file logger, which both
        // take _paths, are created.
        _paths = AppPaths.CreateDefault();
        _paths.EnsureCreated();

        _settingsLoader = new AppSettingsLoader(_paths);
        _settings = _settingsLoader.Load();
        // A null override keeps the value from the settings file, and true or false forces it.
        // This must happen before CreateScannerAdapter, which reads SimulateScan.
        _settings.Scanner.SimulateScan = simulatedScannerOverride ?? _settings.Scanner.SimulateScan;

        _logger = new FileLogger(_paths);
        _logger.Info(
            nameof(AppBootstrapper),
            $"Agent storage initialized. StorageLocation={_paths.StorageLocation}, RootDirectory='{_paths.RootDirectory}', LogsDirectory='{_logger.LogsDirectory}'.");
        // When the loader reports diagnostics, they replace the settings summary in this log line.
        _logger.Info(
            nameof(AppBootstrapper),
            $"Settings loaded. {(_settingsLoader.LastLoadDiagnostics.Length == 0 ? AppSettingsLoader.DescribeSettingsForLog(_settings) : _settingsLoader.LastLoadDiagnostics)}, StorageLocation={_paths.StorageLocation}.");
        // Applied on every launch from the current StartWithWindows value.
        SOLVOTRA.ScannerAgent.Tray.Common.WindowsStartupManager.Apply(_settings.Startup.StartWithWindows, _logger);
        _secretStore = new ProtectedSecretStore(_paths);
        _statusStore = new AgentStatusStore(
            GetAgentVersion(),
            _settings.Identity.AgentId,
            _settings.Identity.ScannerId,
            _settings.Scanner.PreferredDeviceName);
        _scannedFileStore = new ScannedFileStore(_paths);
        _pendingUploadStore = new PendingUploadStore(_paths, _scannedFileStore);

        // This one client is shared by the job, upload, preflight and health-probe clients.
        // BaseUrl must be absolute, or the Uri constructor throws and construction fails. The
        // timeout never drops below 30 s: a setting of 10 gives 30, and 120 stays 120.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_settings.Api.BaseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(Math.Max(30, _settings.Api.RequestTimeoutSeconds))
        };

        _scannerAdapter = CreateScannerAdapter();
        _sdkScannerAdapter = new SolvotraTwainSdkAdapter(
            _settings.Scanner,
            _logger,
            _paths.TwainNativeLogsDirectory);
        _jobCreationClient = new JobCreationClient(_httpClient, _settings, _secretStore, _logger);
        _documentUploadClient = new DocumentUploadClient(_httpClient, _settings, _secretStore, _logger);
        _uploadAuthPreflightClient = new UploadAuthPreflightClient(_httpClient, _settings, _secretStore, _logger);
        _uploadCoordinator = new UploadCoordinator(
            _settings,
            _statusStore,
            _logger,
            _scannedFileStore,
            _pendingUploadStore,
            _documentUploadClient,
            _uploadAuthPreflightClient);
        _scanWorkflowService = new ScanWorkflowService(
            _settings,
            _statusStore,
            _logger,
            _scannerAdapter,
            _scannedFileStore,
            _uploadCoordinator);
        _sdkScanWorkflowService = new ScanWorkflowService(
            _settings,
            _statusStore,
            _logger,
            _sdkScannerAdapter,
            _scannedFileStore,
            _uploadCoordinator);
        _scannerTestService = new ScannerTestService(
            _settings.Scanner,
            _logger,
            _sdkScannerAdapter,
            _scannedFileStore);
        _fileUploadTestService = new FileUploadTestService(
            _settings,
            _scannedFileStore,
            _uploadCoordinator);
        _testJobFileUploadService = new TestJobFileUploadService(
            _jobCreationClient,
            _fileUploadTestService);
        // The dispatcher wraps the SimulateScan-dependent workflow, not the SDK one, and the HTTP
        // server and runtime both receive it.
        _commandDispatcher = new AgentCommandDispatcher(_scanWorkflowService, _logger);
        _localHttpAgentServer = new LocalHttpAgentServer(
            _settings,
            _secretStore,
            _statusStore,
            _logger,
            _commandDispatcher);
        // Device monitoring watches the SimulateScan-dependent adapter, so with SimulateScan on it
        // monitors the stub.
        _deviceMonitorService = new DeviceMonitorService(_settings, _statusStore, _scannerAdapter, _logger);
        // The health probe reuses the upload auth preflight client, so it can check credentials as
        // well as reachability.
        _serverHealthMonitor = new ServerHealthMonitor(
            _settings,
            _statusStore,
            _logger,
            new ServerHealthProbe(_httpClient, _settings, _secretStore, _uploadAuthPreflightClient));
        _pendingUploadRetryService = new PendingUploadRetryService(
            _settings,
            _statusStore,
            _logger,
            _pendingUploadStore,
            _uploadCoordinator);
        _diagnosticBundleService = new DiagnosticBundleService(_paths, _logger);
        _runtime = new ScannerAgentRuntime(
            _statusStore,
            _logger,
            _pendingUploadStore,
            _deviceMonitorService,
            _serverHealthMonitor,
            _pendingUploadRetryService,
            _commandDispatcher,
            _localHttpAgentServer);
    }

    /// <summary>
    /// Every handler logs the exception and puts the status store into a fault state rather than
    /// showing it. Each call adds new handlers, so calling this twice logs every failure twice.
    /// </summary>
    public void RegisterGlobalExceptionHandling()
    {
        // Handling ThreadException keeps the WinForms message loop running after a UI-thread
        // exception.
        Application.ThreadException += (_, args) =>
        {
            _logger.Error(nameof(AppBootstrapper), "Unhandled UI exception.", args.Exception);
            _statusStore.SetFault("Unhandled UI exception. Check logs.");
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, in which case null is logged. This handler
            // can only record the failure, because the runtime still terminates the process.
            var exception = args.ExceptionObject as Exception;
            _logger.Error(nameof(AppBootstrapper), "Unhandled AppDomain exception.", exception);
            _statusStore.SetFault("Unhandled background exception. Check logs.");
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _logger.Error(nameof(AppBootstrapper), "Unobserved task exception.", args.Exception);
            _statusStore.SetFault("Unobserved background task exception. Check logs.");
            // Marking the exception observed stops the runtime from escalating it.
            args.SetObserved();
        };
    }

    /// <summary>
    /// The context gets the SDK workflow for direct scans and the dispatcher for the
    /// SimulateScan-dependent path, both using the same shared stores and services.
    /// </summary>
    public TrayApplicationContext BuildApplicationContext()
    {
        ThrowIfDisposed();

        return new TrayApplicationContext(
            _runtime,
            _statusStore,
            _settings,
            _settingsLoader,
            _secretStore,
            _logger,
            _paths,
            _diagnosticBundleService,
            _scannerTestService,
            _fileUploadTestService,
            _testJobFileUploadService,
            _commandDispatcher,
            _sdkScanWorkflowService);
    }

    /// <summary>
    /// Goes through the dispatcher, so it uses the stub adapter only when SimulateScan is true and
    /// otherwise scans with TWAIN.
    /// </summary>
    public Task<SOLVOTRA.ScannerAgent.Tray.Common.Result<SOLVOTRA.ScannerAgent.Tray.Models.ScanWorkflowOutcome>> RunDebugStubUploadAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        return RunDebugUploadAsync("--debug-stub-upload", "debug_stub_upload", jobId, cancellationToken);
    }

    /// <summary>
    /// Bypasses the dispatcher and always scans with the SDK adapter, which is why the log states
    /// SimulateScan=False whatever the setting is.
    /// </summary>
    public Task<SOLVOTRA.ScannerAgent.Tray.Common.Result<SOLVOTRA.ScannerAgent.Tray.Models.ScanWorkflowOutcome>> RunDebugScanUploadAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        var request = CreateDebugScanRequest(jobId, "debug_scan_upload");
        _logger.Info(
            nameof(AppBootstrapper),
            $"Running debug upload command. Command=--debug-scan-upload, JobId={jobId}, ScannerAdapter={_sdkScannerAdapter.AdapterVersion}, SimulateScan=False.");

        return _sdkScanWorkflowService.ExecuteAsync(request, cancellationToken);
    }

    public Task<ScannerTestOutcome> RunDebugScanOnlyAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        _logger.Info(
            nameof(AppBootstrapper),
            "Running debug scanner test command. Command=--debug-scan-only, ScannerAdapter=solvotra-twain-sdk.");
        // A scanner test with no upload, so the request carries an empty job id.
        return _scannerTestService.ExecuteAsync(
            CreateDebugScanRequest(string.Empty, "debug_scan_only"),
            cancellationToken);
    }

    public BlankPageDetectionResult RunDebugDetectBlank(string filePath)
    {
        ThrowIfDisposed();

        // A relative path is resolved against the current working directory.
        var fullFilePath = Path.GetFullPath(filePath);
        _logger.Info(
            nameof(AppBootstrapper),
            $"Running debug blank detection command. Command=--debug-detect-blank, FilePath='{fullFilePath}'.");

        // A fresh detector is built on every call from the current blank-page settings.
        var detector = new BlankPageDetector(_settings.Scanner.BlankPageDetection);
        var result = detector.Detect(fullFilePath);

        // MinInkPixelsPerActiveTile is read from settings here, not from the result.
        _logger.Info(
            nameof(AppBootstrapper),
            $"Debug blank detection completed. FilePath='{fullFilePath}', BlankDetected={result.BlankDetected}, Action={result.Action}, DecisionRegion={result.DecisionRegion}, DecisionReason={result.DecisionReason}, FullWhiteRatio={result.FullWhiteRatio:0.000000}, FullInkRatio={result.FullInkRatio:0.000000}, CroppedWhiteRatio={result.CroppedWhiteRatio:0.000000}, CroppedInkRatio={result.CroppedInkRatio:0.000000}, EffectiveInkRatio={result.EffectiveInkRatio:0.000000}, Thresholds=[edgeCropRatio={result.EdgeCropRatio:0.000000}, whiteRgbThreshold={result.WhiteRgbThreshold}, inkRgbThreshold={result.InkRgbThreshold}, minWhiteRatio={result.MinWhiteRatioThreshold:0.000000}, maxInkRatio={result.MaxInkRatioThreshold:0.000000}, backgroundNoiseMinWhiteRatio={result.BackgroundNoiseMinWhiteRatioThreshold:0.000000}, maxEffectiveInkRatio={result.MaxEffectiveInkRatioThreshold:0.000000}, maxEffectiveInkPixels={result.MaxEffectiveInkPixelsThreshold}, maxActiveTiles={result.MaxActiveTilesThreshold}, maxInkPixelsPerTile={result.MaxInkPixelsPerTileThreshold}, minInkPixelsPerActiveTile={_settings.Scanner.BlankPageDetection.MinInkPixelsPerActiveTile}].");
        return result;
    }

    public Task<FileUploadTestOutcome> RunDebugUploadFileAsync(
        string jobId,
        string filePath,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Only the file name is logged, not the full path.
        _logger.Info(
            nameof(AppBootstrapper),
            $"Running debug file upload command. Command=--debug-upload-file, JobId={jobId}, FileName='{Path.GetFileName(filePath)}'.");

        return _fileUploadTestService.ExecuteAsync(jobId, filePath, cancellationToken, "file_upload_test");
    }

    public Task<TestJobFileUploadOutcome> RunDebugCreateJobUploadFileAsync(
        string filePath,
        string? jobName,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        _logger.Info(
            nameof(AppBootstrapper),
            $"Running debug create-job file upload command. Command=--debug-create-job-upload-file, FileName='{Path.GetFileName(filePath)}'.");

        // A null job name is passed on as an empty string.
        return _testJobFileUploadService.ExecuteAsync(jobName ?? string.Empty, filePath, cancellationToken);
    }

    /// <summary>
    /// Shared by the debug upload commands: it builds the request from settings and hands it to the
    /// dispatcher.
    /// </summary>
    private Task<SOLVOTRA.ScannerAgent.Tray.Common.Result<SOLVOTRA.ScannerAgent.Tray.Models.ScanWorkflowOutcome>> RunDebugUploadAsync(
        string commandName,
        string source,
        string jobId,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        var request = CreateDebugScanRequest(jobId, source);

        _logger.Info(
            nameof(AppBootstrapper),
            $"Running debug upload command. Command={commandName}, JobId={jobId}, ScannerAdapter={_scannerAdapter.AdapterVersion}, SimulateScan={_settings.Scanner.SimulateScan}.");

        return _commandDispatcher.DispatchScanAsync(request, cancellationToken);
    }

    /// <summary>
    /// Reads the settings at call time, so each debug request reflects the current scanner
    /// configuration.
    /// </summary>
    private ScanRequest CreateDebugScanRequest(string jobId, string source)
    {
        // Duplex is on only when ScanMode equals "duplex" ignoring case: "Duplex" gives true,
        // while "simplex" or any other value gives false.
        var duplex = string.Equals(
            _settings.Scanner.ScanMode,
            "duplex",
            StringComparison.OrdinalIgnoreCase);

        var request = new ScanRequest
        {
            JobId = jobId,
            FileFormat = _settings.Scanner.PreferredFileFormat,
            Dpi = _settings.Scanner.DefaultDpi,
            ColorMode = _settings.Scanner.ColorMode,
            DuplexEnabled = duplex,
            FeederEnabled = _settings.Scanner.FeederEnabled,
            ScannerId = _settings.Identity.ScannerId,
            Source = source
        };

        _logger.Info(
            nameof(AppBootstrapper),
            $"Scan option resolved duplex={request.DuplexEnabled}, feeder={request.FeederEnabled}, dpi={request.Dpi}, colorMode={request.ColorMode}, fileFormat={request.FileFormat}, source={source}, jobId={jobId}.");
        return request;
    }

    /// <summary>
    /// Calling Dispose more than once is harmless, because later calls return at the flag check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // The runtime is stopped before the components it uses. The adapters and HttpClient are
        // released after every service that calls them.
        _runtime.Dispose();
        _localHttpAgentServer.Dispose();
        _deviceMonitorService.Dispose();
        _serverHealthMonitor.Dispose();
        _pendingUploadRetryService.Dispose();
        _documentUploadClient.Dispose();
        _scannerAdapter.Dispose();
        _sdkScannerAdapter.Dispose();
        _httpClient.Dispose();
    }

    private static string GetAgentVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "0.1.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Must run after _settings and _logger are set, and after the SimulateScan override has been
    /// applied.
    /// </summary>
    private IScannerAdapter CreateScannerAdapter()
    {
        return _settings.Scanner.SimulateScan
            ? new StubScannerAdapter(_settings.Scanner, _logger)
            : new SolvotraTwainSdkAdapter(_settings.Scanner, _logger, _paths.TwainNativeLogsDirectory);
    }
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}

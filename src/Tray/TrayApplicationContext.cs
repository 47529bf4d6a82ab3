using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Forms;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Tray;

/// <summary>
/// The tray icon and its menu. The icon and tooltip follow the status summary; each menu item opens
/// its form or runs its action and shows the outcome in a message box. Exiting ends
/// Application.Run; the bootstrapper disposes the runtime afterwards.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    // NotifyIcon.Text throws beyond 63 characters on .NET Framework.
    private const int MaxToolTipLength = 63;

    private readonly ScannerAgentRuntime _runtime;
    private readonly AgentStatusStore _statusStore;
    private readonly AppSettings _settings;
    private readonly AppSettingsLoader _settingsLoader;
    private readonly ProtectedSecretStore _secretStore;
    private readonly FileLogger _logger;
    private readonly AppPaths _paths;
    private readonly DiagnosticBundleService _diagnosticBundleService;
    private readonly ScannerTestService _scannerTestService;
    private readonly FileUploadTestService _fileUploadTestService;
    private readonly TestJobFileUploadService _testJobFileUploadService;
    private readonly AgentCommandDispatcher _commandDispatcher;
    private readonly ScanWorkflowService _sdkScanWorkflowService;
    /// <summary>
    /// The dispatcher's workflow keeps the adapter chosen at start, so this tells whether that
    /// adapter is the stub.
    /// </summary>
    private readonly bool _simulateScanAtStart;
    /// <summary>
    /// A hidden window on the UI thread: its handle is the scanner's parent window, and scans
    /// started from other threads are marshalled through it onto the UI message loop.
    /// </summary>
    private readonly Control _messageWindow;
    private readonly ContextMenuStrip _menu;
    private readonly NotifyIcon _notifyIcon;
    private StatusForm? _statusForm;

    public TrayApplicationContext(
        ScannerAgentRuntime runtime,
        AgentStatusStore statusStore,
        AppSettings settings,
        AppSettingsLoader settingsLoader,
        ProtectedSecretStore secretStore,
        FileLogger logger,
        AppPaths paths,
        DiagnosticBundleService diagnosticBundleService,
        ScannerTestService scannerTestService,
        FileUploadTestService fileUploadTestService,
        TestJobFileUploadService testJobFileUploadService,
        AgentCommandDispatcher commandDispatcher,
        ScanWorkflowService sdkScanWorkflowService)
    {
        _runtime = runtime;
        _statusStore = statusStore;
        _settings = settings;
        _settingsLoader = settingsLoader;
        _secretStore = secretStore;
        _logger = logger;
        _paths = paths;
        _diagnosticBundleService = diagnosticBundleService;
        _scannerTestService = scannerTestService;
        _fileUploadTestService = fileUploadTestService;
        _testJobFileUploadService = testJobFileUploadService;
        _commandDispatcher = commandDispatcher;
        _sdkScanWorkflowService = sdkScanWorkflowService;
        _simulateScanAtStart = settings.Scanner.SimulateScan;

        _messageWindow = new Control();
        // Reading Handle creates the window on this (the UI) thread.
        _commandDispatcher.ConfigureScanMessageContext(_messageWindow.Handle, RunScanOnMessageLoopAsync);

        _menu = new ContextMenuStrip();
        AddMenuItem("상태 보기", ShowStatus);
        AddMenuItem("문서 스캔 및 업로드", ScanAndUploadAsync);
        AddMenuItem("스캐너 테스트", RunScannerTestAsync);
        AddMenuItem("파일 업로드", UploadFileAsync);
        AddMenuItem("업로드 테스트", RunTestJobFileUploadAsync);
        AddMenuItem("설정", ShowSettings);
        _menu.Items.Add(new ToolStripSeparator());
        AddMenuItem("진단 파일 만들기", CreateDiagnosticBundleAsync);
        AddMenuItem("보류 문서 재전송", ResendPendingUploadsAsync);
        AddMenuItem("스캐너 상태 다시 확인", RecheckScannerAsync);
        AddMenuItem("서버 연결 상태 확인", CheckServerAsync);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("종료", null, (_, _) => Exit());

        _notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = _menu,
            Visible = true
        };
        ApplySnapshot(_statusStore.GetSnapshot());
        _statusStore.SnapshotChanged += OnSnapshotChanged;

        _runtime.Start();
        _logger.Info(nameof(TrayApplicationContext), $"Tray started. SimulateScan={_simulateScanAtStart}, LogsDirectory='{_paths.LogsDirectory}'.");
    }

    protected override void ExitThreadCore()
    {
        _logger.Info(nameof(TrayApplicationContext), "Tray exit requested.");
        // Hidden first, so the icon does not linger in the tray while cleanup runs.
        _notifyIcon.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _statusStore.SnapshotChanged -= OnSnapshotChanged;
            _notifyIcon.Dispose();
            _menu.Dispose();
            _messageWindow.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// A dialog or message box still open runs its own message loop, which would swallow the end of
    /// the tray loop (seen under Mono), so each open form is closed first and ExitThread waits
    /// until those loops have unwound.
    /// </summary>
    private void Exit()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            form.Close();
        }

        _messageWindow.BeginInvoke(new Action(ExitThread));
    }

    private void AddMenuItem(string text, Action action)
    {
        _menu.Items.Add(text, null, (_, _) => action());
    }

    private void AddMenuItem(string text, Func<Task<ActionOutcome?>> action)
    {
        _menu.Items.Add(text, null, async (_, _) => await RunActionAsync(text, action));
    }

    /// <summary>
    /// A null outcome means the user cancelled, so nothing is shown.
    /// </summary>
    private async Task RunActionAsync(string title, Func<Task<ActionOutcome?>> action)
    {
        try
        {
            var outcome = await action();
            if (outcome is not null)
            {
                MessageBox.Show(
                    outcome.Message,
                    title,
                    MessageBoxButtons.OK,
                    outcome.IsSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }
        catch (Exception exception)
        {
            _logger.Error(nameof(TrayApplicationContext), $"Tray action failed. Action={title}.", exception);
            MessageBox.Show(
                $"{title} 중 오류가 발생했습니다.{Environment.NewLine}{exception.Message}{Environment.NewLine}로그 폴더: {_paths.LogsDirectory}",
                title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void OnSnapshotChanged(object? sender, AgentStatusSnapshot snapshot)
    {
        if (_messageWindow.IsDisposed)
        {
            return;
        }

        // The store raises the event on whichever thread changed it. A window disposed meanwhile on
        // the UI thread leaves nothing to update.
        if (_messageWindow.InvokeRequired)
        {
            try
            {
                _messageWindow.BeginInvoke(new Action(() => ApplySnapshot(snapshot)));
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        ApplySnapshot(snapshot);
    }

    private void ApplySnapshot(AgentStatusSnapshot snapshot)
    {
        _notifyIcon.Icon = snapshot.TraySummaryState switch
        {
            TraySummaryState.ERROR => SystemIcons.Error,
            TraySummaryState.WARNING => SystemIcons.Warning,
            TraySummaryState.WORKING => SystemIcons.Information,
            _ => SystemIcons.Application
        };

        var toolTip = $"{UserDisplayText.ToDisplay(snapshot.TraySummaryState)}: {snapshot.SummaryReasonMessage}";
        _notifyIcon.Text = toolTip.Length <= MaxToolTipLength ? toolTip : toolTip[..(MaxToolTipLength - 1)] + "…";
    }

    /// <summary>
    /// Starts the scan workflow on the UI thread, so the scanner's window messages are pumped by
    /// Application.Run, and hands its task back to the calling thread.
    /// </summary>
    private Task<Result<ScanWorkflowOutcome>> RunScanOnMessageLoopAsync(
        Func<Task<Result<ScanWorkflowOutcome>>> scanWorkflow,
        CancellationToken cancellationToken)
    {
        return _messageWindow.InvokeRequired
            ? (Task<Result<ScanWorkflowOutcome>>)_messageWindow.Invoke(scanWorkflow)
            : scanWorkflow();
    }

    /// <summary>
    /// Modeless and single: it refreshes itself on every change, so it may stay open while other
    /// items run, and 종료 is not held up by a dialog loop.
    /// </summary>
    private void ShowStatus()
    {
        if (_statusForm is null || _statusForm.IsDisposed)
        {
            _statusForm = new StatusForm(_statusStore);
            _statusForm.Show();
            return;
        }

        _statusForm.Activate();
    }

    private async Task<ActionOutcome?> ScanAndUploadAsync()
    {
        ScanRequest request;
        using (var form = new ScanJobForm(_settings))
        {
            if (form.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            request = form.GetScanRequest();
        }

        // When 설정 has switched simulation off since start, the dispatcher's workflow still holds
        // the stub adapter, so the scan goes through the SDK workflow instead.
        var result = _simulateScanAtStart && !_settings.Scanner.SimulateScan
            ? await _sdkScanWorkflowService.ExecuteAsync(request with { ParentWindowHandle = _messageWindow.Handle }, CancellationToken.None)
            : await _commandDispatcher.DispatchScanAsync(request, CancellationToken.None);
        if (!result.IsSuccess || result.Value is null)
        {
            return new ActionOutcome(false, $"스캔 및 업로드에 실패했습니다.{Environment.NewLine}{result.ErrorCode}: {result.ErrorMessage}");
        }

        var outcome = result.Value;
        return new ActionOutcome(
            true,
            $"{outcome.Message}{Environment.NewLine}작업 ID: {outcome.JobId}{Environment.NewLine}업로드 상태: {UserDisplayText.ToDisplay(outcome.UploadState)}");
    }

    private async Task<ActionOutcome?> RunScannerTestAsync()
    {
        ScanRequest request;
        using (var form = new ScannerTestForm(_settings))
        {
            if (form.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            request = form.GetScanRequest() with { ParentWindowHandle = _messageWindow.Handle };
        }

        var outcome = await _scannerTestService.ExecuteAsync(request, CancellationToken.None);
        if (!outcome.IsSuccess)
        {
            return new ActionOutcome(
                false,
                $"스캐너 테스트에 실패했습니다.{Environment.NewLine}{outcome.ErrorCode}: {outcome.ErrorMessage}{Environment.NewLine}저장 폴더: {outcome.OutputDirectory}");
        }

        return new ActionOutcome(
            true,
            $"스캐너 테스트가 완료되었습니다.{Environment.NewLine}장치: {outcome.DeviceName}{Environment.NewLine}생성 파일: {outcome.GeneratedFileCount}개 (빈 페이지 {outcome.BlankPageCount}개){Environment.NewLine}저장 폴더: {outcome.OutputDirectory}");
    }

    private async Task<ActionOutcome?> UploadFileAsync()
    {
        string jobId;
        string filePath;
        using (var form = new FileUploadTestForm())
        {
            if (form.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            jobId = form.JobId;
            filePath = form.FilePath;
        }

        var outcome = await _fileUploadTestService.ExecuteAsync(jobId, filePath, CancellationToken.None);
        return new ActionOutcome(outcome.IsSuccess, DescribeUpload(outcome));
    }

    private async Task<ActionOutcome?> RunTestJobFileUploadAsync()
    {
        string jobName;
        string filePath;
        using (var form = new TestJobFileUploadForm())
        {
            if (form.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            jobName = form.JobName;
            filePath = form.FilePath;
        }

        var outcome = await _testJobFileUploadService.ExecuteAsync(jobName, filePath, CancellationToken.None);
        var message = outcome.JobCreated
            ? $"작업 생성: {outcome.JobName} ({outcome.JobId}){Environment.NewLine}{DescribeUpload(outcome.UploadOutcome)}"
            : $"작업을 생성하지 못했습니다.{Environment.NewLine}{outcome.ErrorCode}: {outcome.ErrorMessage ?? outcome.Message}";
        return new ActionOutcome(outcome.IsSuccess, message);
    }

    private void ShowSettings()
    {
        using var form = new SettingsForm(_settings, _settingsLoader, _secretStore, _logger);
        // The form shows its own save result; only a completed save changes the identity.
        if (form.ShowDialog() == DialogResult.OK)
        {
            _statusStore.SetScannerIdentity(_settings.Identity.ScannerId, _settings.Scanner.PreferredDeviceName);
        }
    }

    private async Task<ActionOutcome?> CreateDiagnosticBundleAsync()
    {
        var bundlePath = await Task.Run(_diagnosticBundleService.CreateBundle);
        return new ActionOutcome(true, $"진단 파일을 만들었습니다.{Environment.NewLine}{bundlePath}");
    }

    private async Task<ActionOutcome?> ResendPendingUploadsAsync()
    {
        await _runtime.RetryPendingUploadsAsync(CancellationToken.None);
        var snapshot = _statusStore.GetSnapshot();
        return new ActionOutcome(
            snapshot.PendingUploadCount == 0,
            $"보류 문서 재전송을 마쳤습니다.{Environment.NewLine}남은 보류 문서: {snapshot.PendingUploadCount}건{Environment.NewLine}업로드 상태: {UserDisplayText.ToDisplay(snapshot.UploadState)}");
    }

    private async Task<ActionOutcome?> RecheckScannerAsync()
    {
        await _runtime.RecheckScannerAsync(CancellationToken.None);
        var snapshot = _statusStore.GetSnapshot();
        return new ActionOutcome(
            snapshot.DeviceState is DeviceState.READY or DeviceState.BUSY,
            $"장치 상태: {UserDisplayText.ToDisplay(snapshot.DeviceState)}{Environment.NewLine}{snapshot.LastMessage}");
    }

    private async Task<ActionOutcome?> CheckServerAsync()
    {
        await _runtime.CheckServerAsync(CancellationToken.None);
        var snapshot = _statusStore.GetSnapshot();
        return new ActionOutcome(
            snapshot.ServerConnectivityState == ServerConnectivityState.ONLINE,
            $"서버 상태: {UserDisplayText.ToDisplay(snapshot.ServerConnectivityState)}{Environment.NewLine}{snapshot.LastMessage}");
    }

    private static string DescribeUpload(FileUploadTestOutcome outcome)
    {
        var result = outcome.IsSuccess
            ? outcome.Message
            : $"{outcome.ErrorCode}: {outcome.ErrorMessage ?? outcome.Message}";
        return $"{result}{Environment.NewLine}파일: {outcome.OriginalFileName}{Environment.NewLine}업로드 상태: {UserDisplayText.ToDisplay(outcome.UploadState)}{Environment.NewLine}보류 등록: {(outcome.PendingRegistered ? "예" : "아니요")}";
    }

    private sealed record ActionOutcome(bool IsSuccess, string Message);
}

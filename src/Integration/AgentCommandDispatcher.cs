/*
 * Validates and normalizes a ScanRequest, fills in a default parent window handle, logs the
 * request, and starts ScanWorkflowService.ExecuteAsync. If an invoker has been registered through
 * ConfigureScanMessageContext, the workflow is handed to it, which lets the scan run in the
 * context the invoker chooses, such as a UI message loop. If no invoker is registered,
 * ExecuteAsync is called directly on the caller's thread. Validation errors never throw to the
 * caller: they come back as a completed failed Result with code "validation".
 */
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Scanner;
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Integration;

internal sealed class AgentCommandDispatcher
{
    private readonly ScanWorkflowService _scanWorkflowService;
    private readonly FileLogger _logger;
    /// <summary>
    /// Zero until ConfigureScanMessageContext runs, and while zero no handle is filled in.
    /// </summary>
    private nint _defaultParentWindowHandle;
    /// <summary>
    /// Receives a factory rather than a started task, so the invoker decides where and when
    /// ExecuteAsync begins.
    /// </summary>
    private Func<Func<Task<Result<ScanWorkflowOutcome>>>, CancellationToken, Task<Result<ScanWorkflowOutcome>>>? _scanWorkflowInvoker;

    public AgentCommandDispatcher(
        ScanWorkflowService scanWorkflowService,
        FileLogger logger)
    {
        _scanWorkflowService = scanWorkflowService;
        _logger = logger;
    }

    /// <summary>
    /// Must be called before dispatching for the invoker and default handle to take effect; a later
    /// call replaces both values.
    /// </summary>
    public void ConfigureScanMessageContext(
        nint defaultParentWindowHandle,
        Func<Func<Task<Result<ScanWorkflowOutcome>>>, CancellationToken, Task<Result<ScanWorkflowOutcome>>> scanWorkflowInvoker)
    {
        _defaultParentWindowHandle = defaultParentWindowHandle;
        _scanWorkflowInvoker = scanWorkflowInvoker;
        _logger.Info(nameof(AgentCommandDispatcher), $"Scan message context configured. DefaultParentWindowHandle={defaultParentWindowHandle}, UiMessageLoopInvoker=True.");
    }

    public Task<Result<ScanWorkflowOutcome>> DispatchScanAsync(
        ScanRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            var normalizedRequest = Normalize(request);
            // A handle the caller supplied always takes priority; the default is used only when
            // the request carries IntPtr.Zero.
            if (normalizedRequest.ParentWindowHandle == IntPtr.Zero && _defaultParentWindowHandle != IntPtr.Zero)
            {
                normalizedRequest = normalizedRequest with
                {
                    ParentWindowHandle = _defaultParentWindowHandle
                };
            }

            // The field is read once, so the log line and the branch below see the same invoker
            // even if ConfigureScanMessageContext runs at the same time.
            var invoker = _scanWorkflowInvoker;
            _logger.Info(
                nameof(AgentCommandDispatcher),
                $"Scan request received. Source={normalizedRequest.Source}, JobId={normalizedRequest.JobId}, FileFormat={normalizedRequest.FileFormat}, Dpi={normalizedRequest.Dpi}, ColorMode={normalizedRequest.ColorMode}, Duplex={normalizedRequest.DuplexEnabled}, Feeder={normalizedRequest.FeederEnabled}, ScannerId={normalizedRequest.ScannerId ?? "(default)"}, ParentWindowHandle={normalizedRequest.ParentWindowHandle}, UiMessageLoopInvoker={invoker is not null}.");

            return invoker is null
                ? _scanWorkflowService.ExecuteAsync(normalizedRequest, cancellationToken)
                : invoker(() => _scanWorkflowService.ExecuteAsync(normalizedRequest, cancellationToken), cancellationToken);
        }
        catch (ArgumentException exception)
        {
            _logger.Warn(nameof(AgentCommandDispatcher), $"Scan request validation failed: {exception.Message}");
            // Any ArgumentException raised before the task is returned, including those from
            // Normalize, becomes a completed task with a "validation" failure and the exception
            // message.
            return Task.FromResult(Result<ScanWorkflowOutcome>.Failure("validation", exception.Message));
        }
    }

    /// <summary>
    /// Checks run in this order: job ID, format, color mode, then DPI. The first one that fails
    /// decides the error message.
    /// </summary>
    private static ScanRequest Normalize(ScanRequest request)
    {
        var jobId = Guard.NotNullOrWhiteSpace(request.JobId, nameof(request.JobId));
        if (!UserDisplayText.TryNormalizeSinglePageFileFormat(request.FileFormat, out var fileFormat))
        {
            throw new ArgumentException("지원하지 않는 저장 형식입니다. TIF, PNG, BMP, PDF, JPG만 사용할 수 있습니다.");
        }

        if (!UserDisplayText.TryNormalizeColorMode(request.ColorMode, out var colorMode))
        {
            throw new ArgumentException("지원하지 않는 컬러 모드입니다. color, gray, bw만 사용할 수 있습니다.");
        }

        // Rejects zero and negative values only; 1 passes, and there is no upper limit here.
        if (request.Dpi <= 0)
        {
            throw new ArgumentException("해상도(DPI)는 1보다 큰 값이어야 합니다.");
        }

        // Returns a copy and leaves the caller's record unchanged. A blank ScannerId becomes null,
        // and a blank Source becomes "external", so a request from the tray form keeps
        // "tray_manual".
        return request with
        {
            JobId = jobId,
            FileFormat = fileFormat,
            ColorMode = colorMode,
            ScannerId = string.IsNullOrWhiteSpace(request.ScannerId) ? null : request.ScannerId.Trim(),
            Source = string.IsNullOrWhiteSpace(request.Source) ? "external" : request.Source.Trim()
        };
    }
}

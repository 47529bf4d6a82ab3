/*
 * Immutable records carry scanner data: the outcome of trying to open a scanner, the settings for
 * one scan job, and a description of a device. They hold no logic, and every string property
 * except ScannerId defaults to a non-null value.
 */
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// Keeps the requested, current, selected and actually opened names side by side with the raw TWAIN
/// codes and state, so a mismatch or failed stage can be traced.
/// </summary>
internal sealed record ScannerOpenCheckResult
{
    public bool IsSuccess { get; init; }
    public string PreferredDeviceName { get; init; } = string.Empty;
    public string RequestedDataSourceName { get; init; } = string.Empty;
    public string CurrentDataSourceName { get; init; } = string.Empty;
    public string SelectedDeviceName { get; init; } = string.Empty;
    public string ActualOpenedDeviceName { get; init; } = string.Empty;
    public bool SetDataSourceNameSucceeded { get; init; }
    public int ResultCode { get; init; }
    public int ConditionCode { get; init; }
    public int TwainState { get; init; }
    public bool DsmLoaded { get; init; }
    public bool DsmOpen { get; init; }
    public string FailureStage { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

internal sealed record ScannerExecutionRequest
{
    public string JobId { get; init; } = string.Empty;
    public string OutputFilePath { get; init; } = string.Empty;
    public nint ParentWindowHandle { get; init; }
    public string FileFormat { get; init; } = "pdf";
    /// <summary>
    /// Unless overridden, a job scans to PDF at 300 dpi in color, with the feeder on and duplex
    /// off.
    /// </summary>
    public int Dpi { get; init; } = 300;
    public string ColorMode { get; init; } = "color";
    public bool DuplexEnabled { get; init; }
    public bool FeederEnabled { get; init; } = true;
    /// <summary>
    /// This is the only nullable string, so "no scanner chosen" stays distinct from an empty id.
    /// </summary>
    public string? ScannerId { get; init; }
    public string ScanSessionId { get; init; } = string.Empty;
    public IRawDibFrameSink? RawDibFrameSink { get; init; }
    public ScanPerformanceTrace? PerformanceTrace { get; init; }
}

internal sealed record ScannerDeviceInfo
{
    /// <summary>
    /// With these defaults, a record built without an id or name describes the stub test scanner
    /// rather than a blank device.
    /// </summary>
    public string DeviceId { get; init; } = "stub-scanner";
    public string DeviceName { get; init; } = "SOLVOTRA 테스트 스캐너";
    public DeviceState DeviceState { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
    public int TwainState { get; init; }
    public int ConditionCode { get; init; }
    public bool IsSimulated { get; init; }
}

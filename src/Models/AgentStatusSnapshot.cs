/*
 * Holds one immutable, point-in-time view of the scanner agent's health for the tray, covering
 * runtime, device, server, scan-job and upload states alongside the latest success, probe and
 * open-failure details. As a record with init-only properties, it compares by value and can only
 * be filled at construction or copied with changes through a with-expression.
 */
using System;

namespace SOLVOTRA.ScannerAgent.Tray.Models;

internal sealed record AgentStatusSnapshot
{
    public string AgentVersion { get; init; } = "0.1.0";

    public string AgentId { get; init; } = string.Empty;

    public string ScannerId { get; init; } = string.Empty;

    public AgentRuntimeState RuntimeState { get; init; }

    public DeviceState DeviceState { get; init; }

    public ServerConnectivityState ServerConnectivityState { get; init; }

    public ScanJobState ScanJobState { get; init; }

    public UploadState UploadState { get; init; }

    /// <summary>
    /// Until a real evaluation is supplied, the summary is WARNING with reason STARTING, matching
    /// the default message and recommended-action strings below.
    /// </summary>
    public TraySummaryState TraySummaryState { get; init; } = TraySummaryState.WARNING;

    public TraySummaryReason TraySummaryReason { get; init; } = TraySummaryReason.STARTING;

    public string SummaryReasonMessage { get; init; } = "상태를 확인하는 중입니다.";

    public string RecommendedAction { get; init; } = "잠시 후 상태 보기를 다시 확인하세요.";

    public string DeviceName { get; init; } = "Unknown";

    public string PreferredDeviceName { get; init; } = string.Empty;

    public string AdapterVersion { get; init; } = "stub";

    public string? ActiveJobId { get; init; }

    public int PendingUploadCount { get; init; }

    public string? LastMessage { get; init; }

    /// <summary>
    /// Uses the clock at construction when no value is given; a with-expression copies the old
    /// time, so it is not refreshed unless set explicitly.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? LastSuccessfulHealthCheckAtUtc { get; init; }

    public DateTimeOffset? LastSuccessfulUploadAtUtc { get; init; }

    public DateTimeOffset? LastSuccessfulScanAtUtc { get; init; }

    public string? LastSuccessfulDeviceName { get; init; }

    public DateTimeOffset? LastSuccessfulOpenAtUtc { get; init; }

    public string? LastSuccessfulOpenDeviceName { get; init; }

    public string? LastActualDataSourceName { get; init; }

    /// <summary>
    /// Enum properties without an initializer hold their enum's zero value.
    /// </summary>
    public DeviceState LastKnownDeviceState { get; init; }

    public string? LastKnownDeviceName { get; init; }

    public DateTimeOffset? LastDeviceProbeAtUtc { get; init; }

    public DeviceState LastProbeDeviceState { get; init; }

    public string? LastProbeDeviceName { get; init; }

    public string? LastProbeMessage { get; init; }

    public bool LastProbeAuthoritative { get; init; }

    public DateTimeOffset? LastDeviceErrorAtUtc { get; init; }

    public string? LastOpenFailureStage { get; init; }

    /// <summary>
    /// Null means no code was recorded, which is distinct from a code of 0.
    /// </summary>
    public int? LastOpenResultCode { get; init; }

    public int? LastOpenConditionCode { get; init; }
}

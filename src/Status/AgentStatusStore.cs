/*
 * Keeps the tray agent's current status as one snapshot and replaces it whole, under a lock,
 * whenever runtime, scanner, server, scan-job, upload or identity details change. Each public
 * setter passes a with-expression transform to Update, which stamps the update time and recomputes
 * the tray summary. Except after SetRuntimeState and SetFault, it also re-derives the runtime
 * state. It then stores the result and raises SnapshotChanged outside the lock. ResolveSummary
 * picks the first matching condition in a fixed priority: runtime fault, scanner error, permanent
 * upload failure, server problems, pending work, scanner warnings, in-progress work, and otherwise
 * ready.
 */
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;

namespace SOLVOTRA.ScannerAgent.Tray.Status;

/// <summary>
/// Readers get state only through GetSnapshot or SnapshotChanged, and every change goes through
/// Update, so the summary fields always match the state fields once the first update has run.
/// </summary>
internal sealed class AgentStatusStore
{
    /// <summary>
    /// Guards reads and replacements of _snapshot; the event is raised after the lock is released,
    /// so handlers run without holding it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Never changed in place; each update builds a new value with a with-expression and swaps the
    /// reference.
    /// </summary>
    private AgentStatusSnapshot _snapshot;

    public AgentStatusStore(string agentVersion, string agentId, string scannerId, string preferredDeviceName)
    {
        // Built directly rather than through Update, so no summary is derived and no event fires
        // here. The tray summary state and reason keep their default values until the first setter
        // runs, while the message fields hold startup placeholder texts.
        _snapshot = new AgentStatusSnapshot
        {
            AgentVersion = agentVersion,
            AgentId = agentId,
            ScannerId = scannerId,
            PreferredDeviceName = preferredDeviceName,
            LastMessage = "에이전트가 준비되었습니다.",
            SummaryReasonMessage = "에이전트가 시작 준비 중입니다.",
            RecommendedAction = "잠시 후 상태 보기를 다시 확인하세요.",
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }

    public event EventHandler<AgentStatusSnapshot>? SnapshotChanged;

    /// <summary>
    /// Taking the lock ensures the caller sees the most recently stored reference, not a stale one.
    /// </summary>
    public AgentStatusSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return _snapshot;
        }
    }

    /// <summary>
    /// deriveRuntimeState is false so the state given here is kept as is; only the summary is
    /// recomputed. A null message keeps the previous LastMessage.
    /// </summary>
    public void SetRuntimeState(AgentRuntimeState state, string? message)
    {
        Update(snapshot => snapshot with
        {
            RuntimeState = state,
            LastMessage = message ?? snapshot.LastMessage
        }, deriveRuntimeState: false);
    }

    /// <summary>
    /// Because DeriveRuntimeAndSummary returns early for FAULTED, later device or server updates
    /// leave the agent faulted until SetRuntimeState sets another state.
    /// </summary>
    public void SetFault(string message)
    {
        Update(snapshot => snapshot with
        {
            RuntimeState = AgentRuntimeState.FAULTED,
            LastMessage = message
        }, deriveRuntimeState: false);
    }

    /// <summary>
    /// A blank device name or adapter version keeps the old value. READY or BUSY also updates the
    /// last-known device fields. ERROR stamps LastDeviceErrorAtUtc, so an earlier successful open
    /// or scan no longer counts in HasSuccessfulDeviceUseAfterLastDeviceError.
    /// </summary>
    public void SetDeviceState(DeviceState state, string? deviceName, string? adapterVersion, string? message)
    {
        Update(snapshot => snapshot with
        {
            DeviceState = state,
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? snapshot.DeviceName : deviceName,
            AdapterVersion = string.IsNullOrWhiteSpace(adapterVersion) ? snapshot.AdapterVersion : adapterVersion,
            LastMessage = message ?? snapshot.LastMessage,
            LastKnownDeviceState = state is DeviceState.READY or DeviceState.BUSY ? state : snapshot.LastKnownDeviceState,
            LastKnownDeviceName = state is DeviceState.READY or DeviceState.BUSY
                ? (string.IsNullOrWhiteSpace(deviceName) ? snapshot.DeviceName : deviceName)
                : snapshot.LastKnownDeviceName,
            LastDeviceErrorAtUtc = state == DeviceState.ERROR ? DateTimeOffset.UtcNow : snapshot.LastDeviceErrorAtUtc
        }, deriveRuntimeState: true);
    }

    /// <summary>
    /// Stores the raw probe result in the LastProbe fields but may publish a softened DeviceState,
    /// name and message, depending on any open failure on record, whether the probe is
    /// authoritative, and recent successful use.
    /// </summary>
    public void SetDeviceProbeResult(
        DeviceState probeState,
        string? deviceName,
        string? adapterVersion,
        string? message,
        string? preferredDeviceName,
        bool isAuthoritative)
    {
        Update(snapshot =>
        {
            var resolvedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? snapshot.DeviceName : deviceName;
            // Evaluated against the snapshot before this probe, so an ERROR reported by this probe
            // cannot affect its own decision.
            var hasSuccessfulDeviceUseAfterProbeError = HasSuccessfulDeviceUseAfterLastDeviceError(snapshot);
            // Example: after MarkScannerOpenFailed leaves DeviceState ERROR with stage "OpenDS", a
            // non-authoritative probe reporting NOT_DETECTED keeps ERROR, the old device name and
            // the old message, so the open failure stays visible. An authoritative probe replaces
            // it.
            var preserveOpenErrorOnNonAuthoritativeProbe =
                snapshot.DeviceState == DeviceState.ERROR
                && !string.IsNullOrWhiteSpace(snapshot.LastOpenFailureStage)
                && !isAuthoritative
                && probeState is DeviceState.NOT_DETECTED or DeviceState.UNKNOWN or DeviceState.LAST_KNOWN_READY;
            // Only UNKNOWN or NOT_DETECTED from a non-authoritative probe qualify, and only if an
            // open or scan succeeded after the last recorded device error. A probe that itself
            // reports LAST_KNOWN_READY passes through unchanged.
            var hasUsableLastKnownDevice =
                !preserveOpenErrorOnNonAuthoritativeProbe
                && !isAuthoritative
                && probeState is DeviceState.UNKNOWN or DeviceState.NOT_DETECTED
                && hasSuccessfulDeviceUseAfterProbeError;

            // Preserving an open error takes precedence over falling back to last known ready;
            // otherwise the probe's own state is published.
            var publishedDeviceState =
                preserveOpenErrorOnNonAuthoritativeProbe ? DeviceState.ERROR :
                hasUsableLastKnownDevice ? DeviceState.LAST_KNOWN_READY :
                probeState;
            // On fallback, the name of the last successful scan is preferred, then the last known
            // device, then the probe's name.
            var publishedDeviceName =
                hasUsableLastKnownDevice ? (snapshot.LastSuccessfulDeviceName ?? snapshot.LastKnownDeviceName ?? resolvedDeviceName) :
                preserveOpenErrorOnNonAuthoritativeProbe ? snapshot.DeviceName :
                resolvedDeviceName;
            // A fallback replaces the probe message with a fixed explanatory text; a null probe
            // message keeps the previous one.
            var publishedMessage =
                preserveOpenErrorOnNonAuthoritativeProbe ? snapshot.LastMessage :
                hasUsableLastKnownDevice ? "자동 장치 감지는 실패했지만 최근 스캐너 Open 또는 스캔은 정상 완료되었습니다." :
                message ?? snapshot.LastMessage;

            // The LastProbe fields and probe time are always overwritten. Last-known fields follow
            // the published state, but the error time follows the raw probeState.
            return snapshot with
            {
                DeviceState = publishedDeviceState,
                DeviceName = publishedDeviceName,
                PreferredDeviceName = string.IsNullOrWhiteSpace(preferredDeviceName) ? snapshot.PreferredDeviceName : preferredDeviceName,
                AdapterVersion = string.IsNullOrWhiteSpace(adapterVersion) ? snapshot.AdapterVersion : adapterVersion,
                LastMessage = publishedMessage,
                LastDeviceProbeAtUtc = DateTimeOffset.UtcNow,
                LastProbeDeviceState = probeState,
                LastProbeDeviceName = resolvedDeviceName,
                LastProbeMessage = message,
                LastProbeAuthoritative = isAuthoritative,
                LastKnownDeviceState = publishedDeviceState is DeviceState.READY or DeviceState.BUSY
                    ? publishedDeviceState
                    : snapshot.LastKnownDeviceState,
                LastKnownDeviceName = publishedDeviceState is DeviceState.READY or DeviceState.BUSY
                    ? publishedDeviceName
                    : snapshot.LastKnownDeviceName,
                LastDeviceErrorAtUtc = probeState == DeviceState.ERROR ? DateTimeOffset.UtcNow : snapshot.LastDeviceErrorAtUtc
            };
        }, deriveRuntimeState: true);
    }

    /// <summary>
    /// Marks the scanner READY and clears LastOpenFailureStage, so the summary stops reporting an
    /// open failure. LastDeviceErrorAtUtc is left alone, but the new success time is later than it.
    /// </summary>
    public void MarkScanSucceeded(string? deviceName, string? adapterVersion, string? message)
    {
        Update(snapshot =>
        {
            // With no name given, the last known device is preferred over the current DeviceName;
            // the result is null if both are null.
            var resolvedDeviceName = string.IsNullOrWhiteSpace(deviceName) ? (snapshot.LastKnownDeviceName ?? snapshot.DeviceName) : deviceName;

            return snapshot with
            {
                DeviceState = DeviceState.READY,
                DeviceName = resolvedDeviceName,
                AdapterVersion = string.IsNullOrWhiteSpace(adapterVersion) ? snapshot.AdapterVersion : adapterVersion,
                LastMessage = message ?? "스캔이 정상 완료되었습니다.",
                LastSuccessfulScanAtUtc = DateTimeOffset.UtcNow,
                LastSuccessfulDeviceName = resolvedDeviceName,
                LastKnownDeviceState = DeviceState.READY,
                LastKnownDeviceName = resolvedDeviceName,
                LastOpenFailureStage = null
            };
        }, deriveRuntimeState: true);
    }

    /// <summary>
    /// Records a verified open: READY state, success time and name, the open codes, and the actual
    /// data source when one is reported. It clears any recorded failure stage.
    /// </summary>
    public void MarkScannerOpenSucceeded(ScannerOpenCheckResult openResult, string? adapterVersion, string? message)
    {
        Update(snapshot =>
        {
            // The actually opened device wins over the selected one when both are present.
            var resolvedDeviceName = string.IsNullOrWhiteSpace(openResult.ActualOpenedDeviceName)
                ? openResult.SelectedDeviceName
                : openResult.ActualOpenedDeviceName;

            // Only DeviceName falls back to the previous value when resolvedDeviceName is blank;
            // the other name fields take resolvedDeviceName as is.
            return snapshot with
            {
                DeviceState = DeviceState.READY,
                DeviceName = string.IsNullOrWhiteSpace(resolvedDeviceName) ? snapshot.DeviceName : resolvedDeviceName,
                PreferredDeviceName = string.IsNullOrWhiteSpace(openResult.PreferredDeviceName) ? snapshot.PreferredDeviceName : openResult.PreferredDeviceName,
                AdapterVersion = string.IsNullOrWhiteSpace(adapterVersion) ? snapshot.AdapterVersion : adapterVersion,
                LastMessage = message ?? "스캐너 Open 검증이 완료되었습니다.",
                LastSuccessfulOpenAtUtc = DateTimeOffset.UtcNow,
                LastSuccessfulOpenDeviceName = resolvedDeviceName,
                LastActualDataSourceName = string.IsNullOrWhiteSpace(openResult.CurrentDataSourceName)
                    ? snapshot.LastActualDataSourceName
                    : openResult.CurrentDataSourceName,
                LastKnownDeviceState = DeviceState.READY,
                LastKnownDeviceName = resolvedDeviceName,
                LastOpenFailureStage = null,
                LastOpenResultCode = openResult.ResultCode,
                LastOpenConditionCode = openResult.ConditionCode
            };
        }, deriveRuntimeState: true);
    }

    /// <summary>
    /// Sets ERROR and stamps LastDeviceErrorAtUtc, which makes earlier successes no longer count.
    /// The recorded failure stage makes ResolveSummary report SCANNER_OPEN_FAILED and makes
    /// non-authoritative probes keep the error.
    /// </summary>
    public void MarkScannerOpenFailed(ScannerOpenCheckResult openResult, string? adapterVersion, string? message)
    {
        Update(snapshot =>
        {
            // Name fallback order: actually opened device, then selected device, then the current
            // DeviceName.
            var resolvedDeviceName = string.IsNullOrWhiteSpace(openResult.ActualOpenedDeviceName)
                ? (string.IsNullOrWhiteSpace(openResult.SelectedDeviceName) ? snapshot.DeviceName : openResult.SelectedDeviceName)
                : openResult.ActualOpenedDeviceName;

            return snapshot with
            {
                DeviceState = DeviceState.ERROR,
                DeviceName = resolvedDeviceName,
                PreferredDeviceName = string.IsNullOrWhiteSpace(openResult.PreferredDeviceName) ? snapshot.PreferredDeviceName : openResult.PreferredDeviceName,
                AdapterVersion = string.IsNullOrWhiteSpace(adapterVersion) ? snapshot.AdapterVersion : adapterVersion,
                LastMessage = message ?? "스캐너 열기 검증에 실패했습니다.",
                LastActualDataSourceName = string.IsNullOrWhiteSpace(openResult.CurrentDataSourceName)
                    ? snapshot.LastActualDataSourceName
                    : openResult.CurrentDataSourceName,
                LastDeviceErrorAtUtc = DateTimeOffset.UtcNow,
                LastOpenFailureStage = string.IsNullOrWhiteSpace(openResult.FailureStage) ? "OpenDS" : openResult.FailureStage,
                LastOpenResultCode = openResult.ResultCode,
                LastOpenConditionCode = openResult.ConditionCode
            };
        }, deriveRuntimeState: true);
    }

    /// <summary>
    /// Runtime state is re-derived by default, so OFFLINE, DEGRADED or AUTH_FAILED turn a running
    /// agent DEGRADED. A null lastSuccessUtc keeps the previous health-check time.
    /// </summary>
    public void SetServerState(ServerConnectivityState state, string? message, DateTimeOffset? lastSuccessUtc = null)
    {
        Update(snapshot => snapshot with
        {
            ServerConnectivityState = state,
            LastMessage = message ?? snapshot.LastMessage,
            LastSuccessfulHealthCheckAtUtc = lastSuccessUtc ?? snapshot.LastSuccessfulHealthCheckAtUtc
        });
    }

    /// <summary>
    /// A null jobId keeps the previous ActiveJobId, so this setter cannot clear it.
    /// </summary>
    public void SetScanState(ScanJobState state, string? jobId, string? message)
    {
        Update(snapshot => snapshot with
        {
            ScanJobState = state,
            ActiveJobId = jobId ?? snapshot.ActiveJobId,
            LastMessage = message ?? snapshot.LastMessage
        });
    }

    /// <summary>
    /// Only ACKNOWLEDGED stamps the successful-upload time; other states keep the previous one.
    /// </summary>
    public void SetUploadState(UploadState state, string? jobId, string? message)
    {
        Update(snapshot => snapshot with
        {
            UploadState = state,
            ActiveJobId = jobId ?? snapshot.ActiveJobId,
            LastMessage = message ?? snapshot.LastMessage,
            LastSuccessfulUploadAtUtc = state == UploadState.ACKNOWLEDGED
                ? DateTimeOffset.UtcNow
                : snapshot.LastSuccessfulUploadAtUtc
        });
    }

    /// <summary>
    /// No range check is done; any count above zero yields a PENDING_UPLOADS warning unless a
    /// higher-priority condition matches first.
    /// </summary>
    public void SetPendingUploadCount(int count, string? message)
    {
        Update(snapshot => snapshot with
        {
            PendingUploadCount = count,
            LastMessage = message ?? snapshot.LastMessage
        });
    }

    /// <summary>
    /// Blank input is ignored, and other input is trimmed before storing.
    /// </summary>
    public void SetPreferredDeviceName(string preferredDeviceName)
    {
        Update(snapshot => snapshot with
        {
            PreferredDeviceName = string.IsNullOrWhiteSpace(preferredDeviceName) ? snapshot.PreferredDeviceName : preferredDeviceName.Trim()
        });
    }

    /// <summary>
    /// Each value is checked separately, so a blank scannerId still lets a non-blank preferred name
    /// through.
    /// </summary>
    public void SetScannerIdentity(string scannerId, string preferredDeviceName)
    {
        Update(snapshot => snapshot with
        {
            ScannerId = string.IsNullOrWhiteSpace(scannerId) ? snapshot.ScannerId : scannerId.Trim(),
            PreferredDeviceName = string.IsNullOrWhiteSpace(preferredDeviceName) ? snapshot.PreferredDeviceName : preferredDeviceName.Trim()
        });
    }

    /// <summary>
    /// All state changes flow through here. The transform, the timestamp and the derivation happen
    /// in one locked section, so concurrent setters cannot lose each other's changes.
    /// </summary>
    private void Update(Func<AgentStatusSnapshot, AgentStatusSnapshot> updater, bool deriveRuntimeState = true)
    {
        AgentStatusSnapshot updated;

        lock (_sync)
        {
            // The updater runs inside the lock on the latest snapshot, so it must stay quick.
            updated = updater(_snapshot) with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

            // The summary is always recomputed; the runtime state is re-derived only when the
            // caller did not set it explicitly.
            updated = deriveRuntimeState ? DeriveRuntimeAndSummary(updated) : DeriveSummary(updated);
            _snapshot = updated;
        }

        // Raised after the lock is released, with the local copy of the value just stored.
        SnapshotChanged?.Invoke(this, updated);
    }

    /// <summary>
    /// Switches only between RUNNING and DEGRADED. STOPPED, FAULTED, STARTING and STOPPING are
    /// lifecycle states that only SetRuntimeState or SetFault change.
    /// </summary>
    private static AgentStatusSnapshot DeriveRuntimeAndSummary(AgentStatusSnapshot snapshot)
    {
        if (snapshot.RuntimeState is AgentRuntimeState.STOPPED or AgentRuntimeState.FAULTED or AgentRuntimeState.STARTING or AgentRuntimeState.STOPPING)
        {
            return DeriveSummary(snapshot);
        }

        // Example: RUNNING with PendingUploadCount 2 becomes DEGRADED. Once the count returns to 0
        // and nothing else is wrong, it returns to RUNNING. In-progress work alone does not change
        // it.
        var runtimeState = HasCurrentError(snapshot) || HasCurrentWarning(snapshot)
            ? AgentRuntimeState.DEGRADED
            : AgentRuntimeState.RUNNING;

        return DeriveSummary(snapshot with { RuntimeState = runtimeState });
    }

    /// <summary>
    /// Copies the four summary parts onto the snapshot; RuntimeState is left as given.
    /// </summary>
    private static AgentStatusSnapshot DeriveSummary(AgentStatusSnapshot snapshot)
    {
        var summary = ResolveSummary(snapshot);
        return snapshot with
        {
            TraySummaryState = summary.State,
            TraySummaryReason = summary.Reason,
            SummaryReasonMessage = summary.ReasonMessage,
            RecommendedAction = summary.RecommendedAction
        };
    }

    /// <summary>
    /// The first matching check wins. For example, a scanner ERROR together with an OFFLINE server
    /// yields a scanner error, not SERVER_OFFLINE.
    /// </summary>
    private static TraySummary ResolveSummary(AgentStatusSnapshot snapshot)
    {
        if (snapshot.RuntimeState == AgentRuntimeState.FAULTED)
        {
            return new TraySummary(
                TraySummaryState.ERROR,
                TraySummaryReason.RUNTIME_FAULT,
                snapshot.LastMessage ?? "에이전트 실행 중 오류가 발생했습니다.",
                "프로그램을 다시 시작하거나 로그 폴더를 확인하세요.");
        }

        if (snapshot.DeviceState == DeviceState.ERROR)
        {
            // A recorded failure stage comes from MarkScannerOpenFailed and is cleared by a
            // successful open or scan; the stage text is shown in the message.
            if (!string.IsNullOrWhiteSpace(snapshot.LastOpenFailureStage))
            {
                return new TraySummary(
                    TraySummaryState.ERROR,
                    TraySummaryReason.SCANNER_OPEN_FAILED,
                    "스캐너 열기 실패: " + snapshot.LastOpenFailureStage + " 단계에서 실패했습니다.",
                    "TWAIN 드라이버명을 확인한 뒤 스캐너 상태 다시 확인 또는 스캐너 테스트를 실행하세요.");
            }

            return new TraySummary(
                TraySummaryState.ERROR,
                TraySummaryReason.SCANNER_ERROR,
                "스캐너 오류가 발생했습니다.",
                "스캐너 전원과 연결 상태를 확인한 뒤 스캐너 상태 다시 확인을 실행하세요.");
        }

        // A permanent upload failure is an error. When the server also reports AUTH_FAILED, it is
        // reported as an authentication problem that resending pending documents alone will not
        // solve.
        if (snapshot.UploadState == UploadState.FAILED_PERMANENT)
        {
            var authFailed = snapshot.ServerConnectivityState == ServerConnectivityState.AUTH_FAILED;
            return new TraySummary(
                TraySummaryState.ERROR,
                authFailed ? TraySummaryReason.UPLOAD_AUTH_FAILED : TraySummaryReason.PERMANENT_UPLOAD_FAILURE,
                authFailed ? "Agent API Key 인증 실패로 업로드할 수 없는 문서가 있습니다." : "재전송할 수 없는 업로드 실패가 있습니다.",
                authFailed ? "설정에서 Agent API Key를 다시 저장하세요. 보류 문서 재전송만으로는 해결되지 않습니다." : "상태 보기와 로그를 확인한 뒤 필요한 문서를 다시 처리하세요.");
        }

        // Reached only without a permanent upload failure, so an authentication failure on its own
        // is a warning.
        if (snapshot.ServerConnectivityState == ServerConnectivityState.AUTH_FAILED)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.AUTH_FAILED,
                "Agent API Key 인증이 실패했습니다.",
                "설정에서 Agent API Key를 다시 저장하세요.");
        }

        if (snapshot.ServerConnectivityState == ServerConnectivityState.OFFLINE)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.SERVER_OFFLINE,
                "서버에 연결할 수 없습니다.",
                "네트워크와 API Base URL을 확인한 뒤 서버 연결 상태 확인을 실행하세요.");
        }

        if (snapshot.ServerConnectivityState == ServerConnectivityState.DEGRADED)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.SERVER_DEGRADED,
                "서버 응답이 불안정합니다.",
                "잠시 후 서버 연결 상태 확인을 다시 실행하세요.");
        }

        if (snapshot.UploadState == UploadState.RETRY_WAITING)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.RETRY_WAITING,
                "재전송을 기다리는 문서가 있습니다.",
                "보류 문서 재전송을 실행하세요.");
        }

        // The pending count is inserted into the message, for example 3 gives a message mentioning
        // 3 items.
        if (snapshot.PendingUploadCount > 0)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.PENDING_UPLOADS,
                $"보류 문서 {snapshot.PendingUploadCount}건이 있습니다.",
                "보류 문서 재전송을 실행하세요.");
        }

        if (snapshot.DeviceState == DeviceState.NOT_DETECTED)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.SCANNER_NOT_DETECTED,
                "스캐너가 감지되지 않았습니다.",
                "스캐너 전원과 USB 연결을 확인한 뒤 스캐너 상태 다시 확인을 실행하세요.");
        }

        // With an open or scan newer than the last device error, the fallback state is shown as
        // normal and ready. Otherwise it is a warning.
        if (snapshot.DeviceState == DeviceState.LAST_KNOWN_READY)
        {
            if (HasSuccessfulDeviceUseAfterLastDeviceError(snapshot))
            {
                return new TraySummary(
                    TraySummaryState.NORMAL,
                    TraySummaryReason.READY,
                    "스캐너가 정상 연결되어 있습니다. 자동 감지 실패는 진단 참고 항목입니다.",
                    "문서 스캔 및 업로드를 사용할 수 있습니다.");
            }

            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.SCANNER_PROBE_FAILED_RECENT_SCAN_OK,
                "자동 장치 감지는 실패했지만 최근 스캐너 Open 또는 스캔은 정상 완료되었습니다.",
                "문제가 있으면 스캐너 상태 다시 확인 또는 스캐너 테스트를 실행하세요.");
        }

        if (snapshot.DeviceState == DeviceState.DISCONNECTED)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.SCANNER_DISCONNECTED,
                "스캐너 연결이 끊겼습니다.",
                "스캐너 연결을 확인한 뒤 스캐너 상태 다시 확인을 실행하세요.");
        }

        if (snapshot.DeviceState == DeviceState.UNKNOWN)
        {
            return new TraySummary(
                TraySummaryState.WARNING,
                TraySummaryReason.SCANNER_UNKNOWN,
                "스캐너 상태를 아직 확인하지 못했습니다.",
                "스캐너 상태 다시 확인을 실행하세요.");
        }

        // In-progress states are checked only after every error and warning, so a warning hides
        // ongoing work.
        if (snapshot.DeviceState == DeviceState.DETECTING)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.SCANNER_CHECKING,
                "스캐너 상태를 확인하는 중입니다.",
                "확인이 끝날 때까지 잠시 기다려 주세요.");
        }

        if (snapshot.ScanJobState is ScanJobState.SCANNING or ScanJobState.PREPARING or ScanJobState.FINALIZING)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.SCANNING,
                "문서를 스캔하거나 업로드 준비 중입니다.",
                "작업이 완료될 때까지 잠시 기다려 주세요.");
        }

        if (snapshot.UploadState == UploadState.UPLOADING)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.UPLOADING,
                "문서를 서버로 업로드하는 중입니다.",
                "업로드가 완료될 때까지 잠시 기다려 주세요.");
        }

        if (snapshot.DeviceState == DeviceState.BUSY)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.SCANNER_BUSY,
                "스캐너가 작업 중입니다.",
                "스캔이 끝날 때까지 잠시 기다려 주세요.");
        }

        if (snapshot.ServerConnectivityState == ServerConnectivityState.CHECKING)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.SERVER_CHECKING,
                "서버 연결 상태를 확인하는 중입니다.",
                "확인이 끝날 때까지 잠시 기다려 주세요.");
        }

        // STARTING and STOPPING are summarized only when no other condition matched.
        if (snapshot.RuntimeState == AgentRuntimeState.STARTING)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.STARTING,
                "에이전트를 시작하는 중입니다.",
                "시작이 끝날 때까지 잠시 기다려 주세요.");
        }

        if (snapshot.RuntimeState == AgentRuntimeState.STOPPING)
        {
            return new TraySummary(
                TraySummaryState.WORKING,
                TraySummaryReason.STOPPING,
                "에이전트를 종료하는 중입니다.",
                "종료가 끝날 때까지 잠시 기다려 주세요.");
        }

        // Reached when no condition above applies.
        return new TraySummary(
            TraySummaryState.NORMAL,
            TraySummaryReason.READY,
            "서버와 스캐너가 정상 연결되어 있습니다.",
            "문서 스캔 및 업로드를 사용할 수 있습니다.");
    }

    /// <summary>
    /// Matches the ERROR branches of ResolveSummary and feeds the DEGRADED decision.
    /// </summary>
    private static bool HasCurrentError(AgentStatusSnapshot snapshot)
    {
        return snapshot.RuntimeState == AgentRuntimeState.FAULTED
            || snapshot.DeviceState == DeviceState.ERROR
            || snapshot.UploadState == UploadState.FAILED_PERMANENT;
    }

    /// <summary>
    /// Matches the warning branches of ResolveSummary, including LAST_KNOWN_READY only when no
    /// successful use follows the last device error.
    /// </summary>
    private static bool HasCurrentWarning(AgentStatusSnapshot snapshot)
    {
        return snapshot.PendingUploadCount > 0
            || snapshot.UploadState == UploadState.RETRY_WAITING
            || snapshot.ServerConnectivityState is ServerConnectivityState.AUTH_FAILED or ServerConnectivityState.OFFLINE or ServerConnectivityState.DEGRADED
            || snapshot.DeviceState is DeviceState.UNKNOWN or DeviceState.NOT_DETECTED or DeviceState.DISCONNECTED
            || (snapshot.DeviceState == DeviceState.LAST_KNOWN_READY && !HasSuccessfulDeviceUseAfterLastDeviceError(snapshot));
    }

    /// <summary>
    /// Lists the conditions that ResolveSummary maps to a WORKING summary.
    /// </summary>
    private static bool IsWorking(AgentStatusSnapshot snapshot)
    {
        return snapshot.RuntimeState is AgentRuntimeState.STARTING or AgentRuntimeState.STOPPING
            || snapshot.DeviceState is DeviceState.DETECTING or DeviceState.BUSY
            || snapshot.ServerConnectivityState == ServerConnectivityState.CHECKING
            || snapshot.ScanJobState is ScanJobState.SCANNING or ScanJobState.PREPARING or ScanJobState.FINALIZING
            || snapshot.UploadState == UploadState.UPLOADING;
    }

    /// <summary>
    /// Uses the later of the last successful scan and the last successful open, and compares it to
    /// the last device error time.
    /// </summary>
    private static bool HasSuccessfulDeviceUseAfterLastDeviceError(AgentStatusSnapshot snapshot)
    {
        // Example: scan at t=10 and open at t=15 gives 15; scan at t=20 and open at t=15 keeps 20.
        var successfulUseUtc = snapshot.LastSuccessfulScanAtUtc ?? snapshot.LastSuccessfulOpenAtUtc;
        if (snapshot.LastSuccessfulOpenAtUtc.HasValue
            && (!snapshot.LastSuccessfulScanAtUtc.HasValue || snapshot.LastSuccessfulOpenAtUtc > snapshot.LastSuccessfulScanAtUtc))
        {
            successfulUseUtc = snapshot.LastSuccessfulOpenAtUtc;
        }

        if (successfulUseUtc is null)
        {
            return false;
        }

        // With no recorded device error, any success counts.
        if (snapshot.LastDeviceErrorAtUtc is null)
        {
            return true;
        }

        // Strictly later only: a success with the same timestamp as the error does not count.
        return successfulUseUtc > snapshot.LastDeviceErrorAtUtc;
    }

    /// <summary>
    /// Holds the four values that DeriveSummary copies onto the snapshot.
    /// </summary>
    private sealed record TraySummary(
        TraySummaryState State,
        TraySummaryReason Reason,
        string ReasonMessage,
        string RecommendedAction);
}

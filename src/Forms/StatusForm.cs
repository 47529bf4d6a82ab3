/*
 * Shows a read-only text report of the agent's current status from an AgentStatusStore, rebuilding
 * the whole text each time it refreshes. The first text comes from GetSnapshot when the form
 * loads. After that, each SnapshotChanged event replaces it until the form closes and
 * unsubscribes. RefreshText builds the report section by section, with helpers that pick the
 * device name to show, the latest success time and a probe summary. Those helpers also decide
 * whether a device-detail section appears. Blank or missing values are shown as "-".
 */
using System.Text;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Status;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed partial class StatusForm : Form
{
    private readonly AgentStatusStore _statusStore;
    private readonly TextBox _statusTextBox;

    public StatusForm(AgentStatusStore statusStore)
    {
        _statusStore = statusStore;

        Text = "상태 보기";
        Width = 680;
        Height = 440;
        StartPosition = FormStartPosition.CenterParent;

        _statusTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Malgun Gothic", 10f)
        };
        Controls.Add(_statusTextBox);

        // Load runs once the window handle exists, so the first text is drawn from a fresh
        // snapshot rather than waiting for the store's next change.
        Load += (_, _) => RefreshText(_statusStore.GetSnapshot());
        // The store's event holds a delegate to this form, so unsubscribing on close stops the
        // store from keeping the form alive and calling into a closed window.
        FormClosed += (_, _) => _statusStore.SnapshotChanged -= OnSnapshotChanged;
        _statusStore.SnapshotChanged += OnSnapshotChanged;
    }

    private void OnSnapshotChanged(object? sender, AgentStatusSnapshot snapshot)
    {
        // Events that arrive after disposal are ignored, because the text box can no longer be
        // updated.
        if (IsDisposed)
        {
            return;
        }

        // The store may raise SnapshotChanged from a non-UI thread; BeginInvoke queues the update
        // without blocking the raising thread. A handle destroyed meanwhile by a close on the UI
        // thread leaves nothing to refresh.
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => RefreshText(snapshot)));
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        RefreshText(snapshot);
    }

    /// <summary>
    /// Nothing from earlier calls is kept, so each call rebuilds the full report from the snapshot.
    /// The device name, TWAIN name, latest-normal time and probe summary are resolved by the
    /// helpers before the text is assembled.
    /// </summary>
    private void RefreshText(AgentStatusSnapshot snapshot)
    {
        var device = EmptyToDash(snapshot.ScannerId);
        var dataSourceName = ResolveTwainDataSourceName(snapshot);
        var latestNormalAt = ResolveLatestNormalAt(snapshot);
        var probeSummary = BuildProbeSummary(snapshot);
        var builder = new StringBuilder()
            .AppendLine("프로그램명          : SOLVOTRA Scanner Agent")
            .AppendLine($"스캐너 제품명       : {device}")
            .AppendLine($"TWAIN 드라이버명    : {EmptyToDash(dataSourceName)}")
            .AppendLine($"장치 상태           : {Common.UserDisplayText.ToDisplay(snapshot.DeviceState)}")
            .AppendLine($"최근 정상 확인      : {FormatLocal(latestNormalAt)}")
            .AppendLine()
            .AppendLine($"현재 상태           : {Common.UserDisplayText.ToDisplay(snapshot.TraySummaryState)}")
            .AppendLine($"실행 상태           : {Common.UserDisplayText.ToDisplay(snapshot.RuntimeState)}")
            .AppendLine($"상태 원인 코드      : {snapshot.TraySummaryReason}")
            .AppendLine($"원인                : {snapshot.SummaryReasonMessage}")
            .AppendLine($"조치 방법           : {snapshot.RecommendedAction}")
            .AppendLine()
            .AppendLine($"서버 상태           : {Common.UserDisplayText.ToDisplay(snapshot.ServerConnectivityState)}")
            .AppendLine("업로드 인증 방식     : Agent API Key")
            .AppendLine($"스캔 상태           : {Common.UserDisplayText.ToDisplay(snapshot.ScanJobState)}")
            .AppendLine($"업로드 상태         : {Common.UserDisplayText.ToDisplay(snapshot.UploadState)}")
            .AppendLine($"보류 문서           : {snapshot.PendingUploadCount}건");

        // The job ID line appears only while the snapshot names an active job.
        if (!string.IsNullOrWhiteSpace(snapshot.ActiveJobId))
        {
            builder.AppendLine($"현재 작업 ID        : {snapshot.ActiveJobId}");
        }

        builder
            .AppendLine()
            .AppendLine("진단 참고")
            .AppendLine("---------")
            .AppendLine($"자동 감지           : {probeSummary}")
            .AppendLine($"최근 자동 감지      : {FormatLocal(snapshot.LastDeviceProbeAtUtc)}")
            .AppendLine($"어댑터 버전         : {snapshot.AdapterVersion}")
            .AppendLine($"최근 서버 확인      : {FormatLocal(snapshot.LastSuccessfulHealthCheckAtUtc)}")
            .AppendLine($"최근 업로드 완료    : {FormatLocal(snapshot.LastSuccessfulUploadAtUtc)}")
            .AppendLine($"마지막 갱신         : {snapshot.UpdatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");

        // Adds either the full device-detail section or a one-line note that all recorded names
        // agree.
        AppendDeviceDetailsIfNeeded(builder, snapshot, dataSourceName);

        // The latest message, when there is one, always comes last so it sits at the bottom of the
        // report.
        if (!string.IsNullOrWhiteSpace(snapshot.LastMessage))
        {
            builder
                .AppendLine()
                .AppendLine("최근 안내")
                .AppendLine("---------")
                .AppendLine(snapshot.LastMessage);
        }

        _statusTextBox.Text = builder.ToString();
    }

    /// <summary>
    /// Gathers the six recorded device names, drops blank ones, trims the rest and removes
    /// duplicates ignoring case. For example, "Scanner A" and "scanner a " count as one name, so
    /// without an open failure stage only the one-line note appears. Adding "Scanner B" gives two
    /// names and shows the full section.
    /// </summary>
    private static void AppendDeviceDetailsIfNeeded(StringBuilder builder, AgentStatusSnapshot snapshot, string twainDataSourceName)
    {
        var distinctNames = new[]
            {
                snapshot.DeviceName,
                snapshot.PreferredDeviceName,
                snapshot.LastActualDataSourceName,
                snapshot.LastSuccessfulOpenDeviceName,
                snapshot.LastSuccessfulDeviceName,
                snapshot.LastProbeDeviceName
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var shouldShowDetails = distinctNames.Length > 1
                                || !string.IsNullOrWhiteSpace(snapshot.LastOpenFailureStage);

        if (!shouldShowDetails)
        {
            // twainDataSourceName is drawn from the same six names, so it is empty only when every
            // name is blank, and then nothing is written.
            if (!string.IsNullOrWhiteSpace(twainDataSourceName))
            {
                builder.AppendLine($"장치명              : {twainDataSourceName} (설정/연결/최근 정상 동일)");
            }

            return;
        }

        builder
            .AppendLine()
            .AppendLine("장치 상세")
            .AppendLine("---------")
            .AppendLine($"연결 장치명         : {EmptyToDash(snapshot.DeviceName)}")
            .AppendLine($"설정 장치명         : {EmptyToDash(snapshot.PreferredDeviceName)}")
            .AppendLine($"실제 사용 장치명    : {EmptyToDash(FirstNonEmpty(snapshot.LastActualDataSourceName, snapshot.LastSuccessfulOpenDeviceName))}")
            .AppendLine($"최근 정상 장치명    : {EmptyToDash(snapshot.LastSuccessfulDeviceName)}")
            .AppendLine($"자동 감지 장치명    : {EmptyToDash(snapshot.LastProbeDeviceName)}")
            .AppendLine($"최근 Open 성공      : {FormatLocal(snapshot.LastSuccessfulOpenAtUtc)}")
            .AppendLine($"최근 정상 스캔      : {FormatLocal(snapshot.LastSuccessfulScanAtUtc)}")
            .AppendLine($"최근 Open 실패단계  : {EmptyToDash(snapshot.LastOpenFailureStage)}");
    }

    /// <summary>
    /// Priority order: the configured preferred name first, then the actual, successfully opened,
    /// last successful, connected and probed names. The first non-blank one is returned trimmed, or
    /// an empty string when none exist.
    /// </summary>
    private static string ResolveTwainDataSourceName(AgentStatusSnapshot snapshot)
    {
        return FirstNonEmpty(
            snapshot.PreferredDeviceName,
            snapshot.LastActualDataSourceName,
            snapshot.LastSuccessfulOpenDeviceName,
            snapshot.LastSuccessfulDeviceName,
            snapshot.DeviceName,
            snapshot.LastProbeDeviceName);
    }

    /// <summary>
    /// Returns the later of the last successful open and scan times, or null when neither is set.
    /// For example, an open at 09:00 and a scan at 10:30 give 10:30.
    /// </summary>
    private static DateTimeOffset? ResolveLatestNormalAt(AgentStatusSnapshot snapshot)
    {
        return new[]
            {
                snapshot.LastSuccessfulOpenAtUtc,
                snapshot.LastSuccessfulScanAtUtc
            }
            .Where(value => value.HasValue)
            .OrderByDescending(value => value)
            .FirstOrDefault();
    }

    /// <summary>
    /// With no probe time, the probe is reported as not yet run. An authoritative probe is shown as
    /// the final device state. Otherwise the probe state is shown only as a diagnostic note.
    /// </summary>
    private static string BuildProbeSummary(AgentStatusSnapshot snapshot)
    {
        if (snapshot.LastDeviceProbeAtUtc is null)
        {
            return "아직 수행되지 않음";
        }

        if (snapshot.LastProbeAuthoritative)
        {
            return $"{Common.UserDisplayText.ToDisplay(snapshot.LastProbeDeviceState)} - 최종 판단 가능";
        }

        // When the device is READY and HasSuccessfulScannerUse passes, the note adds that open and
        // scan worked with the stored device name.
        if (snapshot.DeviceState == DeviceState.READY && HasSuccessfulScannerUse(snapshot))
        {
            return $"진단 참고 - 자동 감지 {Common.UserDisplayText.ToDisplay(snapshot.LastProbeDeviceState)}, 저장된 장치명으로 Open/스캔 정상";
        }

        return $"진단 참고 - 자동 감지 {Common.UserDisplayText.ToDisplay(snapshot.LastProbeDeviceState)}";
    }

    private static string FormatLocal(DateTimeOffset? value)
    {
        // Null becomes "-". Other values are converted to this machine's local time zone before
        // formatting.
        return value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
    }

    private static string EmptyToDash(string? value)
    {
        // Whitespace-only text counts as empty. Non-blank text is returned untrimmed.
        return string.IsNullOrWhiteSpace(value) ? "-" : value;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns an empty string rather than null, so the result can go straight to EmptyToDash
        // or string checks.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}

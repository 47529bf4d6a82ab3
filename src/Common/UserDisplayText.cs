/*
 * Maps each status enum the tray uses to the Korean label shown to the user, and turns file-format
 * and colour-mode strings from settings or requests into the fixed lowercase tokens the scanner
 * code expects. The display methods for free-text options run the same normalisers first, so what
 * is shown matches what would be accepted. Values the normalisers reject are shown trimmed, or as
 * a dash when blank. Every enum switch falls back to the member's own name, so a member without a
 * label shows in English instead of throwing.
 */
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Common;

/// <summary>
/// Korean texts shown to the user for status values and scan options, and the normalisers that
/// turn user or settings input into the option values the scanner code understands.
/// </summary>
internal static class UserDisplayText
{
    public static string ToDisplay(DeviceState state)
    {
        return state switch
        {
            DeviceState.UNKNOWN => "확인 전",
            DeviceState.NOT_DETECTED => "감지되지 않음",
            DeviceState.DETECTING => "확인 중",
            DeviceState.READY => "사용 가능",
            DeviceState.LAST_KNOWN_READY => "최근 정상 확인",
            DeviceState.BUSY => "작업 중",
            DeviceState.DISCONNECTED => "연결 끊김",
            DeviceState.ERROR => "오류",
            _ => state.ToString()
        };
    }

    public static string ToDisplay(TraySummaryState state)
    {
        return state switch
        {
            TraySummaryState.NORMAL => "정상",
            TraySummaryState.WORKING => "작업 중",
            TraySummaryState.WARNING => "주의",
            TraySummaryState.ERROR => "오류",
            _ => state.ToString()
        };
    }

    public static string ToDisplay(AgentRuntimeState state)
    {
        return state switch
        {
            AgentRuntimeState.STOPPED => "중지됨",
            AgentRuntimeState.STARTING => "시작 중",
            AgentRuntimeState.RUNNING => "실행 중",
            AgentRuntimeState.DEGRADED => "일부 기능 제한",
            AgentRuntimeState.STOPPING => "종료 중",
            AgentRuntimeState.FAULTED => "오류",
            _ => state.ToString()
        };
    }

    public static string ToDisplay(ServerConnectivityState state)
    {
        return state switch
        {
            ServerConnectivityState.UNKNOWN => "확인 전",
            ServerConnectivityState.CHECKING => "확인 중",
            ServerConnectivityState.ONLINE => "연결됨",
            ServerConnectivityState.DEGRADED => "응답 불안정",
            ServerConnectivityState.OFFLINE => "연결할 수 없음",
            ServerConnectivityState.AUTH_FAILED => "인증 실패",
            _ => state.ToString()
        };
    }

    public static string ToDisplay(ScanJobState state)
    {
        return state switch
        {
            ScanJobState.IDLE => "대기 중",
            ScanJobState.PREPARING => "준비 중",
            ScanJobState.SCANNING => "스캔 중",
            ScanJobState.FINALIZING => "마무리 중",
            ScanJobState.COMPLETED => "완료",
            ScanJobState.CANCELLED => "취소됨",
            ScanJobState.FAILED => "실패",
            _ => state.ToString()
        };
    }

    public static string ToDisplay(UploadState state)
    {
        return state switch
        {
            UploadState.NOT_STARTED => "업로드 전",
            UploadState.UPLOADING => "업로드 중",
            UploadState.ACKNOWLEDGED => "업로드 완료",
            UploadState.RETRY_WAITING => "재전송 대기",
            UploadState.FAILED_PERMANENT => "업로드 실패",
            _ => state.ToString()
        };
    }

    /// <summary>
    /// Known formats show as their upper-case name (PDF, TIF, ...); anything else is shown as given.
    /// </summary>
    public static string ToDisplayFileFormat(string? fileFormat)
    {
        // For example ' .TIFF ' normalises to tif and shows as TIF, 'gif' fails and is shown
        // trimmed as given, and null or blank input shows as a dash.
        return TryNormalizeSinglePageFileFormat(fileFormat, out var normalized)
            ? normalized.ToUpperInvariant()
            : DisplayAsGiven(fileFormat);
    }

    public static string ToDisplayScanMode(string? scanMode)
    {
        // Only simplex and duplex get labels, in any case and with surrounding spaces. A null mode
        // makes the ?. chain yield null, which takes the default arm and shows a dash.
        return scanMode?.Trim().ToLowerInvariant() switch
        {
            "simplex" => "단면",
            "duplex" => "양면",
            _ => DisplayAsGiven(scanMode)
        };
    }

    public static string ToDisplayColorMode(string? colorMode)
    {
        // Running the normaliser first means ' GRAY ' is labelled the same as gray.
        if (!TryNormalizeColorMode(colorMode, out var normalized))
        {
            return DisplayAsGiven(colorMode);
        }

        // Normalisation leaves only color, gray or bw here, so the default arm is reached by color
        // alone.
        return normalized switch
        {
            "gray" => "회색조",
            "bw" => "흑백",
            _ => "컬러"
        };
    }

    /// <summary>
    /// The fallback is returned exactly as passed, without normalisation, so callers must supply it
    /// already in token form.
    /// </summary>
    public static string NormalizeSinglePageFileFormat(string? value, string fallback)
        => TryNormalizeSinglePageFileFormat(value, out var normalized) ? normalized : fallback;

    /// <summary>
    /// Accepts tif, png, bmp, pdf and jpg in any case, with surrounding spaces or a leading dot;
    /// tiff and jpeg map to tif and jpg. On false, normalized is empty.
    /// </summary>
    public static bool TryNormalizeSinglePageFileFormat(string? value, out string normalized)
    {
        // Spaces are trimmed both before and after the leading dots are removed. So ' . pdf '
        // becomes pdf, and TrimStart strips every leading dot, so '..png' is accepted too.
        normalized = (value ?? string.Empty).Trim().TrimStart('.').Trim().ToLowerInvariant() switch
        {
            "tif" or "tiff" => "tif",
            "png" => "png",
            "bmp" => "bmp",
            "pdf" => "pdf",
            "jpg" or "jpeg" => "jpg",
            _ => string.Empty
        };

        // Success is read from the mapped value, because every accepted arm yields a non-empty
        // token.
        return normalized.Length > 0;
    }

    /// <summary>
    /// As with file formats, an unrecognised value yields the fallback untouched.
    /// </summary>
    public static string NormalizeColorMode(string? value, string fallback)
        => TryNormalizeColorMode(value, out var normalized) ? normalized : fallback;

    /// <summary>
    /// Accepts color, gray and bw in any case, with surrounding spaces. On false, normalized is
    /// empty.
    /// </summary>
    public static bool TryNormalizeColorMode(string? value, out string normalized)
    {
        // Unlike file formats, no leading dot is stripped and there are no aliases, so 'grey' or
        // '.gray' are rejected.
        normalized = (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "color" => "color",
            "gray" => "gray",
            "bw" => "bw",
            _ => string.Empty
        };

        return normalized.Length > 0;
    }

    /// <summary>
    /// Shared by every display method for values it cannot map. Null, empty or whitespace-only
    /// input shows as a dash, and anything else keeps its case and is only trimmed.
    /// </summary>
    private static string DisplayAsGiven(string? value)
        => string.IsNullOrWhiteSpace(value) ? "-" : value!.Trim();
}

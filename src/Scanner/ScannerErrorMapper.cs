/*
 * Turns native TWAIN result, condition and state numbers into the agent's error codes, localized
 * messages and DeviceState values; ScannerDeviceMonitor.Probe uses MapDeviceState.
 */
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal static class ScannerErrorMapper
{
    public static (string Code, string Message) MapFailure(
        int resultCode,
        int conditionCode,
        int twainState,
        string deviceName)
    {
        // Cancel wins over any condition code, so a cancelled scan with condition 29 still reports
        // scanner.scan_cancelled.
        if (resultCode == (int)SolvotraTwainResultCode.Cancel)
        {
            return ("scanner.scan_cancelled", $"스캐너 '{deviceName}'에서 스캔이 취소되었습니다.");
        }

        return conditionCode switch
        {
            29 => ("scanner.no_media", $"스캐너 '{deviceName}'에 용지가 없습니다."),
            20 => ("scanner.paper_jam", $"스캐너 '{deviceName}'에 걸린 용지를 확인해 주세요."),
            21 => ("scanner.double_feed", $"스캐너 '{deviceName}'에서 이중 급지가 감지되었습니다."),
            24 => ("scanner.interlock", $"스캐너 '{deviceName}' 덮개가 열려 있습니다."),
            11 or 15 => ("scanner.sequence_error", "스캐너 동작 순서에 문제가 발생했습니다. 다시 시도해 주세요."),
            23 => ("scanner.device_unavailable", $"스캐너 '{deviceName}' 연결 상태를 확인해 주세요."),
            _ when resultCode == (int)SolvotraTwainResultCode.TransferDone => ("scanner.scan_failed", $"스캐너 '{deviceName}'에서 파일 저장을 완료하지 못했습니다."),
            _ => ("scanner.scan_failed", $"스캐너 '{deviceName}'에서 스캔에 실패했습니다.")
        };
    }

    public static DeviceState MapDeviceState(int twainState, int conditionCode)
    {
        // These three condition codes give ERROR whatever the TWAIN state is.
        if (conditionCode is 20 or 21 or 24)
        {
            return DeviceState.ERROR;
        }

        return twainState switch
        {
            (int)SolvotraTwainState.PreSession => DeviceState.NOT_DETECTED,
            (int)SolvotraTwainState.SourceManagerLoaded or (int)SolvotraTwainState.SourceManagerOpen => DeviceState.DETECTING,
            (int)SolvotraTwainState.SourceOpen or (int)SolvotraTwainState.SourceEnabled => DeviceState.READY,
            >= (int)SolvotraTwainState.TransferReady => DeviceState.BUSY,
            _ => DeviceState.UNKNOWN
        };
    }
}

using TrayAppStatusSnapshot = SOLVOTRA.ScannerAgent.Tray.Models.AgentStatusSnapshot;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed partial class StatusForm
{
    private static bool HasSuccessfulScannerUse(TrayAppStatusSnapshot snapshot)
    {
        return snapshot.LastSuccessfulScanAtUtc.HasValue || snapshot.LastSuccessfulOpenAtUtc.HasValue;
    }
}

/*
 * Reports whether the snapshot records any successful scan or scanner open.
 */
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed partial class StatusForm
{
    private static bool HasSuccessfulScannerUse(AgentStatusSnapshot snapshot)
    {
        return snapshot.LastSuccessfulScanAtUtc.HasValue || snapshot.LastSuccessfulOpenAtUtc.HasValue;
    }
}

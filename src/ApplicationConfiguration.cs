/*
 * Applies process-wide WinForms settings: visual styles, GDI text rendering by default, and
 * system-aware DPI scaling.
 */
using System.Windows.Forms;

namespace SOLVOTRA.ScannerAgent.Tray;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

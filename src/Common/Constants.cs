namespace SOLVOTRA.ScannerAgent.Tray.Common;

internal static class Constants
{
    /// <summary>
    /// Minutes to wait before each retry of a failed upload; later failures reuse the last entry.
    /// Callers copy it before use.
    /// </summary>
    public static readonly int[] DefaultRetryScheduleMinutes = [1, 5, 30];
}

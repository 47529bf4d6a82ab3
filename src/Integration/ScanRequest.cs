/*
 * Immutable record holding one scan job's settings; every property is init-only, and most have
 * defaults, so callers set only what differs.
 */
using System;

namespace SOLVOTRA.ScannerAgent.Tray.Integration;

internal sealed record ScanRequest
{
    public string JobId { get; init; } = string.Empty;

    public string FileFormat { get; init; } = "pdf";

    public int Dpi { get; init; } = 300;

    public string ColorMode { get; init; } = "color";

    public bool DuplexEnabled { get; init; }

    public bool FeederEnabled { get; init; } = true;

    /// <summary>
    /// Stays null unless a caller sets it.
    /// </summary>
    public string? ScannerId { get; init; }

    public string Source { get; init; } = "external";

    /// <summary>
    /// Defaults to IntPtr.Zero when not set.
    /// </summary>
    public IntPtr ParentWindowHandle { get; init; }
}

namespace SOLVOTRA.ScannerAgent.Tray.Diagnostics;

/// <summary>
/// What the logs may say about an API key: whether one is present and a masked form. Never holds
/// the key itself.
/// </summary>
internal sealed record ApiKeyLogInfo(bool Present, string Masked, string Prefix, string Last4);

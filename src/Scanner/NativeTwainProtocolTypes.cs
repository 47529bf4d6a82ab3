/*
 * Two immutable value records carry outcomes of native TWAIN setup and data source name reads,
 * each with a static default instance.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal readonly record struct NativeTwainInitializationResult(
    bool Initialized,
    bool AlreadyInitialized,
    string LogDirectory,
    bool LogEnabled,
    string? Error,
    string LatestLogFilePath)
{
    /// <summary>
    /// Default where every flag is false, strings empty and Error null.
    /// </summary>
    public static NativeTwainInitializationResult NotInitialized { get; } = new(
        false,
        false,
        string.Empty,
        false,
        null,
        string.Empty);
}

internal readonly record struct DataSourceNameReadResult(
    string Value,
    string Encoding,
    string UnicodeValue,
    string AnsiValue,
    nint Pointer)
{
    /// <summary>
    /// Default marks no read with encoding "none" and a zero pointer.
    /// </summary>
    public static DataSourceNameReadResult Empty { get; } = new(
        string.Empty,
        "none",
        string.Empty,
        string.Empty,
        nint.Zero);
}

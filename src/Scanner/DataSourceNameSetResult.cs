/*
 * Immutable outcome of setting a data source name: per-encoding success, exception texts and
 * before/after reads.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal readonly record struct DataSourceNameSetResult(
    bool Succeeded,
    string InputEncoding,
    DataSourceNameReadResult BeforeSet,
    DataSourceNameReadResult AfterSet,
    bool UnicodeSucceeded,
    bool AnsiSucceeded,
    string? UnicodeException,
    string? AnsiException);

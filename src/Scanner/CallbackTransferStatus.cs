/*
 * Holds an immutable snapshot of scanner transfer progress: latest codes, page counts and optional
 * timestamps.
 */
using System;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// As a record, two snapshots are equal when every field matches.
/// </summary>
internal sealed record CallbackTransferStatus(
    int LastResultCode,
    int LastConditionCode,
    int LastTwainState,
    int TransferredPageCount,
    DateTimeOffset? LastImageDataAtUtc,
    DateTimeOffset? LastResultCodeAtUtc,
    bool TransferDoneReceived,
    DateTimeOffset? TransferDoneAtUtc,
    int TransferDoneCount);

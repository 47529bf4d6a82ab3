/*
 * Defines the scanner contract: find the primary device, verify that it opens, and scan to a file.
 * Each operation is asynchronous and cancellable, and adapters are disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal interface IScannerAdapter : IDisposable
{
    string AdapterVersion { get; }

    Task<ScannerDeviceInfo> GetPrimaryDeviceAsync(CancellationToken cancellationToken);

    Task<ScannerOpenCheckResult> VerifyOpenAsync(CancellationToken cancellationToken);

    Task<ScanResult> ScanToFileAsync(ScannerExecutionRequest request, CancellationToken cancellationToken);
}

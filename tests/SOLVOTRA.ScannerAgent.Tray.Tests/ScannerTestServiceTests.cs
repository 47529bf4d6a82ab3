/*
 * Drives ScannerTestService over the SDK adapter with no server behind it. The agent points at an
 * unreachable loopback port and has no API key, so only scanning and the local page files are
 * exercised. Feeder.Load stages the sheets each test needs, and the outcome exposes the page
 * files, blank detection and error codes. A new agent, adapter and service are made for every
 * test, and Dispose clears Feeder.Variable so one test's sheets never reach the next.
 */
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class ScannerTestServiceTests : IDisposable
{
    private readonly TestAgent _agent = new("http://127.0.0.1:9", apiKey: null);
    private readonly SolvotraTwainSdkAdapter _adapter;
    private readonly ScannerTestService _service;

    public ScannerTestServiceTests()
    {
        _adapter = Feeder.SdkAdapter(_agent);
        _service = new ScannerTestService(_agent.Settings.Scanner, _agent.Logger, _adapter, _agent.Files);
    }

    private Task<ScannerTestOutcome> ScanAsync() => _service.ExecuteAsync(new ScanRequest { Source = "test" }, CancellationToken.None);

    [Fact]
    public async Task BlankAndPrintedSheetsGiveTwoPageFilesAndOneBlank()
    {
        // false is a blank sheet and true a printed one, as the BlankDetected order below shows.
        Feeder.Load(false, true);

        var outcome = await ScanAsync();

        Assert.True(outcome.IsSuccess, outcome.ErrorMessage);
        Assert.Equal(2, outcome.GeneratedFileCount);
        Assert.Equal(1, outcome.BlankPageCount);
        Assert.Equal(new[] { true, false }, outcome.Pages.Select(page => page.BlankDetected));
        Assert.All(outcome.Pages, page => Assert.True(File.Exists(page.FilePath)));
    }

    [Fact]
    public async Task EmptyFeederGivesNoMedia()
    {
        Feeder.Load();

        var outcome = await ScanAsync();

        Assert.False(outcome.IsSuccess);
        Assert.Equal("scanner.no_media", outcome.ErrorCode);
    }

    [Fact]
    public async Task NoFeederFolderFailsToOpenTheDevice()
    {
        // Unsetting Feeder.Variable leaves no feeder folder, so opening the device itself fails.
        Environment.SetEnvironmentVariable(Feeder.Variable, null);

        var outcome = await ScanAsync();

        Assert.False(outcome.IsSuccess);
        Assert.Equal("scanner.device_unavailable", outcome.ErrorCode);
        Assert.Equal(23, outcome.ConditionCode);
    }

    [Fact]
    public async Task ATestFolderThatCannotBeMadeFailsThatTestOnly()
    {
        Feeder.Load(true);
        var testScans = Path.Combine(_agent.Paths.RootDirectory, "test-scans");
        // A plain file at the test-scans path makes that folder impossible to create.
        File.WriteAllText(testScans, "a file where the folder goes");

        var failed = await ScanAsync();
        // Removing the file before the second scan shows that the failure left nothing held that
        // would block the next scan.
        File.Delete(testScans);
        var next = await ScanAsync();

        Assert.Equal("scanner.scan_failed", failed.ErrorCode);
        Assert.True(next.IsSuccess, next.ErrorMessage);
    }

    [Fact]
    public async Task AnAbandonedCloseKeepsTheDeviceUntilItReturns()
    {
        Feeder.Load(true);
        // Trace: closing takes 3000 ms but is abandoned after 1000 ms, so the first scan returns
        // while the close still runs. The second scan starts at once and finds the device held.
        // After 2500 ms more the close has returned, and the third scan succeeds.
        _agent.Settings.Scanner.SdkCloseTimeoutMs = 1000;
        Environment.SetEnvironmentVariable(Feeder.CloseDelayVariable, "3000");

        var first = await ScanAsync();
        var second = await ScanAsync();
        Environment.SetEnvironmentVariable(Feeder.CloseDelayVariable, null);
        await Task.Delay(2500);
        var third = await ScanAsync();

        Assert.True(first.IsSuccess, first.ErrorMessage);
        Assert.Equal("scanner.scan_already_running", second.ErrorCode);
        Assert.True(third.IsSuccess, third.ErrorMessage);
    }

    [Fact]
    public async Task VerifyOpenReportsTheOpenedSource()
    {
        Feeder.Load();

        var result = await _adapter.VerifyOpenAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal("SolvotraTwainScan Stub", result.ActualOpenedDeviceName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Feeder.Variable, null);
        _agent.Dispose();
    }
}

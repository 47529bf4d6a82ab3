/*
 * Integration tests for ScannerAgentRuntime, built from real services against a ServerStandIn and
 * a TestAgent. The constructor assembles the runtime with the scanner reached through
 * Feeder.SdkAdapter. Each test seeds a pending record or feeder state, drives the runtime through
 * Start, RetryPendingUploadsAsync or RecheckScannerAsync, and then checks the status snapshot, the
 * documents stored on the server and whether the local HTTP endpoint answers. Dispose clears the
 * feeder variable and tears everything down.
 */
using System.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.LocalHttp;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class AgentRuntimeTests : IDisposable
{
    private readonly ServerStandIn _server = new();
    private readonly TestAgent _agent;
    private readonly ScannerAgentRuntime _runtime;

    /// <summary>The runtime as AppBootstrapper builds it with SimulateScan off.</summary>
    public AgentRuntimeTests()
    {
        _agent = new TestAgent(_server.BaseUrl);
        var settings = _agent.Settings;
        settings.Scanner.SimulateScan = false;
        // Each fixture takes a free port, so parallel test classes do not collide on the local
        // endpoint.
        settings.LocalHttp.Port = ServerStandIn.FreePort();
        var adapter = Feeder.SdkAdapter(_agent);
        var dispatcher = new AgentCommandDispatcher(new ScanWorkflowService(settings, _agent.StatusStore, _agent.Logger, adapter, _agent.Files, _agent.Coordinator), _agent.Logger);
        _runtime = new ScannerAgentRuntime(
            _agent.StatusStore,
            _agent.Logger,
            _agent.PendingStore,
            new DeviceMonitorService(settings, _agent.StatusStore, adapter, _agent.Logger),
            new ServerHealthMonitor(settings, _agent.StatusStore, _agent.Logger, new ServerHealthProbe(_agent.HttpClient, settings, _agent.Secrets, _agent.Preflight)),
            new PendingUploadRetryService(settings, _agent.StatusStore, _agent.Logger, _agent.PendingStore, _agent.Coordinator),
            dispatcher,
            new LocalHttpAgentServer(settings, _agent.Secrets, _agent.StatusStore, _agent.Logger, dispatcher));
    }

    /// <summary>
    /// NextRetryAtUtc is set to now, so a retryable record is due at once for GetDueAsync.
    /// </summary>
    private Task AddDuePendingUploadAsync(UploadAttemptResult attempt) =>
        _agent.PendingStore.AddNewAsync(
            new LocalDocumentPackage
            {
                LocalDocumentId = Guid.NewGuid().ToString("N"),
                JobId = ServerStandIn.JobId,
                FilePath = _agent.CreateSampleFile(),
                OriginalFileName = "sample.png",
                ContentType = "image/png",
                CreatedAtUtc = DateTimeOffset.UtcNow
            },
            attempt,
            DateTimeOffset.UtcNow,
            CancellationToken.None);

    private async Task<bool> LocalEndpointAnswersAsync()
    {
        using var client = new HttpClient();
        try
        {
            return (await client.GetAsync($"http://127.0.0.1:{_agent.Settings.LocalHttp.Port}/api/status")).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    [Fact]
    public async Task StartRunsEveryPartAndDisposeStopsThemWithinFiveSeconds()
    {
        await AddDuePendingUploadAsync(UploadAttemptResult.RetryableFailure("network.offline", "down"));
        var states = new List<AgentRuntimeState>();
        // The handler may run on other threads, so the list is locked. Because every state is
        // kept, a brief RUNNING is still caught after it has been replaced.
        _agent.StatusStore.SnapshotChanged += (_, snapshot) => { lock (states) states.Add(snapshot.RuntimeState); };

        _runtime.Start();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        AgentStatusSnapshot status;
        // Polls every 200 ms for up to 30 s until the server is ONLINE, a device probe has been
        // recorded and the seeded upload has reached the server. The asserts below then show which
        // condition was not met.
        while (((status = _agent.StatusStore.GetSnapshot()).ServerConnectivityState != ServerConnectivityState.ONLINE
                || status.LastDeviceProbeAtUtc is null
                || _server.StoredDocuments(ServerStandIn.JobId).Length == 0)
               && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
        }

        Assert.Contains(AgentRuntimeState.RUNNING, states);
        Assert.Equal(ServerConnectivityState.ONLINE, status.ServerConnectivityState);
        Assert.NotNull(status.LastDeviceProbeAtUtc);
        Assert.Single(_server.StoredDocuments(ServerStandIn.JobId));
        Assert.True(await LocalEndpointAnswersAsync());

        var stopwatch = Stopwatch.StartNew();
        // Dispose is timed to check that every part stops within five seconds. Afterwards the
        // runtime state is STOPPING and the local endpoint no longer answers.
        _runtime.Dispose();

        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5), stopwatch.Elapsed.ToString());
        Assert.Equal(AgentRuntimeState.STOPPING, _agent.StatusStore.GetSnapshot().RuntimeState);
        Assert.False(await LocalEndpointAnswersAsync());
    }

    [Fact]
    public async Task ResendNowAlsoSendsPermanentFailuresAndRecordsTheRemainingCount()
    {
        // A FAILED_PERMANENT record is due only when permanent failures are included, so a count
        // of 0 afterwards shows that RetryPendingUploadsAsync sent it.
        await AddDuePendingUploadAsync(UploadAttemptResult.PermanentFailure("upload.permanent", "rejected"));

        await _runtime.RetryPendingUploadsAsync(CancellationToken.None);

        Assert.Equal(0, await _agent.PendingStore.CountAsync(CancellationToken.None));
        Assert.Equal(0, _agent.StatusStore.GetSnapshot().PendingUploadCount);
        Assert.Single(_server.StoredDocuments(ServerStandIn.JobId));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RecheckRecordsTheOpenCheckOfTheDevice(bool connected)
    {
        // Feeder.Load is called only in the connected case. Without it, the open check is expected
        // to fail, giving DeviceState.ERROR and a recorded failure stage.
        if (connected)
        {
            Feeder.Load();
        }

        await _runtime.RecheckScannerAsync(CancellationToken.None);

        var status = _agent.StatusStore.GetSnapshot();
        Assert.Equal(connected ? DeviceState.READY : DeviceState.ERROR, status.DeviceState);
        Assert.Equal(connected ? "SolvotraTwainScan Stub" : null, status.LastSuccessfulOpenDeviceName);
        Assert.Equal(connected, status.LastOpenFailureStage is null);
    }

    public void Dispose()
    {
        // Clears the variable that Feeder.Load sets, so later tests start without a loaded feeder.
        Environment.SetEnvironmentVariable(Feeder.Variable, null);
        _runtime.Dispose();
        _agent.Dispose();
        _server.Dispose();
    }
}

using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.Scanner;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class ScanWorkflowTests : IDisposable
{
    private readonly ServerStandIn _server = new();

    private static ScanWorkflowService Workflow(TestAgent agent, IScannerAdapter adapter) =>
        new(agent.Settings, agent.StatusStore, agent.Logger, adapter, agent.Files, agent.Coordinator);

    private static ScanWorkflowService SdkWorkflow(TestAgent agent) =>
        Workflow(agent, Feeder.SdkAdapter(agent));

    private static ScanRequest Request(string jobId = ServerStandIn.JobId) => new() { JobId = jobId, Source = "test" };

    [Fact]
    public async Task StubScanPutsOneDocumentOnTheJob()
    {
        using var agent = new TestAgent(_server.BaseUrl);
        agent.Settings.Scanner.SimulateScan = true;

        var result = await Workflow(agent, new StubScannerAdapter(agent.Settings.Scanner, agent.Logger)).ExecuteAsync(Request(), CancellationToken.None);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Single(_server.StoredDocuments(ServerStandIn.JobId));
    }

    [Fact]
    public async Task SdkScanUploadsThePrintedPagesAndSkipsTheBlankOne()
    {
        // With the SDK adapter a true sheet comes through as printed and a false one as blank, as
        // ScannerTestServiceTests shows, so these three sheets give two uploads.
        Feeder.Load(true, false, true);
        using var agent = new TestAgent(_server.BaseUrl);

        var result = await SdkWorkflow(agent).ExecuteAsync(Request(), CancellationToken.None);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(2, _server.StoredDocuments(ServerStandIn.JobId).Length);
        Assert.Contains("빈 페이지 제외 1페이지", result.Value!.Message);
    }

    [Fact]
    public async Task WrongApiKeyStopsBeforeScanning()
    {
        Feeder.Load(true);
        using var agent = new TestAgent(_server.BaseUrl, apiKey: "wrong-key");

        var result = await SdkWorkflow(agent).ExecuteAsync(Request(), CancellationToken.None);

        Assert.Equal("upload.auth_failed", result.ErrorCode);
        Assert.Equal(0, await agent.PendingStore.CountAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DispatchedScanWithoutJobIdIsAValidationFailure()
    {
        using var agent = new TestAgent(_server.BaseUrl);
        var dispatcher = new AgentCommandDispatcher(SdkWorkflow(agent), agent.Logger);

        // A job id of only whitespace counts as missing.
        var result = await dispatcher.DispatchScanAsync(Request(" "), CancellationToken.None);

        Assert.Equal("validation", result.ErrorCode);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Feeder.Variable, null);
        _server.Dispose();
    }
}

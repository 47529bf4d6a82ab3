using System.Text.Json;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class UploadJobTests : IDisposable
{
    private readonly ServerStandIn _server = new();

    public void Dispose() => _server.Dispose();

    private static FileUploadTestService FileUpload(TestAgent agent) => new(agent.Settings, agent.Files, agent.Coordinator);

    private static PendingUploadRetryService Sweep(TestAgent agent) => new(agent.Settings, agent.StatusStore, agent.Logger, agent.PendingStore, agent.Coordinator);

    [Fact]
    public async Task UploadedFileLandsInTheServerWithItsMetadata()
    {
        using var agent = new TestAgent(_server.BaseUrl);

        var outcome = await FileUpload(agent).ExecuteAsync(ServerStandIn.JobId, agent.CreateSampleFile(), CancellationToken.None);

        Assert.True(outcome.IsSuccess, outcome.ErrorMessage);
        Assert.Equal(UploadState.ACKNOWLEDGED, outcome.UploadState);
        Assert.False(outcome.PendingRegistered);
        using var stored = JsonDocument.Parse(Assert.Single(_server.StoredDocuments(ServerStandIn.JobId)));
        Assert.Equal("sample.png", stored.RootElement.GetProperty("fileName").GetString());
        var fields = stored.RootElement.GetProperty("fields");
        Assert.Equal("png", fields.GetProperty("file_format").GetString());
        Assert.Equal("file_upload_test", fields.GetProperty("test_mode").GetString());
        // external_document_key carries the outcome's LocalDocumentId.
        Assert.Equal(outcome.LocalDocumentId, fields.GetProperty("external_document_key").GetString());
        Assert.Equal(0, await agent.PendingStore.CountAsync(CancellationToken.None));
    }

    [Fact]
    public async Task WrongKeyKeepsAPermanentPendingRecordThatTheSweepHoldsUntilTheKeyWorks()
    {
        using var agent = new TestAgent(_server.BaseUrl, apiKey: "wrong-key");

        var outcome = await FileUpload(agent).ExecuteAsync(ServerStandIn.JobId, agent.CreateSampleFile(), CancellationToken.None);
        // includePermanentFailures lets the sweep retry the FAILED_PERMANENT record; while the key
        // is still wrong the record stays pending and the status message counts it.
        await Sweep(agent).ProcessDueUploadsAsync(includePermanentFailures: true, CancellationToken.None);

        Assert.Equal("upload.auth_failed", outcome.ErrorCode);
        Assert.Equal(UploadState.FAILED_PERMANENT, outcome.UploadState);
        Assert.True(outcome.PendingRegistered);
        Assert.Equal(1, await agent.PendingStore.CountAsync(CancellationToken.None));
        Assert.Contains("인증 실패 보류 업로드 1건", agent.StatusStore.GetSnapshot().LastMessage);
        Assert.Empty(_server.StoredDocuments(ServerStandIn.JobId));

        // Storing the right key under the same secret name is enough for the next sweep to upload
        // the document and clear the record.
        agent.Secrets.SetSecret(agent.Settings.Api.ApiKeySecretName, ServerStandIn.AgentKey);
        await Sweep(agent).ProcessDueUploadsAsync(includePermanentFailures: true, CancellationToken.None);

        Assert.Equal(0, await agent.PendingStore.CountAsync(CancellationToken.None));
        Assert.Single(_server.StoredDocuments(ServerStandIn.JobId));
    }

    [Fact]
    public async Task UnknownJobIsAPermanentFailure()
    {
        using var agent = new TestAgent(_server.BaseUrl);

        var outcome = await FileUpload(agent).ExecuteAsync("no-such-job", agent.CreateSampleFile(), CancellationToken.None);

        Assert.Equal("upload.permanent", outcome.ErrorCode);
        Assert.Equal(UploadState.FAILED_PERMANENT, outcome.UploadState);
        Assert.True(outcome.PendingRegistered);
    }

    [Fact]
    public async Task ServerDownWaitsForRetryAndTheDueSweepCompletesIt()
    {
        using var agent = new TestAgent(_server.BaseUrl);
        // A schedule of [0] makes the first retry due at once, so the sweep below finds the record
        // due without waiting.
        agent.Settings.Upload.RetryScheduleMinutes = [0];
        _server.Stop();

        var outcome = await FileUpload(agent).ExecuteAsync(ServerStandIn.JobId, agent.CreateSampleFile(), CancellationToken.None);

        Assert.Equal(UploadState.RETRY_WAITING, outcome.UploadState);
        Assert.Equal(1, await agent.PendingStore.CountAsync(CancellationToken.None));

        // Start reuses the same port and storage folder, so the agent's base URL still reaches the
        // server.
        _server.Start();
        await Sweep(agent).ProcessDueUploadsAsync(includePermanentFailures: false, CancellationToken.None);

        Assert.Equal(0, await agent.PendingStore.CountAsync(CancellationToken.None));
        Assert.Single(_server.StoredDocuments(ServerStandIn.JobId));
    }

    [Fact]
    public async Task TestJobUploadCreatesAJobAndUploadsTheFileIntoIt()
    {
        using var agent = new TestAgent(_server.BaseUrl);
        // Job creation needs the access token secret, which TestAgent never sets on its own,
        // unlike the API key.
        agent.Secrets.SetSecret(agent.Settings.Api.AccessTokenSecretName, ServerStandIn.AccessToken);

        var outcome = await new TestJobFileUploadService(agent.JobClient, FileUpload(agent)).ExecuteAsync("t1 test job", agent.CreateSampleFile(), CancellationToken.None);

        Assert.True(outcome.IsSuccess, outcome.ErrorMessage);
        Assert.True(outcome.JobCreated);
        Assert.Equal("t1 test job", outcome.JobName);
        // Documents are read from the newly created job's id, not from job-1.
        Assert.Contains("\"test_mode\": \"test_job_file_upload\"", Assert.Single(_server.StoredDocuments(outcome.JobId)));
    }

    [Fact]
    public async Task TestJobUploadWithoutAccessTokenGivesAuthMissing()
    {
        using var agent = new TestAgent(_server.BaseUrl);

        var outcome = await new TestJobFileUploadService(agent.JobClient, FileUpload(agent)).ExecuteAsync("t1 test job", agent.CreateSampleFile(), CancellationToken.None);

        Assert.False(outcome.JobCreated);
        Assert.Equal("upload.auth_missing", outcome.ErrorCode);
        Assert.Contains("접속 토큰이 필요", outcome.Message);
    }

    [Fact]
    public async Task HealthMonitorWritesOnlineWithTheServerAndOfflineWithoutIt()
    {
        using var agent = new TestAgent(_server.BaseUrl);
        using var monitor = new ServerHealthMonitor(agent.Settings, agent.StatusStore, agent.Logger, new ServerHealthProbe(agent.HttpClient, agent.Settings, agent.Secrets, agent.Preflight));

        // The first check runs with the server up, and the snapshot is taken before Stop, so it
        // still shows ONLINE.
        await monitor.CheckNowAsync(CancellationToken.None);
        var online = agent.StatusStore.GetSnapshot();
        _server.Stop();
        await monitor.CheckNowAsync(CancellationToken.None);

        Assert.Equal(ServerConnectivityState.ONLINE, online.ServerConnectivityState);
        Assert.NotNull(online.LastSuccessfulHealthCheckAtUtc);
        Assert.Equal(ServerConnectivityState.OFFLINE, agent.StatusStore.GetSnapshot().ServerConnectivityState);
    }
}

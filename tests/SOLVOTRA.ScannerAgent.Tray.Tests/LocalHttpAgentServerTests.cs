/*
 * Tests the local HTTP endpoint on its own. The constructor starts a LocalHttpAgentServer with a
 * simulated scanner on a free port, and each test sends requests that carry an Origin header. The
 * tests check that status is served only to the allowed origin, with a CORS header and without the
 * stored key. They also check that a posted scan runs through the dispatcher and uploads one
 * document, and that malformed requests or requests with a blank job id are rejected before
 * anything is uploaded.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SOLVOTRA.ScannerAgent.Tray.Integration;
using SOLVOTRA.ScannerAgent.Tray.LocalHttp;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Scanner;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class LocalHttpAgentServerTests : IDisposable
{
    private const string AllowedOrigin = "http://localhost:3000";
    private readonly ServerStandIn _server = new();
    private readonly TestAgent _agent;
    private readonly LocalHttpAgentServer _endpoint;
    private readonly HttpClient _client = new();

    public LocalHttpAgentServerTests()
    {
        _agent = new TestAgent(_server.BaseUrl);
        // SimulateScan together with StubScannerAdapter lets /api/scan finish without a device.
        _agent.Settings.Scanner.SimulateScan = true;
        _agent.Settings.LocalHttp.Port = ServerStandIn.FreePort();
        var workflow = new ScanWorkflowService(_agent.Settings, _agent.StatusStore, _agent.Logger, new StubScannerAdapter(_agent.Settings.Scanner, _agent.Logger), _agent.Files, _agent.Coordinator);
        _endpoint = new LocalHttpAgentServer(_agent.Settings, _agent.Secrets, _agent.StatusStore, _agent.Logger, new AgentCommandDispatcher(workflow, _agent.Logger));
        _endpoint.Start();
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string origin, string? json = null)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{_agent.Settings.LocalHttp.Port}{path}");
        // Every request carries an Origin header, because the tests check the server's origin
        // rules.
        request.Headers.Add("Origin", origin);
        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        return _client.SendAsync(request);
    }

    [Fact]
    public async Task StatusIsTheLiveSnapshotForAnAllowedOriginWithoutTheKeyAndRefusedForAnyOther()
    {
        // A distinctive message is set so the response can be matched against the live snapshot.
        _agent.StatusStore.SetServerState(ServerConnectivityState.ONLINE, "t3 live");

        var allowed = await SendAsync(HttpMethod.Get, "/api/status", AllowedOrigin);
        var refused = await SendAsync(HttpMethod.Get, "/api/status", "http://elsewhere.example");

        var body = await allowed.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal(AllowedOrigin, Assert.Single(allowed.Headers.GetValues("Access-Control-Allow-Origin")));
        using var status = JsonDocument.Parse(body);
        Assert.Equal("ONLINE", status.RootElement.GetProperty("serverConnectivityState").GetString());
        Assert.Equal("t3 live", status.RootElement.GetProperty("lastMessage").GetString());
        // apiKeyStored must be true while the key itself is absent from the body.
        Assert.True(status.RootElement.GetProperty("apiKeyStored").GetBoolean());
        Assert.DoesNotContain(ServerStandIn.AgentKey, body);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task PostedScanIsDispatchedAndAnsweredWithItsResult()
    {
        var response = await SendAsync(HttpMethod.Post, "/api/scan", AllowedOrigin, $"{{\"jobId\":\"{ServerStandIn.JobId}\"}}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.True(result.RootElement.GetProperty("isSuccess").GetBoolean(), result.RootElement.ToString());
        Assert.Equal(ServerStandIn.JobId, result.RootElement.GetProperty("value").GetProperty("jobId").GetString());
        Assert.Single(_server.StoredDocuments(ServerStandIn.JobId));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"jobId\":\" \"}")]
    public async Task UnreadableOrInvalidScanRequestIsABadRequest(string json)
    {
        var response = await SendAsync(HttpMethod.Post, "/api/scan", AllowedOrigin, json);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Empty(_server.StoredDocuments(ServerStandIn.JobId));
    }

    public void Dispose()
    {
        // The endpoint is stopped before the agent and the server it depends on.
        _endpoint.Dispose();
        _client.Dispose();
        _agent.Dispose();
        _server.Dispose();
    }
}

// Stand-in for the maker's server (the SOLVOTRA API at Api.BaseUrl) that the scanner agent talks to.
// It serves only what the agent calls: GET /api/health, GET /api/agent/auth/check,
// POST /api/jobs and POST /api/jobs/{jobId}/documents, with the header names, fields and status
// codes read from the agent's own client code (src/Upload, src/Status).
//
// Options (command line, each as --name value):
//   --urls          where to listen (default http://127.0.0.1:3001)
//   --agent-key     the agent key that X-SOLVOTRA-Agent-Key must equal (required)
//   --agent-id      when given, X-SOLVOTRA-Agent-Id must equal it (it must be present either way)
//   --access-token  the bearer token POST /api/jobs requires (none: job creation is refused)
//   --storage       folder the jobs and uploaded documents are kept in (default ./server-data)
//   --jobs          job ids to create at start, comma separated (e.g. job-1,job-2)
//
// Storage: <storage>/<jobId>/job.json, and per document <storage>/<jobId>/<documentId>/ holding the
// uploaded file under its own name and document.json with its form fields. What is already in the
// folder is read back at start, so jobs and idempotency keys outlive a restart.

using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:3001");
}

var agentKey = builder.Configuration["agent-key"]?.Trim();
if (string.IsNullOrWhiteSpace(agentKey))
{
    Console.Error.WriteLine("--agent-key is required.");
    return 2;
}

var agentId = NullIfBlank(builder.Configuration["agent-id"]);
var accessToken = NullIfBlank(builder.Configuration["access-token"]);
var storageRoot = Path.GetFullPath(NullIfBlank(builder.Configuration["storage"]) ?? "server-data");
Directory.CreateDirectory(storageRoot);

var jsonWrite = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var jobs = new ConcurrentDictionary<string, string>(StringComparer.Ordinal); // jobId -> jobName
var idempotency = new Dictionary<string, string>(StringComparer.Ordinal); // jobId + "\n" + key -> documentId
var storeLock = new object();

// Read back what an earlier run stored.
foreach (var jobDirectory in Directory.GetDirectories(storageRoot))
{
    var jobFile = Path.Combine(jobDirectory, "job.json");
    if (!File.Exists(jobFile))
    {
        continue;
    }

    using (var job = JsonDocument.Parse(File.ReadAllText(jobFile)))
    {
        jobs[job.RootElement.GetProperty("jobId").GetString()!] = job.RootElement.GetProperty("jobName").GetString()!;
    }

    foreach (var documentFile in Directory.GetFiles(jobDirectory, "document.json", SearchOption.AllDirectories))
    {
        using var document = JsonDocument.Parse(File.ReadAllText(documentFile));
        var root = document.RootElement;
        var key = root.GetProperty("idempotencyKey").GetString();
        if (!string.IsNullOrEmpty(key))
        {
            idempotency[root.GetProperty("jobId").GetString() + "\n" + key] = root.GetProperty("documentId").GetString()!;
        }
    }
}

foreach (var jobId in (builder.Configuration["jobs"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    if (jobId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || jobId is "." or "..")
    {
        Console.Error.WriteLine($"Job id '{jobId}' cannot be used as a folder name.");
        return 2;
    }

    if (!jobs.ContainsKey(jobId))
    {
        SaveJob(jobId, jobId);
    }
}

var app = builder.Build();
app.Logger.LogInformation("Server stand-in: storage={Storage}, jobs=[{Jobs}], agentId={AgentId}, accessToken={Token}.",
    storageRoot, string.Join(", ", jobs.Keys), agentId ?? "(any)", accessToken is null ? "none" : "set");

app.MapGet("/api/health", () => Results.Ok(new { status = "ok", time = DateTimeOffset.UtcNow }));

app.MapGet("/api/agent/auth/check", (HttpRequest request) =>
{
    var failure = CheckAgent(request, out var requestAgentId);
    return failure ?? Results.Ok(new { authenticated = true, agentId = requestAgentId });
});

app.MapPost("/api/jobs", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        return Unauthorized("Authorization bearer token is required.");
    }

    if (accessToken is null || !string.Equals(authorization["Bearer ".Length..].Trim(), accessToken, StringComparison.Ordinal))
    {
        return Unauthorized("Access token authentication failed.");
    }

    string? jobName = null;
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        if (body.RootElement.ValueKind == JsonValueKind.Object
            && body.RootElement.TryGetProperty("jobName", out var nameProp)
            && nameProp.ValueKind == JsonValueKind.String)
        {
            jobName = NullIfBlank(nameProp.GetString());
        }
    }
    catch (JsonException)
    {
        return Results.BadRequest(new { message = "Request body must be JSON." });
    }

    var jobId = Guid.NewGuid().ToString("D");
    jobName ??= jobId;
    SaveJob(jobId, jobName);
    app.Logger.LogInformation("Job created. JobId={JobId}, JobName={JobName}.", jobId, jobName);
    return Results.Json(new { jobId, jobName }, statusCode: StatusCodes.Status201Created);
});

app.MapPost("/api/jobs/{jobId}/documents", async (string jobId, HttpRequest request) =>
{
    var failure = CheckAgent(request, out var requestAgentId);
    if (failure is not null)
    {
        return failure;
    }

    if (!jobs.ContainsKey(jobId))
    {
        return Results.NotFound(new { message = $"Job '{jobId}' was not found." });
    }

    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { message = "multipart/form-data is required." });
    }

    var form = await request.ReadFormAsync();
    var files = form.Files.GetFiles("files");
    if (files.Count == 0)
    {
        return Results.BadRequest(new { message = "At least one file is required in the 'files' field." });
    }

    var fields = form.Keys.ToDictionary(key => key, key => form[key].ToString(), StringComparer.Ordinal);
    var idempotencyKey = fields.TryGetValue("idempotency_key", out var keyValue) ? NullIfBlank(keyValue) : null;
    var documents = new List<object>();
    var created = 0;

    for (var index = 0; index < files.Count; index++)
    {
        var file = files[index];
        // With several files in one request each file keeps its own key derived from the sent one.
        var fileKey = idempotencyKey is null ? null : files.Count == 1 ? idempotencyKey : $"{idempotencyKey}#{index}";
        string documentId;
        var duplicate = false;

        lock (storeLock)
        {
            if (fileKey is not null && idempotency.TryGetValue(jobId + "\n" + fileKey, out var existing))
            {
                documentId = existing;
                duplicate = true;
            }
            else
            {
                documentId = Guid.NewGuid().ToString("D");
                var documentDirectory = Path.Combine(storageRoot, jobId, documentId);
                Directory.CreateDirectory(documentDirectory);
                var fileName = SafeFileName(file.FileName, index);
                using (var target = File.Create(Path.Combine(documentDirectory, fileName)))
                {
                    file.CopyTo(target);
                }

                var record = new
                {
                    documentId,
                    jobId,
                    fileName,
                    contentType = file.ContentType,
                    length = file.Length,
                    idempotencyKey = fileKey,
                    agentId = requestAgentId,
                    receivedAtUtc = DateTimeOffset.UtcNow,
                    fields
                };
                File.WriteAllText(Path.Combine(documentDirectory, "document.json"), JsonSerializer.Serialize(record, jsonWrite));
                if (fileKey is not null)
                {
                    idempotency[jobId + "\n" + fileKey] = documentId;
                }

                created++;
            }
        }

        app.Logger.LogInformation("Document {State}. JobId={JobId}, DocumentId={DocumentId}, FileName={FileName}, Length={Length}, IdempotencyKey={Key}.",
            duplicate ? "already stored (same idempotency key)" : "stored", jobId, documentId, file.FileName, file.Length, fileKey ?? "none");
        documents.Add(new { documentId, fileName = file.FileName, duplicate });
    }

    return Results.Json(
        new { jobId, uploadedCount = documents.Count, documents },
        statusCode: created > 0 ? StatusCodes.Status201Created : StatusCodes.Status200OK);
});

app.Run();
return 0;

// Returns null when the agent key and agent id are accepted, otherwise the 401 to send. The
// messages use the wording UploadAuthPreflightClient.ResolveAuthFailureMessage recognises.
IResult? CheckAgent(HttpRequest request, out string? requestAgentId)
{
    requestAgentId = NullIfBlank(request.Headers["X-SOLVOTRA-Agent-Id"].ToString());
    var requestKey = NullIfBlank(request.Headers["X-SOLVOTRA-Agent-Key"].ToString());
    if (requestKey is null)
    {
        return Unauthorized("Agent API Key is required.");
    }

    if (!string.Equals(requestKey, agentKey, StringComparison.Ordinal))
    {
        return Unauthorized("Agent API Key authentication failed.");
    }

    if (requestAgentId is null)
    {
        return Unauthorized("Agent ID header is required.");
    }

    if (agentId is not null && !string.Equals(requestAgentId, agentId, StringComparison.Ordinal))
    {
        return Unauthorized("Agent ID does not match the API key.");
    }

    return null;
}

static IResult Unauthorized(string message) =>
    Results.Json(new { message }, statusCode: StatusCodes.Status401Unauthorized);

static string? NullIfBlank(string? value) =>
    string.IsNullOrWhiteSpace(value) ? null : value.Trim();

static string SafeFileName(string? fileName, int index)
{
    var name = Path.GetFileName(fileName ?? string.Empty);
    foreach (var invalid in Path.GetInvalidFileNameChars())
    {
        name = name.Replace(invalid, '_');
    }

    return string.IsNullOrWhiteSpace(name) || name == "document.json" ? $"file-{index + 1}" : name;
}

void SaveJob(string jobId, string jobName)
{
    var jobDirectory = Path.Combine(storageRoot, jobId);
    Directory.CreateDirectory(jobDirectory);
    File.WriteAllText(
        Path.Combine(jobDirectory, "job.json"),
        JsonSerializer.Serialize(new { jobId, jobName, createdAtUtc = DateTimeOffset.UtcNow }, jsonWrite));
    jobs[jobId] = jobName;
}

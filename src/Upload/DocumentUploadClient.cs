/*
 * Uploads one local document file with its metadata as a multipart POST to the job's documents
 * endpoint, and returns a DocumentUploadResponse instead of throwing. UploadAsync first calls
 * TryApplyAuthentication to set the key and agent-id headers, then builds the form from
 * AddMetadataFields plus one file part, sends it, and on a success status reads the JSON
 * acknowledgement through ParseAcknowledgement. Failures are sorted into local configuration, HTTP
 * and transport kinds, while cancellation by the caller's token propagates as an exception. Each
 * step is logged with elapsed time, and the API key appears in logs only through its
 * AgentHttpDiagnostics description.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

internal sealed class DocumentUploadClient : IDisposable
{
    /// <summary>
    /// Requests use relative paths, so the injected client needs a BaseAddress; without one
    /// SendAsync throws, which lands in the general catch as a LocalConfiguration failure.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly AppSettings _settings;
    private readonly ProtectedSecretStore _secretStore;
    private readonly FileLogger _logger;

    public DocumentUploadClient(
        HttpClient httpClient,
        AppSettings settings,
        ProtectedSecretStore secretStore,
        FileLogger logger)
    {
        _httpClient = httpClient;
        _settings = settings;
        _secretStore = secretStore;
        _logger = logger;
    }

    public async Task<DocumentUploadResponse> UploadAsync(LocalDocumentPackage package, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var metadataFields = package.Metadata.ToFormFields();
        var fileNames = new[] { package.OriginalFileName };
        // Sorting is only for a stable log line; the form fields themselves are added in the
        // dictionary's own order.
        var metadataKeys = metadataFields.Keys
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _logger.Info(nameof(DocumentUploadClient), $"Starting document upload. JobId={package.JobId}, FileCount={fileNames.Length}, FileNames=[{FormatList(fileNames)}], MetadataKeys=[{FormatList(metadataKeys)}].");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/jobs/{package.JobId}/documents");
            // Authentication runs before the file is opened, so a missing required key returns
            // LocalConfiguration without touching the file or the network.
            if (!TryApplyAuthentication(request, out var authErrorMessage, out var authHeaderLog))
            {
                stopwatch.Stop();
                _logger.Warn(nameof(DocumentUploadClient), $"Document upload blocked before request. JobId={package.JobId}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=False, Reason=missing_agent_api_key.");
                return DocumentUploadResponse.Failure(
                    DocumentUploadFailureKind.LocalConfiguration,
                    authErrorMessage!);
            }

            using var formData = new MultipartFormDataContent();
            // Opened inside the try, so a missing or locked file becomes a LocalConfiguration
            // failure through the general catch. The stream stays open until the method returns,
            // after the send and the body read.
            using var fileStream = File.OpenRead(package.FilePath);
            using var streamContent = new StreamContent(fileStream);
            AddMetadataFields(formData, metadataFields);
            // An unparsable content-type string makes MediaTypeHeaderValue throw, which is handled
            // by the same general catch.
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(package.ContentType);
            // The file goes in the multipart part named "files" and carries the original file
            // name, not the working file's name.
            formData.Add(streamContent, "files", package.OriginalFileName);
            request.Content = formData;
            _logger.Info(
                nameof(DocumentUploadClient),
                $"Document upload request prepared. JobId={package.JobId}, RequestUrl={BuildRequestUrl($"/api/jobs/{package.JobId}/documents")}, Method=POST, ContentType={request.Content.Headers.ContentType}, Header.X-SOLVOTRA-Agent-Key.Present={authHeaderLog.ApiKey.Present}, Header.X-SOLVOTRA-Agent-Key.Masked={authHeaderLog.ApiKey.Masked}, Header.X-SOLVOTRA-Agent-Key.Prefix={authHeaderLog.ApiKey.Prefix}, Header.X-SOLVOTRA-Agent-Key.Last4={authHeaderLog.ApiKey.Last4}, Header.X-SOLVOTRA-Agent-Id.Present={!string.IsNullOrWhiteSpace(authHeaderLog.AgentIdHeaderValue)}, Header.X-SOLVOTRA-Agent-Id.Value={AgentHttpDiagnostics.QuoteForLog(authHeaderLog.AgentIdValue)}, Header.X-SOLVOTRA-Agent-Id.WireValue={AgentHttpDiagnostics.QuoteForLog(authHeaderLog.AgentIdHeaderValue)}, Header.X-SOLVOTRA-Agent-Id.Encoding={authHeaderLog.AgentIdHeaderEncoding}.");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the stopwatch stops, so ElapsedMs covers sending and reading
            // the response.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            stopwatch.Stop();
            var httpStatusText = FormatHttpStatus(response.StatusCode);

            if (response.IsSuccessStatusCode)
            {
                // ParseAcknowledgement never throws, so an unreadable success body still yields
                // Success, just with zero counts.
                var acknowledgement = ParseAcknowledgement(package.JobId, responseBody);
                _logger.Info(nameof(DocumentUploadClient), $"Document upload completed. JobId={package.JobId}, FileCount={fileNames.Length}, FileNames=[{FormatList(fileNames)}], HttpStatus={httpStatusText}, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=False, UploadedCount={acknowledgement.UploadedCount}, DocumentIds=[{FormatList(acknowledgement.DocumentIds)}].");
                return DocumentUploadResponse.Success(acknowledgement, response.StatusCode);
            }

            // The retryable flag is used only in this log line; the failure carries the status
            // code and raw body so the caller can classify it.
            _logger.Warn(nameof(DocumentUploadClient), $"Document upload failed. JobId={package.JobId}, FileCount={fileNames.Length}, FileNames=[{FormatList(fileNames)}], HttpStatus={httpStatusText}, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable={IsRetryableHttpStatus(response.StatusCode)}.");
            return DocumentUploadResponse.Failure(
                DocumentUploadFailureKind.Http,
                responseBody,
                response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            // Send failures that HttpClient reports as HttpRequestException are classed Transport
            // and logged as retryable.
            stopwatch.Stop();
            _logger.Warn(nameof(DocumentUploadClient), $"Upload failed with network error. JobId={package.JobId}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=True, Error={ex.Message}");
            return DocumentUploadResponse.Failure(
                DocumentUploadFailureKind.Transport,
                "네트워크 연결 문제로 업로드하지 못했습니다.");
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter tells a timeout from a cancel: HttpClient's own timeout raises
            // TaskCanceledException while the caller's token is still uncancelled. If the caller
            // did cancel, neither this nor the last handler matches, so the exception propagates.
            stopwatch.Stop();
            _logger.Warn(nameof(DocumentUploadClient), $"Upload timed out. JobId={package.JobId}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=True, Error={ex.Message}");
            return DocumentUploadResponse.Failure(
                DocumentUploadFailureKind.Transport,
                "업로드 시간이 초과되었습니다.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Everything else, such as a missing file, a bad content type or a missing
            // BaseAddress, is reported as a non-retryable LocalConfiguration failure.
            stopwatch.Stop();
            _logger.Error(nameof(DocumentUploadClient), $"Unexpected upload exception. JobId={package.JobId}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=False.", ex);
            return DocumentUploadResponse.Failure(
                DocumentUploadFailureKind.LocalConfiguration,
                "업로드 처리 중 오류가 발생했습니다.");
        }
    }

    /// <summary>
    /// Releases nothing; the HttpClient stays owned by whoever passed it in.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Reads uploadedCount, jobId and each documents[].documentId from the success body, falling
    /// back to the caller's job id and zero counts whenever the body cannot be read.
    /// </summary>
    private static UploadAcknowledgement ParseAcknowledgement(string jobId, string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            var documentIds = new List<string>();

            // GetInt32 throws for a non-integer value, which sends the whole parse to the fallback
            // below.
            var uploadedCount = root.TryGetProperty("uploadedCount", out var countProp) ? countProp.GetInt32() : 0;
            var responseJobId = root.TryGetProperty("jobId", out var jobIdProp) ? jobIdProp.GetString() : null;

            if (root.TryGetProperty("documents", out var documents) && documents.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in documents.EnumerateArray())
                {
                    if (item.TryGetProperty("documentId", out var documentId))
                    {
                        // A JSON null id is kept as an empty string so the list length still
                        // matches the number of entries.
                        documentIds.Add(documentId.GetString() ?? string.Empty);
                    }
                }
            }

            // Example: a body with no uploadedCount but two documentId entries yields
            // UploadedCount 2; an explicit nonzero count is kept even if it differs from the list.
            if (uploadedCount == 0 && documentIds.Count > 0)
            {
                uploadedCount = documentIds.Count;
            }

            return new UploadAcknowledgement
            {
                JobId = string.IsNullOrWhiteSpace(responseJobId) ? jobId : responseJobId,
                UploadedCount = uploadedCount,
                DocumentIds = documentIds,
                RawResponseBody = responseBody
            };
        }
        catch
        {
            // Any parse failure, such as an empty body, malformed JSON or wrongly typed
            // properties, gives an acknowledgement with no ids but the raw body preserved.
            return new UploadAcknowledgement
            {
                JobId = jobId,
                UploadedCount = 0,
                DocumentIds = Array.Empty<string>(),
                RawResponseBody = responseBody
            };
        }
    }

    private static void AddMetadataFields(
        MultipartFormDataContent formData,
        IReadOnlyDictionary<string, string> metadataFields)
    {
        foreach (var (key, value) in metadataFields)
        {
            // Each key becomes a form part name; a null value is sent as an empty UTF-8 string
            // part.
            formData.Add(new StringContent(value ?? string.Empty, Encoding.UTF8), key);
        }
    }

    private static bool IsRetryableHttpStatus(HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        // Example: 408, 429 and any 5xx such as 503 are retryable; 400, 401 and 404 are not.
        return statusCode is HttpStatusCode.RequestTimeout or (HttpStatusCode)429
            || (code >= 500 && code <= 599);
    }

    private static string FormatHttpStatus(HttpStatusCode statusCode)
    {
        // Example: 404 becomes "404 NotFound"; a code with no enum name prints its number twice,
        // e.g. "599 599".
        return $"{(int)statusCode} {statusCode}";
    }

    private static string FormatList(IEnumerable<string> values)
    {
        // Example: [" a ", "", "b"] becomes "a, b"; blank entries are dropped rather than shown as
        // empty slots.
        return string.Join(", ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim()));
    }

    /// <summary>
    /// Carries only what the request log needs about the outgoing headers, so the raw key never
    /// reaches the log.
    /// </summary>
    private sealed record OutboundAuthHeaderLog(
        ApiKeyLogInfo ApiKey,
        string? AgentIdValue,
        string? AgentIdHeaderValue,
        string AgentIdHeaderEncoding);

    private bool TryApplyAuthentication(HttpRequestMessage request, out string? errorMessage, out OutboundAuthHeaderLog authHeaderLog)
    {
        errorMessage = null;

        var apiKey = _secretStore.GetSecret(_settings.Api.ApiKeySecretName);
        var apiKeyInfo = AgentHttpDiagnostics.DescribeApiKey(apiKey);
        // When RequireApiKey is off and no key is stored, the request goes out without a key
        // header and authentication still succeeds.
        if (_settings.Api.RequireApiKey && string.IsNullOrWhiteSpace(apiKey))
        {
            errorMessage = "Agent API Key가 설정되지 않아 서버 업로드를 수행할 수 없습니다. 설정에서 운영 Agent 서버 접속 키를 저장해 주세요.";
            authHeaderLog = new OutboundAuthHeaderLog(apiKeyInfo, null, null, "missing");
            return false;
        }

        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            // The key is trimmed, and TryAddWithoutValidation skips header-format checks.
            request.Headers.TryAddWithoutValidation("X-SOLVOTRA-Agent-Key", apiKey.Trim());
        }

        // AgentId is preferred; a blank AgentId falls back to ScannerId, and if both are blank no
        // agent-id header is sent.
        var rawAgentId = string.IsNullOrWhiteSpace(_settings.Identity.AgentId)
            ? _settings.Identity.ScannerId
            : _settings.Identity.AgentId;
        var agentId = rawAgentId?.Trim();
        var encodedAgentId = string.IsNullOrWhiteSpace(agentId)
            ? null
            : AgentHttpDiagnostics.EncodeHeaderValue(agentId);

        if (!string.IsNullOrWhiteSpace(encodedAgentId))
        {
            request.Headers.TryAddWithoutValidation("X-SOLVOTRA-Agent-Id", encodedAgentId);
        }

        authHeaderLog = new OutboundAuthHeaderLog(
            apiKeyInfo,
            agentId,
            encodedAgentId,
            encodedAgentId is null || agentId is null
                ? "missing"
                : AgentHttpDiagnostics.DescribeHeaderEncoding(agentId, encodedAgentId));

        return true;
    }

    private string BuildRequestUrl(string path)
    {
        // Used only for logging. A path with a leading slash replaces any path segment of the base
        // address when combined.
        return _httpClient.BaseAddress is null
            ? path
            : new Uri(_httpClient.BaseAddress, path).ToString();
    }
}

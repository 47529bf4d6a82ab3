/*
 * Checks whether the server accepts the configured agent API key by sending a GET to the auth
 * check endpoint with the key and agent ID headers. The result is sorted into success, auth
 * failure, retryable failure or permanent failure, each with an error code and a user-facing
 * Korean message. A missing key, when one is required, fails locally without sending any request.
 * The agent ID comes from Identity.AgentId, falls back to ScannerId, and is encoded for the
 * header. Each outcome is logged with phase, job id, HTTP status and elapsed time, and the key
 * appears in logs only in its described form.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Upload;

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

internal sealed class UploadAuthPreflightClient
{
    private readonly HttpClient _httpClient;
    private readonly AppSettings _settings;
    private readonly ProtectedSecretStore _secretStore;
    private readonly FileLogger _logger;

    public UploadAuthPreflightClient(HttpClient httpClient, AppSettings settings, ProtectedSecretStore secretStore, FileLogger logger)
    {
        _httpClient = httpClient;
        _settings = settings;
        _secretStore = secretStore;
        _logger = logger;
    }

    public async Task<UploadAuthPreflightResult> CheckAsync(string? phase, string? jobId, CancellationToken cancellationToken)
    {
        // Timing includes the secret lookup. Each return path stops the stopwatch before logging
        // ElapsedMs.
        var stopwatch = Stopwatch.StartNew();
        var apiKey = _secretStore.GetSecret(_settings.Api.ApiKeySecretName);
        // The ID is trimmed here. A blank result leaves outboundAgentIdHeader null, so no agent ID
        // header is sent.
        var outboundAgentId = ResolveOutboundAgentId(_settings.Identity)?.Trim();
        var outboundAgentIdHeader = string.IsNullOrWhiteSpace(outboundAgentId)
            ? null
            : AgentHttpDiagnostics.EncodeHeaderValue(outboundAgentId);
        var apiKeyLogInfo = AgentHttpDiagnostics.DescribeApiKey(apiKey);

        // Both the plain and the wire-encoded agent ID are logged so encoding differences can be
        // compared. The key appears only as its present/masked/prefix/last4 description.
        _logger.Info(nameof(UploadAuthPreflightClient), $"Upload auth preflight started. Phase={phase}, JobId={FormatJobId(jobId)}, Endpoint=/api/agent/auth/check, RequestUrl={BuildRequestUrl("/api/agent/auth/check")}, Method={HttpMethod.Get.Method}, ContentType=none, AuthMode=agent_api_key, RequireApiKey={_settings.Api.RequireApiKey}, Header.X-SOLVOTRA-Agent-Key.Present={apiKeyLogInfo.Present}, Header.X-SOLVOTRA-Agent-Key.Masked={apiKeyLogInfo.Masked}, Header.X-SOLVOTRA-Agent-Key.Prefix={apiKeyLogInfo.Prefix}, Header.X-SOLVOTRA-Agent-Key.Last4={apiKeyLogInfo.Last4}, Header.X-SOLVOTRA-Agent-Id.Present={!string.IsNullOrWhiteSpace(outboundAgentIdHeader)}, Header.X-SOLVOTRA-Agent-Id.Value={AgentHttpDiagnostics.QuoteForLog(outboundAgentId)}, Header.X-SOLVOTRA-Agent-Id.WireValue={AgentHttpDiagnostics.QuoteForLog(outboundAgentIdHeader)}, Header.X-SOLVOTRA-Agent-Id.Encoding={(outboundAgentIdHeader is null || outboundAgentId is null ? "missing" : AgentHttpDiagnostics.DescribeHeaderEncoding(outboundAgentId, outboundAgentIdHeader))}, ConfiguredAgentId={AgentHttpDiagnostics.QuoteForLog(_settings.Identity.AgentId)}, ScannerId={AgentHttpDiagnostics.QuoteForLog(_settings.Identity.ScannerId)}.");

        // When a key is not required and none is stored, the request is still sent without the key
        // header, and the server's status decides the outcome.
        if (_settings.Api.RequireApiKey && string.IsNullOrWhiteSpace(apiKey))
        {
            stopwatch.Stop();
            const string message = "Agent API Key가 설정되지 않아 서버 업로드를 수행할 수 없습니다. 설정에서 운영 Agent 서버 접속 키를 저장해 주세요.";
            _logger.Warn(nameof(UploadAuthPreflightClient), $"Upload auth preflight failed before request. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode=upload.auth_missing, Retryable=False.");
            return UploadAuthPreflightResult.AuthFailure("upload.auth_missing", message);
        }

        try
        {
            // A relative URI, resolved against the HttpClient's BaseAddress.
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/agent/auth/check");
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // The key is sent trimmed. TryAddWithoutValidation skips header format checks, so
                // an unusual key value is passed through as it is.
                request.Headers.TryAddWithoutValidation("X-SOLVOTRA-Agent-Key", apiKey.Trim());
            }

            if (!string.IsNullOrWhiteSpace(outboundAgentIdHeader))
            {
                request.Headers.TryAddWithoutValidation("X-SOLVOTRA-Agent-Id", outboundAgentIdHeader);
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read for every status because the 401/403 branch parses the server's
            // error message from it.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            stopwatch.Stop();

            if (response.IsSuccessStatusCode)
            {
                _logger.Info(nameof(UploadAuthPreflightClient), $"Upload auth preflight completed. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus={FormatHttpStatus(response.StatusCode)}, ElapsedMs={stopwatch.ElapsedMilliseconds}, Authenticated=True.");
                return UploadAuthPreflightResult.Success(response.StatusCode);
            }

            // Both 401 and 403 are treated as credential problems and reported as non-retryable
            // upload.auth_failed.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                var serverMessage = ExtractApiErrorMessage(responseBody);
                var message = ResolveAuthFailureMessage(serverMessage);
                _logger.Warn(nameof(UploadAuthPreflightClient), $"Upload auth preflight failed. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus={FormatHttpStatus(response.StatusCode)}, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode=upload.auth_failed, Retryable=False, ServerMessage='{FormatServerMessageForLog(serverMessage)}'.");
                return UploadAuthPreflightResult.AuthFailure("upload.auth_failed", message, response.StatusCode);
            }

            // Order matters: auth statuses are handled first, then retryable ones. Everything else
            // that is not a success, for example 400 or 404, falls through to a permanent failure.
            if (IsRetryableHttpStatus(response.StatusCode))
            {
                var message = $"인증 확인 요청이 일시적인 서버 상태로 실패했습니다. HTTP {(int)response.StatusCode}.";
                _logger.Warn(nameof(UploadAuthPreflightClient), $"Upload auth preflight retryable failure. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus={FormatHttpStatus(response.StatusCode)}, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode=upload.retryable, Retryable=True.");
                return UploadAuthPreflightResult.RetryableFailure("upload.retryable", message, response.StatusCode);
            }

            var permanentMessage = $"인증 확인 endpoint가 예상과 다른 상태를 반환했습니다. HTTP {(int)response.StatusCode}.";
            _logger.Warn(nameof(UploadAuthPreflightClient), $"Upload auth preflight permanent failure. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus={FormatHttpStatus(response.StatusCode)}, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode=upload.permanent, Retryable=False.");
            return UploadAuthPreflightResult.PermanentFailure("upload.permanent", permanentMessage, response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            // Connection-level failures, such as an unreachable host, are reported as
            // network.offline and retryable.
            stopwatch.Stop();
            _logger.Warn(nameof(UploadAuthPreflightClient), $"Upload auth preflight network failure. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode=network.offline, Retryable=True, Error={ex.Message}");
            return UploadAuthPreflightResult.RetryableFailure("network.offline", "서버에 연결할 수 없어 인증 상태를 확인하지 못했습니다.");
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter only matches when the caller did not cancel, so this branch handles the
            // HttpClient timeout. A cancellation requested by the caller propagates instead of
            // being turned into a result.
            stopwatch.Stop();
            _logger.Warn(nameof(UploadAuthPreflightClient), $"Upload auth preflight timed out. Phase={phase}, JobId={FormatJobId(jobId)}, HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode=network.offline, Retryable=True, Error={ex.Message}");
            return UploadAuthPreflightResult.RetryableFailure("network.offline", "인증 확인 요청 시간이 초과됐습니다.");
        }
    }

    private static bool IsRetryableHttpStatus(HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        // 408, 429 and every 5xx status are retryable; for example, 503 gives true and 404 gives
        // false. Because && binds tighter than ||, the 500–599 range check is evaluated as one
        // unit.
        return statusCode is HttpStatusCode.RequestTimeout or (HttpStatusCode)429 || code >= 500 && code <= 599;
    }

    private static string FormatHttpStatus(HttpStatusCode statusCode)
    {
        // For example, 401 is formatted as "401 Unauthorized".
        return $"{(int)statusCode} {statusCode}";
    }

    private static string FormatJobId(string? jobId)
    {
        return string.IsNullOrWhiteSpace(jobId) ? "none" : jobId;
    }

    private static string? ResolveOutboundAgentId(IdentitySettings identity)
    {
        // AgentId is preferred. A blank AgentId falls back to ScannerId, which may itself be null.
        return string.IsNullOrWhiteSpace(identity.AgentId) ? identity.ScannerId : identity.AgentId;
    }

    private string BuildRequestUrl(string path)
    {
        // Used only for logging; it resolves the path the same way a relative request URI is
        // resolved against BaseAddress.
        return _httpClient.BaseAddress is null ? path : new Uri(_httpClient.BaseAddress, path).ToString();
    }

    /// <summary>
    /// Substrings are checked in order and the first match wins. For example, "Agent ID header is
    /// required" hits the header-specific branch before the generic "required" check, and "key
    /// expired" hits the expiry branch.
    /// </summary>
    private static string ResolveAuthFailureMessage(string? serverMessage)
    {
        if (string.IsNullOrWhiteSpace(serverMessage))
        {
            return "Agent API Key 인증에 실패했습니다. 설정에서 Agent API Key와 Agent ID를 확인해 주세요.";
        }

        if (serverMessage.Contains("Agent ID does not match", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent ID가 인증키와 일치하지 않습니다. Agent 설정의 Agent ID와 관리자 인증키 생성 화면의 Agent ID를 같게 맞춘 뒤 다시 테스트하세요. 이미 발급한 키의 Agent ID가 틀렸다면 폐기 후 새로 발급해 주세요.";
        }

        if (serverMessage.Contains("Agent ID header is required", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent ID가 요청 헤더에 포함되지 않았습니다. Agent 설정의 Agent ID를 저장한 뒤 다시 연결 테스트를 실행해 주세요.";
        }

        if (serverMessage.Contains("inactive or revoked", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent API Key가 비활성화되었거나 폐기되었습니다. 관리자 화면에서 상태를 확인하고 새 인증키를 발급해 주세요.";
        }

        if (serverMessage.Contains("expired", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent API Key가 만료되었습니다. 관리자 화면에서 새 인증키를 발급해 주세요.";
        }

        if (serverMessage.Contains("does not allow document uploads", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent API Key에 문서 업로드 권한(upload:documents)이 없습니다. 관리자 화면에서 Scope를 확인해 주세요.";
        }

        if (serverMessage.Contains("authentication failed", StringComparison.OrdinalIgnoreCase) ||
            serverMessage.Contains("required", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent API Key가 없거나 서버에서 인식되지 않습니다. 생성 직후 한 번 표시된 원문 키를 Agent 설정의 Agent API Key 항목에 다시 저장해 주세요.";
        }

        // Server text that matches no known phrase is appended verbatim to the generic message.
        return "Agent API Key 인증에 실패했습니다. 설정에서 Agent API Key와 Agent ID를 확인해 주세요. 서버 메시지: " + serverMessage;
    }

    /// <summary>
    /// Takes "message" as a string or as an array of strings; otherwise it uses a string "error".
    /// If "message" has some other type, the "error" check still runs. Bodies that are not JSON or
    /// not an object yield null. For example, {"message":["a","b"]} yields "a, b".
    /// </summary>
    private static string? ExtractApiErrorMessage(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (root.TryGetProperty("message", out var message))
            {
                if (message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString();
                }

                if (message.ValueKind == JsonValueKind.Array)
                {
                    var parts = message.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetString())
                        .Where(value => !string.IsNullOrWhiteSpace(value));
                    // An array with no non-blank strings yields an empty string rather than null,
                    // which ResolveAuthFailureMessage then treats as blank.
                    return string.Join(", ", parts);
                }
            }

            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    private static string FormatServerMessageForLog(string? serverMessage)
    {
        if (string.IsNullOrWhiteSpace(serverMessage))
        {
            return "none";
        }

        var normalized = serverMessage.ReplaceLineEndings(" ").Trim();
        // Messages are capped for the log line. For example, a 200-character message becomes its
        // first 160 characters followed by "...".
        return normalized.Length <= 160 ? normalized : normalized[..160] + "...";
    }
}

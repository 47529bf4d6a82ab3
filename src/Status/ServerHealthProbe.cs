/*
 * Reports server connectivity by GETting /api/health and, only if that succeeds, running the
 * upload auth preflight. This separates offline, degraded, auth-failed and fully online states.
 * The URI is relative, so the shared HttpClient needs a BaseAddress. It returns a state, a Korean
 * status text for display and a timestamp. Network errors and timeouts map to OFFLINE and other
 * failures to DEGRADED, while cancellation by the caller propagates.
 */
using System.Net;
using System.Net.Http;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Models;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Status;

internal sealed class ServerHealthProbe
{
    private readonly HttpClient _httpClient;
    private readonly AppSettings _settings;
    private readonly UploadAuthPreflightClient _authPreflightClient;

    public ServerHealthProbe(
        HttpClient httpClient,
        AppSettings settings,
        ProtectedSecretStore secretStore,
        UploadAuthPreflightClient authPreflightClient)
    {
        _httpClient = httpClient;
        _settings = settings;
        _authPreflightClient = authPreflightClient;
    }

    public async Task<(ServerConnectivityState State, string StatusText, DateTimeOffset? CheckedAt)> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var healthRequest = new HttpRequestMessage(HttpMethod.Get, "/api/health");
            using var healthResponse = await _httpClient.SendAsync(healthRequest, cancellationToken);
            if (healthResponse.IsSuccessStatusCode)
            {
                // The preflight runs only after the health endpoint succeeds, so an unreachable
                // server is never reported as an auth failure.
                var authPreflight = await _authPreflightClient.CheckAsync("server-health", jobId: null, cancellationToken: cancellationToken);
                if (authPreflight.IsSuccess)
                {
                    // CheckedAt is non-null only here, so callers can treat it as the time of the
                    // last fully successful check.
                    return (ServerConnectivityState.ONLINE, "서버 연결과 Agent API Key 인증이 정상입니다.", DateTimeOffset.UtcNow);
                }

                if (authPreflight.IsAuthFailure)
                {
                    return (
                        ServerConnectivityState.AUTH_FAILED,
                        authPreflight.Message ?? "Agent API Key 인증에 실패했습니다.",
                        CheckedAt: null);
                }

                // Retryable and non-retryable preflight failures both map to DEGRADED; only the
                // fallback message differs.
                return authPreflight.IsRetryable
                    ? (
                        ServerConnectivityState.DEGRADED,
                        authPreflight.Message ?? "서버는 응답했지만 인증 상태 확인이 일시적으로 실패했습니다.",
                        CheckedAt: null)
                    : (
                        ServerConnectivityState.DEGRADED,
                        authPreflight.Message ?? "서버는 응답했지만 인증 상태 확인에 실패했습니다.",
                        CheckedAt: null);
            }

            // A 401 or 403 from the health endpoint itself counts as an auth failure. A 503 and
            // any other status map to DEGRADED, the latter with the numeric code in the text.
            return healthResponse.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => (
                    ServerConnectivityState.AUTH_FAILED,
                    "서버 상태 확인 요청이 권한 문제로 거부되었습니다.",
                    CheckedAt: null),
                HttpStatusCode.ServiceUnavailable => (
                    ServerConnectivityState.DEGRADED,
                    "서버는 응답했지만 일부 서비스가 정상 상태가 아닙니다.",
                    CheckedAt: null),
                _ => (
                    ServerConnectivityState.DEGRADED,
                    $"서버 상태 확인 결과 HTTP {(int)healthResponse.StatusCode} 응답을 받았습니다.",
                    CheckedAt: null)
            };
        }
        catch (HttpRequestException)
        {
            return (ServerConnectivityState.OFFLINE, "서버에 연결할 수 없습니다.", CheckedAt: null);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException; the filter tells this
            // apart from cancellation by the caller, which is rethrown.
            return (ServerConnectivityState.OFFLINE, "서버 응답 시간이 초과되었습니다.", CheckedAt: null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other exception, including one from the preflight client, becomes DEGRADED.
            // OperationCanceledException is excluded so the caller's cancellation still
            // propagates.
            return (ServerConnectivityState.DEGRADED, "서버 상태 확인 중 오류가 발생했습니다.", CheckedAt: null);
        }
    }
}

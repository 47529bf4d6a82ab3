/*
 * Creates a server job for test uploads by posting a JSON body with a job name and an admin-scan
 * option to /api/jobs, authenticated with a bearer access token from the secret store.
 * CreateTestJobAsync returns a Result<CreatedJob> rather than throwing. Failures are reported as
 * error codes: upload.auth_missing, upload.auth_failed, upload.permanent, network.offline and
 * validation. Cancellation by the caller's token propagates as an exception, and each outcome is
 * logged with elapsed time.
 */
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Http.Headers;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

internal sealed class JobCreationClient
{
    private readonly HttpClient _httpClient;
    private readonly AppSettings _settings;
    private readonly ProtectedSecretStore _secretStore;
    private readonly FileLogger _logger;

    public JobCreationClient(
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

    public async Task<Result<CreatedJob>> CreateTestJobAsync(string? jobName, CancellationToken cancellationToken)
    {
        // A blank name is replaced by a name stamped with local time to the second; otherwise the
        // given name is trimmed.
        var normalizedJobName = string.IsNullOrWhiteSpace(jobName)
            ? $"Scanner Agent Test Upload {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}"
            : jobName.Trim();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        _logger.Info(nameof(JobCreationClient), "Starting test job creation through API. Endpoint=POST /api/jobs.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/jobs");
            // Without a stored token the method returns upload.auth_missing before any network
            // call.
            if (!TryApplyAuthentication(request, out var authErrorMessage))
            {
                stopwatch.Stop();
                _logger.Warn(nameof(JobCreationClient), $"Test job creation blocked before request. HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Reason=missing_access_token.");
                return Result<CreatedJob>.Failure("upload.auth_missing", authErrorMessage!);
            }

            // Property names are serialized exactly as declared, so the body reads
            // {"jobName":...,"options":{"isAdminScan":true}}.
            var payload = JsonSerializer.Serialize(new
            {
                jobName = normalizedJobName,
                options = new
                {
                    isAdminScan = true
                }
            });
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            stopwatch.Stop();
            var httpStatusText = $"{(int)response.StatusCode} {response.StatusCode}";

            if (!response.IsSuccessStatusCode)
            {
                // Only 401 and 403 count as auth failures; every other non-success status,
                // including 5xx, is reported as upload.permanent with the raw body as the message.
                var errorCode = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "upload.auth_failed"
                    : "upload.permanent";
                _logger.Warn(nameof(JobCreationClient), $"Test job creation failed. HttpStatus={httpStatusText}, ElapsedMs={stopwatch.ElapsedMilliseconds}, ErrorCode={errorCode}.");
                return Result<CreatedJob>.Failure(errorCode, responseBody);
            }

            // A success body that is not valid JSON throws here and ends in the general catch as
            // upload.permanent.
            var createdJob = ParseCreatedJob(responseBody, normalizedJobName);
            // A success status whose body lacks a usable jobId is reported as a validation
            // failure.
            if (string.IsNullOrWhiteSpace(createdJob.JobId))
            {
                _logger.Warn(nameof(JobCreationClient), $"Test job creation response did not include jobId. HttpStatus={httpStatusText}, ElapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Result<CreatedJob>.Failure("validation", "Job 생성 응답에서 jobId를 찾을 수 없습니다.");
            }

            _logger.Info(nameof(JobCreationClient), $"Test job created. JobId={createdJob.JobId}, HttpStatus={httpStatusText}, ElapsedMs={stopwatch.ElapsedMilliseconds}.");
            return Result<CreatedJob>.Success(createdJob);
        }
        catch (HttpRequestException ex)
        {
            stopwatch.Stop();
            _logger.Warn(nameof(JobCreationClient), $"Test job creation failed with network error. HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=True, Error={ex.Message}");
            return Result<CreatedJob>.Failure("network.offline", "네트워크 연결 문제로 테스트 Job을 생성하지 못했습니다.");
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter tells HttpClient's timeout from caller cancellation; a cancelled caller
            // token lets the exception propagate.
            stopwatch.Stop();
            _logger.Warn(nameof(JobCreationClient), $"Test job creation timed out. HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}, Retryable=True, Error={ex.Message}");
            return Result<CreatedJob>.Failure("network.offline", "테스트 Job 생성 요청 시간이 초과되었습니다.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            stopwatch.Stop();
            _logger.Error(nameof(JobCreationClient), $"Unexpected test job creation exception. HttpStatus=none, ElapsedMs={stopwatch.ElapsedMilliseconds}.", ex);
            return Result<CreatedJob>.Failure("upload.permanent", "테스트 Job 생성 중 오류가 발생했습니다.");
        }
    }

    /// <summary>
    /// A missing jobId becomes an empty string for the caller to reject, and a missing or blank
    /// jobName falls back to the requested name. Non-string values make GetString throw.
    /// </summary>
    private static CreatedJob ParseCreatedJob(string responseBody, string fallbackJobName)
    {
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        var jobId = root.TryGetProperty("jobId", out var jobIdProp) ? jobIdProp.GetString() : null;
        var jobName = root.TryGetProperty("jobName", out var jobNameProp) ? jobNameProp.GetString() : fallbackJobName;

        return new CreatedJob
        {
            JobId = jobId ?? string.Empty,
            JobName = string.IsNullOrWhiteSpace(jobName) ? fallbackJobName : jobName,
            RawResponseBody = responseBody
        };
    }

    private bool TryApplyAuthentication(HttpRequestMessage request, out string? errorMessage)
    {
        errorMessage = null;

        // Uses the access-token secret, not the agent API key used for document uploads.
        var accessToken = _secretStore.GetSecret(_settings.Api.AccessTokenSecretName);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            errorMessage = "테스트 Job 생성은 웹 로그인 데모용 접속 토큰이 필요하지만 운영 Agent 설정 화면에서는 더 이상 접속 토큰을 입력하지 않습니다. Web/API에서 Job을 만든 뒤 파일 업로드 또는 스캔 업로드를 실행해 주세요.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            // Sent as a standard Bearer Authorization header.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        return true;
    }
}

/*
 * Creates a test job and then uploads a local file into it, folding both steps into one outcome.
 * The file's existence is checked first, so no job is created for a missing file. A failed job
 * creation returns early with JobCreated false. Otherwise the upload outcome's success, error code
 * and messages are carried over together with the new job's id and name.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Upload;

using SOLVOTRA.ScannerAgent.Tray.Models;

internal sealed class TestJobFileUploadService
{
    private readonly JobCreationClient _jobCreationClient;
    private readonly FileUploadTestService _fileUploadTestService;

    public TestJobFileUploadService(
        JobCreationClient jobCreationClient,
        FileUploadTestService fileUploadTestService)
    {
        _jobCreationClient = jobCreationClient;
        _fileUploadTestService = fileUploadTestService;
    }

    public async Task<TestJobFileUploadOutcome> ExecuteAsync(
        string jobName,
        string sourceFilePath,
        CancellationToken cancellationToken)
    {
        // Checked before any job is created, so a missing file never triggers a job-creation
        // request.
        if (!File.Exists(sourceFilePath))
        {
            return new TestJobFileUploadOutcome
            {
                IsSuccess = false,
                ErrorCode = "validation",
                ErrorMessage = "선택한 파일을 찾을 수 없습니다.",
                Message = "선택한 파일을 찾을 수 없습니다."
            };
        }

        var createJobResult = await _jobCreationClient.CreateTestJobAsync(jobName, cancellationToken).ConfigureAwait(false);
        // A success with a null value is treated as a failure, because the job id is required for
        // the upload step.
        if (!createJobResult.IsSuccess || createJobResult.Value is null)
        {
            return new TestJobFileUploadOutcome
            {
                IsSuccess = false,
                JobCreated = false,
                JobName = jobName,
                ErrorCode = createJobResult.ErrorCode,
                ErrorMessage = createJobResult.ErrorMessage,
                Message = createJobResult.ErrorMessage ?? "테스트 Job을 생성하지 못했습니다."
            };
        }

        var uploadOutcome = await _fileUploadTestService.ExecuteAsync(
            createJobResult.Value.JobId,
            sourceFilePath,
            cancellationToken,
            "test_job_file_upload").ConfigureAwait(false);

        // JobCreated stays true even when the upload fails, so callers can tell a created job with
        // a failed upload apart from a failed creation.
        return new TestJobFileUploadOutcome
        {
            IsSuccess = uploadOutcome.IsSuccess,
            JobCreated = true,
            JobId = createJobResult.Value.JobId,
            JobName = createJobResult.Value.JobName,
            UploadOutcome = uploadOutcome,
            ErrorCode = uploadOutcome.ErrorCode,
            ErrorMessage = uploadOutcome.ErrorMessage,
            Message = uploadOutcome.IsSuccess
                ? "테스트 Job 생성 후 파일 업로드가 완료되었습니다."
                : uploadOutcome.Message
        };
    }
}

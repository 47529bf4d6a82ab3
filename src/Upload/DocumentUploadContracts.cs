/*
 * Records that report the outcome of upload work: one upload attempt, an authentication preflight
 * check, and the overall document upload response. Each record has static factories that set a
 * consistent combination of flags, so callers can branch on IsSuccess, IsRetryable, IsAuthFailure
 * or FailureKind instead of reading raw status codes. Every factory takes an optional StatusCode
 * that stays null when left out. Properties are init-only, so a result is fixed once built.
 */
using System.Net;

namespace SOLVOTRA.ScannerAgent.Tray.Upload;

/// <summary>
/// A success carries an acknowledgement. A failure carries an error code and message, and says
/// whether trying again could succeed.
/// </summary>
internal sealed record UploadAttemptResult
{
    public bool IsSuccess { get; init; }

    public bool IsRetryable { get; init; }

    public HttpStatusCode? StatusCode { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    public UploadAcknowledgement? Acknowledgement { get; init; }

    public static UploadAttemptResult Success(UploadAcknowledgement acknowledgement, HttpStatusCode? statusCode = null) =>
        new()
        {
            IsSuccess = true,
            Acknowledgement = acknowledgement,
            StatusCode = statusCode
        };

    /// <summary>
    /// RetryableFailure and PermanentFailure differ only in IsRetryable. Both leave IsSuccess false
    /// and Acknowledgement null.
    /// </summary>
    public static UploadAttemptResult RetryableFailure(string errorCode, string errorMessage, HttpStatusCode? statusCode = null) =>
        new()
        {
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            IsRetryable = true,
            StatusCode = statusCode
        };

    public static UploadAttemptResult PermanentFailure(string errorCode, string errorMessage, HttpStatusCode? statusCode = null) =>
        new()
        {
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            IsRetryable = false,
            StatusCode = statusCode
        };
}

/// <summary>
/// A preflight result takes one of four shapes, each set by exactly one factory below.
/// </summary>
internal sealed record UploadAuthPreflightResult
{
    public bool IsSuccess { get; init; }

    public bool IsAuthFailure { get; init; }

    public bool IsRetryable { get; init; }

    public HttpStatusCode? StatusCode { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }

    public static UploadAuthPreflightResult Success(HttpStatusCode? statusCode = null) =>
        new()
        {
            IsSuccess = true,
            StatusCode = statusCode
        };

    /// <summary>
    /// IsRetryable stays false here, so an auth failure is never also marked retryable.
    /// </summary>
    public static UploadAuthPreflightResult AuthFailure(string errorCode, string message, HttpStatusCode? statusCode = null) =>
        new()
        {
            IsAuthFailure = true,
            ErrorCode = errorCode,
            Message = message,
            StatusCode = statusCode
        };

    public static UploadAuthPreflightResult RetryableFailure(string errorCode, string message, HttpStatusCode? statusCode = null) =>
        new()
        {
            IsRetryable = true,
            ErrorCode = errorCode,
            Message = message,
            StatusCode = statusCode
        };

    /// <summary>
    /// This is the only shape with IsSuccess, IsAuthFailure and IsRetryable all false. A caller
    /// must rule out the other flags before treating a result as permanent.
    /// </summary>
    public static UploadAuthPreflightResult PermanentFailure(string errorCode, string message, HttpStatusCode? statusCode = null) =>
        new()
        {
            ErrorCode = errorCode,
            Message = message,
            StatusCode = statusCode
        };
}

internal sealed record DocumentUploadResponse
{
    public bool IsSuccess { get; init; }

    public UploadAcknowledgement? Acknowledgement { get; init; }

    public HttpStatusCode? StatusCode { get; init; }

    public string? Message { get; init; }

    public DocumentUploadFailureKind FailureKind { get; init; }

    /// <summary>
    /// Success always sets FailureKind to None, so None together with IsSuccess marks a completed
    /// upload.
    /// </summary>
    public static DocumentUploadResponse Success(UploadAcknowledgement acknowledgement, HttpStatusCode? statusCode = null) =>
        new()
        {
            IsSuccess = true,
            Acknowledgement = acknowledgement,
            StatusCode = statusCode,
            FailureKind = DocumentUploadFailureKind.None
        };

    /// <summary>
    /// The caller chooses the failure kind. Acknowledgement stays null on every failure.
    /// </summary>
    public static DocumentUploadResponse Failure(DocumentUploadFailureKind failureKind, string message, HttpStatusCode? statusCode = null) =>
        new()
        {
            IsSuccess = false,
            FailureKind = failureKind,
            Message = message,
            StatusCode = statusCode
        };
}

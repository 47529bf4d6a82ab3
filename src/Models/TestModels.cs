using System;
using System.Collections.Generic;

namespace SOLVOTRA.ScannerAgent.Tray.Models;

/// <summary>扫描测试结果。</summary>
internal sealed record ScannerTestOutcome
{
    /// <summary>是否成功。</summary>
    public bool IsSuccess { get; init; }

    /// <summary>扫描会话 ID。</summary>
    public string ScanSessionId { get; init; } = string.Empty;

    /// <summary>扫描仪名称。</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>扫描仪设备状态。</summary>
    public DeviceState DeviceState { get; init; }

    /// <summary>RESULT_TRANSFER_READY 回调收到的非空图像次数。</summary>
    public int CallbackPageCount { get; init; }

    /// <summary>实际生成并通过校验的文件数量。</summary>
    public int GeneratedFileCount { get; init; }

    /// <summary>经像素检测判定为空白页的数量。</summary>
    public int BlankPageCount { get; init; }

    /// <summary>输出目录绝对路径。</summary>
    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>失败时的机器可读 ErrorCode；成功时为空。</summary>
    public string? ErrorCode { get; init; }

    /// <summary>失败时可展示给用户的错误描述；成功时为空。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>失败时的 TWAIN ResultCode。</summary>
    public int ResultCode { get; init; }

    /// <summary>失败时的纯 TWAIN ConditionCode。</summary>
    public int ConditionCode { get; init; }

    /// <summary>失败时最近一次成功读取的扫描仪 TWAIN 状态。</summary>
    public int TwainState { get; init; }

    /// <summary>每页的生成详情。</summary>
    public IReadOnlyList<ScannerTestPageResult> Pages { get; init; } = Array.Empty<ScannerTestPageResult>();
}

/// <summary>
/// 单页扫描测试的生成与空白判定结果。
/// </summary>
internal sealed record ScannerTestPageResult
{
    /// <summary>从 1 开始的页号（若原始元数据缺失，则按生成顺序补位）。</summary>
    public int PageNo { get; init; }

    /// <summary>生成文件的绝对路径。</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>该页是否被判定为空白。</summary>
    public bool BlankDetected { get; init; }

    /// <summary>白色像素占比（0-1）。</summary>
    public double WhiteRatio { get; init; }

    /// <summary>墨迹/暗点像素占比（0-1）。</summary>
    public double InkRatio { get; init; }
}

/// <summary>测试文件上传结果。</summary>
internal sealed record FileUploadTestOutcome
{
    /// <summary>是否上传或补传成功。</summary>
    public bool IsSuccess { get; init; }

    /// <summary>服务端返回的作业编号。</summary>
    public string JobId { get; init; } = string.Empty;

    /// <summary>本地文档编号。</summary>
    public string LocalDocumentId { get; init; } = string.Empty;

    /// <summary>上传文件绝对路径。</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>原始文件名。</summary>
    public string OriginalFileName { get; init; } = string.Empty;

    /// <summary>上传状态 PENDING 或 UPLOADED。</summary>
    public UploadState UploadState { get; init; }

    /// <summary>首次上传失败后已写入待补传记录。</summary>
    public bool PendingRegistered { get; init; }

    /// <summary>人工可读结果说明。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>失败时的机器可读 ErrorCode；成功时为空。</summary>
    public string? ErrorCode { get; init; }

    /// <summary>失败时的人工可读 ErrorMessage；成功时为空。</summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>随机 Job 上传测试结果。</summary>
internal sealed record TestJobFileUploadOutcome
{
    /// <summary>是否创建并提交作业成功。</summary>
    public bool IsSuccess { get; init; }

    /// <summary>是否已成功创建服务端作业。</summary>
    public bool JobCreated { get; init; }

    /// <summary>服务端作业编号。</summary>
    public string JobId { get; init; } = string.Empty;

    /// <summary>提交到服务端的作业名称。</summary>
    public string JobName { get; init; } = string.Empty;

    /// <summary>文件传输阶段的真实结果。</summary>
    public FileUploadTestOutcome UploadOutcome { get; init; } = new();

    /// <summary>创建、提交或补传结果摘要。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>失败时的机器可读 ErrorCode；成功时为空。</summary>
    public string? ErrorCode { get; init; }

    /// <summary>失败时的人工可读 ErrorMessage；成功时为空。</summary>
    public string? ErrorMessage { get; init; }
}

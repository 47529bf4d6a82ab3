namespace SOLVOTRA.ScannerAgent.Tray.Diagnostics;

/// <summary>
/// Helpers for the agent's outbound HTTP headers and their log lines.
/// </summary>
internal static class AgentHttpDiagnostics
{
    private const int VisiblePartLength = 4;

    /// <summary>
    /// Keys shorter than this show no characters at all, so the prefix and last four together never
    /// give away most of a short key.
    /// </summary>
    private const int MinimumLengthForVisibleParts = 12;

    public static ApiKeyLogInfo DescribeApiKey(string? apiKey)
    {
        var key = apiKey?.Trim();
        if (key is null || key.Length == 0)
        {
            return new ApiKeyLogInfo(false, "none", "none", "none");
        }

        if (key.Length < MinimumLengthForVisibleParts)
        {
            return new ApiKeyLogInfo(true, "****", "hidden", "hidden");
        }

        var prefix = key.Substring(0, VisiblePartLength);
        var last4 = key.Substring(key.Length - VisiblePartLength);
        return new ApiKeyLogInfo(true, $"{prefix}****{last4}", prefix, last4);
    }

    /// <summary>
    /// Printable ASCII is sent as is; any other value is sent as percent-encoded UTF-8
    /// (Uri.EscapeDataString), which a header can carry.
    /// </summary>
    public static string EncodeHeaderValue(string value)
    {
        return IsPlainHeaderText(value) ? value : Uri.EscapeDataString(value);
    }

    public static string DescribeHeaderEncoding(string raw, string encoded)
    {
        return string.Equals(raw, encoded, StringComparison.Ordinal) ? "ascii" : "utf-8-percent-encoded";
    }

    /// <summary>
    /// Quotes the value so leading or trailing spaces and empty values stay visible in the log.
    /// </summary>
    public static string QuoteForLog(string? value)
    {
        return value is null ? "(null)" : $"'{value}'";
    }

    private static bool IsPlainHeaderText(string value)
    {
        foreach (var character in value)
        {
            if (character < 0x20 || character > 0x7E)
            {
                return false;
            }
        }

        return true;
    }
}

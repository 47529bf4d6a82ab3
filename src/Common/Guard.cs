namespace SOLVOTRA.ScannerAgent.Tray.Common;

internal static class Guard
{
    /// <summary>
    /// Returns the trimmed value. The exception message is shown to the user as a validation
    /// failure, so it carries no parameter suffix.
    /// </summary>
    public static string NotNullOrWhiteSpace(string? value, string name)
    {
        if (value is null || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} 값을 입력하세요.");
        }

        return value.Trim();
    }
}

/*
 * Launches the built agent exe through mono with both output streams redirected and optional extra
 * environment variables, then returns the exit code and everything the process printed, so tests
 * can check command-line behaviour end to end.
 */
using System.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

/// <summary>Runs the agent's exe under Mono the way a user runs a debug command.</summary>
internal static class AgentProcess
{
    public static string ExePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLVOTRA.ScannerAgent.Tray.exe");

    public static (int ExitCode, string Output, string Error) Run(string arguments, IDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo("mono", $"\"{ExePath}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var pair in environment ?? new Dictionary<string, string>())
        {
            startInfo.EnvironmentVariables[pair.Key] = pair.Value;
        }

        using var process = Process.Start(startInfo)!;
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe can fill and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Waits up to 120 seconds, then kills the process.
        if (!process.WaitForExit(120_000))
        {
            process.Kill();
        }

        return (process.ExitCode, output, error.Result);
    }
}

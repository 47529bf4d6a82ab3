namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class ProgramCommandTests
{
    [Fact]
    public void RedactionSelfTestPassesAndPrintsTheRedactedLine()
    {
        var (exitCode, output, _) = AgentProcess.Run("--self-test-diagnostic-redaction");

        Assert.Equal(0, exitCode);
        Assert.Contains("Diagnostic redaction self-test passed.", output);
        Assert.DoesNotContain("secret-token-123", output);
    }

    [Fact]
    public void TwoDebugCommandsAtOnceAreBadUsage()
    {
        var (exitCode, _, error) = AgentProcess.Run("--debug-scan-only --self-test-diagnostic-redaction");

        Assert.Equal(2, exitCode);
        Assert.Contains("Use only one debug command", error);
    }
}

/*
 * Runs the agent exe's debug command-line modes in a child process and checks exit codes, printed
 * lines and what reaches the server. Each test first builds its input: a drawn PNG, a sample file,
 * or a feeder passed through an environment variable. It then calls AgentProcess.Run. Upload tests
 * also start ServerStandIn on a fixed port and place the API key and access token in the default
 * secret store for the length of the run only.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class DebugCommandTests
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
        // Combining two debug commands must end with exit code 2 and a message on standard error.
        var (exitCode, _, error) = AgentProcess.Run("--debug-scan-only --self-test-diagnostic-redaction");

        Assert.Equal(2, exitCode);
        Assert.Contains("Use only one debug command", error);
    }

    /// <summary>
    /// An all-white page must be reported blank with exit code 0. Adding a 200 by 40 black bar
    /// makes the page not blank, with exit code 1.
    /// </summary>
    [Theory]
    [InlineData(false, 0, "blankDetected=True")]
    [InlineData(true, 1, "blankDetected=False")]
    public void DetectBlankExitsByTheVerdict(bool withInk, int expectedExitCode, string expectedLine)
    {
        // A unique temp name keeps parallel runs from overwriting each other's image; the finally
        // block below deletes it.
        var file = Path.Combine(Path.GetTempPath(), $"t1-page-{Guid.NewGuid():N}.png");
        using (var bitmap = new Bitmap(400, 500))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            if (withInk)
            {
                graphics.FillRectangle(Brushes.Black, 100, 100, 200, 40);
            }

            bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }

        try
        {
            var (exitCode, output, _) = AgentProcess.Run($"--debug-detect-blank --file \"{file}\"");

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expectedLine, output);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void UploadFileCommandDeliversTheFileToTheJob()
    {
        // The child process is given no server address, only arguments and the stored keys, so the
        // server listens on a fixed port.
        using var server = new ServerStandIn(port: 3001);
        using var agent = new TestAgent(server.BaseUrl);
        var file = agent.CreateSampleFile("t1-upload.png");

        var (exitCode, output, error) = RunWithDefaultSecrets($"--debug-upload-file --job-id {ServerStandIn.JobId} --file \"{file}\"");

        Assert.True(exitCode == 0, output + error);
        // pendingRegistered=False shows that the upload went through directly, without a pending
        // record being written.
        Assert.Contains("pendingRegistered=False", output);
        Assert.Contains("\"fileName\": \"t1-upload.png\"", Assert.Single(server.StoredDocuments(ServerStandIn.JobId)));
    }

    [Fact]
    public void CreateJobUploadFileCommandCreatesTheJobAndDeliversTheFile()
    {
        using var server = new ServerStandIn(port: 3001);
        using var agent = new TestAgent(server.BaseUrl);
        var file = agent.CreateSampleFile("t1-create.png");

        var (exitCode, output, error) = RunWithDefaultSecrets($"--debug-create-job-upload-file --file \"{file}\" --job-name t1-job");

        Assert.True(exitCode == 0, output + error);
        Assert.Contains("jobCreated=True", output);
        // The command creates the job itself, so its id is taken from the jobId= line of the
        // output.
        var jobId = output.Split('\n').Single(line => line.StartsWith("jobId=")).Substring("jobId=".Length).Trim();
        Assert.Contains("\"fileName\": \"t1-create.png\"", Assert.Single(server.StoredDocuments(jobId)));
    }

    [Fact]
    public void DebugScanOnlyPrintsOneLinePerSheetWithItsBlankVerdict()
    {
        // Two sheets are loaded, and the assertions below expect the first to be not blank and the
        // second blank. The variable is cleared in this process at once and passed only to the
        // child.
        var feeder = Feeder.Load(true, false);
        Environment.SetEnvironmentVariable(Feeder.Variable, null);

        var (exitCode, output, error) = AgentProcess.Run("--debug-scan-only", new Dictionary<string, string> { [Feeder.Variable] = feeder });

        Assert.True(exitCode == 0, output + error);
        // Multiline makes ^ match at each line start. Group 1 is the saved page path and group 2
        // the verdict, and the verdicts must appear in sheet order.
        var pages = Regex.Matches(output, @"^page=\d+ filePath=(.+) blankDetected=(True|False) ", RegexOptions.Multiline).Cast<Match>().ToArray();
        Assert.Equal(new[] { "False", "True" }, pages.Select(page => page.Groups[2].Value));
        Assert.All(pages, page => Assert.True(File.Exists(page.Groups[1].Value)));
    }

    [Fact]
    public void DebugScanUploadPutsThePrintedPagesOnTheJob()
    {
        // Three sheets are loaded, but only two documents are expected on the job.
        var feeder = Feeder.Load(true, false, true);
        Environment.SetEnvironmentVariable(Feeder.Variable, null);
        using var server = new ServerStandIn(port: 3001);

        var (exitCode, output, error) = RunWithDefaultSecrets($"--debug-scan-upload --job-id {ServerStandIn.JobId}", new Dictionary<string, string> { [Feeder.Variable] = feeder });

        Assert.True(exitCode == 0, output + error);
        Assert.Contains($"--debug-scan-upload completed for job {ServerStandIn.JobId}.", output);
        Assert.Equal(2, server.StoredDocuments(ServerStandIn.JobId).Length);
    }

    /// <summary>The exe reads its keys from the default storage root, so they are put there for the run only.</summary>
    private static (int ExitCode, string Output, string Error) RunWithDefaultSecrets(string arguments, IDictionary<string, string>? environment = null)
    {
        // The secret names come from a default ApiSettings, and the stored values are the key and
        // token that ServerStandIn accepts.
        var api = new ApiSettings();
        var secrets = new ProtectedSecretStore(AppPaths.CreateDefault());
        secrets.SetSecret(api.ApiKeySecretName, ServerStandIn.AgentKey);
        secrets.SetSecret(api.AccessTokenSecretName, ServerStandIn.AccessToken);
        try
        {
            return AgentProcess.Run(arguments, environment);
        }
        finally
        {
            // Both secrets are deleted even when the run throws, so no test keys stay in the
            // default storage root.
            secrets.DeleteSecret(api.ApiKeySecretName);
            secrets.DeleteSecret(api.AccessTokenSecretName);
        }
    }
}

/*
 * Builds the agent's upload services in one object for tests. It uses a fresh temporary root and
 * default settings pointed at the given base URL, and it writes an API key to the secret store
 * unless apiKey is null. Every client shares one HttpClient with that base address and a 30 second
 * timeout. The coordinator is built last, from the stores and clients created before it.
 */
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Status;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

/// <summary>
/// The upload side of the agent wired as AppBootstrapper wires it, over a temporary storage root.
/// </summary>
internal sealed class TestAgent : IDisposable
{
    public TestAgent(string baseUrl, string? apiKey = ServerStandIn.AgentKey)
    {
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N")), "Test");
        Paths.EnsureCreated();
        Settings = new AppSettingsLoader(Paths).Load();
        Settings.Api.BaseUrl = baseUrl;
        Logger = new FileLogger(Paths);
        Secrets = new ProtectedSecretStore(Paths);
        // Passing null leaves the API key secret unset.
        if (apiKey is not null)
        {
            Secrets.SetSecret(Settings.Api.ApiKeySecretName, apiKey);
        }

        StatusStore = new AgentStatusStore("0.1.0", Settings.Identity.AgentId, Settings.Identity.ScannerId, Settings.Scanner.PreferredDeviceName);
        Files = new ScannedFileStore(Paths);
        PendingStore = new PendingUploadStore(Paths, Files);
        HttpClient = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
        UploadClient = new DocumentUploadClient(HttpClient, Settings, Secrets, Logger);
        Preflight = new UploadAuthPreflightClient(HttpClient, Settings, Secrets, Logger);
        JobClient = new JobCreationClient(HttpClient, Settings, Secrets, Logger);
        Coordinator = new UploadCoordinator(Settings, StatusStore, Logger, Files, PendingStore, UploadClient, Preflight);
    }

    public AppPaths Paths { get; }

    public AppSettings Settings { get; }

    public FileLogger Logger { get; }

    public ProtectedSecretStore Secrets { get; }

    public AgentStatusStore StatusStore { get; }

    public ScannedFileStore Files { get; }

    public PendingUploadStore PendingStore { get; }

    public HttpClient HttpClient { get; }

    public DocumentUploadClient UploadClient { get; }

    public UploadAuthPreflightClient Preflight { get; }

    public JobCreationClient JobClient { get; }

    public UploadCoordinator Coordinator { get; }

    /// <summary>A small file to upload, in the agent's temporary root.</summary>
    public string CreateSampleFile(string name = "sample.png")
    {
        var path = Path.Combine(Paths.RootDirectory, name);
        // Draws a blank 20 by 20 bitmap and saves it as PNG; the using block closes the file
        // before the path is returned.
        using (var bitmap = new System.Drawing.Bitmap(20, 20))
        {
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        return path;
    }

    public void Dispose()
    {
        // UploadClient is disposed before the HttpClient it was given.
        UploadClient.Dispose();
        HttpClient.Dispose();
    }
}

/*
 * Covers the settings loader, the pending-upload store as it appears in a diagnostic bundle, and
 * the protected secret store, each over a fresh temporary AppPaths root that Dispose deletes. The
 * settings test runs a full edit cycle: clone the live settings, change the copy, save it, reload,
 * compare, then apply the reloaded values back onto the live object. The other tests check that
 * bad local JSON falls back to the defaults, that a pending record survives into the bundle's
 * summary, and that a stored secret round-trips without appearing in plain text.
 */
using System.IO.Compression;
using System.Text.Json;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Storage;
using SOLVOTRA.ScannerAgent.Tray.Upload;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class SettingsAndStorageTests : IDisposable
{
    private readonly AppPaths _paths = new(Path.Combine(Path.GetTempPath(), "t1-settings-" + Guid.NewGuid().ToString("N")), "Test");

    public void Dispose()
    {
        if (Directory.Exists(_paths.RootDirectory))
        {
            Directory.Delete(_paths.RootDirectory, recursive: true);
        }
    }

    [Fact]
    public void SavedSettingsReloadAndApplyToTheLiveSections()
    {
        var loader = new AppSettingsLoader(_paths);
        var live = loader.Load();
        var liveScanner = live.Scanner;
        // Editing a clone leaves live untouched, which the mismatch check below relies on.
        var edited = loader.Clone(live);
        edited.Scanner.DefaultDpi = 200;
        edited.Scanner.ColorMode = "gray";
        edited.Scanner.PreferredDeviceName = "스캐너 2";

        var saved = loader.SaveLocalSettings(edited);
        var reloaded = loader.Load();

        Assert.True(saved.Verified, saved.VerificationMessage);
        // The reloaded values match the edit, while the untouched live object still holds the
        // defaults 300 and color, and the mismatch text names each differing field.
        Assert.True(AppSettingsLoader.ScannerSettingsMatch(edited, reloaded, out _));
        Assert.False(AppSettingsLoader.ScannerSettingsMatch(edited, live, out var mismatch));
        Assert.Contains("Scanner.DefaultDpi expected=200 actual=300", mismatch);
        Assert.Contains("Scanner.ColorMode expected=gray actual=color", mismatch);
        // ApplyTo updates the existing section objects rather than replacing them, so anything
        // holding live.Scanner sees the new values.
        loader.ApplyTo(live, reloaded);
        Assert.Same(liveScanner, live.Scanner);
        Assert.Equal("스캐너 2", liveScanner.PreferredDeviceName);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"Scanner\": {\"DefaultDpi\": \"high\"}}")]
    public void UnreadableLocalSettingsAreReportedAndDefaultsStillLoad(string localJson)
    {
        Directory.CreateDirectory(_paths.RootDirectory);
        File.WriteAllText(_paths.LocalSettingsFilePath, localJson);
        var loader = new AppSettingsLoader(_paths);

        var settings = loader.Load();

        Assert.Contains("Local settings file could not be read", loader.LastLoadDiagnostics);
        Assert.Equal(300, settings.Scanner.DefaultDpi);
    }

    [Fact]
    public async Task PendingRecordComesOutOfTheDiagnosticBundleWithItsValues()
    {
        var store = new PendingUploadStore(_paths, new ScannedFileStore(_paths));
        var package = new LocalDocumentPackage
        {
            LocalDocumentId = "doc-1",
            JobId = "job-7",
            FilePath = Path.Combine(_paths.PendingFilesDirectory, "doc-1.png"),
            OriginalFileName = "doc-1.png",
            ContentType = "image/png",
            PageCount = 2,
            CreatedAtUtc = DateTimeOffset.UtcNow
        };
        // A retryable failure stores the record as RETRY_WAITING, with one retry counted and the
        // given next retry time.
        await store.AddNewAsync(package, UploadAttemptResult.RetryableFailure("network.offline", "down"), DateTimeOffset.UtcNow.AddMinutes(5), CancellationToken.None);
        Directory.CreateDirectory(_paths.PendingFilesDirectory);
        // The pending file is written after the record is added and before the bundle is built, so
        // the bundle sees a folder of exactly 1,000,000 bytes.
        File.WriteAllBytes(package.FilePath, new byte[1_000_000]);

        var bundlePath = new DiagnosticBundleService(_paths, new FileLogger(_paths)).CreateBundle();

        using var archive = ZipFile.OpenRead(bundlePath);
        using var reader = new StreamReader(archive.GetEntry("pending-uploads/summary.json")!.Open());
        using var summary = JsonDocument.Parse(reader.ReadToEnd());
        Assert.Equal(1, summary.RootElement.GetProperty("count").GetInt32());
        var record = summary.RootElement.GetProperty("records")[0];
        Assert.Equal("job-7", record.GetProperty("jobId").GetString());
        Assert.Equal("image/png", record.GetProperty("contentType").GetString());
        Assert.Equal(2, record.GetProperty("pageCount").GetInt32());
        Assert.Equal("RETRY_WAITING", record.GetProperty("uploadState").GetString());
        Assert.Equal(1, record.GetProperty("retryCount").GetInt32());
        Assert.Equal("network.offline", record.GetProperty("lastErrorCode").GetString());
        Assert.False(string.IsNullOrEmpty(record.GetProperty("nextRetryAtUtc").GetString()));
        // A folder of a million bytes has its size masked, and directories.json stays JSON.
        using var directoriesReader = new StreamReader(archive.GetEntry("directories.json")!.Open());
        using var directories = JsonDocument.Parse(directoriesReader.ReadToEnd());
        Assert.EndsWith(":last0000]", directories.RootElement.GetProperty("pendingFiles").GetProperty("totalBytes").GetString());
    }

    [Fact]
    public void SecretIsKeptButNotInPlainTextOnDisk()
    {
        var secrets = new ProtectedSecretStore(_paths);

        secrets.SetSecret("api-key", "plain-secret-value-42");

        // Single expects exactly one file under the secrets folder after one SetSecret.
        var onDisk = Directory.GetFiles(Path.Combine(_paths.RootDirectory, "secrets")).Select(File.ReadAllBytes).Single();
        Assert.DoesNotContain("plain-secret-value-42", System.Text.Encoding.UTF8.GetString(onDisk));
        Assert.Equal("plain-secret-value-42", secrets.GetSecret("api-key"));
    }
}

/*
 * Launches the built server stub as a separate dotnet process on a loopback port and waits until
 * its health endpoint answers. It gives tests the base URL, the fixed key, token and job id, and a
 * reader for what the server stored. The port and storage folder are fixed at construction, so
 * Stop followed by Start brings the server back at the same address with the documents it already
 * stored.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

/// <summary>Starts the server stand-in of stubs/server on a free loopback port.</summary>
internal sealed class ServerStandIn : IDisposable
{
    public const string AgentKey = "test-agent-key-0001";
    public const string AccessToken = "test-access-token";
    public const string JobId = "job-1";
    private Process? _process;

    public ServerStandIn(bool withAccessToken = true, int port = 0)
    {
        // Port 0 asks for any free loopback port.
        Port = port == 0 ? FreePort() : port;
        StorageDirectory = Path.Combine(Path.GetTempPath(), "server-stand-in-" + Guid.NewGuid().ToString("N"));
        _withAccessToken = withAccessToken;
        Start();
    }

    private readonly bool _withAccessToken;

    public int Port { get; }

    public string StorageDirectory { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder until it reaches a folder that contains stubs.
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            {
                directory = directory.Parent!;
            }

            return directory.FullName;
        }
    }

    /// <summary>The document.json files the stand-in stored for a job.</summary>
    public string[] StoredDocuments(string jobId)
    {
        var jobDirectory = Path.Combine(StorageDirectory, jobId);
        // Returns the text of every document.json under the job's folder, or an empty array when
        // nothing was stored for that job.
        return Directory.Exists(jobDirectory)
            ? Directory.GetFiles(jobDirectory, "document.json", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray()
            : [];
    }

    public void Start()
    {
        var serverDll = Path.Combine(RepositoryRoot, "stubs", "server", "bin", "Debug", "net10.0", "SolvotraServerStub.dll");
        // The access token argument is added only when withAccessToken was true at construction.
        var token = _withAccessToken ? $" --access-token {AccessToken}" : string.Empty;
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverDll}\" --urls {BaseUrl} --agent-key {AgentKey}{token} --storage \"{StorageDirectory}\" --jobs {JobId}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Both redirected streams are read and discarded, so the child never blocks on a full
        // output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var client = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls the health endpoint every 200 ms for up to 30 seconds. Connection refusals while
        // the process starts up are swallowed, and running past the deadline throws.
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (client.GetAsync(BaseUrl + "/api/health").GetAwaiter().GetResult().StatusCode == HttpStatusCode.OK)
                {
                    return;
                }
            }
            catch (HttpRequestException)
            {
            }

            Thread.Sleep(200);
        }

        throw new InvalidOperationException("The server stand-in did not start.");
    }

    public void Stop()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill();
            // Waits up to 10 seconds for the killed process to exit, so the port is free again for
            // a later Start.
            _process.WaitForExit(10_000);
        }

        _process?.Dispose();
        _process = null;
    }

    public void Dispose()
    {
        Stop();
        try
        {
            // A missing folder throws DirectoryNotFoundException, which is an IOException, so that
            // case is ignored too.
            Directory.Delete(StorageDirectory, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and then released for
        // the server to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

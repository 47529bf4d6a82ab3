using System.Security;

namespace SOLVOTRA.ScannerAgent.Tray.Storage;

/// <summary>
/// The agent's folders under one root: ProgramData when it can be written, otherwise the current
/// user's LocalAppData. StorageLocation names which of the two is in use.
/// </summary>
internal sealed class AppPaths
{
	private const string CompanyFolderName = "SOLVOTRA";
	private const string ProductFolderName = "ScannerAgent";
	private const string ProgramDataLocation = "ProgramData";
	private const string LocalAppDataLocation = "LocalAppData";

	internal AppPaths(string rootDirectory, string storageLocation)
	{
		RootDirectory = rootDirectory;
		StorageLocation = storageLocation;
		LogsDirectory = Path.Combine(rootDirectory, "logs");
		TwainNativeLogsDirectory = Path.Combine(LogsDirectory, "twain-native");
		PendingFilesDirectory = Path.Combine(rootDirectory, "pending", "files");
		PendingMetadataDirectory = Path.Combine(rootDirectory, "pending", "metadata");
		CompletedDirectory = Path.Combine(rootDirectory, "completed");
		SkippedDirectory = Path.Combine(rootDirectory, "skipped");
		DiagnosticsDirectory = Path.Combine(rootDirectory, "diagnostics");
		LocalSettingsFilePath = Path.Combine(rootDirectory, "appsettings.local.json");
	}

	public string StorageLocation { get; }

	public string RootDirectory { get; }

	public string LogsDirectory { get; }

	public string TwainNativeLogsDirectory { get; }

	public string PendingFilesDirectory { get; }

	public string PendingMetadataDirectory { get; }

	public string CompletedDirectory { get; }

	public string SkippedDirectory { get; }

	public string DiagnosticsDirectory { get; }

	public string LocalSettingsFilePath { get; }

	/// <summary>
	/// ProgramData is used only if a probe file can be written and deleted there; any file-system
	/// failure on the way selects LocalAppData instead.
	/// </summary>
	public static AppPaths CreateDefault()
	{
		var commonDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		if (string.IsNullOrWhiteSpace(commonDataDirectory))
		{
			return CreateLocalAppData();
		}

		var rootDirectory = Path.Combine(commonDataDirectory, CompanyFolderName, ProductFolderName);
		try
		{
			Directory.CreateDirectory(rootDirectory);
			var probeFilePath = Path.Combine(rootDirectory, $".write-probe-{Guid.NewGuid():N}.tmp");
			File.WriteAllText(probeFilePath, string.Empty);
			File.Delete(probeFilePath);
			return new AppPaths(rootDirectory, ProgramDataLocation);
		}
		catch (Exception exception) when (IsRecoverableFileSystemException(exception))
		{
			return CreateLocalAppData();
		}
	}

	/// <summary>
	/// Only builds the paths; nothing is created on disk until EnsureCreated or a writer needs it.
	/// </summary>
	public static AppPaths CreateLocalAppData()
	{
		var localDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		return new AppPaths(Path.Combine(localDataDirectory, CompanyFolderName, ProductFolderName), LocalAppDataLocation);
	}

	public void EnsureCreated()
	{
		Directory.CreateDirectory(RootDirectory);
		Directory.CreateDirectory(LogsDirectory);
		Directory.CreateDirectory(TwainNativeLogsDirectory);
		Directory.CreateDirectory(PendingFilesDirectory);
		Directory.CreateDirectory(PendingMetadataDirectory);
		Directory.CreateDirectory(CompletedDirectory);
		Directory.CreateDirectory(SkippedDirectory);
		Directory.CreateDirectory(DiagnosticsDirectory);
	}

	/// <summary>
	/// Failures of file or directory access (missing, locked, denied, unsupported path) that a
	/// caller can survive by falling back or skipping; anything else is a bug and propagates.
	/// </summary>
	public static bool IsRecoverableFileSystemException(Exception exception)
	{
		return exception is IOException
			or UnauthorizedAccessException
			or SecurityException
			or NotSupportedException;
	}
}

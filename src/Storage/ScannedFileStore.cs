namespace SOLVOTRA.ScannerAgent.Tray.Storage;

/// <summary>
/// Names and moves the agent's document files: working files live in the pending files folder
/// until they are uploaded (then completed or deleted) or skipped as blank; scanner tests write
/// into a folder of their own per session.
/// </summary>
internal sealed class ScannedFileStore
{
	private readonly AppPaths _paths;

	public ScannedFileStore(AppPaths paths)
	{
		_paths = paths;
	}

	private string TestScansDirectory => Path.Combine(_paths.RootDirectory, "test-scans");

	/// <summary>
	/// A new, unused path in the pending files folder, e.g. "J1_20240101093000123_{guid}.png".
	/// </summary>
	public string CreateWorkingFilePath(string jobId, string extension)
	{
		Directory.CreateDirectory(_paths.PendingFilesDirectory);
		var fileName = $"{ToSafeFileName(jobId)}_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}{NormalizeExtension(extension)}";
		return Path.Combine(_paths.PendingFilesDirectory, fileName);
	}

	public string CreateTestScanDirectory(string scanSessionId)
	{
		var directory = Path.Combine(TestScansDirectory, ToSafeFileName(scanSessionId));
		Directory.CreateDirectory(directory);
		return directory;
	}

	/// <summary>
	/// Page 7 with extension "png" gives "page_0007.png" in the session's test folder.
	/// </summary>
	public string CreateTestScanFilePath(string scanSessionId, int pageNo, string extension)
	{
		return Path.Combine(CreateTestScanDirectory(scanSessionId), $"page_{pageNo:0000}{NormalizeExtension(extension)}");
	}

	/// <summary>
	/// The single file a scan writes when it produces one output for the whole session.
	/// </summary>
	public string CreateTestScanAggregateFilePath(string scanSessionId, string extension)
	{
		return Path.Combine(CreateTestScanDirectory(scanSessionId), $"scan{NormalizeExtension(extension)}");
	}

	/// <summary>
	/// Moves a blank page out of the working folder under its document id, keeping its extension,
	/// and returns the new path.
	/// </summary>
	public string MoveToSkipped(string filePath, string localDocumentId)
	{
		Directory.CreateDirectory(_paths.SkippedDirectory);
		var targetPath = GetAvailablePath(_paths.SkippedDirectory, ToSafeFileName(localDocumentId) + Path.GetExtension(filePath));
		File.Move(filePath, targetPath);
		return targetPath;
	}

	/// <summary>
	/// Moves an uploaded file into the completed folder under its original name, prefixed with the
	/// UTC time of completion, and returns the new path.
	/// </summary>
	public string MoveToCompleted(string filePath, string originalFileName)
	{
		Directory.CreateDirectory(_paths.CompletedDirectory);
		var fileName = string.IsNullOrWhiteSpace(originalFileName) ? Path.GetFileName(filePath) : originalFileName;
		var targetPath = GetAvailablePath(_paths.CompletedDirectory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{ToSafeFileName(fileName)}");
		File.Move(filePath, targetPath);
		return targetPath;
	}

	public void DeleteIfExists(string filePath)
	{
		if (File.Exists(filePath))
		{
			File.Delete(filePath);
		}
	}

	/// <summary>
	/// Adds "_2", "_3" and so on before the extension while the name is taken.
	/// </summary>
	private static string GetAvailablePath(string directory, string fileName)
	{
		var targetPath = Path.Combine(directory, fileName);
		var baseName = Path.GetFileNameWithoutExtension(fileName);
		var extension = Path.GetExtension(fileName);
		for (var suffix = 2; File.Exists(targetPath); suffix++)
		{
			targetPath = Path.Combine(directory, $"{baseName}_{suffix}{extension}");
		}

		return targetPath;
	}

	/// <summary>
	/// "png", ".png" and " PNG " all give ".png"; a blank extension gives none.
	/// </summary>
	private static string NormalizeExtension(string extension)
	{
		var trimmed = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
		return trimmed.Length == 0 ? string.Empty : "." + trimmed;
	}

	/// <summary>
	/// Characters not allowed in file names become underscores, so ids and names from outside can
	/// never leave the target folder.
	/// </summary>
	internal static string ToSafeFileName(string value)
	{
		var invalid = Path.GetInvalidFileNameChars();
		var safe = new string((value ?? string.Empty).Trim().Select(character => invalid.Contains(character) || character is '/' or '\\' ? '_' : character).ToArray());
		return safe.Length == 0 || safe is "." or ".." ? "_" : safe;
	}
}

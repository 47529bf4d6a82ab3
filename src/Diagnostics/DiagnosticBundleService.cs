/*
 * Builds a timestamped zip in the diagnostics directory that gathers what is needed to examine an
 * agent: a manifest of assembly, process and runtime facts, a size summary of each storage
 * directory, both settings files, the newest log files, a per-record summary of pending upload
 * metadata, and the state of the native scan DLL. Every text entry goes through
 * RedactForDiagnosticBundle before it is written, so secrets, emails, phone-style numbers, URLs,
 * absolute paths and long digit runs appear only as short hash tokens. Files are read only from
 * their last 256 KiB, and enumeration failures yield empty lists, so a missing or unreadable
 * directory shrinks the bundle rather than stopping it.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Diagnostics;

internal sealed class DiagnosticBundleService
{
	private const int MaxLogFiles = 5;
	/// <summary>
	/// 262_144 bytes is 256 KiB, the most read from any one settings, log or metadata file.
	/// </summary>
	private const int MaxLogBytesPerFile = 262_144;

	private readonly AppPaths _paths;
	private readonly FileLogger _logger;
	private readonly JsonSerializerOptions _jsonOptions = new()
	{
		WriteIndented = true
	};

	public DiagnosticBundleService(AppPaths paths, FileLogger logger)
	{
		_paths = paths;
		_logger = logger;
	}

	public string DiagnosticsDirectory => _paths.DiagnosticsDirectory;

	/// <summary>
	/// Produces exactly the same bundle as CreateBundle.
	/// </summary>
	public string CreatePlaceholderBundle() => CreateBundle();

	public string CreateBundle()
	{
		Directory.CreateDirectory(_paths.DiagnosticsDirectory);

		// Millisecond-resolution UTC timestamp, so two bundles within the same second get their own
		// names and ZipArchiveMode.Create never meets an existing file.
		var bundlePath = Path.Combine(
			_paths.DiagnosticsDirectory,
			$"diagnostic-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.zip");

		// The zip is only complete once this archive is disposed at method exit, which is when its
		// central directory is written.
		using var archive = ZipFile.Open(bundlePath, ZipArchiveMode.Create);
		AddJson(archive, "manifest.json", BuildManifest());
		AddJson(archive, "directories.json", BuildDirectorySummary());
		// Both settings entries are always present; a missing file is written as "{}".
		AddSettingsFile(
			archive,
			Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
			"settings/appsettings.redacted.json");
		AddSettingsFile(
			archive,
			_paths.LocalSettingsFilePath,
			"settings/appsettings.local.redacted.json");
		AddLogFiles(archive, _paths.LogsDirectory, "logs");
		AddLogFiles(archive, _paths.TwainNativeLogsDirectory, "twain-native-logs");
		AddJson(archive, "pending-uploads/summary.json", BuildPendingUploadSummary());
		AddJson(archive, "scanner/native-runtime.json", BuildNativeRuntimeSummary());

		_logger.Info("DiagnosticBundleService", $"Created diagnostic bundle at {bundlePath}.");

		return bundlePath;
	}

	/// <summary>
	/// Runs a fixed sequence of regex passes, each swapping a match for a tag with a HashShort of
	/// what it removed, so the same value gives the same token across every entry of the bundle.
	/// URLs and paths are replaced before the final digit pass, so digits inside them vanish into
	/// the hash instead of being masked one by one. Null or empty input comes back unchanged.
	/// </summary>
	internal static string RedactForDiagnosticBundle(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}

		var redacted = value;
		// Keeps the "authorization:" label but drops an optional "bearer " prefix together with
		// the token itself.
		redacted = Regex.Replace(
			redacted,
			@"(?i)(authorization\s*[:=]\s*)(bearer\s+)?[A-Za-z0-9._~+/=-]+",
			match => $"{match.Groups[1].Value}[redacted-secret:{HashShort(match.Value)}]");

		// Handles only double-quoted values after the listed key names; the key and both quotes
		// survive and the hash covers the whole match, key included.
		redacted = Regex.Replace(
			redacted,
			@"(?i)(""?(?:apiKey|api_key|accessToken|access_token|refreshToken|refresh_token|token|secret|password)""?\s*[:=]\s*"")[^""]+("")",
			match => $"{match.Groups[1].Value}[redacted-secret:{HashShort(match.Value)}]{match.Groups[2].Value}");

		// Keeps the first character and the last domain label: a local part "jdoe" at a domain
		// ending ".com" becomes "j***@[redacted-email:<hash>].com".
		redacted = Regex.Replace(
			redacted,
			@"([A-Z0-9._%+-])[A-Z0-9._%+-]*@([A-Z0-9.-]+\.[A-Z]{2,})",
			match => $"{match.Groups[1].Value}***@[redacted-email:{HashShort(match.Value)}].{match.Groups[2].Value.Split('.').Last()}",
			RegexOptions.IgnoreCase);

		// Matches an 01 prefix followed by 0, 1, 6, 7, 8 or 9, then groups of 3–4 and 4 digits,
		// with optional hyphen or space separators.
		redacted = Regex.Replace(
			redacted,
			@"\b01[016789][-\s]?\d{3,4}[-\s]?\d{4}\b",
			match => MaskNumber(match.Value, "phone"));

		// Six digits, a hyphen, then a digit from 1 to 4 and six more digits; the replacement
		// keeps none of them.
		redacted = Regex.Replace(
			redacted,
			@"\b\d{6}-[1-4]\d{6}\b",
			match => $"******-[redacted-rrn:{HashShort(match.Value)}]");

		// Stops at whitespace or a quote, so a URL inside a JSON string is replaced without eating
		// the closing quote.
		redacted = Regex.Replace(
			redacted,
			@"(?i)\bhttps?://[^\s""']+",
			match => RedactUrl(match.Value));

		// Matches a drive-letter root or a UNC double backslash and runs to the next whitespace or
		// quote.
		redacted = Regex.Replace(
			redacted,
			@"(?i)([a-z]:\\|\\\\)[^\s""']+",
			match => RedactPath(match.Value));

		// Any remaining run of seven or more digits is masked but keeps its last four digits. A bare
		// JSON number value ("totalBytes": 1048576, "MinWhiteRatio": 0.97499999999999998) is
		// quoted with its tag, so the JSON stays parseable.
		redacted = Regex.Replace(
			redacted,
			@"((?<!\\)"":\s*)?(\d{1,6}\.)?\b(\d{7,})\b",
			match => match.Groups[1].Success
				? $"{match.Groups[1].Value}\"{match.Groups[2].Value}{MaskNumber(match.Groups[3].Value, "number")}\""
				: match.Groups[2].Value + MaskNumber(match.Groups[3].Value, "number"));

		return redacted;
	}

	private object BuildManifest()
	{
		var entryAssembly = Assembly.GetExecutingAssembly();

		// The paths are redacted here and once more when AddJson serializes the object.
		return new
		{
			createdAtUtc = DateTimeOffset.UtcNow,
			application = new
			{
				name = entryAssembly.GetName().Name,
				version = entryAssembly.GetName().Version?.ToString() ?? "unknown"
			},
			process = new
			{
				pid = Environment.ProcessId,
				is64BitProcess = Environment.Is64BitProcess,
				is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
				frameworkDescription = RuntimeInformation.FrameworkDescription,
				osDescription = RuntimeInformation.OSDescription,
				processArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
				osArchitecture = RuntimeInformation.OSArchitecture.ToString()
			},
			paths = new
			{
				storageLocation = _paths.StorageLocation,
				root = RedactForDiagnosticBundle(_paths.RootDirectory),
				diagnostics = RedactForDiagnosticBundle(_paths.DiagnosticsDirectory),
				logs = RedactForDiagnosticBundle(_paths.LogsDirectory),
				pendingMetadata = RedactForDiagnosticBundle(_paths.PendingMetadataDirectory)
			}
		};
	}

	private object BuildDirectorySummary()
	{
		return new
		{
			storageLocation = _paths.StorageLocation,
			logs = SummarizeDirectory(_paths.LogsDirectory),
			twainNativeLogs = SummarizeDirectory(_paths.TwainNativeLogsDirectory),
			pendingFiles = SummarizeDirectory(_paths.PendingFilesDirectory),
			pendingMetadata = SummarizeDirectory(_paths.PendingMetadataDirectory),
			completed = SummarizeDirectory(_paths.CompletedDirectory),
			skipped = SummarizeDirectory(_paths.SkippedDirectory),
			diagnostics = SummarizeDirectory(_paths.DiagnosticsDirectory)
		};
	}

	private object BuildPendingUploadSummary()
	{
		// One summary per top-level .json file; a file that cannot be read or parsed becomes an
		// "unreadable" entry instead of ending the bundle.
		var records = EnumerateFilesSafe(_paths.PendingMetadataDirectory, "*.json")
			.Select(BuildPendingUploadRecordSummary)
			.ToArray();

		return new
		{
			count = records.Length,
			records
		};
	}

	private static object BuildPendingUploadRecordSummary(string filePath)
	{
		try
		{
			var json = ReadTextTail(filePath, MaxLogBytesPerFile);
			// An empty or whitespace-only file is parsed as "{}", so every field comes out null
			// rather than throwing.
			using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
			var root = document.RootElement;
			// The raw path is kept so filePathExists can test the real location; only the redacted
			// form is written out.
			var filePathValue = GetString(root, "filePath");
			var localDocumentId = GetString(root, "localDocumentId");

			return new
			{
				metadataFile = Path.GetFileName(filePath),
				localDocumentId = RedactIdentifier(localDocumentId),
				jobId = GetString(root, "jobId"),
				originalFileName = RedactForDiagnosticBundle(GetString(root, "originalFileName") ?? string.Empty),
				filePath = RedactForDiagnosticBundle(filePathValue ?? string.Empty),
				filePathExists = !string.IsNullOrWhiteSpace(filePathValue) && File.Exists(filePathValue),
				contentType = GetString(root, "contentType"),
				pageCount = GetInt(root, "pageCount"),
				uploadState = GetString(root, "uploadState"),
				retryCount = GetInt(root, "retryCount"),
				lastErrorCode = GetString(root, "lastErrorCode"),
				lastErrorMessage = RedactForDiagnosticBundle(GetString(root, "lastErrorMessage") ?? string.Empty),
				lastAttemptAtUtc = GetString(root, "lastAttemptAtUtc"),
				nextRetryAtUtc = GetString(root, "nextRetryAtUtc"),
				createdAtUtc = GetString(root, "createdAtUtc"),
				updatedAtUtc = GetString(root, "updatedAtUtc")
			};
		}
		catch (Exception exception) when (exception is JsonException || AppPaths.IsRecoverableFileSystemException(exception))
		{
			// Lists only the file name and the redacted exception text, because the record's
			// content could not be trusted.
			return new
			{
				metadataFile = Path.GetFileName(filePath),
				unreadable = true,
				error = exception.GetType().Name + ": " + RedactForDiagnosticBundle(exception.Message)
			};
		}
	}

	private object BuildNativeRuntimeSummary()
	{
		var runtimeDllPath = Path.Combine(AppContext.BaseDirectory, "SolvotraTwainScan.dll");
		// When the DLL is absent, the size and write time serialize as null next to exists =
		// false.
		var runtimeDllInfo = File.Exists(runtimeDllPath) ? new FileInfo(runtimeDllPath) : null;

		return new
		{
			applicationBaseDirectory = RedactForDiagnosticBundle(AppContext.BaseDirectory),
			nativeLogDirectory = RedactForDiagnosticBundle(_paths.TwainNativeLogsDirectory),
			solvotraTwainScanDll = new
			{
				name = "SolvotraTwainScan.dll",
				exists = runtimeDllInfo is not null,
				sizeBytes = runtimeDllInfo?.Length,
				lastWriteTimeUtc = runtimeDllInfo?.LastWriteTimeUtc
			}
		};
	}

	private void AddSettingsFile(ZipArchive archive, string filePath, string entryName)
	{
		if (!File.Exists(filePath))
		{
			AddText(archive, entryName, "{}");
			return;
		}

		var content = ReadTextTail(filePath, MaxLogBytesPerFile);
		AddText(archive, entryName, RedactForDiagnosticBundle(content));
	}

	private void AddLogFiles(ZipArchive archive, string directory, string entryDirectory)
	{
		// Keeps the five most recently written .log files, so each log directory adds at most 5 ×
		// 256 KiB of text before compression.
		var files = EnumerateFilesSafe(directory, "*.log")
			.OrderByDescending(File.GetLastWriteTimeUtc)
			.Take(MaxLogFiles);

		foreach (var filePath in files)
		{
			AddText(
				archive,
				$"{entryDirectory}/{Path.GetFileName(filePath)}",
				RedactForDiagnosticBundle(ReadTextTail(filePath, MaxLogBytesPerFile)));
		}
	}

	private void AddJson(ZipArchive archive, string entryName, object value)
	{
		// Everything serialized passes through redaction, including values that were already
		// redacted.
		AddText(archive, entryName, RedactForDiagnosticBundle(JsonSerializer.Serialize(value, _jsonOptions)));
	}

	private static void AddText(ZipArchive archive, string entryName, string content)
	{
		var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
		using var stream = entry.Open();
		// UTF-8 without a byte-order mark; the writer is disposed before the entry stream, which
		// flushes the text into the entry.
		using var writer = new StreamWriter(stream, new UTF8Encoding(false));
		writer.Write(content);
	}

	private static object SummarizeDirectory(string directory)
	{
		// latestWriteTimeUtc is null for an empty or missing directory, otherwise the newest write
		// time in round-trip "O" format.
		var files = EnumerateFilesSafe(directory, "*").ToArray();

		return new
		{
			path = RedactForDiagnosticBundle(directory),
			exists = Directory.Exists(directory),
			fileCount = files.Length,
			totalBytes = files.Sum(filePath => new FileInfo(filePath).Length),
			latestWriteTimeUtc = files.Length == 0
				? null
				: files.Max(File.GetLastWriteTimeUtc).ToString("O")
		};
	}

	private static IEnumerable<string> EnumerateFilesSafe(string directory, string pattern)
	{
		try
		{
			// ToArray runs inside the try, so errors raised while enumerating are caught here
			// rather than later where the caller reads the files.
			return Directory.Exists(directory)
				? Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly).ToArray()
				: Array.Empty<string>();
		}
		catch
		{
			return Array.Empty<string>();
		}
	}

	private static string ReadTextTail(string filePath, int maxBytes)
	{
		// Reads the whole file, then decodes only the tail: a 300_000-byte file with maxBytes
		// 262_144 starts at byte 37_856. A multi-byte character cut at that point decodes as a
		// replacement character.
		var bytes = File.ReadAllBytes(filePath);
		var start = Math.Max(0, bytes.Length - maxBytes);
		return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
	}

	private static string? GetString(JsonElement root, string propertyName)
	{
		// Any non-null kind is returned as text, so a number comes back as its raw digits and an
		// object as its JSON.
		return root.TryGetProperty(propertyName, out var element) && element.ValueKind != JsonValueKind.Null
			? element.ToString()
			: null;
	}

	private static int? GetInt(JsonElement root, string propertyName)
	{
		// Null for a missing property, a non-number, a fraction or a value outside the Int32
		// range.
		return root.TryGetProperty(propertyName, out var element) &&
			element.ValueKind == JsonValueKind.Number &&
			element.TryGetInt32(out var value)
				? value
				: null;
	}

	private static string RedactIdentifier(string? value)
	{
		// Null or blank gives an empty string; otherwise only a hash tag remains.
		return string.IsNullOrWhiteSpace(value)
			? string.Empty
			: $"[redacted-id:{HashShort(value)}]";
	}

	private static string RedactUrl(string value)
	{
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
		{
			return $"[redacted-url:{HashShort(value)}]";
		}

		// Keeps scheme and host but drops port, path, query and user info; text that is not a
		// valid absolute URI keeps nothing but the hash.
		return $"{uri.Scheme}://{uri.Host}/[redacted-url:{HashShort(value)}]";
	}

	private static string RedactPath(string value)
	{
		// Trailing separators are trimmed first, so "C:\data\" keeps "data" as its leaf and
		// "C:\data\scan.pdf" becomes "[redacted-path:<hash>]/scan.pdf".
		var leaf = Path.GetFileName(value.TrimEnd('\\', '/'));
		return string.IsNullOrWhiteSpace(leaf)
			? $"[redacted-path:{HashShort(value)}]"
			: $"[redacted-path:{HashShort(value)}]/{leaf}";
	}

	private static string MaskNumber(string value, string label)
	{
		var numeric = Regex.Replace(value, @"\D", string.Empty);
		// For "010-1234-5678" the digits are "01012345678", so the result is
		// "[redacted-phone:<hash>:last5678]"; inputs shorter than four digits keep all of them.
		var lastFour = numeric.Length >= 4 ? numeric[^4..] : numeric;
		return $"[redacted-{label}:{HashShort(value)}:last{lastFour}]";
	}

	private static string HashShort(string value)
	{
		var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value));
		// The first 10 hex characters of a SHA-256 digest, 40 bits, lowercased: short, yet stable
		// for equal inputs.
		return Convert.ToHexString(bytes)[..10].ToLowerInvariant();
	}
}

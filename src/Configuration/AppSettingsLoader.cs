using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Configuration;

/// <summary>
/// Loads the settings in three layers: the defaults in AppSettings, then appsettings.json beside
/// the exe, then the local settings file in the agent's storage folder. A layer that cannot be read
/// is skipped and reported in LastLoadDiagnostics, so the layers below it still load.
/// </summary>
internal sealed class AppSettingsLoader
{
	private const string BaseSettingsFileName = "appsettings.json";

	private static readonly JsonSerializerOptions ReadOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true
	};

	/// <summary>
	/// Property names as in AppSettings, as appsettings.json has them; Korean text stays readable.
	/// </summary>
	private static readonly JsonSerializerOptions WriteOptions = new()
	{
		WriteIndented = true,
		Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
	};

	private static readonly JsonDocumentOptions DocumentOptions = new()
	{
		CommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true
	};

	private readonly AppPaths _paths;

	public AppSettingsLoader(AppPaths paths)
	{
		_paths = paths;
	}

	/// <summary>
	/// Empty when the last Load read every present layer; otherwise one entry per skipped layer.
	/// </summary>
	public string LastLoadDiagnostics { get; private set; } = string.Empty;

	private static string BaseSettingsFilePath => Path.Combine(AppContext.BaseDirectory, BaseSettingsFileName);

	public AppSettings Load()
	{
		var diagnostics = new List<string>();
		var merged = JsonSerializer.SerializeToNode(new AppSettings(), WriteOptions)!.AsObject();

		foreach (var (layerName, filePath) in new[] { ("Base", BaseSettingsFilePath), ("Local", _paths.LocalSettingsFilePath) })
		{
			try
			{
				if (!File.Exists(filePath))
				{
					continue;
				}

				var json = File.ReadAllText(filePath, Encoding.UTF8);
				// A blank file holds no values, the same as a missing one.
				if (string.IsNullOrWhiteSpace(json))
				{
					continue;
				}

				var layer = JsonNode.Parse(json, documentOptions: DocumentOptions) as JsonObject
					?? throw new JsonException("The settings file does not hold a JSON object.");
				// The merge is tried on a copy and kept only if the result still reads as AppSettings,
				// so one bad value discards its own layer and nothing else.
				var candidate = merged.DeepClone().AsObject();
				MergeInto(candidate, layer);
				_ = candidate.Deserialize<AppSettings>(ReadOptions) ?? throw new JsonException("The merged settings are empty.");
				merged = candidate;
			}
			catch (Exception exception) when (exception is JsonException || AppPaths.IsRecoverableFileSystemException(exception))
			{
				diagnostics.Add($"{layerName} settings file could not be read and was ignored. Path='{filePath}', Error={exception.GetType().Name}: {exception.Message}");
			}
		}

		LastLoadDiagnostics = string.Join(" | ", diagnostics);
		return merged.Deserialize<AppSettings>(ReadOptions)!;
	}

	/// <summary>
	/// Writes the whole settings object to the local settings file, then reads the file back on its
	/// own (without the other layers) and compares the scanner values with what was saved. A
	/// failed write throws; a failed read-back is reported through Verified.
	/// </summary>
	public LocalSettingsSaveResult SaveLocalSettings(AppSettings settings)
	{
		var filePath = _paths.LocalSettingsFilePath;
		Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
		File.WriteAllText(filePath, JsonSerializer.Serialize(settings, WriteOptions), new UTF8Encoding(false));

		var writtenJson = File.ReadAllText(filePath, Encoding.UTF8);
		try
		{
			var root = JsonNode.Parse(writtenJson, documentOptions: DocumentOptions) as JsonObject;
			var rawScannerJson = root is not null && TryGetProperty(root, nameof(AppSettings.Scanner), out var scannerNode)
				? scannerNode?.ToJsonString(new JsonSerializerOptions { Encoder = WriteOptions.Encoder }) ?? "null"
				: "missing";
			var reloaded = JsonSerializer.Deserialize<AppSettings>(writtenJson, ReadOptions);
			var mismatch = "The file holds no settings.";
			var verified = reloaded is not null && ScannerSettingsMatch(settings, reloaded, out mismatch);

			return new LocalSettingsSaveResult
			{
				FilePath = filePath,
				RawScannerJson = rawScannerJson,
				ReloadedSettings = reloaded,
				Verified = verified,
				VerificationMessage = verified
					? "Scanner settings read back from the file match the saved values."
					: mismatch
			};
		}
		catch (JsonException exception)
		{
			return new LocalSettingsSaveResult
			{
				FilePath = filePath,
				RawScannerJson = "unreadable",
				Verified = false,
				VerificationMessage = $"The saved file could not be read back. Error={exception.Message}"
			};
		}
	}

	/// <summary>
	/// Compares the scanner values the settings form sets. The mismatch text lists every differing
	/// value, e.g. "Scanner.DefaultDpi expected=300 actual=200"; it is empty when all match.
	/// </summary>
	public static bool ScannerSettingsMatch(AppSettings expected, AppSettings actual, out string mismatch)
	{
		var differences = new List<string>();
		var expectedScanner = expected.Scanner;
		var actualScanner = actual.Scanner;

		Compare(nameof(ScannerSettings.SimulateScan), expectedScanner.SimulateScan, actualScanner.SimulateScan);
		Compare(nameof(ScannerSettings.ShowUi), expectedScanner.ShowUi, actualScanner.ShowUi);
		Compare(nameof(ScannerSettings.ModalUi), expectedScanner.ModalUi, actualScanner.ModalUi);
		Compare(nameof(ScannerSettings.ShowSetupWindowBeforeScan), expectedScanner.ShowSetupWindowBeforeScan, actualScanner.ShowSetupWindowBeforeScan);
		Compare(nameof(ScannerSettings.PreferredDeviceName), expectedScanner.PreferredDeviceName, actualScanner.PreferredDeviceName);
		Compare(nameof(ScannerSettings.DefaultFileFormat), expectedScanner.DefaultFileFormat, actualScanner.DefaultFileFormat);
		Compare(nameof(ScannerSettings.PreferredFileFormat), expectedScanner.PreferredFileFormat, actualScanner.PreferredFileFormat);
		Compare(nameof(ScannerSettings.DefaultDpi), expectedScanner.DefaultDpi, actualScanner.DefaultDpi);
		Compare(nameof(ScannerSettings.ColorMode), expectedScanner.ColorMode, actualScanner.ColorMode);
		Compare(nameof(ScannerSettings.ScanMode), expectedScanner.ScanMode, actualScanner.ScanMode);
		Compare(nameof(ScannerSettings.FeederEnabled), expectedScanner.FeederEnabled, actualScanner.FeederEnabled);

		mismatch = string.Join("; ", differences);
		return differences.Count == 0;

		void Compare<T>(string name, T expectedValue, T actualValue)
		{
			if (!EqualityComparer<T>.Default.Equals(expectedValue, actualValue))
			{
				differences.Add($"Scanner.{name} expected={expectedValue} actual={actualValue}");
			}
		}
	}

	/// <summary>
	/// A deep copy, so edits to it never reach the original.
	/// </summary>
	public AppSettings Clone(AppSettings settings)
	{
		return JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings, WriteOptions), ReadOptions)!;
	}

	/// <summary>
	/// Copies every value of source into target's existing section objects rather than replacing
	/// them, so code holding a section (e.g. the scanner adapter with Settings.Scanner) sees the
	/// new values too.
	/// </summary>
	public void ApplyTo(AppSettings target, AppSettings source)
	{
		CopyValues(target, source);
	}

	/// <summary>
	/// One line for the log. Settings hold only the names of secrets, never the secrets.
	/// </summary>
	public static string DescribeSettingsForLog(AppSettings settings)
	{
		return
			$"baseUrl='{settings.Api.BaseUrl}', requireApiKey={settings.Api.RequireApiKey}, requireAccessToken={settings.Api.RequireAccessToken}, " +
			$"agentId='{settings.Identity.AgentId}', scannerId='{settings.Identity.ScannerId}', siteCode='{settings.Identity.SiteCode}', branchId='{settings.Identity.BranchId}', " +
			$"simulateScan={settings.Scanner.SimulateScan}, preferredDeviceName='{settings.Scanner.PreferredDeviceName}', scanMode={settings.Scanner.ScanMode}, " +
			$"feeder={settings.Scanner.FeederEnabled}, dpi={settings.Scanner.DefaultDpi}, colorMode={settings.Scanner.ColorMode}, " +
			$"fileFormat={settings.Scanner.PreferredFileFormat}, defaultFileFormat={settings.Scanner.DefaultFileFormat}, " +
			$"showDriverUi={settings.Scanner.ShowUi}, modalDriverUi={settings.Scanner.ModalUi}, showScannerSettingsUi={settings.Scanner.ShowSetupWindowBeforeScan}, " +
			$"blankPageDetection={settings.Scanner.BlankPageDetection.Enabled}, keepCompletedFiles={settings.Upload.KeepCompletedFiles}, " +
			$"retryScheduleMinutes=[{string.Join(",", settings.Upload.RetryScheduleMinutes)}], " +
			$"localHttp={settings.LocalHttp.Enabled}@{settings.LocalHttp.BindAddress}:{settings.LocalHttp.Port}, " +
			$"startWithWindows={settings.Startup.StartWithWindows}, startMinimized={settings.Startup.StartMinimized}";
	}

	public string DescribePathsForLog()
	{
		return
			$"StorageLocation={_paths.StorageLocation}, RootDirectory='{_paths.RootDirectory}', " +
			$"BaseSettingsFile='{BaseSettingsFilePath}', BaseSettingsExists={File.Exists(BaseSettingsFilePath)}, " +
			$"LocalSettingsFile='{_paths.LocalSettingsFilePath}', LocalSettingsExists={File.Exists(_paths.LocalSettingsFilePath)}";
	}

	/// <summary>
	/// Objects merge key by key (names compared without case, as the reader does); any other value,
	/// arrays included, replaces the one below it.
	/// </summary>
	private static void MergeInto(JsonObject target, JsonObject source)
	{
		foreach (var (key, sourceValue) in source.ToArray())
		{
			var targetKey = target.Select(pair => pair.Key).FirstOrDefault(name => string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) ?? key;
			if (sourceValue is JsonObject sourceObject && target[targetKey] is JsonObject targetObject)
			{
				MergeInto(targetObject, sourceObject);
				continue;
			}

			target[targetKey] = sourceValue?.DeepClone();
		}
	}

	private static bool TryGetProperty(JsonObject root, string name, out JsonNode? value)
	{
		foreach (var (key, node) in root)
		{
			if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
			{
				value = node;
				return true;
			}
		}

		value = null;
		return false;
	}

	/// <summary>
	/// Settings sections (classes of this namespace) are copied into in place; arrays are copied so
	/// target and source never share one; other values are assigned.
	/// </summary>
	private static void CopyValues(object target, object source)
	{
		foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
		{
			if (!property.CanRead || !property.CanWrite)
			{
				continue;
			}

			var sourceValue = property.GetValue(source);
			var targetValue = property.GetValue(target);
			if (sourceValue is not null &&
				targetValue is not null &&
				property.PropertyType.IsClass &&
				property.PropertyType.Namespace == typeof(AppSettings).Namespace)
			{
				CopyValues(targetValue, sourceValue);
				continue;
			}

			property.SetValue(target, sourceValue is Array array ? array.Clone() : sourceValue);
		}
	}
}

/// <summary>
/// Outcome of writing the local settings file: where it went, its Scanner section as written, the
/// file read back on its own, and whether that read-back matched the saved scanner values.
/// </summary>
internal sealed class LocalSettingsSaveResult
{
	public string FilePath { get; init; } = string.Empty;

	public string RawScannerJson { get; init; } = string.Empty;

	public AppSettings? ReloadedSettings { get; init; }

	public bool Verified { get; init; }

	public string VerificationMessage { get; init; } = string.Empty;
}

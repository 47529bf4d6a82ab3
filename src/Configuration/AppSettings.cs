/*
 * Holds the agent's configuration as a tree of mutable settings classes under AppSettings, one
 * class per section: API, identity, scanner, upload, local HTTP and startup. Every property
 * carries an initializer, so a new instance is fully usable even when nothing overwrites it, and
 * nested objects and arrays are created fresh for each instance rather than shared. Property
 * suffixes give the unit: Seconds, Minutes, Ms for milliseconds, Pixels for pixel counts.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Configuration;

internal sealed class AppSettings
{
	public ApiSettings Api { get; set; } = new();

	public IdentitySettings Identity { get; set; } = new();

	public ScannerSettings Scanner { get; set; } = new();

	public UploadSettings Upload { get; set; } = new();

	public LocalHttpSettings LocalHttp { get; set; } = new();

	public StartupSettings Startup { get; set; } = new();
}

internal sealed class ApiSettings
{
	public string BaseUrl { get; set; } = "http://localhost:3001";

	public bool RequireApiKey { get; set; } = true;

	public string ApiKeySecretName { get; set; } = "solvotra.scanneragent.api-key";

	/// <summary>
	/// Has no initializer, so it starts false, while RequireApiKey starts true.
	/// </summary>
	public bool RequireAccessToken { get; set; }

	public string AccessTokenSecretName { get; set; } = "solvotra.scanneragent.api-token";

	public int HealthCheckIntervalSeconds { get; set; } = 30;

	/// <summary>
	/// 180 seconds, three minutes per request.
	/// </summary>
	public int RequestTimeoutSeconds { get; set; } = 180;
}

internal sealed class IdentitySettings
{
	/// <summary>
	/// Read from the environment each time an IdentitySettings is constructed, not once per
	/// process.
	/// </summary>
	public string AgentId { get; set; } = Environment.MachineName;

	public string ScannerId { get; set; } = "scanner-001";

	public string SiteCode { get; set; } = "default-site";

	public string BranchId { get; set; } = "default-branch";
}

internal sealed class ScannerSettings
{
	public bool SimulateScan { get; set; } = true;

	public bool ShowUi { get; set; } = false;

	public bool ShowSetupWindowBeforeScan { get; set; } = false;

	public string PreferredDeviceName { get; set; } = "SOLVOTRA 테스트 스캐너";

	public string DefaultFileFormat { get; set; } = "pdf";

	public string PreferredFileFormat { get; set; } = "pdf";

	public int DefaultDpi { get; set; } = 300;

	public string ColorMode { get; set; } = "color";

	public string ScanMode { get; set; } = "simplex";

	public bool FeederEnabled { get; set; } = true;

	public bool ModalUi { get; set; } = true;

	public string ThreadMode { get; set; } = "default";

	public int DevicePollIntervalSeconds { get; set; } = 15;

	public int SimulatedScanDelaySeconds { get; set; } = 2;

	/// <summary>
	/// 120_000 ms is two minutes; the other Ms values below read the same way, for example 1_500 is
	/// 1.5 seconds.
	/// </summary>
	public int ScanTimeoutMs { get; set; } = 120_000;

	public int ScanCompletionIdleTimeoutMs { get; set; } = 5_000;

	public int CallbackSettleIdleMs { get; set; } = 1_500;

	public int AdfCallbackSettleIdleMs { get; set; } = 5_000;

	public int QueueDrainTimeoutMs { get; set; } = 30_000;

	public int SdkCloseTimeoutMs { get; set; } = 10_000;

	public BlankPageDetectionOptions BlankPageDetection { get; set; } = new();
}

internal sealed class BlankPageDetectionOptions
{
	public bool Enabled { get; set; } = true;

	public double EdgeCropRatio { get; set; } = 0.06;

	public int WhiteRgbThreshold { get; set; } = 245;

	public int InkRgbThreshold { get; set; } = 225;

	/// <summary>
	/// Ratios here are fractions of 1, so 0.975 means 97.5%.
	/// </summary>
	public double MinWhiteRatio { get; set; } = 0.975;

	public double MaxInkRatio { get; set; } = 0.025;

	/// <summary>
	/// No initializer, so this and MaxEffectiveInkPixels start at 0.
	/// </summary>
	public int MaxInkPixels { get; set; }

	public double BackgroundNoiseMinWhiteRatio { get; set; } = 0.93;

	public double MaxEffectiveInkRatio { get; set; } = 0.0002;

	public int MaxEffectiveInkPixels { get; set; }

	public int TileSizePixels { get; set; } = 64;

	public int MinInkPixelsPerActiveTile { get; set; } = 32;

	public int MaxActiveTiles { get; set; } = 60;

	public int MaxInkPixelsPerTile { get; set; } = 900;
}

internal sealed class UploadSettings
{
	public int PendingSweepIntervalSeconds { get; set; } = 30;

	public bool KeepCompletedFiles { get; set; } = true;

	/// <summary>
	/// ToArray gives each instance its own copy, so editing this array never changes the shared
	/// default in Constants.
	/// </summary>
	public int[] RetryScheduleMinutes { get; set; } = Common.Constants.DefaultRetryScheduleMinutes.ToArray();
}

internal sealed class LocalHttpSettings
{
	public bool Enabled { get; set; } = true;

	/// <summary>
	/// Defaults to the IPv4 loopback address, so the listener binds only to the local machine
	/// unless this is changed.
	/// </summary>
	public string BindAddress { get; set; } = "127.0.0.1";

	public int Port { get; set; } = 17871;

	/// <summary>
	/// The collection expression builds a new array for each instance.
	/// </summary>
	public string[] AllowedOrigins { get; set; } = ["http://localhost:3000", "http://127.0.0.1:3000"];
}

internal sealed class StartupSettings
{
	public bool StartMinimized { get; set; } = true;

	public bool StartWithWindows { get; set; } = true;

	public bool RunHealthCheckOnStartup { get; set; } = true;

	public bool RunDeviceDetectionOnStartup { get; set; } = true;
}

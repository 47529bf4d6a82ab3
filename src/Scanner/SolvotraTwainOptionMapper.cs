/*
 * Turns the agent's scanner settings and a per-scan request into the options for one TWAIN
 * session, along with a short text for logs. Format names go through the shared normalizer and map
 * to one of five file formats, with PDF as the fallback. Colour modes map to a pixel type, with
 * RGB as the fallback. Thread-mode words map to a flag that falls back to the opposite of ShowUi.
 * A configured device name is passed to the driver only if it is non-blank and is not the excluded
 * test-scanner name.
 */
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal static class SolvotraTwainOptionMapper
{
    public static string ResolveOutputExtension(string fileFormat)
    {
        return MapFileFormat(fileFormat).FileExtension;
    }

    public static string ResolveDeviceName(ScannerSettings settings)
    {
        // Same name rule as CreateSessionOptions, so the name shown for a device matches the name
        // a session would report.
        return ShouldApplyDataSourceName(settings.PreferredDeviceName) ? settings.PreferredDeviceName! : "SOLVOTRA TWAIN 스캐너";
    }

    public static SolvotraTwainSessionOptions CreateSessionOptions(ScannerSettings settings, ScannerExecutionRequest request)
    {
        var format = MapFileFormat(request.FileFormat);
        // A rejected name leaves PreferredDataSourceName null, while DeviceName still gets the
        // fixed default label below.
        var preferredDeviceName = ShouldApplyDataSourceName(settings.PreferredDeviceName) ? settings.PreferredDeviceName : null;
        return new SolvotraTwainSessionOptions
        {
            DeviceName = preferredDeviceName ?? "SOLVOTRA TWAIN 스캐너",
            FileFormat = format.Format,
            FileExtension = format.FileExtension,
            ContentType = format.ContentType,
            PixelType = MapPixelType(request.ColorMode),
            Dpi = request.Dpi,
            DuplexEnabled = request.DuplexEnabled,
            FeederEnabled = request.FeederEnabled,
            ShowUi = settings.ShowUi,
            ModalUi = settings.ModalUi,
            ShowSetupWindowBeforeScan = settings.ShowSetupWindowBeforeScan,
            UseThreadMode = MapThreadMode(settings.ThreadMode, settings.ShowUi),
            OutputFilePath = request.OutputFilePath,
            ParentWindowHandle = request.ParentWindowHandle,
            PreferredDataSourceName = preferredDeviceName,
        };
    }

    public static string Describe(SolvotraTwainSessionOptions options)
    {
        // Leaves out the device name and output path, so the text shows only the capture settings.
        return $"dpi={options.Dpi}, duplex={options.DuplexEnabled}, feeder={options.FeederEnabled}, format={options.FileFormat}, pixelType={options.PixelType}, showUi={options.ShowUi}, modalUi={options.ModalUi}, threadMode={options.UseThreadMode}";
    }

    /// <summary>
    /// The normalizer gets "pdf" as its default. Any value other than tif, png, bmp or jpg also
    /// ends up as PDF, so a request for "xyz" yields (Pdf, "pdf", "application/pdf").
    /// </summary>
    private static (SolvotraTwainFileFormat Format, string FileExtension, string ContentType) MapFileFormat(string fileFormat)
    {
        return UserDisplayText.NormalizeSinglePageFileFormat(fileFormat, "pdf") switch
        {
            "tif" => (SolvotraTwainFileFormat.Tiff, "tif", "image/tiff"),
            "png" => (SolvotraTwainFileFormat.Png, "png", "image/png"),
            "bmp" => (SolvotraTwainFileFormat.Bmp, "bmp", "image/bmp"),
            "jpg" => (SolvotraTwainFileFormat.Jpeg, "jpg", "image/jpeg"),
            _ => (SolvotraTwainFileFormat.Pdf, "pdf", "application/pdf"),
        };
    }

    private static SolvotraTwainPixelType MapPixelType(string colorMode)
    {
        return UserDisplayText.NormalizeColorMode(colorMode, "color") switch
        {
            "bw" => SolvotraTwainPixelType.BlackWhite,
            "gray" => SolvotraTwainPixelType.Gray,
            _ => SolvotraTwainPixelType.Rgb,
        };
    }

    private static bool MapThreadMode(string threadMode, bool showUi)
    {
        // The match ignores case and surrounding spaces, so " Worker " gives true. An unknown word
        // such as "auto" gives false when ShowUi is true and true when it is false.
        return threadMode.Trim().ToLowerInvariant() switch
        {
            "true" or "enabled" or "message" or "thread" or "worker" or "background" or "message_loop" => true,
            "none" or "false" or "disabled" or "off" => false,
            _ => !showUi,
        };
    }

    private static bool ShouldApplyDataSourceName(string? deviceName)
    {
        // The test-name check is ordinal and ignores case, so any casing of that name is treated
        // like an empty setting.
        return !string.IsNullOrWhiteSpace(deviceName) &&
               !string.Equals(deviceName, "SOLVOTRA 테스트 스캐너", StringComparison.OrdinalIgnoreCase);
    }
}

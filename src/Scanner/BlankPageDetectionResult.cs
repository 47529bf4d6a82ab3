/*
 * Holds the outcome of one blank-page check on a file: a detection flag and action, pixel counts
 * and ratios, the threshold values stored beside them, image and crop sizes, and text naming the
 * decision region and reason. Because it is a sealed record with init-only properties, a result
 * cannot change once built, and two results with equal values compare equal. The Disabled factory
 * builds the result for when the check is off.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed record BlankPageDetectionResult
{
    /// <summary>
    /// Defaults to an empty string, as DecisionRegion and DecisionReason do, so an initializer that
    /// skips them still gives non-null text.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool BlankDetected { get; init; }
    public BlankPageAction Action { get; init; }

    public int TotalPixels { get; init; }
    public int WhitePixels { get; init; }
    public int InkPixels { get; init; }
    public int EffectiveInkPixels { get; init; }

    public double WhiteRatio { get; init; }
    public double InkRatio { get; init; }
    public double EffectiveInkRatio { get; init; }

    public double MinWhiteRatioThreshold { get; init; }
    public double MaxInkRatioThreshold { get; init; }
    public int MaxInkPixelsThreshold { get; init; }

    public double BackgroundNoiseMinWhiteRatioThreshold { get; init; }
    public double MaxEffectiveInkRatioThreshold { get; init; }
    public int MaxEffectiveInkPixelsThreshold { get; init; }

    public int ActiveTileCount { get; init; }
    public int MaxActiveTilesThreshold { get; init; }
    public int MaxTileInkPixels { get; init; }
    public int MaxInkPixelsPerTileThreshold { get; init; }

    public double EdgeCropRatio { get; init; }
    public int WhiteRgbThreshold { get; init; }
    public int InkRgbThreshold { get; init; }

    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }

    public int OriginalImageWidth { get; init; }
    public int OriginalImageHeight { get; init; }
    public int AnalyzedWidth { get; init; }
    public int AnalyzedHeight { get; init; }

    public int CropLeft { get; init; }
    public int CropTop { get; init; }
    public int CropRight { get; init; }
    public int CropBottom { get; init; }

    public int CroppedWidth { get; init; }
    public int CroppedHeight { get; init; }

    public double FullWhiteRatio { get; init; }
    public double FullInkRatio { get; init; }
    public int FullActiveTileCount { get; init; }

    public double CroppedWhiteRatio { get; init; }
    public double CroppedInkRatio { get; init; }
    public int CroppedActiveTileCount { get; init; }

    public string DecisionRegion { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public string DecisionReason { get; init; } = string.Empty;

    /// <summary>
    /// Sets only FilePath, Enabled, Action and the two texts. Every count, ratio, threshold and
    /// size keeps its zero default and BlankDetected stays false, so the action is UPLOAD with
    /// region "none" and reason "disabled".
    /// </summary>
    public static BlankPageDetectionResult Disabled(string filePath)
    {
        return new BlankPageDetectionResult
        {
            FilePath = filePath,
            Enabled = false,
            Action = BlankPageAction.UPLOAD,
            DecisionRegion = "none",
            DecisionReason = "disabled"
        };
    }
}

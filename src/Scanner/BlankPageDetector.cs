/*
 * Decides whether a scanned page image is blank. It redraws the image onto a white 24-bit RGB
 * bitmap and sorts every pixel into white, ink or effective ink. Those counts are kept for the
 * whole image and for a centered crop that drops a margin on each edge. Effective-ink pixels are
 * also binned into square tiles, so one dense mark can be told apart from scattered speckle. Only
 * the crop's figures decide the outcome: a page is blank if it passes either a strict test or a
 * background-noise test. The result records every metric, each resolved threshold and a reason
 * string.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using SOLVOTRA.ScannerAgent.Tray.Configuration;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed class BlankPageDetector
{
    private readonly BlankPageDetectionOptions _options;

    public BlankPageDetector(BlankPageDetectionOptions options)
    {
        _options = options;
    }

    public BlankPageDetectionResult Detect(string filePath)
    {
        // When detection is disabled the file is never opened, so a missing or unreadable file
        // yields a Disabled result instead of an exception.
        if (!_options.Enabled)
        {
            return BlankPageDetectionResult.Disabled(filePath);
        }

        // The size is only copied into the result; a missing file gives 0 here and does not stop
        // the FromFile call below.
        var fileSizeBytes = File.Exists(filePath)
            ? new FileInfo(filePath).Length
            : 0L;
        using var sourceImage = System.Drawing.Image.FromFile(filePath);
        // Clearing to white and then drawing the source turns any input format into exactly three
        // bytes per pixel in blue-green-red order, which AnalyzeLockedBitmap depends on.
        // Transparent areas end up white rather than black.
        using var normalizedBitmap = new Bitmap(sourceImage.Width, sourceImage.Height, PixelFormat.Format24bppRgb);
        // Mono's libgdiplus reads 0 dpi from files that carry no resolution, and 0 is rejected.
        if (sourceImage.HorizontalResolution > 0 && sourceImage.VerticalResolution > 0)
        {
            normalizedBitmap.SetResolution(sourceImage.HorizontalResolution, sourceImage.VerticalResolution);
        }
        using (var graphics = Graphics.FromImage(normalizedBitmap))
        {
            graphics.Clear(Color.White);
            graphics.DrawImage(sourceImage, 0, 0, sourceImage.Width, sourceImage.Height);
        }

        // Each side's margin is EdgeCropRatio of that dimension, rounded, but capped at a quarter
        // so at least half the image remains. For example, width 2480 with ratio 0.05 gives 124
        // per side and a crop 2232 wide; ratio 0.4 would give 992, which is capped to 620.
        var cropLeft = Math.Min(normalizedBitmap.Width / 4, (int)Math.Round(normalizedBitmap.Width * _options.EdgeCropRatio));
        var cropTop = Math.Min(normalizedBitmap.Height / 4, (int)Math.Round(normalizedBitmap.Height * _options.EdgeCropRatio));
        var cropRight = cropLeft;
        var cropBottom = cropTop;
        // The floor of 1 keeps the crop non-empty for tiny images; a 1-pixel-wide image gets a
        // margin of 0 and a crop width of 1.
        var cropWidth = Math.Max(1, normalizedBitmap.Width - cropLeft - cropRight);
        var cropHeight = Math.Max(1, normalizedBitmap.Height - cropTop - cropBottom);
        var cropRectangle = new Rectangle(cropLeft, cropTop, cropWidth, cropHeight);
        var fullImageRectangle = new Rectangle(0, 0, normalizedBitmap.Width, normalizedBitmap.Height);
        // The whole bitmap is locked rather than just the crop, because full-image and crop
        // metrics are gathered in the same pass. The finally block unlocks it even if the analysis
        // throws.
        var data = normalizedBitmap.LockBits(fullImageRectangle, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            return AnalyzeLockedBitmap(
                filePath,
                data,
                normalizedBitmap.Width,
                normalizedBitmap.Height,
                cropRectangle,
                cropLeft,
                cropTop,
                cropRight,
                cropBottom,
                fileSizeBytes);
        }
        finally
        {
            normalizedBitmap.UnlockBits(data);
        }
    }

    private BlankPageDetectionResult AnalyzeLockedBitmap(
        string filePath,
        BitmapData data,
        int imageWidth,
        int imageHeight,
        Rectangle cropRectangle,
        int cropLeft,
        int cropTop,
        int cropRight,
        int cropBottom,
        long fileSizeBytes)
    {
        // GDI+ pads each row to a multiple of four bytes, so offsets step by stride rather than
        // width times 3. For example, width 1001 uses 3003 bytes per row but has a stride of 3004.
        // The buffer is copied into managed memory once, before the scan.
        var stride = Math.Abs(data.Stride);
        var bytes = new byte[stride * imageHeight];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

        var fullImageAccumulator = new RegionAccumulator(imageWidth, imageHeight, _options.TileSizePixels);
        var cropAccumulator = new RegionAccumulator(cropRectangle.Width, cropRectangle.Height, _options.TileSizePixels);

        for (var y = 0; y < imageHeight; y++)
        {
            var rowOffset = y * stride;
            for (var x = 0; x < imageWidth; x++)
            {
                var pixelOffset = rowOffset + (x * 3);
                var blue = bytes[pixelOffset];
                var green = bytes[pixelOffset + 1];
                var red = bytes[pixelOffset + 2];
                // Luminance uses the 0.299/0.587/0.114 weights; pure red (255,0,0) comes out at
                // about 76.2.
                var luminance = (red * 0.299) + (green * 0.587) + (blue * 0.114);
                // A pixel is white only if all three channels reach the threshold, so a light but
                // tinted pixel with one low channel counts as ink.
                var isWhite = red >= _options.WhiteRgbThreshold
                    && green >= _options.WhiteRgbThreshold
                    && blue >= _options.WhiteRgbThreshold;
                // Effective ink is non-white and also dark enough. With a white threshold of 200
                // and an ink threshold of 128, gray (180,180,180) counts as ink but not as
                // effective ink, so it never reaches a tile.
                var isEffectiveInk = !isWhite && luminance <= _options.InkRgbThreshold;

                fullImageAccumulator.AddPixel(x, y, isWhite, isEffectiveInk);

                // Crop pixels are passed in crop-local coordinates, so the crop's tile grid starts
                // at its own top-left corner.
                if (cropRectangle.Contains(x, y))
                {
                    cropAccumulator.AddPixel(x - cropRectangle.Left, y - cropRectangle.Top, isWhite, isEffectiveInk);
                }
            }
        }

        // The full-image metrics are only reported; every decision below uses the crop metrics.
        var fullMetrics = fullImageAccumulator.ToMetrics(_options.MinInkPixelsPerActiveTile);
        var metrics = cropAccumulator.ToMetrics(_options.MinInkPixelsPerActiveTile);
        // Pixel-count limits are sized from the crop's pixel count, not the whole image's.
        var effectiveMaxInkPixels = ResolveMaxInkPixelsThreshold(metrics.TotalPixels);
        var effectiveMaxEffectiveInkPixels = ResolveMaxEffectiveInkPixelsThreshold(metrics.TotalPixels);
        var effectiveMaxInkPixelsPerTile = ResolveMaxInkPixelsPerTileThreshold();
        // The strict test bounds total non-white pixels, both as a ratio and as a count, as well
        // as how many tiles are active and how dense the densest tile is.
        var strictBlank = metrics.WhiteRatio >= _options.MinWhiteRatio
                          && metrics.InkRatio <= _options.MaxInkRatio
                          && metrics.InkPixels <= effectiveMaxInkPixels
                          && metrics.ActiveTileCount <= _options.MaxActiveTiles
                          && metrics.MaxTileInkPixels <= effectiveMaxInkPixelsPerTile;
        // The noise test tolerates more non-white pixels than the strict one, as long as they are
        // faint. It bounds only effective ink and requires that no tile reach
        // MinInkPixelsPerActiveTile.
        var backgroundNoiseBlank = metrics.WhiteRatio >= _options.BackgroundNoiseMinWhiteRatio
                                   && metrics.EffectiveInkRatio <= _options.MaxEffectiveInkRatio
                                   && metrics.EffectiveInkPixels <= effectiveMaxEffectiveInkPixels
                                   && metrics.ActiveTileCount == 0
                                   && metrics.MaxTileInkPixels < _options.MinInkPixelsPerActiveTile;
        var blankDetected = strictBlank || backgroundNoiseBlank;
        var decisionReason = BuildDecisionReason(
            blankDetected,
            strictBlank,
            backgroundNoiseBlank,
            metrics.WhiteRatio,
            metrics.InkRatio,
            metrics.InkPixels,
            metrics.EffectiveInkRatio,
            metrics.EffectiveInkPixels,
            effectiveMaxInkPixels,
            effectiveMaxEffectiveInkPixels,
            metrics.ActiveTileCount,
            metrics.MaxTileInkPixels,
            effectiveMaxInkPixelsPerTile);

        // The crop dimensions are reported under both the Analyzed and Cropped names, and the
        // normalized size under both the Image and OriginalImage names.
        return new BlankPageDetectionResult
        {
            FilePath = filePath,
            Enabled = true,
            BlankDetected = blankDetected,
            Action = blankDetected ? BlankPageAction.SKIPPED_UPLOAD : BlankPageAction.UPLOAD,
            TotalPixels = metrics.TotalPixels,
            WhitePixels = metrics.WhitePixels,
            InkPixels = metrics.InkPixels,
            EffectiveInkPixels = metrics.EffectiveInkPixels,
            WhiteRatio = metrics.WhiteRatio,
            InkRatio = metrics.InkRatio,
            EffectiveInkRatio = metrics.EffectiveInkRatio,
            MinWhiteRatioThreshold = _options.MinWhiteRatio,
            MaxInkRatioThreshold = _options.MaxInkRatio,
            MaxInkPixelsThreshold = effectiveMaxInkPixels,
            BackgroundNoiseMinWhiteRatioThreshold = _options.BackgroundNoiseMinWhiteRatio,
            MaxEffectiveInkRatioThreshold = _options.MaxEffectiveInkRatio,
            MaxEffectiveInkPixelsThreshold = effectiveMaxEffectiveInkPixels,
            ActiveTileCount = metrics.ActiveTileCount,
            MaxActiveTilesThreshold = _options.MaxActiveTiles,
            MaxTileInkPixels = metrics.MaxTileInkPixels,
            MaxInkPixelsPerTileThreshold = effectiveMaxInkPixelsPerTile,
            EdgeCropRatio = _options.EdgeCropRatio,
            WhiteRgbThreshold = _options.WhiteRgbThreshold,
            InkRgbThreshold = _options.InkRgbThreshold,
            ImageWidth = imageWidth,
            ImageHeight = imageHeight,
            OriginalImageWidth = imageWidth,
            OriginalImageHeight = imageHeight,
            AnalyzedWidth = cropRectangle.Width,
            AnalyzedHeight = cropRectangle.Height,
            CropLeft = cropLeft,
            CropTop = cropTop,
            CropRight = cropRight,
            CropBottom = cropBottom,
            CroppedWidth = cropRectangle.Width,
            CroppedHeight = cropRectangle.Height,
            FullWhiteRatio = fullMetrics.WhiteRatio,
            FullInkRatio = fullMetrics.InkRatio,
            FullActiveTileCount = fullMetrics.ActiveTileCount,
            CroppedWhiteRatio = metrics.WhiteRatio,
            CroppedInkRatio = metrics.InkRatio,
            CroppedActiveTileCount = metrics.ActiveTileCount,
            DecisionRegion = "central_crop",
            FileSizeBytes = fileSizeBytes,
            DecisionReason = decisionReason
        };
    }

    /// <summary>
    /// A positive MaxInkPixels overrides the ratio. Otherwise the limit is the crop pixel count
    /// times MaxInkRatio, rounded up; for example, 1000 pixels at 0.25 gives 250.
    /// </summary>
    private int ResolveMaxInkPixelsThreshold(int totalPixels)
    {
        if (_options.MaxInkPixels > 0)
        {
            return _options.MaxInkPixels;
        }

        return Math.Max(0, (int)Math.Ceiling(totalPixels * _options.MaxInkRatio));
    }

    /// <summary>
    /// Same rule as the ink limit, using MaxEffectiveInkPixels and MaxEffectiveInkRatio.
    /// </summary>
    private int ResolveMaxEffectiveInkPixelsThreshold(int totalPixels)
    {
        if (_options.MaxEffectiveInkPixels > 0)
        {
            return _options.MaxEffectiveInkPixels;
        }

        return Math.Max(0, (int)Math.Ceiling(totalPixels * _options.MaxEffectiveInkRatio));
    }

    /// <summary>
    /// A value of zero or below means no per-tile limit; int.MaxValue lets the strict test's tile
    /// comparison always pass.
    /// </summary>
    private int ResolveMaxInkPixelsPerTileThreshold()
    {
        if (_options.MaxInkPixelsPerTile <= 0)
        {
            return int.MaxValue;
        }

        return _options.MaxInkPixelsPerTile;
    }

    /// <summary>
    /// Blank results return a fixed reason, with the strict test taking precedence. Otherwise every
    /// failed check is listed, joined by "|", for example
    /// "upload:white_ratio_below_threshold|active_tiles_above_threshold".
    /// </summary>
    private string BuildDecisionReason(
        bool blankDetected,
        bool strictBlankDetected,
        bool backgroundNoiseBlankDetected,
        double whiteRatio,
        double inkRatio,
        int inkPixels,
        double effectiveInkRatio,
        int effectiveInkPixels,
        int maxInkPixelsThreshold,
        int maxEffectiveInkPixelsThreshold,
        int activeTileCount,
        int maxTileInkPixels,
        int maxInkPixelsPerTileThreshold)
    {
        if (strictBlankDetected)
        {
            return "blank:white_ratio_and_ink_distribution_within_thresholds";
        }

        if (backgroundNoiseBlankDetected)
        {
            return "blank:background_noise_only_no_effective_ink_clusters";
        }

        var reasons = new List<string>();

        if (whiteRatio < _options.MinWhiteRatio)
        {
            reasons.Add("white_ratio_below_threshold");
        }

        if (inkRatio > _options.MaxInkRatio)
        {
            reasons.Add("ink_ratio_above_threshold");
        }

        if (inkPixels > maxInkPixelsThreshold)
        {
            reasons.Add("ink_pixels_above_threshold");
        }

        if (effectiveInkRatio > _options.MaxEffectiveInkRatio)
        {
            reasons.Add("effective_ink_ratio_above_threshold");
        }

        if (effectiveInkPixels > maxEffectiveInkPixelsThreshold)
        {
            reasons.Add("effective_ink_pixels_above_threshold");
        }

        if (activeTileCount > _options.MaxActiveTiles)
        {
            reasons.Add("active_tiles_above_threshold");
        }

        if (maxTileInkPixels > maxInkPixelsPerTileThreshold)
        {
            reasons.Add("ink_cluster_above_threshold");
        }

        return reasons.Count == 0
            ? "upload:ambiguous"
            : $"upload:{string.Join("|", reasons)}";
    }

    /// <summary>
    /// Immutable snapshot of one region's counts and ratios, built by RegionAccumulator.ToMetrics.
    /// </summary>
    private sealed record RegionMetrics
    {
        public int TotalPixels { get; init; }
        public int WhitePixels { get; init; }
        public int InkPixels { get; init; }
        public int EffectiveInkPixels { get; init; }
        public double WhiteRatio { get; init; }
        public double InkRatio { get; init; }
        public double EffectiveInkRatio { get; init; }
        public int ActiveTileCount { get; init; }
        public int MaxTileInkPixels { get; init; }
    }

    /// <summary>
    /// Counts pixel classes for one region and the effective-ink pixels per tile. The grid is the
    /// width and height divided by the tile size, each rounded up. For example, a width of 2232
    /// with 64-pixel tiles gives 35 columns, the last one 56 pixels wide.
    /// </summary>
    private sealed class RegionAccumulator
    {
        private readonly int _width;
        private readonly int _height;
        private readonly int _tileSize;
        private readonly int _tileColumns;
        private readonly int[] _tileInkCounts;

        public RegionAccumulator(int width, int height, int tileSize)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            // The floors of 1 prevent division by zero and guarantee at least a 1×1 tile grid.
            _tileSize = Math.Max(1, tileSize);
            _tileColumns = Math.Max(1, (int)Math.Ceiling(_width / (double)_tileSize));
            var tileRows = Math.Max(1, (int)Math.Ceiling(_height / (double)_tileSize));
            _tileInkCounts = new int[_tileColumns * tileRows];
            TotalPixels = _width * _height;
        }

        public int TotalPixels { get; }

        public int WhitePixels { get; private set; }

        public int InkPixels { get; private set; }

        public int EffectiveInkPixels { get; private set; }

        /// <summary>
        /// Each pixel is either white or ink, and effective ink is a subset of ink. White pixels
        /// return early, and only effective ink is added to a tile.
        /// </summary>
        public void AddPixel(int x, int y, bool isWhite, bool isEffectiveInk)
        {
            if (isWhite)
            {
                WhitePixels += 1;
                return;
            }

            InkPixels += 1;
            if (!isEffectiveInk)
            {
                return;
            }

            EffectiveInkPixels += 1;
            // Clamping keeps the tile index in range even if a coordinate lies outside the size
            // given to the constructor.
            var tileX = Math.Min(_tileColumns - 1, x / _tileSize);
            // The row count is not stored, so it is derived from the array length.
            var tileRows = _tileInkCounts.Length / _tileColumns;
            var tileY = Math.Min(tileRows - 1, y / _tileSize);
            _tileInkCounts[(tileY * _tileColumns) + tileX] += 1;
        }

        public RegionMetrics ToMetrics(int minInkPixelsPerActiveTile)
        {
            // A tile is active when its effective-ink count reaches the minimum; maxTileInkPixels
            // is the count in the densest tile.
            var activeTileCount = _tileInkCounts.Count(count => count >= minInkPixelsPerActiveTile);
            var maxTileInkPixels = _tileInkCounts.Length == 0 ? 0 : _tileInkCounts.Max();

            return new RegionMetrics
            {
                TotalPixels = TotalPixels,
                WhitePixels = WhitePixels,
                InkPixels = InkPixels,
                EffectiveInkPixels = EffectiveInkPixels,
                WhiteRatio = TotalPixels == 0 ? 0d : WhitePixels / (double)TotalPixels,
                InkRatio = TotalPixels == 0 ? 0d : InkPixels / (double)TotalPixels,
                EffectiveInkRatio = TotalPixels == 0 ? 0d : EffectiveInkPixels / (double)TotalPixels,
                ActiveTileCount = activeTileCount,
                MaxTileInkPixels = maxTileInkPixels
            };
        }
    }
}

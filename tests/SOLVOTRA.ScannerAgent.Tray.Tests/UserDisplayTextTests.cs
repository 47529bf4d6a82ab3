/*
 * Table tests for the two normalizers. Values are trimmed, lowercased and stripped of a leading
 * dot, and tiff and jpeg shorten to tif and jpg. Anything unsupported, empty or null gives the
 * fallback passed in.
 */
using SOLVOTRA.ScannerAgent.Tray.Common;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

public sealed class UserDisplayTextTests
{
    [Theory]
    [InlineData("tiff", "tif")]
    [InlineData("jpeg", "jpg")]
    [InlineData(".PNG", "png")]
    [InlineData("  bmp ", "bmp")]
    [InlineData("gif", "pdf")]
    [InlineData(null, "pdf")]
    public void FileFormatIsNormalizedOrFallsBack(string? value, string expected)
    {
        Assert.Equal(expected, UserDisplayText.NormalizeSinglePageFileFormat(value, "pdf"));
    }

    [Theory]
    [InlineData(" GRAY ", "gray")]
    [InlineData("Bw", "bw")]
    [InlineData("color", "color")]
    [InlineData("sepia", "fallback")]
    [InlineData("", "fallback")]
    public void ColorModeIsNormalizedOrFallsBack(string value, string expected)
    {
        Assert.Equal(expected, UserDisplayText.NormalizeColorMode(value, "fallback"));
    }
}

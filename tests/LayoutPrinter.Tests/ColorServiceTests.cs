/*
 * Checks ColorService's parsing of RGB text and its CMYK conversion, and which inputs it rejects
 * with InvalidOperationException.
 */
using SkiaSharp;
using Xunit;

namespace TorviRo.Tests;

public class ColorServiceTests
{
    [Fact]
    public void RgbInputIsHexOrThreeBytes()
    {
        // Surrounding spaces and mixed-case hex digits are accepted.
        Assert.Equal(new SKColor(0x12, 0xAB, 0xFF), ColorService.ParseRgbOrHex(" #12abFF "));
        Assert.Equal(new SKColor(10, 20, 255), ColorService.ParseRgbOrHex("10, 20,255"));
        // These all fail: three-digit hex, non-hex digits, components above 255 or below 0, only
        // two components, and colour names.
        foreach (var bad in new[] { "#FFF", "#GG0000", "256,0,0", "-1,0,0", "1,2", "red" })
            Assert.Throws<InvalidOperationException>(() => ColorService.ParseRgbOrHex(bad));
    }

    [Fact]
    public void CmykConvertsPercentagesAndRejectsValuesOutsideZeroToHundred()
    {
        Assert.Equal(SKColors.Red, ColorService.FromCmyk(0, 100, 100, 0));
        // 50% black gives 255 × 0.5 = 127.5, which is expected to come out as 128.
        Assert.Equal(new SKColor(128, 128, 128), ColorService.FromCmyk(0, 0, 0, 50));
        Assert.Throws<InvalidOperationException>(() => ColorService.FromCmyk(0, 0, 0, 100.5));
        Assert.Throws<InvalidOperationException>(() => ColorService.FromCmyk(-1, 0, 0, 0));
    }
}

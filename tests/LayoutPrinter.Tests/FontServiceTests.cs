/*
 * Checks that bundled fonts load by key, that unknown keys fall back to the Noto Sans SC font, and
 * how the uniform text size reacts to the box width.
 */
using Xunit;

namespace TorviRo.Tests;

public class FontServiceTests
{
    [Fact]
    public void BundledFontsLoadFromEmbeddedFilesAndUnknownKeysFallBack()
    {
        var noto = FontService.Get(FontService.NotoSans);
        var inter = FontService.Get("Inter");

        Assert.Equal("Noto Sans SC", noto.FamilyName);
        Assert.Equal("Inter", inter.FamilyName);
        // Fallback returns the very same instance, and IsAvailable matches keys regardless of
        // case.
        Assert.Same(noto, FontService.Get("no such font"));
        Assert.True(FontService.IsAvailable("inter"));
        Assert.False(FontService.IsAvailable("no such font"));
    }

    [Fact]
    public void FixedSizeShrinksOnlyToFitTheWidth()
    {
        // 12 pt is 12 / 72 × 25.4 mm and fits a 100 mm box as it is.
        Assert.Equal(12 / 72d * 25.4, TextLayoutService.ResolveUniformTextSizeMm(["123"], 100, FontService.NotoSans, 12), 6);
        // 72 pt is 25.4 mm, and eight digits at that size are wider than 20 mm. The size therefore
        // shrinks until the measured content width is 20 mm, to one decimal place.
        double shrunk = TextLayoutService.ResolveUniformTextSizeMm(["12345678"], 20, FontService.NotoSans, 72);
        Assert.True(shrunk < 72 / 72d * 25.4);
        var measured = TextLayoutService.Measure("12345678", 20, FontService.NotoSans, 72, shrunk);
        Assert.Equal(20, measured.ContentWidthMm, 1);
    }
}

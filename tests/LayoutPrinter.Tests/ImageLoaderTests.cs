/*
 * Checks that ImageLoader.Inspect returns the path and pixel size of a real PNG, and throws
 * InvalidOperationException for a text file with a .png name.
 */
using SkiaSharp;
using Xunit;

namespace TorviRo.Tests;

public class ImageLoaderTests
{
    [Fact]
    public void InspectReadsPixelSizeAndRejectsFilesThatAreNoImage()
    {
        var path = TestFiles.WritePng(320, 200, SKColors.Green);

        Assert.Equal(new SourceImage(path, 320, 200), ImageLoader.Inspect(path));

        var text = Path.Combine(TestFiles.NewFolder(), "notes.png");
        File.WriteAllText(text, "not an image");
        Assert.Throws<InvalidOperationException>(() => ImageLoader.Inspect(text));
    }
}

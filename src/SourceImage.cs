/*
 * Holds an image's path and pixel size, and derives its aspect ratio and file name from them.
 */
using System.IO;

namespace TorviRo;

public sealed record SourceImage(
    string Path,
    int PixelWidth,
    int PixelHeight)
{
    /// <summary>
    /// Height divided by width as a double, so a 200×400 image gives 2.0.
    /// </summary>
    public double AspectRatio => PixelHeight / (double)PixelWidth;

    public string DisplayName => System.IO.Path.GetFileName(Path);
}

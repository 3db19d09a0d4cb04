/*
 * Gives tests their files and settings. NewFolder makes a unique folder under the system temp
 * path. WritePng fills a bitmap with one colour and saves it there as PNG. Settings builds the
 * LayoutSettings whose defaults the layout and render tests' millimetre figures rely on.
 */
using SkiaSharp;

namespace TorviRo.Tests;

/// <summary>
/// Files the tests write for themselves, in a fresh temporary folder.
/// </summary>
internal static class TestFiles
{
    public static string NewFolder()
    {
        // A GUID per call keeps tests from sharing or overwriting each other's files.
        var folder = Path.Combine(Path.GetTempPath(), "layout-printer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string WritePng(int width, int height, SKColor color)
    {
        var path = Path.Combine(NewFolder(), "photo.png");
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// Defaults give 4 cm images, 3 cm number boxes and 0.5 cm for every spacing, gap and margin,
    /// which is the 5 mm used in the tests' worked figures.
    /// </summary>
    public static LayoutSettings Settings(LayoutMode mode, PrintMode printMode = PrintMode.A4Portrait,
        ContentAlignmentMode alignment = ContentAlignmentMode.Center, double imageWidthCm = 4, int quantity = 1,
        double numberWidthCm = 3, bool mirrorPreview = false, double fontSizePt = 0) =>
        new(mode, imageWidthCm, quantity, numberWidthCm, 0.5, 0.5, 0.5, FontService.NotoSans, printMode, alignment,
            ColorService.Black, mirrorPreview, 300, fontSizePt, 0.5);
}

/*
 * Exports laid-out documents with RenderService and checks the files written. It covers JPEG
 * names, pixel size and JFIF density, fallback and duplicate names, and a mirrored TIFF read back
 * with LibTiff. SynchronousProgress records every report in call order, so the first and last can
 * be checked.
 */
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using Xunit;
using static TorviRo.Tests.TestFiles;

namespace TorviRo.Tests;

public class RenderServiceTests
{
    [Fact]
    public void A4JpgExportWritesOnePageAFileNamedAfterItsFirstNumber()
    {
        var square = new SourceImage(WritePng(100, 100, SKColors.Blue), 100, 100);
        // A 15 cm square with its number below fills an A4 portrait page alone.
        var settings = Settings(LayoutMode.ImagesWithNumbers, imageWidthCm: 15);
        // A 150 mm square plus its number below is too tall for two rows within 287 mm, so each
        // number gets its own page.
        var document = new LayoutEngine().Create([square], [new("N-001"), new("N/002")], settings);
        var folder = NewFolder();
        var reports = new List<ExportProgress>();

        new RenderService().Export(document, folder, ExportFormat.Jpeg, new SynchronousProgress(reports));

        // Each page is named after its first number, with the slash turned into an underscore.
        Assert.Equal(new[] { "N-001.jpg", "N_002.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var jpeg = File.ReadAllBytes(Path.Combine(folder, "N-001.jpg"));
        // After the five-byte identifier come two version bytes, so the units byte sits at offset
        // 7.
        int jfif = jpeg.AsSpan().IndexOf("JFIF\0"u8);
        // Units 1 (dots per inch), then X and Y density 300 big-endian.
        Assert.Equal(new byte[] { 1, 1, 44, 1, 44 }, jpeg[(jfif + 7)..(jfif + 12)]);
        using var decoded = SKBitmap.Decode(jpeg);
        // 210 × 297 mm at 300 dpi is 2480 × 3508 px; for example, 210 / 25.4 × 300 ≈ 2480.3.
        Assert.Equal((2480, 3508), (decoded.Width, decoded.Height));
        Assert.Equal((0, "正在准备导出"), (reports[0].Percent, reports[0].Message));
        Assert.Equal((100, "导出完成"), (reports[^1].Percent, reports[^1].Message));
    }

    [Fact]
    public void PagesWithoutNumbersAndRepeatedNamesGetDistinctFiles()
    {
        var square = new SourceImage(WritePng(10, 10, SKColors.Blue), 10, 10);
        // A 190 mm square fills the page width, and two would need 385 mm of height, so the two
        // copies land on two pages. Pages without numbers are named Print001 and Print002.
        var images = new LayoutEngine().Create([square], [], Settings(LayoutMode.Images, imageWidthCm: 19, quantity: 2));
        // 200 mm boxes at 600 pt put one number on each page. The second page repeats "A" and gets
        // the suffix _2.
        var numbers = new LayoutEngine().Create([], [new("A"), new("A")], Settings(LayoutMode.Numbers, numberWidthCm: 20, fontSizePt: 600));
        var folder = NewFolder();

        // Both documents go to the same folder, so the four names must not clash.
        new RenderService().Export(images, folder, ExportFormat.Jpeg);
        new RenderService().Export(numbers, folder, ExportFormat.Jpeg);

        Assert.Equal(new[] { "A.jpg", "A_2.jpg", "Print001.jpg", "Print002.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void RollTifExportIsOneMirroredFileAt300Dpi()
    {
        var red = new SourceImage(WritePng(200, 100, SKColors.Red), 200, 100);
        // One 40 × 20 mm image, left-aligned on a 500 mm roll.
        var document = new LayoutEngine().Create([red], [], Settings(LayoutMode.Images, PrintMode.Roll50, ContentAlignmentMode.Left));
        var path = Path.Combine(NewFolder(), "roll", "roll.tif");

        new RenderService().Export(document, path, ExportFormat.Tiff);

        using var tiff = Tiff.Open(path, "r");
        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        float dpi = tiff.GetField(TiffTag.XRESOLUTION)[0].ToFloat();
        Assert.Equal(300, dpi);
        // The width, converted back through the dpi, must be 500 mm to the nearest millimetre.
        Assert.Equal(500, width / dpi * 25.4, 0);
        // 30 mm high: the 20 mm image and a 5 mm margin above and below it.
        Assert.Equal(354, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
        // Row 177 (15 mm down) lies in the first 256-row strip.
        var strip = new byte[width * 3 * 256];
        // The buffer assumes strips of 256 rows of 3-byte RGB pixels, so row 177 starts at width ×
        // 3 × 177 in the first strip.
        tiff.ReadEncodedStrip(0, strip, 0, -1);
        var row = strip[(width * 3 * 177)..(width * 3 * 178)];
        // The image lies at 5–45 mm in the layout, so mirrored at 455–495 mm.
        int Pixel(double mm) => (int)(mm / 25.4 * 300) * 3;
        // 475 mm lies inside the mirrored image, while 25 mm lies where the image sat before
        // mirroring and is now white.
        Assert.Equal(new byte[] { 255, 0, 0 }, row[Pixel(475)..(Pixel(475) + 3)]);
        Assert.Equal(new byte[] { 255, 255, 255 }, row[Pixel(25)..(Pixel(25) + 3)]);
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports through a synchronisation context. This class adds them to
    /// the list at once, in call order.
    /// </summary>
    private sealed class SynchronousProgress(List<ExportProgress> reports) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => reports.Add(value);
    }
}

/*
 * Renders layout pages with SkiaSharp into a preview bitmap, a whole-page JPG or a strip-by-strip
 * LZW TIFF, and also renders a single number label to a transparent PNG. All page output goes
 * through DrawPage, which draws each item's image and text at a given pixels-per-millimetre scale,
 * optionally mirrored horizontally. Decoded images are shared through a size-limited cache for
 * each render, so a photo used many times is decoded once. Export chooses between one file per
 * page in a folder and a single roll file, and turns per-page percentages into overall progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace TorviRo;

public sealed class RenderService
{
    /// <summary>
    /// Rows per TIFF strip; the strip buffer, the strip bitmap and the strip index arithmetic in
    /// ExportTiffStripBased all depend on it.
    /// </summary>
    private const int TiffStripHeight = 256;
    /// <summary>
    /// Budget for decoded bitmaps held by one cache, measured as RowBytes times Height (128 MiB).
    /// </summary>
    private const long ImageCacheLimitBytes = 128L * 1024 * 1024;

    public SKBitmap RenderPreview(LayoutPage page, LayoutSettings settings, int maxWidth = 1000)
    {
        // Scale is fixed by the target width, then shrunk if the height would exceed 8000 px.
        // Example: a 500×10000 mm page at maxWidth 1000 gives 2 px/mm and 20000 px of height, so
        // the scale becomes 0.8 px/mm, the width 400 and the height 8000.
        double previewPixelsPerMm = maxWidth / page.WidthMm;
        int width = maxWidth;
        int height = Math.Max(1, (int)Math.Ceiling(page.HeightMm * previewPixelsPerMm));
        if (height > 8000)
        {
            previewPixelsPerMm *= 8000d / height;
            width = Math.Max(1, (int)Math.Ceiling(page.WidthMm * previewPixelsPerMm));
            height = 8000;
        }
        SKBitmap bitmap = NewBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        using var imageCache = new DecodedImageCache(ImageCacheLimitBytes);
        canvas.Clear(SKColors.White);
        DrawPage(canvas, page, settings, previewPixelsPerMm, settings.MirrorPreview, showBleedGuide: true, imageCache: imageCache);
        canvas.Flush();
        return bitmap;
    }

    /// <summary>
    /// In roll mode outputPath is a file and only Pages[0] is exported; otherwise outputPath is a
    /// folder that gets one file per page.
    /// </summary>
    public void Export(LayoutDocument document, string outputPath, ExportFormat format, IProgress<ExportProgress>? progress = null)
    {
        progress?.Report(new ExportProgress(0, "正在准备导出"));
        if (!LayoutEngine.IsRollPrintMode(document.Mode))
        {
            Directory.CreateDirectory(outputPath);
            for (int index = 0; index < document.Pages.Count; index++)
            {
                string extension = format == ExportFormat.Jpeg ? ".jpg" : ".tif";
                // The file name comes from the first item with a non-blank Number, using its last
                // non-empty line after line endings are normalised. Pages without one are named
                // Print001, Print002 and so on.
                string filenameSource = document.Pages[index].Items.Select(item => item.Number).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
                string baseName = string.IsNullOrWhiteSpace(filenameSource)
                    ? $"Print{index + 1:000}"
                    : SanitizeFileName(filenameSource.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "");
                // UniquePath adds a suffix instead of overwriting, so duplicate numbers across
                // pages still give separate files.
                string destination = UniquePath(outputPath, baseName, extension);
                // Copies the loop variable so the progress lambda uses this page's index.
                int pageIndex = index;
                ExportPage(document.Pages[index], document.Settings, destination, format, pagePercent =>
                {
                    // Overall percent counts finished pages plus the fraction of the current one.
                    // Example: page index 1 of 4 at 50% gives (1 + 0.5) / 4 × 100 = 37.5, which
                    // rounds to 38.
                    int total = (int)Math.Round(((pageIndex + pagePercent / 100d) / document.Pages.Count) * 100d);
                    progress?.Report(new ExportProgress(Math.Clamp(total, 0, 100), $"正在导出第{pageIndex + 1}/{document.Pages.Count}页"));
                });
            }
            progress?.Report(new ExportProgress(100, "导出完成"));
            return;
        }

        // Only the parent folder is created here, because outputPath names the roll file itself.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        ExportPage(document.Pages[0], document.Settings, outputPath, format, pagePercent => progress?.Report(new ExportProgress(pagePercent, "正在导出卷材文件")));
        progress?.Report(new ExportProgress(100, "导出完成"));
    }

    private void ExportPage(LayoutPage page, LayoutSettings settings, string path, ExportFormat format, Action<int>? progress = null)
    {
        if (format == ExportFormat.Tiff)
        {
            // TIF is designed for large roll files.  Rendering and compressing in
            // 256-row strips keeps peak memory proportional to one strip, not to
            // the whole page.  JPG remains the complete-page output path.
            ExportTiffStripBased(page, settings, path, progress);
            return;
        }

        progress?.Invoke(5);
        int width = MmToPixels(page.WidthMm, settings.Dpi);
        int height = MmToPixels(page.HeightMm, settings.Dpi);
        // The JPG path renders the whole page into one bitmap, so very large or very tall pages
        // are refused here, before any allocation. Example: 1000 mm at 300 dpi is 11811 px.
        if ((long)width * height > 450_000_000 || height > 65_000)
            throw new InvalidOperationException("当前卷材 JPG 过长，超出稳定输出范围。请使用无损 TIF 输出。");
        using var bitmap = NewBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        using var imageCache = new DecodedImageCache(ImageCacheLimitBytes);
        canvas.Clear(SKColors.White);
        // Exports are always mirrored and never show the bleed guide; 25.4 converts dpi to pixels
        // per millimetre.
        DrawPage(canvas, page, settings, settings.Dpi / 25.4d, mirror: true, showBleedGuide: false, imageCache: imageCache);
        canvas.Flush();
        progress?.Invoke(70);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95)
            ?? throw new IOException("JPG编码失败，请检查可用内存或改用TIF导出。");
        SaveJpegWithDpi(data.ToArray(), path, settings.Dpi);
        progress?.Invoke(100);
    }

    private void ExportTiffStripBased(LayoutPage page, LayoutSettings settings, string path, Action<int>? progress)
    {
        int width = MmToPixels(page.WidthMm, settings.Dpi);
        int height = MmToPixels(page.HeightMm, settings.Dpi);
        // The TIFF tags describe 8-bit contiguous RGB with LZW and a horizontal predictor, strips
        // of TiffStripHeight rows and resolution in dpi. They are all set before the first
        // WriteEncodedStrip.
        using var tiff = Tiff.Open(path, "w") ?? throw new IOException("无法创建 TIF 文件。");
        tiff.SetField(TiffTag.IMAGEWIDTH, width);
        tiff.SetField(TiffTag.IMAGELENGTH, height);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
        tiff.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
        tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
        tiff.SetField(TiffTag.PREDICTOR, Predictor.HORIZONTAL);
        tiff.SetField(TiffTag.ROWSPERSTRIP, TiffStripHeight);
        tiff.SetField(TiffTag.XRESOLUTION, (float)settings.Dpi);
        tiff.SetField(TiffTag.YRESOLUTION, (float)settings.Dpi);
        tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);

        int rowBytes = width * 3;
        // One buffer sized for a full strip is reused for every strip; only rowBytes × rows of it
        // is written, which matters for the shorter last strip.
        var buffer = new byte[rowBytes * TiffStripHeight];
        double pixelsPerMm = settings.Dpi / 25.4d;
        int strips = (int)Math.Ceiling(height / (double)TiffStripHeight);
        int lastReported = -1;
        using var imageCache = new DecodedImageCache(ImageCacheLimitBytes);
        for (int yPixel = 0; yPixel < height; yPixel += TiffStripHeight)
        {
            int rows = Math.Min(TiffStripHeight, height - yPixel);
            double stripTopMm = yPixel / pixelsPerMm;
            double stripBottomMm = (yPixel + rows) / pixelsPerMm;
            // Keeps only items whose cell overlaps this strip's millimetre band, with a 0.001 mm
            // tolerance for rounding at strip edges. Mirroring is horizontal only, so it does not
            // affect this vertical test.
            var stripItems = page.Items.Where(item => item.CellYmm < stripBottomMm + 0.001d && item.CellYmm + item.CellHeightMm > stripTopMm - 0.001d).ToArray();
            using (var stripBitmap = NewBitmap(width, rows))
            using (var canvas = new SKCanvas(stripBitmap))
            {
                canvas.Clear(SKColors.White);
                // Shifts the canvas up so page coordinates at yPixel land on row 0 of the strip
                // bitmap.
                canvas.Translate(0, -yPixel);
                DrawPage(canvas, page, settings, pixelsPerMm, mirror: true, showBleedGuide: false, items: stripItems, imageCache: imageCache);
                canvas.Flush();
                CopyRgb(stripBitmap, buffer, rows);
                int bytes = rowBytes * rows;
                // The strip number is yPixel / TiffStripHeight, so strips are written in order
                // from the top.
                if (tiff.WriteEncodedStrip(yPixel / TiffStripHeight, buffer, bytes) < 0)
                    throw new IOException("写入 TIF 数据失败。");
                // Example: a 1000-row page has 4 strips (the last has 232 rows), reported as 25,
                // 50, 75 and 100. Repeated values are suppressed.
                int percent = (int)Math.Round(((yPixel / TiffStripHeight + 1) * 100d) / strips);
                if (percent != lastReported)
                {
                    lastReported = percent;
                    progress?.Invoke(percent);
                }
            }
        }
        tiff.WriteDirectory();
        progress?.Invoke(100);
    }

    /// <summary>
    /// Least-recently-used cache of decoded bitmaps keyed by file path, ignoring case. Each access
    /// stamps the entry with an increasing clock value, and eviction removes the smallest stamp
    /// first.
    /// </summary>
    private sealed class DecodedImageCache : IDisposable
    {
        private sealed record Entry(SKBitmap Bitmap, long Bytes, long LastUsed);

        private readonly Dictionary<string, Entry> _entries;
        private readonly long _maximumBytes;
        private long _currentBytes;
        private long _clock;

        public DecodedImageCache(long maximumBytes)
        {
            _maximumBytes = maximumBytes;
            _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        }

        public void Draw(SKCanvas canvas, string path, SKRect destination, SKPaint paint)
        {
            if (_entries.TryGetValue(path, out var entry))
            {
                // Records are immutable, so a copy with the new LastUsed stamp replaces the old
                // entry.
                _entries[path] = entry with { LastUsed = ++_clock };
                canvas.DrawBitmap(entry.Bitmap, destination, paint);
                return;
            }

            var decoded = SKBitmap.Decode(path) ?? throw new InvalidOperationException($"无法解码图片：{path}");
            long bytes = (long)decoded.RowBytes * decoded.Height;
            // An image larger than the whole budget is drawn once and disposed without being
            // cached, so it never evicts everything else.
            if (bytes > _maximumBytes)
            {
                using (decoded)
                {
                    canvas.DrawBitmap(decoded, destination, paint);
                }
                return;
            }

            // Evicts least-recently-used entries, disposing their bitmaps, until the new image
            // fits or the cache is empty.
            while (_currentBytes + bytes > _maximumBytes && _entries.Count > 0)
            {
                var oldest = _entries.MinBy(pair => pair.Value.LastUsed);
                _entries.Remove(oldest.Key);
                _currentBytes -= oldest.Value.Bytes;
                oldest.Value.Bitmap.Dispose();
            }

            _entries[path] = new Entry(decoded, bytes, ++_clock);
            _currentBytes += bytes;
            canvas.DrawBitmap(decoded, destination, paint);
        }

        /// <summary>
        /// Disposes every cached bitmap, so bitmaps handed out by Draw must not be used after the
        /// cache is disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in _entries.Values)
                entry.Bitmap.Dispose();
            _entries.Clear();
            _currentBytes = 0;
        }
    }

    private static void DrawPage(SKCanvas canvas, LayoutPage page, LayoutSettings settings, double pixelsPerMm, bool mirror, bool showBleedGuide, IReadOnlyList<LayoutItem>? items = null, DecodedImageCache? imageCache = null)
    {
        // A cache created here belongs to this call and is disposed in finally; a cache passed in
        // stays with the caller.
        bool ownsImageCache = imageCache is null;
        imageCache ??= new DecodedImageCache(ImageCacheLimitBytes);
        if (mirror)
        {
            // Scale then translate maps x to page width minus x. Example: at 10 px/mm on a 100 mm
            // page, x = 100 px becomes (100 − 1000) × −1 = 900 px.
            canvas.Save();
            canvas.Scale(-1, 1);
            canvas.Translate((float)(-page.WidthMm * pixelsPerMm), 0);
        }
        try
        {
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            foreach (var item in items ?? page.Items)
            {
                if (item.Source is { } source)
                {
                    var destination = new SKRect((float)(item.ImageXmm * pixelsPerMm), (float)(item.ImageYmm * pixelsPerMm), (float)((item.ImageXmm + item.ImageWidthMm) * pixelsPerMm), (float)((item.ImageYmm + item.ImageHeightMm) * pixelsPerMm));
                    // QuickReject skips images whose rectangle lies wholly outside the clip, so
                    // off-strip images are never decoded.
                    if (!canvas.QuickReject(destination))
                        imageCache.Draw(canvas, source.Path, destination, paint);
                }
                if (!string.IsNullOrWhiteSpace(item.MiddleText) && IsVisible(canvas, item.MiddleTextXmm, item.MiddleTextYmm, item.MiddleTextWidthMm, item.MiddleTextHeightMm, pixelsPerMm))
                    TextLayoutService.Draw(canvas, item.MiddleText, item.MiddleTextXmm, item.MiddleTextYmm, item.MiddleTextWidthMm, item.MiddleTextHeightMm,
                        settings.NumberColor, pixelsPerMm, settings.NumberFontKey, settings.NumberFontSizePt, item.TextSizeMm);
                if (!string.IsNullOrWhiteSpace(item.Number) && IsVisible(canvas, item.NumberXmm, item.NumberYmm, item.NumberWidthMm, item.NumberHeightMm, pixelsPerMm))
                    TextLayoutService.Draw(canvas, item.Number, item.NumberXmm, item.NumberYmm, item.NumberWidthMm, item.NumberHeightMm,
                        settings.NumberColor, pixelsPerMm, settings.NumberFontKey, settings.NumberFontSizePt, item.TextSizeMm);
            }
            if (showBleedGuide)
            {
                using var guidePaint = new SKPaint { Color = new SKColor(18, 107, 84, 150), IsStroke = true, StrokeWidth = Math.Max(1, (float)pixelsPerMm / 3), PathEffect = SKPathEffect.CreateDash(new[] { 6f, 5f }, 0) };
                // The margin in cm is multiplied by 10 to get mm, then scaled to pixels.
                double insetPixels = settings.PageMarginCm * 10d * pixelsPerMm;
                canvas.DrawRect((float)insetPixels, (float)insetPixels, (float)(page.WidthMm * pixelsPerMm - insetPixels * 2), (float)(page.HeightMm * pixelsPerMm - insetPixels * 2), guidePaint);
            }
        }
        finally
        {
            // Restore matches the Save made only when mirroring, so the caller's canvas state
            // comes back even if drawing throws.
            if (mirror) canvas.Restore();
            if (ownsImageCache) imageCache.Dispose();
        }
    }

    /// <summary>
    /// Tests a millimetre rectangle against the current clip after scaling, so text outside the
    /// strip or preview is not laid out.
    /// </summary>
    private static bool IsVisible(SKCanvas canvas, double xMm, double yMm, double widthMm, double heightMm, double pixelsPerMm) =>
        !canvas.QuickReject(new SKRect((float)(xMm * pixelsPerMm), (float)(yMm * pixelsPerMm), (float)((xMm + widthMm) * pixelsPerMm), (float)((yMm + heightMm) * pixelsPerMm)));

    /// <summary>
    /// Draws the text at the origin on a transparent bitmap of the label's size at the given dpi
    /// and returns it encoded as PNG.
    /// </summary>
    public byte[] RenderNumberPng(string text, double widthMm, double heightMm, SKColor color, string fontKey, double fontSizePt, int dpi = 600, double resolvedTextSizeMm = 0)
    {
        int width = MmToPixels(widthMm, dpi);
        int height = MmToPixels(heightMm, dpi);
        using var bitmap = NewBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        TextLayoutService.Draw(canvas, text, 0, 0, widthMm, heightMm, color, dpi / 25.4, fontKey, fontSizePt, resolvedTextSizeMm);
        canvas.Flush();
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Requires a Bgra8888 bitmap, as NewBitmap makes, and an output array of at least rows × width
    /// × 3 bytes. It reverses B, G and R to RGB, drops alpha and removes any row padding by using
    /// RowBytes.
    /// </summary>
    private static unsafe void CopyRgb(SKBitmap bitmap, byte[] output, int rows)
    {
        byte* pixels = (byte*)bitmap.GetPixels();
        int rowBytes = bitmap.RowBytes;
        int width = bitmap.Width;
        for (int y = 0; y < rows; y++)
        {
            byte* row = pixels + y * rowBytes;
            int target = y * width * 3;
            for (int x = 0; x < width; x++)
            {
                output[target++] = row[x * 4 + 2];
                output[target++] = row[x * 4 + 1];
                output[target++] = row[x * 4];
            }
        }
    }

    /// <summary>
    /// Every bitmap here uses BGRA byte order, which CopyRgb relies on.
    /// </summary>
    private static SKBitmap NewBitmap(int width, int height) => new(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));

    /// <summary>
    /// Rounds to the nearest pixel with a minimum of 1, so zero or tiny sizes still make a valid
    /// bitmap.
    /// </summary>
    private static int MmToPixels(double mm, int dpi) => Math.Max(1, (int)Math.Round(mm / 25.4d * dpi));

    private static void SaveJpegWithDpi(byte[] jpeg, string path, int dpi)
    {
        // Searches the first 64 positions for a five-byte marker; the bound keeps i + 11 inside
        // the array, and arrays shorter than 12 bytes are written unchanged.
        for (int i = 0; i <= Math.Min(64, jpeg.Length - 12); i++)
        {
            if (jpeg[i] == 0x4A && jpeg[i + 1] == 0x46 && jpeg[i + 2] == 0x49 && jpeg[i + 3] == 0x46 && jpeg[i + 4] == 0)
            {
                // Sets the byte seven past the marker to 1 and writes dpi as big-endian 16-bit
                // values at offsets 8–9 and 10–11; only the low 16 bits of dpi are kept.
                jpeg[i + 7] = 1;
                jpeg[i + 8] = (byte)(dpi >> 8); jpeg[i + 9] = (byte)dpi;
                jpeg[i + 10] = (byte)(dpi >> 8); jpeg[i + 11] = (byte)dpi;
                break;
            }
        }
        File.WriteAllBytes(path, jpeg);
    }

    private static string SanitizeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Replaces each character that is invalid in a file name with an underscore, and falls
        // back to "Print" if nothing usable is left.
        string clean = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "Print" : clean;
    }

    private static string UniquePath(string directory, string baseName, string extension)
    {
        string path = Path.Combine(directory, baseName + extension);
        int suffix = 2;
        while (File.Exists(path)) path = Path.Combine(directory, $"{baseName}_{suffix++}{extension}");
        return path;
    }
}

/*
 * Prints a laid-out document through the system print dialog. Print builds a FixedDocument with
 * one FixedPage per layout page and sets the printer's media size from the first page. It draws
 * each item onto a mirrored canvas: source images are read from disk, while middle text and number
 * are each rendered by RenderService to a PNG and placed as an image box. AddImage serves both
 * paths and converts every millimetre position and size through ToDip.
 */
using System.IO;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorviRo;

/// <summary>
/// Prints every page at 100% size: millimetres become device-independent units (1/96 inch), and
/// each page is mirrored horizontally like the exported files.
/// </summary>
public sealed class PrintService
{
    private readonly RenderService _renderer = new();

    public void Print(LayoutDocument document)
    {
        var dialog = new PrintDialog();
        // Cancelling the dialog ends Print with an exception rather than a silent return, so the
        // caller can show the message.
        if (dialog.ShowDialog() != true)
        {
            throw new InvalidOperationException("已取消打印。");
        }
        // Only the first page sets the media size. A4 documents have pages of one size and roll
        // documents a single page, so this size fits every page.
        var firstPage = document.Pages[0];
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(ToDip(firstPage.WidthMm), ToDip(firstPage.HeightMm));

        var settings = document.Settings;
        var fixedDocument = new FixedDocument();
        foreach (var page in document.Pages)
        {
            double width = ToDip(page.WidthMm);
            double height = ToDip(page.HeightMm);
            // A scale of −1 around the page centre flips x, so a box at x lands at width − x −
            // boxWidth. On a 210 mm page, a 40 mm box at 5 mm ends up at 165 mm.
            var canvas = new Canvas { Width = width, Height = height, RenderTransform = new ScaleTransform(-1, 1, width / 2, height / 2) };
            foreach (var item in page.Items)
            {
                if (item.Source is { } source)
                {
                    // AddImage caches the decoded bitmap before this using block disposes the
                    // stream. The file is reopened for every item that shows the image.
                    using var stream = File.OpenRead(source.Path);
                    AddImage(canvas, stream, item.ImageXmm, item.ImageYmm, item.ImageWidthMm, item.ImageHeightMm);
                }
                // AddText returns at once for null or blank text, so an item without middle text
                // or number adds nothing for it. Both texts use the item's single TextSizeMm.
                AddText(canvas, settings, item.MiddleText, item.MiddleTextXmm, item.MiddleTextYmm, item.MiddleTextWidthMm, item.MiddleTextHeightMm, item.TextSizeMm);
                AddText(canvas, settings, item.Number, item.NumberXmm, item.NumberYmm, item.NumberWidthMm, item.NumberHeightMm, item.TextSizeMm);
            }
            var fixedPage = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            fixedPage.Children.Add(canvas);
            fixedDocument.Pages.Add(new PageContent { Child = fixedPage });
        }
        dialog.PrintDocument(fixedDocument.DocumentPaginator, "排版打印");
    }

    private void AddText(Canvas canvas, LayoutSettings settings, string? text, double xMm, double yMm, double widthMm, double heightMm, double textSizeMm)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // The layout's resolved size is passed on, so every box is drawn at the one size
        // LayoutEngine computed for the document.
        var png = _renderer.RenderNumberPng(text, widthMm, heightMm, settings.NumberColor, settings.NumberFontKey, settings.NumberFontSizePt, resolvedTextSizeMm: textSizeMm);
        AddImage(canvas, new MemoryStream(png), xMm, yMm, widthMm, heightMm);
    }

    private static void AddImage(Canvas canvas, Stream stream, double xMm, double yMm, double widthMm, double heightMm)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image before the stream is disposed.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        // Stretch.Fill scales the bitmap to exactly the laid-out box. Image boxes already follow
        // the image's aspect ratio from the layout.
        var image = new Image { Source = bitmap, Width = ToDip(widthMm), Height = ToDip(heightMm), Stretch = Stretch.Fill };
        Canvas.SetLeft(image, ToDip(xMm));
        Canvas.SetTop(image, ToDip(yMm));
        canvas.Children.Add(image);
    }

    /// <summary>
    /// There are 25.4 mm per inch at 96 units per inch, so 210 mm becomes about 793.7 units.
    /// </summary>
    private static double ToDip(double mm) => mm * 96d / 25.4d;
}

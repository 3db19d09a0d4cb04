namespace TorviRo;

/// <summary>
/// Lays items out in rows across the printable area. Settings are in centimetres; the document is
/// in millimetres. Every error is an InvalidOperationException whose message the window shows.
/// </summary>
public sealed class LayoutEngine
{
    /// <summary>
    /// Absorbs rounding in centimetre-to-millimetre sums, so a row that fits exactly still fits.
    /// </summary>
    private const double Tolerance = 0.0001;

    private sealed record Content(SourceImage? Image, string? Number, string? MiddleText);

    public static bool IsRollPrintMode(PrintMode mode) => mode is PrintMode.Roll50 or PrintMode.Roll48;

    public LayoutDocument Create(IReadOnlyList<SourceImage> images, IReadOnlyList<NumberEntry> numbers, LayoutSettings settings)
    {
        LayoutMode mode = settings.LayoutMode;
        bool usesImages = mode != LayoutMode.Numbers;
        bool usesNumbers = mode != LayoutMode.Images;
        if (usesImages && images.Count == 0) throw new InvalidOperationException("请先添加图片。");
        if (usesNumbers && numbers.Count == 0) throw new InvalidOperationException("请先导入编号Excel。");
        if (usesImages && settings.ImageWidthCm <= 0) throw new InvalidOperationException("图片宽度必须大于0。");
        if (mode == LayoutMode.Images && settings.ImageQuantity < 1) throw new InvalidOperationException("图片数量必须至少为1。");
        if (usesNumbers && settings.NumberWidthCm <= 0) throw new InvalidOperationException("编号宽度必须大于0。");

        // Images mode repeats each image ImageQuantity times in list order. The modes with numbers
        // take one item per number entry and cycle through the images.
        List<Content> contents = mode switch
        {
            LayoutMode.Images => images.SelectMany(image => Enumerable.Repeat(new Content(image, null, null), settings.ImageQuantity)).ToList(),
            LayoutMode.Numbers => numbers.Select(entry => new Content(null, entry.Value, null)).ToList(),
            _ => numbers.Select((entry, index) => new Content(images[index % images.Count], entry.Value,
                mode == LayoutMode.ImagesWithTextAndNumbers ? entry.MiddleText : null)).ToList(),
        };

        // One text size and one box height for every number and middle text of the document.
        double boxWidth = settings.NumberWidthCm * 10d;
        double textSize = 0;
        double boxHeight = 0;
        if (usesNumbers)
        {
            var texts = contents.Select(content => content.Number!)
                .Concat(contents.Select(content => content.MiddleText).OfType<string>().Where(text => !string.IsNullOrWhiteSpace(text)))
                .ToList();
            textSize = TextLayoutService.ResolveUniformTextSizeMm(texts, boxWidth, settings.NumberFontKey, settings.NumberFontSizePt);
            double contentHeight = TextLayoutService.ResolveUniformContentHeightMm(texts, textSize, settings.NumberFontKey);
            boxHeight = TextLayoutService.Measure(texts[0], boxWidth, settings.NumberFontKey, settings.NumberFontSizePt, textSize, contentHeight).HeightMm;
        }

        // Roll pages get their height from the content once it is laid out.
        (double pageWidth, double pageHeight) = settings.PrintMode switch
        {
            PrintMode.A4Portrait => (210d, 297d),
            PrintMode.A4Landscape => (297d, 210d),
            PrintMode.Roll50 => (500d, 0d),
            _ => (480d, 0d),
        };
        bool roll = IsRollPrintMode(settings.PrintMode);
        double margin = settings.PageMarginCm * 10d;
        double printableWidth = pageWidth - margin * 2;
        double printableHeight = pageHeight - margin * 2;
        double horizontalSpacing = settings.ItemHorizontalSpacingCm * 10d;
        double verticalSpacing = settings.ItemVerticalSpacingCm * 10d;

        var cells = contents.Select(content => BuildCell(content, mode, settings.ImageWidthCm * 10d, boxWidth, boxHeight, textSize, settings.ImageNumberGapCm * 10d)).ToList();
        if (cells.Any(cell => cell.Width > printableWidth + Tolerance))
            throw new InvalidOperationException("单项宽度超出纸张有效宽度，请减小图片或编号宽度。");
        if (!roll && cells.Any(cell => cell.Item.CellHeightMm > printableHeight + Tolerance))
            throw new InvalidOperationException("单项高度超出A4有效高度，请减小图片或编号尺寸。");

        // A cell that would pass the printable width starts the next row.
        var rows = new List<List<(LayoutItem Item, double Width)>>();
        double rowWidth = 0;
        foreach (var cell in cells)
        {
            if (rows.Count == 0 || rowWidth + horizontalSpacing + cell.Width > printableWidth + Tolerance)
            {
                rows.Add(new());
                rowWidth = cell.Width;
            }
            else
            {
                rowWidth += horizontalSpacing + cell.Width;
            }
            rows[^1].Add(cell);
        }

        // On A4 a row that would pass the bottom margin starts a new page.
        var pages = new List<List<LayoutItem>> { new() };
        double top = margin;
        double bottom = margin;
        foreach (var row in rows)
        {
            double rowHeight = row.Max(cell => cell.Item.CellHeightMm);
            if (!roll && pages[^1].Count > 0 && top + rowHeight > pageHeight - margin + Tolerance)
            {
                pages.Add(new());
                top = margin;
            }
            double width = row.Sum(cell => cell.Width) + horizontalSpacing * (row.Count - 1);
            double x = margin + settings.Alignment switch
            {
                ContentAlignmentMode.Left => 0,
                ContentAlignmentMode.Right => printableWidth - width,
                _ => (printableWidth - width) / 2,
            };
            foreach (var cell in row)
            {
                pages[^1].Add(Place(cell.Item, x, top));
                x += cell.Width + horizontalSpacing;
            }
            bottom = top + rowHeight;
            top = bottom + verticalSpacing;
        }
        if (roll) pageHeight = bottom + margin;
        return new LayoutDocument(settings.PrintMode, settings, pages.Select(items => new LayoutPage(pageWidth, pageHeight, items)).ToList());
    }

    /// <summary>
    /// Builds one item with positions relative to its cell's top-left corner, and the cell's width.
    /// </summary>
    private static (LayoutItem Item, double Width) BuildCell(Content content, LayoutMode mode, double imageWidthMm, double boxWidth, double boxHeight, double textSize, double gap)
    {
        double imageWidth = content.Image == null ? 0 : imageWidthMm;
        double imageHeight = content.Image == null ? 0 : imageWidthMm * content.Image.AspectRatio;
        double numberWidth = content.Number == null ? 0 : boxWidth;
        double numberHeight = content.Number == null ? 0 : boxHeight;
        bool hasMiddleText = mode == LayoutMode.ImagesWithTextAndNumbers;
        double middleHeight = hasMiddleText ? boxHeight : 0;
        // Stacked cells are as wide as their wider part, and the narrower part is centred.
        double cellWidth = Math.Max(imageWidth, numberWidth);
        double imageX = (cellWidth - imageWidth) / 2;
        double numberX = (cellWidth - numberWidth) / 2;
        double imageY = 0, numberY = 0, middleY = 0, cellHeight;
        switch (mode)
        {
            case LayoutMode.ImagesWithNumbers:
                numberY = imageHeight + gap;
                cellHeight = numberY + numberHeight;
                break;
            case LayoutMode.ImagesWithTextAndNumbers:
                middleY = imageHeight + gap;
                numberY = middleY + middleHeight + gap;
                cellHeight = numberY + numberHeight;
                break;
            case LayoutMode.NumbersAboveImages:
                imageY = numberHeight + gap;
                cellHeight = imageY + imageHeight;
                break;
            case LayoutMode.ImageLeftNumberRight:
            case LayoutMode.NumberRightImageLeft:
                // Side by side: the number box is gap to the right of the image, both centred
                // vertically in the cell.
                cellWidth = imageWidth + gap + numberWidth;
                cellHeight = Math.Max(imageHeight, numberHeight);
                imageX = 0;
                numberX = imageWidth + gap;
                imageY = (cellHeight - imageHeight) / 2;
                numberY = (cellHeight - numberHeight) / 2;
                break;
            default:
                // Images or Numbers: the one part fills the cell.
                cellHeight = imageHeight + numberHeight;
                break;
        }
        var item = new LayoutItem(content.Image, imageX, imageY, imageWidth, imageHeight,
            content.Number, numberX, numberY, numberWidth, numberHeight,
            content.MiddleText, numberX, middleY, hasMiddleText ? boxWidth : 0, middleHeight,
            content.Number == null ? 0 : textSize, 0, cellHeight);
        return (item, cellWidth);
    }

    private static LayoutItem Place(LayoutItem item, double x, double y) => item with
    {
        ImageXmm = item.ImageXmm + x,
        ImageYmm = item.ImageYmm + y,
        NumberXmm = item.NumberXmm + x,
        NumberYmm = item.NumberYmm + y,
        MiddleTextXmm = item.MiddleTextXmm + x,
        MiddleTextYmm = item.MiddleTextYmm + y,
        CellYmm = y,
    };
}

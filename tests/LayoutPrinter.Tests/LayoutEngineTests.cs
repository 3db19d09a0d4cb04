/*
 * Tests LayoutEngine.Create against hand-worked millimetre figures, using the shared defaults from
 * TestFiles.Settings: 40 mm images, 30 mm number boxes, and 5 mm for margin, spacing and gap. The
 * tests cover rows and page breaks on A4, stacked and side-by-side cells, roll page height,
 * alignment, and input checks. The last test checks that RenderService.RenderPreview draws items
 * where the layout placed them.
 */
using SkiaSharp;
using Xunit;
using static TorviRo.Tests.TestFiles;

namespace TorviRo.Tests;

public class LayoutEngineTests
{
    /// <summary>
    /// The image is 2:1 in pixels, so at the default 40 mm width each copy is 40 × 20 mm.
    /// </summary>
    private static readonly SourceImage Wide = new("wide.png", 2000, 1000);
    private static readonly NumberEntry[] NoNumbers = [];

    [Fact]
    public void A4ImagesFillRowsAndPages()
    {
        // A row holds four 40 mm cells, since 4 × 40 + 3 × 5 = 175 ≤ 200 and a fifth would need
        // 220. Rows start every 25 mm from 5 mm, so eleven fit above the 292 mm limit: 44 items on
        // page one and 6 on page two.
        var document = new LayoutEngine().Create([Wide], NoNumbers, Settings(LayoutMode.Images, quantity: 50));

        Assert.Equal(new[] { 44, 6 }, document.Pages.Select(page => page.Items.Count));
        Assert.Equal(50, document.ItemCount);
        Assert.All(document.Pages, page => Assert.Equal((210d, 297d), (page.WidthMm, page.HeightMm)));
        var first = document.Pages[0].Items[0];
        // A 175 mm row centred in the 200 mm printable width starts at 5 + 12.5 = 17.5 mm.
        Assert.Equal((17.5, 5, 40, 20), (first.ImageXmm, first.ImageYmm, first.ImageWidthMm, first.ImageHeightMm));
        Assert.Equal(152.5, document.Pages[0].Items[3].ImageXmm, 6);
        // Item 4 begins the second row, one 20 mm row plus 5 mm spacing below the first.
        Assert.Equal((17.5, 30d), (document.Pages[0].Items[4].ImageXmm, document.Pages[0].Items[4].CellYmm));
        Assert.Equal(5, document.Pages[1].Items[0].ImageYmm);
        Assert.Null(first.Number);
        Assert.Equal(0, first.TextSizeMm);
    }

    [Fact]
    public void StackedCellCentresItsPartsAndCyclesImages()
    {
        var second = new SourceImage("second.png", 1000, 1000);
        NumberEntry[] numbers = [new("A-001", "第一行"), new("A-002"), new("A-003", "第三行")];
        // At 2 cm the wide image is 20 × 10 mm and the square one 20 × 20 mm. Every cell is 30 mm
        // wide, the width of the number box.
        var items = new LayoutEngine().Create([Wide, second], numbers, Settings(LayoutMode.ImagesWithTextAndNumbers, imageWidthCm: 2)).Pages[0].Items;

        // Images cycle by entry index modulo image count, and an entry without middle text keeps a
        // null MiddleText.
        Assert.Equal(new[] { Wide, second, Wide }, items.Select(item => item.Source));
        Assert.Equal(new[] { "第一行", null, "第三行" }, items.Select(item => item.MiddleText));
        var item = items[0];
        // Cells are 30 mm wide (the number box), three in a row: 100 mm, centred in 200 mm.
        Assert.Equal(55, item.NumberXmm, 6);
        Assert.Equal(item.NumberXmm, item.MiddleTextXmm);
        // The 20 mm image is centred in its 30 mm cell: 55 + 5 = 60.
        Assert.Equal(60, item.ImageXmm, 6);
        Assert.Equal(item.ImageYmm + 10 + 5, item.MiddleTextYmm, 6);
        Assert.Equal(item.MiddleTextYmm + item.MiddleTextHeightMm + 5, item.NumberYmm, 6);
        Assert.Equal(item.NumberYmm + item.NumberHeightMm - item.CellYmm, item.CellHeightMm, 6);
        Assert.Equal((30d, 30d), (item.NumberWidthMm, item.MiddleTextWidthMm));
        Assert.True(item.NumberHeightMm > 0 && item.TextSizeMm > 0);
        // One text size and one box height are computed for all texts, so every item shares them.
        Assert.All(items, other => Assert.Equal((item.NumberHeightMm, item.MiddleTextHeightMm, item.TextSizeMm),
            (other.NumberHeightMm, other.MiddleTextHeightMm, other.TextSizeMm)));
    }

    [Fact]
    public void SideBySideCellPutsTheNumberRightOfTheImageCentredVertically()
    {
        // The cell is 40 + 5 + 30 = 75 mm wide. The image's vertical centre lies 10 mm below its
        // top, and the number box's centre must match it.
        var item = new LayoutEngine().Create([Wide], [new NumberEntry("7")], Settings(LayoutMode.ImageLeftNumberRight)).Pages[0].Items[0];

        Assert.Equal(item.ImageXmm + 40 + 5, item.NumberXmm, 6);
        Assert.Equal(item.ImageYmm + 10, item.NumberYmm + item.NumberHeightMm / 2, 6);
        Assert.Equal(Math.Max(20, item.NumberHeightMm), item.CellHeightMm, 6);
        // 40 + 5 + 30 = 75 mm, centred in 200 mm.
        Assert.Equal(5 + 62.5, item.ImageXmm, 6);
    }

    [Fact]
    public void RollPageIsAsHighAsItsRows()
    {
        foreach (var (mode, width) in new[] { (PrintMode.Roll50, 500d), (PrintMode.Roll48, 480d) })
        {
            // On Roll50, eleven 40 mm cells fit in 490 mm; on Roll48, ten fit in 470 mm. Twelve
            // copies therefore make two rows in both.
            var document = new LayoutEngine().Create([Wide], NoNumbers, Settings(LayoutMode.Images, mode, quantity: 12));

            var page = Assert.Single(document.Pages);
            // Two rows of 20 mm, 5 mm apart, with a 5 mm margin above and below.
            Assert.Equal((width, 55d), (page.WidthMm, page.HeightMm));
            Assert.True(LayoutEngine.IsRollPrintMode(document.Mode));
        }
        Assert.False(LayoutEngine.IsRollPrintMode(PrintMode.A4Landscape));
    }

    [Fact]
    public void AlignmentPlacesRowsAgainstTheMargins()
    {
        var left = new LayoutEngine().Create([Wide], NoNumbers, Settings(LayoutMode.Images, alignment: ContentAlignmentMode.Left, quantity: 2)).Pages[0].Items;
        var right = new LayoutEngine().Create([Wide], NoNumbers, Settings(LayoutMode.Images, PrintMode.A4Landscape, ContentAlignmentMode.Right, quantity: 2)).Pages[0].Items;

        // Left alignment starts at the 5 mm margin, and the second cell follows after 40 + 5 mm.
        Assert.Equal(new[] { 5d, 50d }, left.Select(item => item.ImageXmm));
        // Right alignment ends the row at 297 − 5 = 292 mm on landscape A4.
        Assert.Equal(new[] { 247d, 292d }, right.Select(item => item.ImageXmm + item.ImageWidthMm));
    }

    [Fact]
    public void InvalidInputThrowsInsteadOfAnEmptyDocument()
    {
        var engine = new LayoutEngine();
        var tall = new SourceImage("tall.png", 1000, 4000);
        NumberEntry[] numbers = [new("1")];
        // The first seven cases throw: no images, no numbers, zero image width, zero quantity,
        // zero number width, a 201 mm image wider than 200 mm, and a 100 × 400 mm image taller
        // than 287 mm. The last two pass: the tall image fits on a roll, which has no height
        // limit, and Numbers mode needs no images.
        var cases = new (Action Create, bool Throws)[]
        {
            (() => engine.Create([], NoNumbers, Settings(LayoutMode.Images)), true),
            (() => engine.Create([Wide], NoNumbers, Settings(LayoutMode.ImagesWithNumbers)), true),
            (() => engine.Create([Wide], numbers, Settings(LayoutMode.NumbersAboveImages, imageWidthCm: 0)), true),
            (() => engine.Create([Wide], NoNumbers, Settings(LayoutMode.Images, quantity: 0)), true),
            (() => engine.Create([], numbers, Settings(LayoutMode.Numbers, numberWidthCm: 0)), true),
            (() => engine.Create([Wide], NoNumbers, Settings(LayoutMode.Images, imageWidthCm: 20.1)), true),
            (() => engine.Create([tall], NoNumbers, Settings(LayoutMode.Images, imageWidthCm: 10)), true),
            (() => engine.Create([tall], NoNumbers, Settings(LayoutMode.Images, PrintMode.Roll48, imageWidthCm: 10)), false),
            (() => engine.Create([], numbers, Settings(LayoutMode.Numbers)), false),
        };
        foreach (var (create, throws) in cases)
        {
            var exception = Record.Exception(create);
            if (throws) Assert.IsType<InvalidOperationException>(exception);
            else Assert.Null(exception);
        }
    }

    [Fact]
    public void PreviewDrawsItemsWhereTheLayoutPutsThemAndMirrorsOnRequest()
    {
        var red = new SourceImage(WritePng(200, 100, SKColors.Red), 200, 100);
        foreach (var mirror in new[] { false, true })
        {
            // With left alignment, the 200 × 100 px image, 40 × 20 mm at the default width, sits
            // at x 5 mm.
            var document = new LayoutEngine().Create([red], NoNumbers, Settings(LayoutMode.Images, alignment: ContentAlignmentMode.Left, mirrorPreview: mirror));
            using var bitmap = new RenderService().RenderPreview(document.Pages[0], document.Settings);

            double pixelsPerMm = 1000 / 210d;
            // The preview is 1000 px wide for 210 mm, about 4.76 px per millimetre, and the A4
            // height is expected at 1415 px.
            Assert.Equal((1000, 1415), (bitmap.Width, bitmap.Height));
            // The 40 × 20 mm image sits at x 5–45 mm, y 5–25 mm; mirrored, at x 165–205 mm.
            int y = (int)(15 * pixelsPerMm);
            Assert.Equal(mirror ? SKColors.White : SKColors.Red, bitmap.GetPixel((int)(25 * pixelsPerMm), y));
            Assert.Equal(mirror ? SKColors.Red : SKColors.White, bitmap.GetPixel((int)(185 * pixelsPerMm), y));
            // The dashed margin guide runs down the right margin, not the page edge.
            var rows = Enumerable.Range(100, 200);
            // 205 mm is about 976 px. Column 999, at the page edge, must stay white along the same
            // rows.
            Assert.Contains(rows, row => bitmap.GetPixel((int)Math.Round(205 * pixelsPerMm), row) != SKColors.White);
            Assert.All(rows, row => Assert.Equal(SKColors.White, bitmap.GetPixel(999, row)));
        }
    }
}

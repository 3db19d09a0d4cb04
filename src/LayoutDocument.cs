namespace TorviRo;

/// <summary>
/// A laid-out job: A4 modes hold one or more pages of the same size, roll modes a single page.
/// </summary>
public sealed record LayoutDocument(
    PrintMode Mode,
    LayoutSettings Settings,
    IReadOnlyList<LayoutPage> Pages)
{
    public int ItemCount => Pages.Sum(page => page.Items.Count);
}

/// <summary>
/// All sizes are in millimetres.
/// </summary>
public sealed record LayoutPage(
    double WidthMm,
    double HeightMm,
    IReadOnlyList<LayoutItem> Items);

/// <summary>
/// Positions are in millimetres from the page's top-left corner. The cell's top and height tell
/// which rows of the page the item touches.
/// </summary>
public sealed record LayoutItem(
    SourceImage? Source,
    double ImageXmm,
    double ImageYmm,
    double ImageWidthMm,
    double ImageHeightMm,
    string? Number,
    double NumberXmm,
    double NumberYmm,
    double NumberWidthMm,
    double NumberHeightMm,
    string? MiddleText,
    double MiddleTextXmm,
    double MiddleTextYmm,
    double MiddleTextWidthMm,
    double MiddleTextHeightMm,
    double TextSizeMm,
    double CellYmm,
    double CellHeightMm);

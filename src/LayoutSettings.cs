/*
 * Immutable record bundling the layout, spacing, font, colour and print options.
 */
using SkiaSharp;

namespace TorviRo;

/// <summary>
/// Only the last three parameters have defaults (300, 0, 0.5), so every other value must be passed.
/// </summary>
public sealed record LayoutSettings(
    LayoutMode LayoutMode,
    double ImageWidthCm,
    int ImageQuantity,
    double NumberWidthCm,
    double ImageNumberGapCm,
    double ItemVerticalSpacingCm,
    double ItemHorizontalSpacingCm,
    string NumberFontKey,
    PrintMode PrintMode,
    ContentAlignmentMode Alignment,
    SKColor NumberColor,
    bool MirrorPreview,
    int Dpi = 300,
    double NumberFontSizePt = 0,
    double PageMarginCm = 0.5);

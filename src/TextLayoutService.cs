/*
 * Fits multi-line text into boxes sized in millimetres and draws it onto a SkiaSharp canvas, with
 * typefaces looked up by key through FontService. Text is split into trimmed rows. Each row's
 * extent comes from the tight bounds of its glyph outline rather than from font line metrics. Rows
 * are stacked with a gap of 0.18 × text size, and measured boxes add padding of at least 0.6 mm
 * above and below. The size comes from a shared width fit, a fixed point size, or a search against
 * the box height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace TorviRo;

public static class TextLayoutService
{
    /// <summary>
    /// Reference size for the auto-fit: widths measured at 10 mm scale linearly to the target
    /// width.
    /// </summary>
    private const double AutoMeasureTextSizeMm = 10.0;
    private const double PointsPerInch = 72.0;
    private const double MillimetersPerInch = 25.4;
    private const double MinimumVerticalPaddingMm = 0.6;
    /// <summary>
    /// Rows are outlined at 64 times the requested size, and every bound or path is divided back by
    /// this factor.
    /// </summary>
    private const double LayoutMeasurementScale = 64.0;

    /// <summary>Measures the text's lines for the requested width, including vertical padding.</summary>
    public static TextLayoutMeasurement Measure(
        string text, double targetWidthMm, string fontKey, double fontSizePt,
        double? resolvedTextSizeMm = null, double? resolvedContentHeightMm = null)
    {
        var rows = SplitLines(text);
        // Without a supplied size, the text is fitted on its own to the target width.
        var textSizeMm = resolvedTextSizeMm ?? ResolveUniformTextSizeMm(
            [text], targetWidthMm, fontKey, fontSizePt);
        using var paint = new SKPaint { Typeface = FontService.Get(fontKey), TextSize = (float)textSizeMm, IsAntialias = true, };
        var lineSpacingMm = rows.Length > 1 ? textSizeMm * 0.18 : 0;
        var bounds = MeasureLayoutLines(paint.Typeface, textSizeMm, rows);
        var contentHeightMm = bounds.Sum(VisibleHeight) + lineSpacingMm * (rows.Length - 1);
        // A caller-supplied shared content height keeps boxes for different texts the same size;
        // otherwise the text's own stacked height is used.
        var boxContentHeightMm = resolvedContentHeightMm ?? contentHeightMm;
        var verticalPaddingMm = Math.Max(MinimumVerticalPaddingMm, textSizeMm * 0.12);
        // Width is the widest row, floored at 0.01 mm; height adds the padding on both sides.
        return new(targetWidthMm, bounds.Max(bound => Math.Max(0.01, bound.Width)),
            boxContentHeightMm + verticalPaddingMm * 2, textSizeMm, boxContentHeightMm, lineSpacingMm, verticalPaddingMm);
    }

    /// <summary>Resolves one shared size whose widest line fits the target width for every text.</summary>
    public static double ResolveUniformTextSizeMm(
        IEnumerable<string> texts, double targetWidthMm, string fontKey, double fontSizePt)
    {
        // Rows of all texts are pooled, so the single size is governed by the widest row anywhere;
        // an empty collection measures one space.
        var rows = texts.SelectMany(SplitLines).DefaultIfEmpty(" ").ToArray();
        var typeface = FontService.Get(fontKey);
        var reference = Math.Max(0.01, MeasureLayoutLines(typeface, AutoMeasureTextSizeMm, rows).Max(bound => bound.Width));
        // Example: 12 pt gives 12 / 72 × 25.4 ≈ 4.23 mm; in auto mode, a widest row of 60 mm at 10
        // mm with a 30 mm target gives 5 mm.
        var requested = fontSizePt > 0
            ? fontSizePt / PointsPerInch * MillimetersPerInch
            : AutoMeasureTextSizeMm * targetWidthMm / reference;
        var maximumWidth = Math.Max(0.01, MeasureLayoutLines(typeface, requested, rows).Max(bound => bound.Width));
        // Remeasuring at the requested size can only shrink it: a 40 mm row against a 30 mm target
        // scales by 0.75, while narrower text keeps the requested size.
        return requested * Math.Min(1.0, targetWidthMm / maximumWidth);
    }

    /// <summary>Measures the tallest visible content height among the texts.</summary>
    public static double ResolveUniformContentHeightMm(
        IEnumerable<string> texts, double textSizeMm, string fontKey)
    {
        var typeface = FontService.Get(fontKey);
        // DefaultIfEmpty keeps Max from throwing on an empty collection.
        return texts.DefaultIfEmpty(" ").Max(text =>
            MeasureVisibleContentHeightMm(typeface, textSizeMm, SplitLines(text)));
    }

    public static void Draw(
        SKCanvas canvas, string text, double xMm, double yMm, double widthMm, double heightMm,
        SKColor color, double pixelsPerMm, string fontKey, double fontSizePt, double resolvedTextSizeMm = 0)
    {
        var rows = SplitLines(text);
        // Zero or negative means no shared size, so the largest size whose padded box fits the
        // height is searched for.
        var textSizeMm = resolvedTextSizeMm > 0
            ? resolvedTextSizeMm
            : ResolveTextSizeFromHeight(heightMm, rows, fontKey);
        using var paint = new SKPaint
        {
            Typeface = FontService.Get(fontKey),
            TextSize = (float)(textSizeMm * LayoutMeasurementScale),
            IsAutohinted = false,
            HintingLevel = SKPaintHinting.NoHinting,
            IsLinearText = true,
            SubpixelText = true,
        };
        using var fill = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        var lineSpacing = (rows.Length > 1 ? textSizeMm * 0.18 : 0) * pixelsPerMm;
        var bounds = MeasureLayoutLines(paint.Typeface, textSizeMm, rows);
        var totalHeight = bounds.Sum(VisibleHeight) * pixelsPerMm + lineSpacing * (rows.Length - 1);
        var boxHeight = heightMm * pixelsPerMm;
        // Content is centred vertically; when it is taller than the box, the offset is clamped to
        // zero and the overflow runs downward.
        var top = yMm * pixelsPerMm + Math.Max(0, (boxHeight - totalHeight) / 2);
        var boxWidth = widthMm * pixelsPerMm;
        foreach (var (row, measured) in rows.Zip(bounds))
        {
            var width = measured.Width * pixelsPerMm;
            // Each row is centred on its own width, so a row wider than the box gets a negative
            // offset and spills evenly on both sides.
            var left = xMm * pixelsPerMm + (boxWidth - width) / 2;
            using var path = paint.GetTextPath(row, 0, 0);
            var visible = path.TightBounds;
            var scale = pixelsPerMm / LayoutMeasurementScale;
            canvas.Save();
            // Subtracting the outline's scaled tight left and top places the visible ink exactly
            // at left and top, not at the glyph origin.
            canvas.Translate(
                (float)(left - visible.Left * scale),
                (float)(top - visible.Top * scale));
            // The path is built at 64 times the size, and this scale brings it to pixels; Save and
            // Restore keep each row's transform from carrying into the next.
            canvas.Scale((float)scale);
            canvas.DrawPath(path, fill);
            canvas.Restore();
            // Advances by visible height plus spacing, matching the stacking used when measuring.
            top += VisibleHeight(measured) * pixelsPerMm + lineSpacing;
        }
    }
    /// <summary>
    /// Bisects over 40 steps between 0 and max(1, 4 × height), keeping the largest size that fits.
    /// Below 1.2 mm of height, the doubled 0.6 mm padding never fits, so 0 is returned.
    /// </summary>
    private static double ResolveTextSizeFromHeight(
        double heightMm, IReadOnlyList<string> lines, string fontKey)
    {
        var low = 0.0;
        var high = Math.Max(1.0, heightMm * 4.0);
        for (var i = 0; i < 40; i++)
        {
            var mid = (low + high) / 2;
            if (MeasureBoxHeight(mid, lines, fontKey) <= heightMm + 0.0001) low = mid;
            else high = mid;
        }
        return low;
    }

    private static double MeasureBoxHeight(double textSizeMm, IReadOnlyList<string> lines, string fontKey)
    {
        var contentHeight = MeasureVisibleContentHeightMm(
            FontService.Get(fontKey), textSizeMm, lines);
        var padding = Math.Max(MinimumVerticalPaddingMm, textSizeMm * 0.12);
        return contentHeight + padding * 2;
    }
    private static double MeasureVisibleContentHeightMm(
        SKTypeface typeface, double textSizeMm, IReadOnlyList<string> lines)
    {
        var bounds = MeasureLayoutLines(typeface, textSizeMm, lines);
        var spacing = (lines.Count > 1 ? textSizeMm * 0.18 : 0) * (lines.Count - 1);
        return bounds.Sum(VisibleHeight) + spacing;
    }

    /// <summary>
    /// Floors each row at 0.01 mm, so no row contributes zero or negative height.
    /// </summary>
    private static double VisibleHeight(SKRect bounds) => Math.Max(0.01, bounds.Bottom - bounds.Top);

    private static SKRect[] MeasureLayoutLines(SKTypeface typeface, double textSizeMm, IReadOnlyList<string> lines)
    {
        using var paint = new SKPaint
        {
            Typeface = typeface,
            TextSize = (float)(textSizeMm * LayoutMeasurementScale),
            IsAntialias = true,
            IsAutohinted = false,
            HintingLevel = SKPaintHinting.NoHinting,
            IsLinearText = true,
            SubpixelText = true,
        };
        return lines.Select(line =>
        {
            using var path = paint.GetTextPath(line, 0, 0);
            var bounds = path.TightBounds;
            // Glyphless rows, such as the single-space placeholder, give an empty outline, so
            // MeasureText's bounds are used instead.
            if (bounds.IsEmpty) paint.MeasureText(line, ref bounds);
            return new SKRect(
                (float)(bounds.Left / LayoutMeasurementScale), (float)(bounds.Top / LayoutMeasurementScale),
                (float)(bounds.Right / LayoutMeasurementScale), (float)(bounds.Bottom / LayoutMeasurementScale));
        }).ToArray();
    }

    private static string[] SplitLines(string text)
    {
        // CRLF and lone CR become LF, rows are trimmed and blank rows dropped; blank text yields
        // one space row, so the callers' Max calls always have an element.
        var rows = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return rows.Length == 0 ? [" "] : rows;
    }
}

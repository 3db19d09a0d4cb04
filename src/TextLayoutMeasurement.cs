/*
 * Carries measured text layout sizes in millimetres as one immutable value.
 */
namespace TorviRo;

public readonly record struct TextLayoutMeasurement(
    double WidthMm,
    double ContentWidthMm,
    double HeightMm,
    double TextSizeMm,
    double ContentHeightMm,
    double LineGapMm,
    double VerticalPaddingMm);

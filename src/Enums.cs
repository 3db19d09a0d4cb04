/*
 * Named option sets for image and number layout, content alignment, A4 or roll print formats, and
 * JPEG or TIFF export.
 */
namespace TorviRo;

public enum LayoutMode
{
    Images,
    ImagesWithNumbers,
    ImagesWithTextAndNumbers,
    Numbers,
    NumbersAboveImages,
    ImageLeftNumberRight,
    NumberRightImageLeft,
}

public enum ContentAlignmentMode
{
    Left,
    Center,
    Right,
}

public enum PrintMode
{
    A4Portrait,
    A4Landscape,
    Roll50,
    Roll48,
}

public enum ExportFormat
{
    Jpeg,
    Tiff,
}

/*
 * Persists one current task as indented JSON in a fixed file under the user's local application
 * data folder, so it can be reloaded later. Save creates the folder before writing, Load returns
 * null when no file exists, and Clear deletes the file only if it is present.
 */
using System.IO;
using System.Text.Json;

namespace TorviRo;

/// <summary>
/// Holds the task's inputs and settings; several size and colour values are kept as strings rather
/// than numbers.
/// </summary>
public sealed record StoredTask(
    List<string> ImagePaths,
    List<string> Numbers,
    LayoutMode LayoutMode,
    string ImageWidth,
    string ImageQuantity,
    string NumberWidth,
    string ColorMode,
    string RgbHex,
    string Cyan,
    string Magenta,
    string Yellow,
    string Black,
    double GapCm,
    PrintMode PrintMode,
    ContentAlignmentMode Alignment,
    bool MirrorPreview,
    double NumberVerticalSpacingCm = 0.5,
    double NumberHorizontalSpacingCm = 0.5,
    string NumberFontKey = FontService.NotoSans,
    List<string>? MiddleTexts = null,
    double NumberFontSizePt = 0,
    double PageMarginCm = 0.5);

public sealed class TaskStorage
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvavio",
        "LayoutPrinter");

    public static readonly string FilePath = Path.Combine(Folder, "current-task.json");

    public bool Exists => File.Exists(FilePath);

    public void Save(StoredTask task)
    {
        Directory.CreateDirectory(Folder);
        var json = JsonSerializer.Serialize(task, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites the whole file, so only the most recently saved task is kept.
        File.WriteAllText(FilePath, json);
    }

    public StoredTask? Load()
    {
        if (!Exists) return null;
        return JsonSerializer.Deserialize<StoredTask>(File.ReadAllText(FilePath));
    }

    public void Clear()
    {
        if (Exists) File.Delete(FilePath);
    }
}

/*
 * Round-trips a StoredTask through TaskStorage, then checks that Clear deletes the file at
 * TaskStorage.FilePath and that Load then finds nothing.
 */
using Xunit;

namespace TorviRo.Tests;

public class TaskStorageTests
{
    [Fact]
    public void SavedJobLoadsBackWithItsMiddleTextsAndClearRemovesIt()
    {
        var storage = new TaskStorage();
        var task = new StoredTask(["a.png", "b.jpg"], ["001", "002"], LayoutMode.ImagesWithTextAndNumbers, "5", "2", "3",
            "Cmyk", "#112233", "0", "100", "100", "0", 1.5, PrintMode.Roll48, ContentAlignmentMode.Right, true,
            1.7, 2, "Inter", ["第一", null], 24, 1);

        storage.Save(task);
        var loaded = storage.Load()!;

        Assert.Equal(task.MiddleTexts, loaded.MiddleTexts);
        Assert.Equal(task.ImagePaths, loaded.ImagePaths);
        Assert.Equal(task.Numbers, loaded.Numbers);
        // Record equality compares array members by reference. The lists are therefore checked
        // element by element above, then copied into the loaded record before the whole record is
        // compared.
        Assert.Equal(task, loaded with { ImagePaths = task.ImagePaths, Numbers = task.Numbers, MiddleTexts = task.MiddleTexts });
        storage.Clear();
        Assert.False(File.Exists(TaskStorage.FilePath));
        // After Clear, Load returns null rather than throwing.
        Assert.Null(storage.Load());
    }
}

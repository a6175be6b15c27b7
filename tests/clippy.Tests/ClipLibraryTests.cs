/*
 * Tests ClipLibrary's listing and total size on a temp folder holding three mp4 files of known
 * sizes and ages plus one non-clip file, and on a folder that does not exist.
 */
using clippy.Core;

namespace clippy.Tests;

public class ClipLibraryTests
{
    [Fact]
    public void ListsClipsNewestFirstWithTheirSizesAndTheFolderTotal()
    {
        string dir = TestUtil.TempDir();
        var now = DateTime.Now;
        // The ages are in minutes, which makes the expected order new, mid, old; sizes are in
        // bytes.
        foreach (var (name, size, age) in new[] { ("old.mp4", 1_500_000, 3), ("new.mp4", 2_000_000, 1), ("mid.mp4", 500_000, 2) })
        {
            string p = Path.Combine(dir, name);
            File.WriteAllBytes(p, new byte[size]);
            File.SetLastWriteTime(p, now.AddMinutes(-age));
        }
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a clip");

        var clips = ClipLibrary.ListClips(dir);

        Assert.Equal(new[] { "new.mp4", "mid.mp4", "old.mp4" }, clips.Select(c => c.FileName));
        // Sizes show in millions of bytes with one decimal: 2,000,000 gives 2.0 MB. The comma swap
        // makes the check pass where the culture's decimal separator is a comma.
        Assert.Equal(new[] { "2.0 MB", "0.5 MB", "1.5 MB" }, clips.Select(c => c.SizeText.Replace(',', '.')));
        Assert.Equal(Path.Combine(dir, "new.mp4"), clips[0].FilePath);
        // 1.5 + 2.0 + 0.5 million = 4,000,000; the txt file is not counted.
        Assert.Equal(4_000_000, ClipLibrary.TotalSize(dir));
    }

    [Fact]
    public void AFolderThatDoesNotExistListsNothing()
    {
        string missing = Path.Combine(TestUtil.TempDir(), "nope");
        Assert.Empty(ClipLibrary.ListClips(missing));
        Assert.Equal(0, ClipLibrary.TotalSize(missing));
    }
}

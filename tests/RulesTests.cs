using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class RulesTests
{
    static string TempDir() { string d = Path.Combine(Path.GetTempPath(), "o3t-" + Path.GetRandomFileName()); Directory.CreateDirectory(d); return d; }

    [Fact]
    public void NewerComparesNumbersNotText()
    {
        // Parts are compared as numbers and a leading "v" is ignored, so 1.10 is newer than 1.9.9.
        Assert.True(Updater.Newer("v1.9.0", "1.8.3"));
        Assert.True(Updater.Newer("1.10", "v1.9.9"));
        // An extra non-zero part makes a version newer. A trailing .0, as in 1.8 against 1.8.0,
        // does not.
        Assert.True(Updater.Newer("1.8.3.1", "v1.8.3"));
        Assert.False(Updater.Newer("1.8", "1.8.0"));
        Assert.False(Updater.Newer("v1.8.3", "v1.8.3"));
        Assert.False(Updater.Newer("v1.8.2", "v1.8.3"));
    }

    [Fact]
    public void PatchesTxtRecordsEachPatchOnceAndTheLastIsTheVersion()
    {
        string d = TempDir();
        // Without patches.txt, or without a folder, the version is v1.0.0.
        Assert.Equal("v1.0.0", Updater.GameVersion(d));
        Assert.Equal("v1.0.0", Updater.GameVersion(null));
        Updater.MarkInstalled(d, new[] { "2.5.0", "2.5.1" });
        // 2.5.1 is already recorded, so it is not added twice.
        Updater.MarkInstalled(d, new[] { "2.5.1", "2.6.0" });
        // Blank and whitespace-only lines are ignored.
        File.AppendAllText(Path.Combine(d, "patches.txt"), "\n  \n");
        Assert.Equal(new[] { "2.5.0", "2.5.1", "2.6.0" }, Updater.Installed(d));
        // The last recorded patch is the game version.
        Assert.Equal("2.6.0", Updater.GameVersion(d));
    }

    [Fact]
    public void APackIsUsedWhenOneFileMatchesAndMismatchesStayInRest()
    {
        var todo = new List<GameSync.Item> {
            new GameSync.Item { Path = "a.dat", Size = 1, Md5 = "m1" },
            new GameSync.Item { Path = "b.dat", Size = 1, Md5 = "m2" },
            new GameSync.Item { Path = "c.dat", Size = 1, Md5 = "m3" } };
        var one = new GameSync.Pack { Url = "1", Files = new Dictionary<string, string> { { "a.dat", "m1" }, { "b.dat", "old" }, { "x.dat", "m9" } } };
        var two = new GameSync.Pack { Url = "2", Files = new Dictionary<string, string> { { "b.dat", "older" } } };
        List<GameSync.Pack> use; List<GameSync.Item> rest;
        // Pack one is used because a.dat matches. b.dat's old hash and the unwanted x.dat do not
        // count. Pack two matches nothing and is skipped.
        GameSync.PlanPacks(todo, new List<GameSync.Pack> { one, two }, out use, out rest);
        Assert.Equal(new[] { "1" }, use.Select(p => p.Url));
        Assert.Equal(new[] { "b.dat", "c.dat" }, rest.Select(i => i.Path));
    }

    [Fact]
    public void MissingFindsAbsentWrongSizeAndCorruptFilesButLeavesKeptFiles()
    {
        string d = TempDir();
        Directory.CreateDirectory(Path.Combine(d, "data"));
        File.WriteAllText(Path.Combine(d, "data", "ok.bin"), "abc");       // md5 900150983cd24fb0d6963f7d28e17f72
        File.WriteAllText(Path.Combine(d, "data", "short.bin"), "ab");
        File.WriteAllText(Path.Combine(d, "data", "bad.bin"), "abd");
        // user.ini has other content and another size, yet it is not reported. Absent other.ini
        // is.
        File.WriteAllText(Path.Combine(d, "user.ini"), "changed by the player");
        const string abc = "900150983cd24fb0d6963f7d28e17f72";
        var m = new List<GameSync.Item> {
            new GameSync.Item { Path = "data/ok.bin", Size = 3, Md5 = abc },
            new GameSync.Item { Path = "data/short.bin", Size = 3, Md5 = abc },
            new GameSync.Item { Path = "data/bad.bin", Size = 3, Md5 = abc },
            new GameSync.Item { Path = "data/gone.bin", Size = 3, Md5 = abc },
            new GameSync.Item { Path = "user.ini", Size = 3, Md5 = abc },
            new GameSync.Item { Path = "other.ini", Size = 3, Md5 = abc } };
        // The quick check looks only at presence and size, so bad.bin with the right size passes.
        Assert.Equal(new[] { "data/short.bin", "data/gone.bin", "other.ini" },
            GameSync.Missing(d, m, false, null, () => false).Select(i => i.Path));
        // The deep check also compares hashes and adds bad.bin in its place.
        Assert.Equal(new[] { "data/short.bin", "data/bad.bin", "data/gone.bin", "other.ini" },
            GameSync.Missing(d, m, true, null, () => false).Select(i => i.Path));
        // A cancel callback that returns true makes Missing throw.
        Assert.Throws<System.Exception>(() => GameSync.Missing(d, m, false, null, () => true));
    }
}

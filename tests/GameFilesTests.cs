using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class GameFilesTests
{
    // A game folder as an install leaves it: the served tree, with the listed patches marked.
    static string Installed(StandIn s, params string[] patches)
    {
        string d = StandIn.TempDir();
        StandIn.Copy(Path.Combine(s.Data, "game"), d);
        Updater.MarkInstalled(d, patches);
        return d;
    }

    static MainForm SignedIn(StandIn s14, string gameDir = null)
    {
        // Saves the admin account, plus a game folder when one is given.
        Launcher.Settings(s14, null, "admin", "admin", gameDir == null ? "" : "game_dir=" + gameDir);
        MainForm f = Launcher.Form();
        Launcher.Call(f, "StartupCheck", false);
        // The updater exists once the startup check has read the patch list.
        Launcher.Until(() => Launcher.Field(f, "upd") != null);
        return f;
    }

    static void Install(MainForm f, string d)
    {
        Launcher.Call(f, "StartInstall", d);
        // The install sets gameDir to the chosen folder and clears syncing when it ends.
        Launcher.Until(() => !(bool)Launcher.Field(f, "syncing"));
        Assert.Equal(d, Launcher.Field(f, "gameDir"));
        // The language string file is left out of the hash check. Its content after install is
        // asserted on its own.
        foreach (GameSync.Item it in GameSync.Manifest().Where(i => !i.Path.EndsWith("LANGUAGESTRING_THA.json")))
            Assert.Equal(it.Md5, StandIn.Md5(Path.Combine(d, it.Path)));
    }

    [Fact]
    public void InstallIntoAnEmptyFolderFetchesEveryFileAndMarksEveryPatch()
    {
        using (var s14 = new StandIn("data14"))
        {
            string d = StandIn.TempDir();
            Install(SignedIn(s14), d);
            // A fresh install marks every listed patch as installed, which here is only 2.5.0.
            Assert.Equal(new[] { "2.5.0" }, Updater.Installed(d));
            Assert.Equal("{\"STR_HELLO\": \"Xin chào\"}", File.ReadAllText(Path.Combine(d, "data/ui/external/LANGUAGESTRING_THA.json")).Trim());
            // The done stage has to reach the server, which records it in reports.log.
            Assert.Contains("\"stage\": \"done\"", File.ReadAllText(Path.Combine(s14.Data, "reports.log")));
        }
    }

    static void Zip(string file, Dictionary<string, string> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (ZipArchive z = ZipFile.Open(file, ZipArchiveMode.Create))
            foreach (var e in entries)
                using (var w = new StreamWriter(z.CreateEntry(e.Key).Open())) w.Write(e.Value);
    }

    [Fact]
    public void ManyMissingFilesComeThroughPacksAndTheRestOneByOne()
    {
        Action<string> many = data =>
        {
            var pack = new Dictionary<string, string>();
            // All 2000 files are in the pack, but f1500 carries older content there. Its hash
            // mismatches, so it must be fetched alone.
            for (int i = 0; i < 2000; i++)
            {
                string p = "data/many/f" + i.ToString("0000") + ".txt";
                Directory.CreateDirectory(Path.Combine(data, "game/data/many"));
                File.WriteAllText(Path.Combine(data, "game", p), "file " + i);
                pack[p] = i == 1500 ? "an older file" : "file " + i;
            }
            Zip(Path.Combine(data, "packs/many.zip"), pack);
        };
        using (var s14 = new StandIn("data14", "--pack-files 0", many))
        {
            string d = StandIn.TempDir();
            Install(SignedIn(s14), d);
            // The pack is served as packs/0.zip, and f1500 alone is fetched by itself. f1499, like
            // the others, came from the pack.
            Assert.Contains("GET /files/packs/0.zip", s14.Log);
            Assert.Contains("GET /files/game/data/many/f1500.txt", s14.Log);
            Assert.DoesNotContain("GET /files/game/data/many/f1499.txt", s14.Log);
        }
    }

    [Fact]
    public void PackEntriesAreExtractedOnlyWhenTheirMd5MatchesAndInsideTheGameFolder()
    {
        Action<string> pack = data => Zip(Path.Combine(data, "packs/x.zip"),
            new Dictionary<string, string> { { "a.txt", "A" }, { "b.txt", "old B" }, { "../evil.txt", "E" } });
        using (var s = new StandIn("data11", "--pack-files 0", pack))
        {
            GameSync.Base = s.Files;
            GameSync.Pack pk = GameSync.Packs().Single();
            Func<string, string> md5 = t => { string f = Path.GetTempFileName(); File.WriteAllText(f, t); return StandIn.Md5(f); };
            var todo = new List<GameSync.Item> {
                new GameSync.Item { Path = "a.txt", Size = 1, Md5 = md5("A") },
                new GameSync.Item { Path = "b.txt", Size = 5, Md5 = md5("new B") },
                new GameSync.Item { Path = "../evil.txt", Size = 1, Md5 = md5("E") } };
            // The game folder sits inside root, so an entry escaping by "../" would land in root
            // and be caught below.
            string root = StandIn.TempDir(), d = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
            var left = GameSync.FetchPacks(d, todo, new List<GameSync.Pack> { pk }, (g, i, n) => { }, () => false);
            // b.txt stays because the pack holds an older b. evil.txt stays although its hash
            // matches, because it lies outside the folder.
            Assert.Equal(new[] { "b.txt", "../evil.txt" }, left.Select(i => i.Path));
            Assert.Equal("A", File.ReadAllText(Path.Combine(d, "a.txt")));
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
            // The temporary pack file is removed after extraction.
            Assert.False(File.Exists(Path.Combine(d, "_o3pack.tmp")));
        }
    }

    [Fact]
    public void AHalfDownloadedPartIsResumedWithARangeRequest()
    {
        using (var s14 = new StandIn("data14"))
        {
            GameSync.Base = s14.Files;
            GameSync.Item it = GameSync.Manifest().First(i => i.Path == "data/teams.dat");
            string d = StandIn.TempDir(), file = Path.Combine(d, "data", "teams.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A .part file holding the first 40000 bytes stands for a broken-off download. The
            // fetch must continue it, so the server answers 206.
            File.WriteAllBytes(file + ".part", File.ReadAllBytes(Path.Combine(s14.Data, "game", "data", "teams.dat")).Take(40000).ToArray());
            GameSync.Fetch(d, new List<GameSync.Item> { it }, (g, n) => { }, () => false);
            Assert.Equal(it.Md5, StandIn.Md5(file));
            // A finished download leaves no .part file behind.
            Assert.False(File.Exists(file + ".part"));
            Assert.Contains("\"GET /files/game/data/teams.dat HTTP/1.1\" 206", s14.Log);
        }
    }

    [Fact]
    public void PatchesInstallInOrderAndABadHashMarksNothing()
    {
        Action<string> second = data =>
        {
            Directory.CreateDirectory(Path.Combine(data, "patches/2.6.0/data"));
            File.WriteAllText(Path.Combine(data, "patches/2.6.0/data/teams.dat"), "season two");
            // The served game tree gets the patched content too, so both sources agree.
            File.WriteAllText(Path.Combine(data, "game/data/teams.dat"), "season two");
        };
        using (var s14 = new StandIn("data14", "", second))
        {
            string d = Installed(s14);
            // The local file is reset to its pre-patch content.
            File.WriteAllText(Path.Combine(d, "data/teams.dat"), "season one");
            MainForm f = SignedIn(s14, d);
            var upd = (Updater)Launcher.Field(f, "upd");
            // Installed(s14) marks no patch, so both are pending, in order.
            Assert.Equal(new[] { "2.5.0", "2.6.0" }, upd.Pending.Select(Updater.Id));
            // A wrong hash on the first patch must stop the run before any patch is marked and
            // remove the downloaded archive. The second sign-in reloads the list with the right
            // hashes.
            upd.Pending[0]["sha256"] = "0000";
            Launcher.Call(f, "InstallPatches");
            Launcher.Until(() => !(bool)Launcher.Field(f, "syncing"));
            Assert.Empty(Updater.Installed(d));
            Assert.False(File.Exists(Path.Combine(d, "_update.zip")));

            f = SignedIn(s14, d);
            Launcher.Call(f, "InstallPatches");
            Launcher.Until(() => !(bool)Launcher.Field(f, "syncing"));
            Assert.Equal(new[] { "2.5.0", "2.6.0" }, Updater.Installed(d));
            Assert.Equal("season two", File.ReadAllText(Path.Combine(d, "data/teams.dat")));
        }
    }

    [Fact]
    public void DeepCheckFindsACorruptedFileAndTheFetchRepairsIt()
    {
        using (var s14 = new StandIn("data14"))
        {
            string d = Installed(s14, "2.5.0"), file = Path.Combine(d, "data", "teams.dat");
            // Flips one byte at offset 100 and keeps the size, so only the deep check can find it.
            byte[] b = File.ReadAllBytes(file); b[100] ^= 0xff; File.WriteAllBytes(file, b);
            MainForm f = SignedIn(s14, d);
            Launcher.Call(f, "RefreshGameAsync", true);
            Launcher.Until(() => Launcher.Field(f, "pending") != null && !(bool)Launcher.Field(f, "checking"));
            Assert.Equal(new[] { "data/teams.dat" }, ((List<GameSync.Item>)Launcher.Field(f, "pending")).Select(i => i.Path));
            // The big button names the number of files to repair.
            Assert.StartsWith("Sửa 1 file", ((PillButton)Launcher.Field(f, "bigBtn")).Text);
            Launcher.Call(f, "GameAction");
            Launcher.Until(() => !(bool)Launcher.Field(f, "syncing"));
            Assert.Equal(StandIn.Md5(Path.Combine(s14.Data, "game", "data", "teams.dat")), StandIn.Md5(file));
        }
    }

    [Fact]
    public void PlayStartsTheGameWithItsArgumentsAndThePadGetsItsNameBackWhenItEnds()
    {
        const string pad = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\VID_1234&PID_5678";
        // O3_TEST_PAD names the pad the launcher treats as plugged in.
        Environment.SetEnvironmentVariable("O3_TEST_PAD", "VID_1234&PID_5678");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(pad)) k.SetValue("OEMName", "My Pad");
        try
        {
            using (var s14 = new StandIn("data14"))
            {
                string d = Installed(s14, "2.5.0");
                MainForm f = SignedIn(s14, d);
                Launcher.Call(f, "Login", Path.Combine(d, "fifazf.exe"));
                Assert.True((bool)Launcher.Field(f, "running"));
                // While the game runs, the pad carries the XBOX 360 name.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(pad)) Assert.Equal("Controller (XBOX 360 For Windows)", k.GetValue("OEMName"));
                // The game here writes the arguments it got to fifazf-args.txt.
                Launcher.Until(() => File.Exists(Path.Combine(d, "fifazf-args.txt")));
                string args = File.ReadAllText(Path.Combine(d, "fifazf-args.txt"));
                foreach (string a in new[] { "pid ", "gameserver " + s14.Addr, "token ", "maxwidth ", "maxheight " }) Assert.Contains(a, args);
                Launcher.Until(() => !(bool)Launcher.Field(f, "running"));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(pad))
                {
                    // After the game ends, the original name is back and the O3OrigOEMName backup
                    // value is gone.
                    Assert.Equal("My Pad", k.GetValue("OEMName"));
                    Assert.Null(k.GetValue("O3OrigOEMName"));
                }
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("O3_TEST_PAD", null);
            // Cleaned up even when the test fails, so later tests see no pad.
            Registry.CurrentUser.DeleteSubKeyTree(pad, false);
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using Xunit;

public class SwitchTests
{
    [Fact]
    public void SnapshotsWriteAPngOfTheFormsSize()
    {
        string dir = StandIn.TempDir(), game = Path.Combine(dir, "game.png"), notices = Path.Combine(dir, "notices.png");
        Launcher.Main("--snapshot", "game", game);
        Launcher.Main("--snapshot", "notices", notices, "3|18/11|quan trọng|Xác thực email|Trước 21/11|");
        // The game snapshot must be exactly 1024×656. For the notices snapshot only the width of
        // 460 is checked.
        using (var img = Image.FromFile(game)) Assert.Equal(new Size(1024, 656), img.Size);
        using (var img = Image.FromFile(notices)) Assert.Equal(460, img.Width);
    }

    [Fact]
    public void PackAndFetchChecksReachTheStandInFromTheHomeSetting()
    {
        using (var s14 = new StandIn("data14"))
        {
            Launcher.Settings(s14);
            GameSync.Base = Engine.BaseUrl.Files;
            string dir = StandIn.TempDir();
            Launcher.Main("--packtest", dir, "5");
            string packs = File.ReadAllText(Path.Combine(dir, "packtest.txt"));
            Assert.DoesNotContain("ERROR", packs);
            Assert.Contains("files ok 7, bad 0; still missing 0", packs);
            Launcher.Main("--fetchtest", dir, "data/teams.dat");
            string fetch = File.ReadAllText(Path.Combine(dir, "fetchtest.txt"));
            Assert.DoesNotContain("ERROR", fetch);
            // The fetch must resume at byte 51200 and end with 102400 bytes counted.
            Assert.Contains("resumed from 51200: counted 102400 bytes", fetch);
            Launcher.Main("--fetchprogress", dir, "data/ui/external/LANGUAGESTRING_THA.json");
            Assert.Contains("done 0 MB", File.ReadAllText(Path.Combine(dir, "fetchprogress.txt")));
        }
    }

    [Fact]
    public void PadReportListsTheTestPadAsWouldBeRenamed()
    {
        string dir = StandIn.TempDir();
        File.Copy(Path.Combine(StandIn.Root, "stubs", "data14", "game", "buttonDataXenon.ini"), Path.Combine(dir, "buttonDataXenon.ini"));
        // The variable is cleared in finally, so later tests in this serialized run do not see the
        // test pad.
        Environment.SetEnvironmentVariable("O3_TEST_PAD", "VID_4321&PID_8765");
        try { Launcher.Main("--pads", dir); }
        finally { Environment.SetEnvironmentVariable("O3_TEST_PAD", null); }
        string report = File.ReadAllText(Path.Combine(dir, "pads.txt"));
        Assert.Contains("(Xbox 360 name listed)", report);
        Assert.Contains("VID_4321&PID_8765  user OEMName \"\"  machine OEMName \"\"  -> would be renamed", report);
    }
}

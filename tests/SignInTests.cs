using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

public class SignInTests
{
    /// <summary>
    /// The report holds key=value lines. This returns the value of the first line with that key.
    /// </summary>
    static string Line(string report, string key) { return report.Split('\n').First(l => l.StartsWith(key + "=")).Substring(key.Length + 1); }

    [Fact]
    public void SignInShowsTheServersReasonOrReachesTheGamePage()
    {
        using (var s14 = new StandIn("data14"))
        {
            Launcher.Settings(s14, null, "admin", "wrong");
            string bad = Launcher.SelfTest();
            Assert.Equal("False", Line(bad, "inGame"));
            // A refused sign-in shows the server's reason and stays off the game page.
            Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", Line(bad, "status"));

            Launcher.Settings(s14, null, "admin", "admin");
            string good = Launcher.SelfTest();
            Assert.Equal("True", Line(good, "inGame"));
            Assert.Equal("Quà tân thủ 500 triệu EP cho 1000 HLV đầu tiên", Line(good, "news0"));
            Assert.Equal("Cài đặt Engine14 enabled=True", Line(good, "big"));
        }
    }

    [Fact]
    public void SelfTestWithAnAddressVerifiesTheEmailAtSignIn()
    {
        using (var s14 = new StandIn("data14"))
        {
            Launcher.Settings(s14, null, "admin", "admin");
            // Passing an address makes the self-test fill and submit the email form during
            // sign-in.
            Assert.Equal("True", Line(Launcher.SelfTest("admin@example.org"), "inGame"));
            string acc = File.ReadAllText(Path.Combine(s14.Data, "accounts.json"));
            Assert.Contains("\"email\": \"admin@example.org\"", acc);
            Assert.Contains("\"verified\": true", acc);
        }
    }

    [Fact]
    public void StatusPillCountsAccountsAndRefusesSignupAtCapacity()
    {
        // The sample data holds one account, so a cap of 1 is already full.
        using (var open = new StandIn("data14", "--cap 5"))
        using (var full = new StandIn("data14", "--cap 1"))
        {
            Launcher.Settings(open);
            MainForm f = Launcher.Form();
            Launcher.Call(f, "CheckServerAsync");
            // The pill leaves its connecting text once the check ends, either way.
            Launcher.Until(() => (string)Launcher.Field(f, "pill") != "Đang kết nối…");
            Assert.Equal("Online · 1/5 HLV", Launcher.Field(f, "pill"));
            Assert.Null(Launcher.Field(f, "signupFull"));

            Launcher.Settings(full);
            f = Launcher.Form();
            Launcher.Call(f, "CheckServerAsync");
            Launcher.Until(() => (string)Launcher.Field(f, "pill") != "Đang kết nối…");
            Assert.Equal("Online · 1/1 HLV", Launcher.Field(f, "pill"));
            Assert.Contains("Tạm ngừng đăng ký", (string)Launcher.Field(f, "signupFull"));
        }
        // Stopped before use, so its address refuses connections.
        var stopped = new StandIn("data11");
        stopped.Dispose();
        Launcher.Settings(stopped);
        MainForm gone = Launcher.Form();
        Launcher.Call(gone, "CheckServerAsync");
        Launcher.Until(() => (string)Launcher.Field(gone, "pill") != "Đang kết nối…");
        Assert.Equal("Không kết nối được máy chủ", Launcher.Field(gone, "pill"));
    }

    static void Submit(Form dialog, params string[] values)
    {
        // Fields are sorted top to bottom, the order they were added in, and values fill the first
        // ones.
        var fields = dialog.Controls.OfType<Field>().OrderBy(c => c.Top).ToList();
        for (int i = 0; i < values.Length; i++) fields[i].Box.Text = values[i];
        Launcher.Call(dialog, "Submit");
    }

    /// <summary>
    /// Reads the dialog's private error label.
    /// </summary>
    static string Error(Form dialog) { return ((Label)Launcher.Field(dialog, "err")).Text; }

    [Fact]
    public void RegisterRefusesEmptyMismatchedAndTakenNamesThenCreatesTheAccount()
    {
        using (var s14 = new StandIn("data14"))
        {
            Launcher.Settings(s14);
            MainForm main = Launcher.Form();
            var reg = new RegisterForm(main);
            // An empty password is refused before the server is asked.
            Submit(reg, "minh", "", "");
            Assert.Equal("Nhập tên đăng nhập và mật khẩu.", Error(reg));
            Submit(reg, "minh", "bong123", "bong124");
            Assert.Equal("Mật khẩu nhập lại không khớp.", Error(reg));
            Submit(reg, "admin", "bong123", "bong123");
            // admin exists in the sample data, so the server's own reason is shown.
            Assert.Equal("Tên đăng nhập đã có người dùng.", Error(reg));
            Submit(reg, "minh", "bong123", "bong123");
            Assert.Equal(DialogResult.OK, reg.DialogResult);
            Assert.StartsWith("Đã tạo tài khoản minh", ((Label)Launcher.Field(main, "status")).Text);
            // The new account can sign in at once.
            Assert.True(Api.Ok(Api.Call("/launcher/login", new System.Collections.Generic.Dictionary<string, object> {
                { "username", "minh" }, { "password", "bong123" }, { "launcher", "v1.8.3" }, { "game", "2.5.0" } })));
        }
    }

    [Fact]
    public void PasswordChangeNeedsTheCurrentPasswordAndThenSignsInWithTheNewOne()
    {
        using (var s14 = new StandIn("data14"))
        {
            Launcher.Settings(s14);
            var pw = new PasswordForm(Launcher.Form());
            Submit(pw, "admin", "nope", "moi456", "moi456");
            // A wrong current password gives the server's reason.
            Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", Error(pw));
            Submit(pw, "admin", "admin", "moi456", "moi456");
            Assert.Equal(DialogResult.OK, pw.DialogResult);
            Launcher.Settings(s14, null, "admin", "moi456");
            Assert.Equal("True", Line(Launcher.SelfTest(), "inGame"));
        }
    }

    [Fact]
    public void BellCountsUnreadNoticesAndOpeningThePanelReadsThemAll()
    {
        using (var s14 = new StandIn("data14"))
        {
            // One notice is marked as seen. With three fetched, the bell shows two.
            Launcher.Settings(s14, null, null, null, "notices_seen=1");
            MainForm f = Launcher.Form();
            var bell = (BellChip)Launcher.Field(f, "bell");
            Launcher.Call(f, "FetchNewsAsync");
            Launcher.Until(() => ((System.Collections.IList)Launcher.Field(f, "notices")).Count == 3);
            Assert.Equal(2, bell.Count);
            Launcher.Call(f, "ShowNotices");
            Assert.Equal(0, bell.Count);
            // Opening the panel saves the number seen.
            Assert.Equal("3", new Settings(Launcher.Ini).Get("notices_seen", ""));
        }
    }

    [Fact]
    public void ANewerLauncherInTheListIsOfferedAndAnOlderOneIsNot()
    {
        string exe = typeof(Program).Assembly.Location;
        using (var newer = new StandIn("data14", "", d => Install(d, "v1.9.0", exe)))
        using (var older = new StandIn("data14", "", d => Install(d, "v1.8.2", exe)))
        {
            var u = new Updater(StandIn.TempDir(), null, newer.Files + "update.json", (a, b) => { }) { AutoLauncher = false };
            // With AutoLauncher off, the newer launcher is only recorded in NewLauncher and Run
            // returns false.
            Assert.False(u.Run());
            Assert.Equal("v1.9.0", u.NewLauncher);
            u = new Updater(StandIn.TempDir(), null, older.Files + "update.json", (a, b) => { }) { AutoLauncher = false };
            u.Run();
            Assert.Null(u.NewLauncher);
            // The patch list is read even when no launcher is offered.
            Assert.Equal(new[] { "2.5.0" }, u.All.Select(Updater.Id));
        }
    }

    static void Install(string data, string version, string exe)
    {
        Directory.CreateDirectory(Path.Combine(data, "launcher", version));
        File.Copy(exe, Path.Combine(data, "launcher", version, "O3Memories.exe"));
    }
}

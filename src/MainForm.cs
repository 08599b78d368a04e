/*
 * Runs a borderless launcher window with two views, a login page and a game page, and drives
 * installing, updating, repairing and starting one of two game engines. Network and disk jobs run
 * on background threads and report back through Ui, which posts to the UI thread unless the form
 * is closing. The flags syncing, checking and running, with busy, progress and speed, are the
 * shared state that UpdateGameUi turns into button text, colours and status. Signing in checks the
 * update list before posting credentials, and EnterGame then swaps the visible control sets. The
 * game page works in a fixed order: launcher update first, then listed game updates, then a file
 * check, then play. Choose swaps each engine's folder and pending work in and out of the Engine
 * objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// O3 Memories launcher. Two views in one borderless window: login, then the
// game page. Signing in also verifies the game files and patches them.
class MainForm : Form
{
    /// <summary>
    /// Read from settings on every access, so a "home" entry replaces the default; NewsUrl,
    /// ManifestUrl, the Engine14 file base and the ranking request all build on this value.
    /// </summary>
    string HomeUrl => ini.Get("home", "https://portal.example");
    const string ForumUrl = "https://t.me/+PLACEHOLDER_INVITE";
    string NewsUrl => HomeUrl + "/files/news.json";
    /// <summary>
    /// W and H are the client size; the top buttons, the version label and both paint routines
    /// position themselves from them.
    /// </summary>
    const int W = 1024, H = 656, PanelX = 664;

    // Login page
    const int X = 692, Gm = 12, DetailW = 346, Gap = 16, ListW = 320, PanelH = 632;
    // Game page: cover art and news on the left, account and games on the right.
    const int SideX = 724, BarY = 571, HeroH = 268;
    /// <summary>
    /// Shown when an update or file fetch is refused because GameRunning found the game process
    /// still alive.
    /// </summary>
    const string CloseGameFirst = "Game đang mở: tắt game (fifazf) trước rồi bấm Cập nhật lại.";

    /// <summary>
    /// Taken from AppDomain.BaseDirectory, which ends in a separator; callers trim it with
    /// TrimEnd('\\') before storing it or using it as a working directory.
    /// </summary>
    readonly string dir;                         // launcher folder
    readonly Settings ini;
    /// <summary>
    /// The engine whose folder, file base, API and title drive the game page; only Choose reassigns
    /// it, after saving the current engine's state.
    /// </summary>
    Engine cur;
    /// <summary>
    /// Stays false until CheckEngine11Async logs in against the Engine11 server; while false,
    /// Engine11 shows as coming soon, its big button is disabled and Say stores its messages
    /// without showing them.
    /// </summary>
    bool e11Allowed;
    readonly string serverAddr;
    /// <summary>
    /// True for the fixed-data rendering mode: no network threads start, the desktop shortcut is
    /// skipped and FindGameDir does not search for an install.
    /// </summary>
    readonly bool snapshot;

    // Login page controls
    Field user, pass;
    CheckRow remember;
    PillButton loginBtn;
    Label status;
    Label langBtn;
    readonly List<Control> loginView = new List<Control>();
    /// <summary>
    /// Set from the click until the worker's reply reaches the UI thread, so a second Enter or
    /// click cannot start a parallel login.
    /// </summary>
    bool loggingIn;

    // Game page controls
    readonly List<Control> gameView = new List<Control>();
    /// <summary>
    /// Engine tiles on the game page; Choose toggles their Selected state and UpdateGameUi writes
    /// each one's status line.
    /// </summary>
    GameItem g11, g14;
    Label nameLbl, onlineLbl, msgLbl, stateLbl, detailLbl;
    readonly NewsCard[] cards = new NewsCard[4];
    PillButton bigBtn, homeBtn, forumBtn, folderBtn;

    // Game page state
    bool inGame;
    float progress = -1;                        // -1 = hide bar
    string speed = "";

    /// <summary>
    /// selected holds "11" or "14" and starts on Engine14; ikey comes from the login reply and goes
    /// into every InstallReport; loginPw is kept in memory for the email form and wiped on logout.
    /// </summary>
    string selected = "14", account = "", ikey = "", mailAddr = "", loginPw = "";
    /// <summary>
    /// mailKnown is false until the login reply carries an email field, which keeps the badge
    /// hidden; mailOk starts true so nothing looks unverified before the server says so.
    /// </summary>
    bool mailKnown, mailOk = true;
    MailBadge badge;
    readonly ToolTip badgeTip = new ToolTip();
    /// <summary>
    /// Called after any change to the name, the email state or the login state, so the badge always
    /// sits right after the visible name text.
    /// </summary>
    void PlaceBadge()
    {
        // Name, then the mail badge right after it.
        int room = 1010 - badge.Width - 6 - 808;
        nameLbl.AutoSize = true;
        int nameW = nameLbl.PreferredWidth;
        if (nameW > room)
        {
            nameLbl.AutoSize = false;
            nameLbl.AutoEllipsis = true;
            nameLbl.Size = new Size(room, nameLbl.PreferredHeight);
            nameW = room;
        }
        badge.Ok = mailOk;
        // The badge shows only on the game page and only once the server has reported an email
        // state.
        badge.Visible = inGame && mailKnown;
        badge.Location = new Point(nameLbl.Left + nameW + 4, nameLbl.Top + (nameLbl.PreferredHeight - badge.Height) / 2 + 1);
        badgeTip.SetToolTip(badge, mailOk ? "Email đã xác thực" : "Chưa xác thực email: bấm để xác thực");
        badge.Invalidate();
    }
    string gameDir;                              // set by FindGameDir
    string ManifestUrl => ini.Get("update", HomeUrl + "/files/update.json");
    /// <summary>
    /// syncing covers downloads and patch installs, checking covers update-list fetches, file scans
    /// and the play-time login, and running lasts while the game process is alive; any of them
    /// blocks GameAction and switching engines.
    /// </summary>
    bool syncing, checking, running;
    /// <summary>
    /// When set, it replaces the big button's default busy text; Progress writes percentage text
    /// here, and each job sets it back to null when it finishes.
    /// </summary>
    string busy;                                  // short status for the buttons
    /// <summary>
    /// Volatile because worker threads read them: closing through Ui and Stop, cancelReq through
    /// the Stop callback passed into GameSync.
    /// </summary>
    volatile bool closing, cancelReq;
    bool Stop() => closing || cancelReq;          // worker loops poll this
    List<GameSync.Item> pending;                 // files to fix/install, for the Fix button
    bool pendingDeep;                             // pending came from a content scan
    string pendingInstall;                        // chosen-but-not-finished install dir
    Updater upd;                                   // loaded update list
    string lang;
    /// <summary>
    /// Written by the server-status thread and read on the UI thread by the register link, which
    /// shows this text instead of opening the sign-up form.
    /// </summary>
    volatile string signupFull;                   // set when the server is at capacity

    // Connection pill in the cover art corner.
    string pill = "Đang kết nối…", players = "";
    Color pillDot = Theme.Label;
    /// <summary>
    /// Each entry is title, date, url, tag, body; FillNews also takes shorter arrays and treats
    /// missing tag and body as empty.
    /// </summary>
    List<string[]> news = new List<string[]>();   // from the website, newest first
    /// <summary>
    /// Each entry is id, date, tag, title, body, url, sorted by numeric id, highest first, in
    /// SetNotices.
    /// </summary>
    List<string[]> notices = new List<string[]>();
    BellChip bell;
    /// <summary>
    /// Set from the news file's banner object as title, time, url; the cover shows the first two as
    /// heading and subline.
    /// </summary>
    string[] bannerInfo;                          // title and line for the cover

    // Cover art.
    Image photo;
    /// <summary>
    /// Fill colour of the right-hand column; game-page controls placed there use it as their
    /// BackColor so they blend with the painted panel.
    /// </summary>
    static readonly Color Side = Color.FromArgb(6, 15, 10);
    static readonly Color SideLine = Color.FromArgb(26, 34, 29);

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    // Sets a text box's cue banner.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

    /// <summary>
    /// Setting overrides are applied to the static Engine objects before cur is chosen, and cur
    /// must be set before FindGameDir, because IsGame checks folders against cur. Both control sets
    /// are built up front; the game page controls stay hidden until EnterGame.
    /// </summary>
    public MainForm(bool snapshot)
    {
        this.snapshot = snapshot;
        dir = AppDomain.CurrentDomain.BaseDirectory;
        ini = new Settings(Program.SettingsFile(dir));
        string server = ini.Get("server", ""), server11 = ini.Get("server11", "");
        // A "server" entry points Engine14's game address, its API and Api.Base at that host over
        // https.
        if (server != "") { Engine.E14.GameAddr = server; Engine.E14.Api = Api.Base = "https://" + server; }
        // A "server11" entry moves Engine11's game address, API and file base to that host.
        if (server11 != "") { Engine.E11.GameAddr = server11; Engine.E11.Api = "https://" + server11; Engine.E11.Files = "https://" + server11 + "/files/"; }
        // A "home" entry also moves Engine14's file downloads under the home site's files folder.
        if (ini.Get("home", "") != "") Engine.E14.Files = HomeUrl + "/files/";
        cur = Engine.E14;
        serverAddr = Engine.E14.GameAddr;
        // GameSync downloads from this base; Choose switches it when the other engine is selected.
        GameSync.Base = Engine.E14.Files;
        lang = ini.Get("lang", "vi");
        // If the resource is missing the photo stays null and both paint routines skip the
        // picture, leaving only gradients over the plain background.
        try { photo = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("bg.jpg")); } catch { }
        Text = "O3 Memories Community";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(W, H);
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        ForeColor = Theme.Fg;
        Font = Theme.F(400, 14);
        try
        {
            // Falls back to the executable's own icon when the embedded icon resource is absent.
            using (Stream ic = Assembly.GetExecutingAssembly().GetManifestResourceStream("o3.ico"))
                Icon = ic != null ? new Icon(ic) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { }
        MouseDown += Drag;
        BuildLogin();
        BuildGameView();
        gameDir = FindGameDir();
        string e11 = ini.Get(Engine.E11.IniKey, "");
        // A stored Engine11 folder counts only if it still passes Engine11's IsGame check;
        // otherwise Engine11 is treated as not installed.
        Engine.E11.GameDir = Engine.E11.IsGame(e11) ? e11 : null;
        if (!snapshot && IsGame(dir)) EnsureDesktopShortcut();   // setup does not run from a game folder
        // Setting closing makes Ui drop posts from threads that finish after the window starts
        // closing.
        FormClosing += (s, e) => closing = true;   // server message flow sees it
        if (!snapshot)
        {
            Shown += (s, e) =>
            {
                // A SelfTest path means a scripted run, which replaces the normal startup checks
                // with RunSelfTest.
                if (SelfTest != null) { RunSelfTest(); return; }
                CheckServerAsync();
                StartupCheck();
                (user.Box.Text == "" ? user.Box : pass.Box).Focus();
            };
        }
        else { pill = "Online · 798/800 HLV"; pillDot = Theme.Green; players = "798"; }
    }

    /// <summary>
    /// Every control goes through Add, so it also lands in loginView and EnterGame and Logout can
    /// hide or show the whole page in one loop.
    /// </summary>
    void BuildLogin()
    {
        // Three 44 px buttons packed against a 10 px right margin: language at W-142, minimise at
        // W-98 and close at W-54, each 10 px from the top.
        langBtn = TopButton(lang.ToUpper(), new Point(W - 10 - 44 * 3, 10), 44);
        langBtn.Font = Theme.F(700, 13);
        // Cycles vi, en, th and back to vi; only the in-memory value changes here, and it is saved
        // on a successful login or from the gear menu.
        langBtn.Click += (s, e) => { lang = lang == "vi" ? "en" : lang == "en" ? "th" : "vi"; langBtn.Text = lang.ToUpper(); };

        Label min = TopButton("─", new Point(W - 10 - 44 * 2, 10), 44);
        min.Click += (s, e) => WindowState = FormWindowState.Minimized;
        Label close = TopButton("✕", new Point(W - 10 - 44, 10), 44);
        close.Click += (s, e) => Close();

        Add(new Label
        {
            Text = "Đăng nhập", Font = Theme.F(700, 26), ForeColor = Theme.Fg,
            AutoSize = false, Size = new Size(296, 40), Location = new Point(X - 2, 137),
            BackColor = Color.Transparent,
        });
        Add(new Label
        {
            Text = "Dùng tài khoản O3 Memories Community của bạn",
            Font = Theme.F(400, 14), ForeColor = Theme.Muted,
            Location = new Point(X - 1, 180), Size = new Size(290, 44),
            BackColor = Color.Transparent,
        });

        user = new Field("Tên đăng nhập") { Location = new Point(X, 233) };
        user.Box.Text = ini.Get("username", "");
        pass = new Field("Mật khẩu", true) { Location = new Point(X, 311) };
        // The stored password is DPAPI-protected; if it cannot be decrypted, Unprotect returns ""
        // and the field starts empty.
        pass.Box.Text = Unprotect(ini.Get("password", ""));
        Add(user);
        Add(pass);
        // Placeholder only while empty: the native cue paints nothing when
        // there is text.
        Cue(user.Box, "Nhập tên đăng nhập");
        Cue(pass.Box, "Nhập mật khẩu");
        // Starts checked on a first run (no saved username) or when a password was saved; a user
        // who earlier logged in without remembering sees it unchecked.
        remember = new CheckRow("Ghi nhớ mật khẩu")
        {
            Checked = ini.Get("password", "") != "" || ini.Get("username", "") == "",
            Location = new Point(X, 390),
        };
        Label forgot = Link("Quên mật khẩu?", new Point(0, 397));
        // 284 is the width of the login column, the same as the login button, so the link's right
        // edge lines up with the button's.
        forgot.Left = X + 284 - forgot.PreferredWidth;                    // right edge
        // The checkbox row is narrowed so its clickable area stops 8 px before the link instead of
        // running under it.
        remember.Width = Math.Min(remember.Width, forgot.Left - X - 8);   // keep a gap
        forgot.BringToFront();
        forgot.Click += (s, e) => UpdateDialog.Ask(this, "Quên mật khẩu",
            "Tính năng lấy lại mật khẩu qua email sắp ra mắt. Trong lúc chờ, nhắn quản trị viên trong nhóm cộng đồng để được hỗ trợ.", "Đã hiểu");
        Add(remember);

        loginBtn = new PillButton("Đăng nhập")
        {
            Location = new Point(X, 432), Size = new Size(284, 54), Font = Theme.F(700, 17),
        };
        loginBtn.Click += (s, e) => DoLogin();
        Add(loginBtn);

        // Enter submits from either field.
        user.Box.KeyDown += OnEnterKey;
        pass.Box.KeyDown += OnEnterKey;

        status = new Label
        {
            Text = "●  Nhấn Đăng nhập để vào game",
            ForeColor = Theme.Dim, Location = new Point(X, 496),
            Size = new Size(284, 60), TextAlign = ContentAlignment.TopCenter,
            BackColor = Color.Transparent, Font = Theme.F(400, 13),
        };
        Add(status);

        Label reg = Link("Đăng ký", new Point(X, 612));
        // While CheckServerAsync reports the server at capacity, the link shows that message
        // instead of opening registration.
        reg.Click += (s, e) => { if (signupFull != null) UpdateDialog.Ask(this, "Tạm ngừng đăng ký", signupFull, "Đã hiểu"); else new RegisterForm(this).ShowDialog(this); };
        Add(new Label { Text = "·", ForeColor = Theme.Faint, AutoSize = true,
                        Location = new Point(X + 54, 612), BackColor = Color.Transparent, Font = Theme.F(400, 13) });
        Label pwd = Link("Đổi mật khẩu", new Point(X + 66, 612));
        pwd.Click += (s, e) => new PasswordForm(this).ShowDialog(this);

        // Version near the bottom right, with a separate refresh check next to it.
        Label ver = new Label
        {
            Text = "v1.8.3", ForeColor = Theme.Faint, AutoSize = true,
            BackColor = Color.Transparent, Font = Theme.F(400, 12),
        };
        // Right-aligned 48 px from the window edge, leaving room for the refresh button placed to
        // its left.
        ver.Location = new Point(W - 48 - ver.PreferredWidth, 613);
        Add(ver);
        IconButton reload = new IconButton(Glyph.Refresh, Theme.Bg)
        {
            Location = new Point(ver.Left - 4 - 36, 603), Size = new Size(36, 36),
        };
        // A manual check reports success or failure in the status line; the automatic startup
        // check stays silent on failure.
        reload.Click += (s, e) => StartupCheck(manual: true);
        Add(reload);
        new ToolTip().SetToolTip(reload, "Kiểm tra cập nhật launcher");
    }

    /// <summary>
    /// Adds c to the form and to loginView, the list EnterGame hides and Logout shows again.
    /// </summary>
    void Add(Control c) { Controls.Add(c); loginView.Add(c); }

    // Native cue banner, set once the handle exists.
    static void Cue(TextBox t, string text) =>
        t.HandleCreated += (s, e) => SendMessage(t.Handle, 0x1501, IntPtr.Zero, text);

    /// <summary>
    /// Enter submits the login, and SuppressKeyPress keeps the key from reaching the text box.
    /// </summary>
    void OnEnterKey(object s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoLogin(); }
    }

    /// <summary>
    /// Wired only to the form's own MouseDown, so presses on child controls do nothing here;
    /// non-left buttons are ignored.
    /// </summary>
    void Drag(object s, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0);
    }

    /// <summary>
    /// Flat text button for the login page's top strip: muted text, highlighted on hover, and added
    /// to loginView through Add.
    /// </summary>
    Label TopButton(string text, Point p, int w)
    {
        Label l = new Label
        {
            Text = text, ForeColor = Theme.Muted, Font = Theme.F(400, 14),
            Size = new Size(w, 36), Location = p, TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand, BackColor = Color.Transparent,
        };
        l.MouseEnter += (s, e) => { l.ForeColor = Color.White; l.BackColor = Color.FromArgb(28, 40, 33); };
        l.MouseLeave += (s, e) => { l.ForeColor = Theme.Muted; l.BackColor = Color.Transparent; };
        Add(l);
        return l;
    }

    // Inline text link, accent-coloured on hover.
    Label Link(string text, Point p)
    {
        Label l = new Label
        {
            Text = text, ForeColor = Theme.Body, AutoSize = true, Location = p,
            Cursor = Cursors.Hand, BackColor = Color.Transparent, Font = Theme.F(400, 13),
        };
        l.MouseEnter += (s, e) => l.ForeColor = Theme.Accent;
        l.MouseLeave += (s, e) => l.ForeColor = Theme.Body;
        Add(l);
        return l;
    }

    // ---------- game page ----------

    T AddToGamePage<T>(T c) where T : Control { c.Visible = false; Controls.Add(c); gameView.Add(c); return c; }

    /// <summary>
    /// Builds the right column (window buttons, account name, badge, engine tiles, gear, logout)
    /// and the left area (bell, news cards, message line, bottom buttons). The cover art, headings
    /// and panel lines are painted by PaintGame rather than made of controls.
    /// </summary>
    void BuildGameView()
    {
        IconButton min = AddToGamePage(new IconButton(Glyph.Min, Side) { Location = new Point(W - 86, 8) });
        min.Click += (s, e) => WindowState = FormWindowState.Minimized;
        IconButton close = AddToGamePage(new IconButton(Glyph.Close, Side) { Location = new Point(W - 46, 8) });
        close.Click += (s, e) => Close();

        nameLbl = AddToGamePage(new Label
        {
            Font = Theme.F(700, 17), ForeColor = Theme.Fg, AutoSize = true,
            Location = new Point(808, 76), BackColor = Side,
        });
        onlineLbl = AddToGamePage(new Label
        {
            Text = "●  Trực tuyến", Font = Theme.F(500, 12), ForeColor = Theme.Accent,
            AutoSize = true, Location = new Point(808, 103), BackColor = Side,
        });
        // Clicking the badge or the name opens the account dialog through ShowAccount.
        badge = AddToGamePage(new MailBadge(Side));
        badge.Click += (s, e) => ShowAccount();
        nameLbl.Cursor = Cursors.Hand;
        nameLbl.Click += (s, e) => ShowAccount();

        // Engine11 starts dimmed as coming soon; CheckEngine11Async lights it only if the account
        // can log in on the Engine11 server.
        g11 = AddToGamePage(new GameItem("11", "Engine11", Side) { Location = new Point(734, 194), Dim = true });
        g11.Set("Coming soon", Theme.Dim);
        g14 = AddToGamePage(new GameItem("14", "Engine14", Side) { Location = new Point(734, 286) });
        g11.Click += (s, e) => Choose("11");
        g14.Click += (s, e) => Choose("14");

        IconButton gear = AddToGamePage(new IconButton(Glyph.Gear, Side) { Location = new Point(736, 608), Size = new Size(40, 40) });
        gear.Click += (s, e) => GearMenu(gear);
        IconButton logout = AddToGamePage(new IconButton(Glyph.Logout, Side) { Location = new Point(778, 608), Size = new Size(40, 40) });
        logout.Click += (s, e) => Logout();
        ToolTip tip = new ToolTip();
        tip.SetToolTip(gear, "Cài đặt");
        tip.SetToolTip(logout, "Đăng xuất");

        Label ver = AddToGamePage(new Label
        {
            Text = "Launcher v1.8.3", ForeColor = Theme.Faint, AutoSize = true,
            BackColor = Side, Font = Theme.F(400, 12),
        });
        ver.Location = new Point(1012 - ver.PreferredWidth, 620);

        bell = AddToGamePage(new BellChip { Location = new Point(656, 21) });
        bell.Click += (s, e) => ShowNotices();
        new ToolTip().SetToolTip(bell, "Thông báo");

        Label all = AddToGamePage(new Label
        {
            Text = "Xem tất cả  ›", ForeColor = Theme.Body, AutoSize = true,
            BackColor = Theme.Bg, Font = Theme.F(400, 13), Cursor = Cursors.Hand,
        });
        all.Location = new Point(700 - all.PreferredWidth, 278);
        all.Click += (s, e) => Open(HomeUrl + "/#cap-nhat");
        all.MouseEnter += (s, e) => all.ForeColor = Theme.Accent;
        all.MouseLeave += (s, e) => all.ForeColor = Theme.Body;

        // Two columns in the 672 px between the margins with a 10 px gutter: (700 - 28 - 10) / 2 =
        // 331 px each.
        int CardW = (700 - 28 - 10) / 2;    // two columns
        for (int i = 0; i < 4; i++)
        {
            NewsCard c = new NewsCard();
            // i % 2 picks the column (x 28 or 369) and i < 2 the row (y 312 or 414), so cards 0
            // and 1 form the top row.
            c.Location = new Point(28 + (i % 2) * (CardW + 10), i < 2 ? 312 : 414);
            c.Size = new Size(CardW, 92);
            cards[i] = AddToGamePage(c);
            // A card with an empty Url, such as a fallback update entry, ignores clicks.
            c.Click += (s, e) => { if (c.Url != "") Open(c.Url); };
        }

        msgLbl = AddToGamePage(new Label
        {
            Location = new Point(28, 516), Size = new Size(672, 48),
            ForeColor = Theme.Dim, BackColor = Theme.Bg, Font = Theme.F(400, 12),
            AutoEllipsis = true,
        });

        // x advances past each small button and its 10 px gap; the big button then takes whatever
        // width is left up to x = 700.
        int x = 28;
        homeBtn = AddToGamePage(SmallBtn("Trang chủ", ref x));
        homeBtn.Click += (s, e) => Open(HomeUrl);
        forumBtn = AddToGamePage(SmallBtn("Diễn đàn", ref x));
        forumBtn.Click += (s, e) => Open(ForumUrl);
        folderBtn = AddToGamePage(SmallBtn("Thư mục", ref x));
        // During a download this button reads "Hủy" (UpdateGameUi swaps the text) and cancels
        // instead of opening the folder menu.
        folderBtn.Click += (s, e) => { if (syncing) CancelSync(); else FolderMenu(folderBtn); };

        stateLbl = new Label();      // not shown; the self-test reads their text
        detailLbl = new Label();
        // Width is 700 - x - 4 so the big button ends at the left panel's right margin, whatever
        // the three small buttons measured.
        bigBtn = AddToGamePage(new PillButton("")
        {
            Location = new Point(x + 4, 588), Size = new Size(700 - x - 4, 48),
            BackColor = Theme.Bg, Font = Theme.F(700, 16),
        });
        bigBtn.Click += (s, e) => GameAction();
    }

    /// <summary>
    /// The width is the label's unpadded text width plus 36 px; x is moved past the button and a 10
    /// px gap for the next caller.
    /// </summary>
    PillButton SmallBtn(string text, ref int x)
    {
        Font f = Theme.F(500, 14);
        int w = TextRenderer.MeasureText(text, f, Size.Empty, TextFormatFlags.NoPadding).Width + 36;
        PillButton b = new PillButton(text)
        {
            Style = BtnStyle.Ghost, Location = new Point(x, 588), Size = new Size(w, 48),
            BackColor = Theme.Bg, Font = f,
        };
        x += w + 10;
        return b;
    }

    /// <summary>
    /// Painting order matters: cover photo, two darkening gradients, the connection pill, the big
    /// engine word, headings, then the right column panel, logo and avatar. Later steps draw over
    /// earlier ones.
    /// </summary>
    void PaintGame(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.Clear(Theme.Bg);

        if (photo != null)
        {
            g.SetClip(new Rectangle(0, 0, SideX, HeroH));
            // Cover fit: the larger scale factor fills the box and the clip crops the overflow. A
            // 1920x1080 photo gives s = max(0.377, 0.248) = 0.377, so 724x407, shifted up by (268
            // - 407) * 0.40 ≈ 56 px.
            float s = Math.Max((float)SideX / photo.Width, (float)HeroH / photo.Height);
            float dw = photo.Width * s, dh = photo.Height * s;
            g.DrawImage(photo, (SideX - dw) * 0.5f, (HeroH - dh) * 0.40f, dw, dh);
            g.ResetClip();
        }
        // Darken the cover: readable text, and the art no longer reads as "news".
        using (LinearGradientBrush v = new LinearGradientBrush(new Rectangle(0, 0, SideX, HeroH),
            Color.Black, Color.Black, 0f))
        {
            // Angle 0 runs the blend left to right: nearly opaque background (alpha 235) on the
            // left, where the text sits, down to alpha 38 at the right edge.
            v.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(235, Theme.Bg), Color.FromArgb(140, Theme.Bg), Color.FromArgb(38, Theme.Bg) },
                Positions = new[] { 0f, 0.5f, 1f },
            };
            g.FillRectangle(v, 0, 0, SideX, HeroH);
        }
        // Extra fade up top so the corner chip stays readable.
        using (LinearGradientBrush v = new LinearGradientBrush(new Rectangle(0, 0, SideX, 269),
            Color.Black, Color.Black, 90f))
        {
            v.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(77, Theme.Bg), Color.FromArgb(0, Theme.Bg), Theme.Bg },
                Positions = new[] { 0f, 0.35f, 1f },
            };
            g.FillRectangle(v, 0, 0, SideX, 269);
        }

        // Connection chip in the corner.
        DrawPill(g, 28, 26, 30, Theme.F(700, 13), 8);

        // The word is built as a path one character at a time so the spacing can be tightened,
        // then filled in the accent colour.
        using (GraphicsPath p = new GraphicsPath())
        {
            StringFormat f = StringFormat.GenericTypographic;
            float px = 0;
            using (Font ef = Theme.F(800, 52))
            {
                string word = "ENGINE" + selected;
                foreach (char ch in word)
                {
                    p.AddString(ch.ToString(), ef.FontFamily, (int)ef.Style, 52, new PointF(px, 0), f);
                    // Each character advances by its measured width minus 1.5 px, which pulls the
                    // letters closer than the font's own spacing.
                    px += g.MeasureString(ch.ToString(), ef, PointF.Empty, f).Width - 1.5f;
                }
            }
            RectangleF b = p.GetBounds();
            using (Matrix m = new Matrix())
            {
                // Moving the path by its own bounds puts the top-left of the drawn glyphs exactly
                // at (28, 148), whatever blank space the font adds above or beside them.
                m.Translate(28 - b.X, 148 - b.Y);
                p.Transform(m);
            }
            using (SolidBrush sb = new SolidBrush(Theme.Accent)) g.FillPath(sb, p);
        }

        string head, sub;
        // Engine11 with access shows its test heading, Engine11 without access shows coming soon,
        // Engine14 shows the news banner if one arrived, else the default heading.
        if (selected == "11" && e11Allowed) { head = "Old Engine"; sub = "Bản thử nghiệm, mới mở cho admin"; }
        else if (selected == "11") { head = "Sắp ra mắt"; sub = "Engine11 đang được phát triển"; }
        else if (bannerInfo != null) { head = bannerInfo[0]; sub = bannerInfo[1]; }
        else { head = "O3 Memories Community"; sub = "Máy chủ cộng đồng phi lợi nhuận"; }
        using (Font hf = Theme.F(700, 20))
            TextRenderer.DrawText(g, head, hf, new Point(28, 200), Theme.Fg,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        using (Font sf = Theme.F(400, 14))
            TextRenderer.DrawText(g, sub, sf, new Point(28, 229), Theme.Body,
                                  TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        Theme.Spaced(g, "TIN MỚI", Theme.F(600, 16), Theme.Fg, 28, 278, 1.5f);

        using (Pen line = new Pen(Color.FromArgb(22, 255, 255, 255))) g.DrawLine(line, 0, BarY, SideX, BarY);

        // The right column runs from SideX (724) to the window's right edge, 300 px wide, over the
        // full height.
        using (SolidBrush sb = new SolidBrush(Side)) g.FillRectangle(sb, SideX, 0, 300, H);
        using (Pen line = new Pen(SideLine))
        {
            g.DrawLine(line, SideX, 0, SideX, H);
            // Horizontal rules under the header row (52), under the account block (145) and above
            // the gear row (600).
            foreach (int y in new[] { 52, 145, 600 }) g.DrawLine(line, SideX, y, W, y);
        }
        Theme.Logo(g, 740, 12, 28);
        Theme.Wordmark(g, 776, 12, 16, 800, wordSize: 8, tracking: 3.5f, tyOffset: 1);

        using (GraphicsPath p = Theme.Round(new RectangleF(742.5f, 72.5f, 51, 51), 14))
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(11, 36, 22))) g.FillPath(b, p);
            using (Pen l = new Pen(Color.FromArgb(22, 79, 45))) g.DrawPath(l, p);
        }
        // Avatar letter: the account's first character upper-cased, or "?" while no account is
        // set.
        using (Font af = Theme.F(700, 22))
            TextRenderer.DrawText(g, account == "" ? "?" : account.Substring(0, 1).ToUpper(),
                af, new Rectangle(742, 72, 52, 52), Theme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

        Theme.Spaced(g, "GAME", Theme.F(600, 12), Theme.Dim, 742, 164, 2f);
    }

    /// <summary>
    /// Switches to the game page and fills it for the signed-in account. Outside snapshot mode it
    /// then fetches news and either reuses an update list that is already loaded or starts a fresh
    /// update check.
    /// </summary>
    void EnterGame(string name)
    {
        account = name;
        inGame = true;
        foreach (Control c in loginView) c.Visible = false;
        foreach (Control c in gameView) c.Visible = true;
        nameLbl.Text = name;
        nameLbl.Location = new Point(808, 76);
        onlineLbl.Location = new Point(808, 102);

        PlaceBadge();
        // Calling Choose with the current id skips the engine swap and only refreshes tiles, news,
        // button state and the message line.
        Choose(selected);       // loads this game's news and state
        Invalidate();
        if (snapshot) return;
        FetchNewsAsync();

        // An update list already loaded with no launcher update is reused; otherwise
        // RefreshGameAsync fetches one, which can still raise the launcher prompt.
        if (upd != null && upd.NewLauncher == null) AfterUpdateList();
        else RefreshGameAsync();
    }

    /// <summary>
    /// Ignored off the game page and in snapshot mode. Only when the account dialog returns true
    /// does the email form open, and only a successful email form marks the mail verified and moves
    /// the badge.
    /// </summary>
    void ShowAccount()
    {
        if (!inGame || snapshot) return;
        if (!AccountForm.Open(this, account, mailAddr, mailOk)) return;
        if (EmailForm.Ask(this, account, loginPw, mailAddr))
        {
            mailOk = true;
            if (!string.IsNullOrEmpty(EmailForm.LastEmail)) mailAddr = EmailForm.LastEmail;
            PlaceBadge();
        }
    }

    /// <summary>
    /// Switching engines is refused while a job is running, since workers hold the folder and file
    /// list they started with. On a real switch the outgoing engine's folder, pending files and
    /// pending install are saved into its Engine object and the incoming one's are loaded.
    /// </summary>
    void Choose(string id)
    {
        if (id != selected && (syncing || checking || running))
        {
            Say(syncing ? "Đang tải game: đợi xong rồi hãy chuyển game."
                : running ? "Game đang chạy: tắt game rồi hãy chuyển."
                : "Đang kiểm tra, đợi chút rồi chuyển game.", true);
            return;
        }
        if (id != selected)
        {
            // Each game keeps its own folder and pending work.
            cur.GameDir = gameDir;
            cur.Pending = pending;
            cur.PendingDeep = pendingDeep;
            cur.PendingInstall = pendingInstall;
            cur = id == "11" ? Engine.E11 : Engine.E14;
            gameDir = cur.GameDir;
            pending = cur.Pending;
            pendingDeep = cur.PendingDeep;
            pendingInstall = cur.PendingInstall;
            // Later manifests and downloads must come from the newly selected engine's file base.
            GameSync.Base = cur.Files;
        }
        selected = id;
        g11.Selected = id == "11";
        g14.Selected = id == "14";
        FillNews();
        UpdateGameUi();
        // Without Engine11 access the message line shows the coming-soon note; otherwise it shows
        // the last message Say stored for this engine, red if that message was an error.
        if (id == "11" && !e11Allowed)
        {
            msgLbl.ForeColor = Theme.Muted;
            msgLbl.Text = "Engine11 sắp ra mắt. Theo dõi nhóm cộng đồng để biết tin mới nhất.";
        }
        else
        {
            msgLbl.ForeColor = cur.SaidErr ? Theme.Red : Theme.Muted;
            msgLbl.Text = cur.Said;
        }
        // Only the cover area needs repainting, because the engine word and the headings depend on
        // the selection.
        Invalidate(new Rectangle(0, 0, SideX, HeroH));
        // An Engine11 with access and no message yet gets a file check straight away; Engine14
        // gets its check through EnterGame instead.
        if (id == "11" && e11Allowed && !snapshot && inGame && cur.Said == "") CheckGameAsync(false);
    }

    /// <summary>
    /// Refused during a download, because the job would go on with no page to report to. Otherwise
    /// it clears the cached password and email state, swaps back to the login page and re-enables
    /// the login button.
    /// </summary>
    void Logout()
    {
        if (syncing) { Say("Đang tải game: đợi xong rồi hãy đăng xuất.", true); return; }
        inGame = false;
        loginPw = "";
        mailAddr = "";
        mailKnown = false;
        mailOk = true;
        foreach (Control c in gameView) c.Visible = false;
        foreach (Control c in loginView) c.Visible = true;
        ResetLogin();
        Say("●  Nhấn Đăng nhập để vào game", false);
        Invalidate();
    }

    /// <summary>
    /// Builds a fresh menu on each click, so the checked language always matches the current lang.
    /// </summary>
    void GearMenu(Control at)
    {
        ContextMenuStrip m = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()), ShowImageMargin = false,
            BackColor = Theme.Card, ForeColor = Theme.Fg, Font = Theme.F(400, 14),
        };
        m.Items.Add("Đổi thư mục game…", null, (s, e) => ChooseGameDir());
        m.Items.Add("Kiểm tra cập nhật", null, (s, e) => RefreshGameAsync(false));
        m.Items.Add("Kiểm tra và sửa file game", null, (s, e) => RefreshGameAsync(true));
        m.Items.Add(new ToolStripSeparator());
        string[][] langs =
        {
            new[] { "vi", "Ngôn ngữ trong game: Tiếng Việt" },
            new[] { "en", "Ngôn ngữ trong game: English" },
            new[] { "th", "Ngôn ngữ trong game: ภาษาไทย" },
        };
        foreach (string[] l in langs)
        {
            string code = l[0];
            ToolStripMenuItem item = new ToolStripMenuItem(l[1]) { Checked = lang == code, ForeColor = Theme.Fg };
            // Picking a language saves it and copies the matching string file into the Engine14
            // folder at once; ApplyLanguage does nothing for Engine11 or with no folder.
            item.Click += (s, e) =>
            {
                lang = code;
                langBtn.Text = code.ToUpper();
                ini.Set("lang", code);
                ini.Save();
                ApplyLanguage(code);
                Say("Đã đổi ngôn ngữ trong game.", false);
            };
            m.Items.Add(item);
        }
        foreach (ToolStripItem i in m.Items) i.ForeColor = Theme.Fg;
        // A negative y of the menu's height plus 4 px opens it above the anchor button, which sits
        // at the bottom of the window.
        m.Show(at, new Point(0, -m.PreferredSize.Height - 4));
    }

    /// <summary>
    /// Hands the URL to the shell to open; any failure is swallowed, so a broken link simply does
    /// nothing.
    /// </summary>
    static void Open(string url)
    {
        try { Process.Start(url); }
        catch { }
    }

    void FolderMenu(Control at)
    {
        // The folder cannot change under a running download.
        if (syncing) { Say("Đang tải game: đợi xong rồi hãy đổi thư mục.", true); return; }
        ContextMenuStrip m = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()), ShowImageMargin = false,
            BackColor = Theme.Card, ForeColor = Theme.Fg, Font = Theme.F(400, 14),
        };
        // A disabled first item shows the current game folder, or a placeholder when none is set.
        m.Items.Add(new ToolStripMenuItem(gameDir ?? "Chưa có thư mục game") { Enabled = false });
        m.Items.Add(new ToolStripSeparator());
        if (gameDir != null) m.Items.Add("Mở thư mục game", null, (s, e) => OpenGameFolder());
        m.Items.Add(gameDir != null ? "Chọn thư mục khác…" : "Chọn thư mục game…", null, (s, e) => ChooseGameDir());
        // Disabled items are drawn in the faint colour so they read as labels, not actions.
        foreach (ToolStripItem i in m.Items) i.ForeColor = i.Enabled ? Theme.Fg : Theme.Faint;
        m.Show(at, new Point(0, -m.PreferredSize.Height - 4));
    }

    /// <summary>
    /// Asks before stopping. The download itself stops later, when the worker's Stop callback sees
    /// cancelReq.
    /// </summary>
    void CancelSync()
    {
        if (!syncing || cancelReq) return;
        // syncing is checked again after the modal dialog, because the download may have finished
        // while the dialog was open.
        if (UpdateDialog.Ask(this, "Dừng tải game?", "Phần đã tải được giữ lại. Lần sau bấm Tiếp tục để tải tiếp.", "Dừng tải", Glyph.Close) && syncing)
        {
            cancelReq = true;
            Say("Đang dừng…", false);
        }
    }

    /// <summary>
    /// With no folder known, opening the folder turns into choosing one.
    /// </summary>
    void OpenGameFolder()
    {
        if (gameDir == null) { ChooseGameDir(); return; }
        try { Process.Start("explorer.exe", "\"" + gameDir + "\""); }
        catch { }
    }

    // Fill news and notices from the website off the UI thread.
    void FetchNewsAsync()
    {
        // All results are built on the worker thread and handed to the UI thread together; any
        // failure leaves them empty.
        new Thread(() =>
        {
            List<string[]> list = new List<string[]>(), note = new List<string[]>();
            string[] ban = null;
            try
            {
                // Sets the process-wide protocol so the HTTPS request can use TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string json;
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    // The tick count in the query makes each request a new URL, so an HTTP cache
                    // cannot serve an old news file.
                    json = wc.DownloadString(NewsUrl + "?t=" + DateTime.UtcNow.Ticks);
                }
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object o;
                // Only an array under "news" is read, and entries that are not objects are skipped
                // by OfType.
                if (d.TryGetValue("news", out o) && o is System.Collections.ArrayList)
                    foreach (Dictionary<string, object> it in ((System.Collections.ArrayList)o).OfType<Dictionary<string, object>>())
                        list.Add(new[] { Str(it, "title"), Str(it, "date"), Str(it, "url"), Str(it, "tag"), Str(it, "body") });
                if (d.TryGetValue("notices", out o) && o is System.Collections.ArrayList)
                    foreach (Dictionary<string, object> it in ((System.Collections.ArrayList)o).OfType<Dictionary<string, object>>())
                        note.Add(new[] { Str(it, "id"), Str(it, "date"), Str(it, "tag"), Str(it, "title"), Str(it, "body"), Str(it, "url") });
                if (d.TryGetValue("banner", out o) && o is Dictionary<string, object>)
                {
                    Dictionary<string, object> b = (Dictionary<string, object>)o;
                    ban = new[] { Str(b, "title"), Str(b, "time"), Str(b, "url") };
                }
            }
            catch { }
            // An empty download keeps the previous news and banner, but notices are replaced, so a
            // failed fetch sets the bell count to zero.
            Ui(() =>
            {
                if (list.Count > 0) news = list;
                if (ban != null) bannerInfo = ban;
                FillNews();
                SetNotices(note);
                Invalidate(new Rectangle(0, 0, SideX, HeroH));
            });
        }) { IsBackground = true }.Start();
    }

    // The id is a number, not a position: inserting a notice anywhere leaves
    // every number already read right.
    static int NoticeId(string[] n) { int i; return int.TryParse(n[0], out i) ? i : 0; }

    /// <summary>
    /// Sorts notices by id, highest first, and counts as unread those whose id is above the stored
    /// notices_seen. With seen = 5 and ids 7, 6, 5 and 2, the bell shows 2.
    /// </summary>
    void SetNotices(List<string[]> note)
    {
        notices = note.OrderByDescending(n => NoticeId(n)).ToList();
        int.TryParse(ini.Get("notices_seen", "0"), out int seen);
        if (bell != null) bell.Count = notices.Count(n => NoticeId(n) > seen);
    }

    /// <summary>
    /// Marks every notice read by storing the highest id, then opens the panel under the bell.
    /// </summary>
    void ShowNotices()
    {
        // Opening the panel reads everything.
        if (notices.Count > 0)
        {
            ini.Set("notices_seen", notices.Max(n => NoticeId(n)).ToString());
            ini.Save();
        }
        bell.Count = 0;
        NoticePanel panel = new NoticePanel(notices, Open);
        Point at = bell.PointToScreen(new Point(bell.Width, bell.Height + 4));
        Rectangle wa = Screen.FromControl(this).WorkingArea;
        // The panel's right edge lines up with the bell's right edge, but it is kept at least 4 px
        // inside the working area on the left, right and bottom.
        panel.Location = new Point(Math.Max(wa.Left + 4, Math.Min(at.X - panel.Width, wa.Right - panel.Width - 4)),
                                   Math.Min(at.Y, wa.Bottom - panel.Height - 4));
        panel.Show(this);
    }

    /// <summary>
    /// A missing key or a null value both give "", so callers never see null fields.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) && o != null ? o.ToString() : ""; }

    /// <summary>
    /// Fills the four cards from the website's news or, failing that, from the newest four entries
    /// of the update list. The update list is read newest-last, so it is reversed first.
    /// </summary>
    void FillNews()
    {
        // Use what the website gave; fall back to the update list at first run.
        List<string[]> items = news.Count > 0 ? news :
            (upd != null ? upd.All.Reverse<Dictionary<string, object>>().Take(4)
                .Select(p => new[] { Updater.Title(p) != "" ? Updater.Title(p) : "Bản cập nhật " + Updater.Id(p), Updater.Id(p), "", "update" })
                .ToList() : new List<string[]>());
        for (int i = 0; i < 4; i++)
        {
            bool have = i < items.Count;
            if (have) cards[i].Set(items[i][0], items[i][1], items[i][2],
                                   items[i].Length > 3 ? items[i][3] : "",
                                   items[i].Length > 4 ? items[i][4] : "");
            // Cards with no item are hidden, and all cards stay hidden off the game page.
            cards[i].Visible = inGame && have;
        }
    }

    /// <summary>
    /// Draws the connection chip as a rounded capsule: a padded dot, then the text. It disposes the
    /// font it is given, so callers pass one created for this call.
    /// </summary>
    void DrawPill(Graphics g, float x, float y, float h, Font f, float dotPx)
    {
        using (f)
        {
            Size txt = TextRenderer.MeasureText(pill, f, Size.Empty, TextFormatFlags.NoPadding);
            float dotSz = h * 0.42f;
            // The width is a leading pad, the dot, a 9 px gap, the text and a trailing pad. With h
            // = 30 each pad is 12.6 px.
            RectangleF r = new RectangleF(x, y, dotSz + dotPx + 9 + txt.Width + dotSz, h);
            using (GraphicsPath p = Theme.Round(r, h / 2))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(209, Theme.Bg))) g.FillPath(b, p);
                using (Pen l = new Pen(Color.FromArgb(32, 255, 255, 255))) g.DrawPath(l, p);
            }
            using (SolidBrush dot = new SolidBrush(pillDot))
                g.FillEllipse(dot, r.X + dotSz, r.Y + (h - dotPx) / 2, dotPx, dotPx);
            TextRenderer.DrawText(g, pill, f,
                new Rectangle((int)(r.X + dotSz + dotPx + 9), (int)r.Y, txt.Width + 4, (int)h),
                Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// On the game page all drawing is left to PaintGame. The login page draws the photo across the
    /// whole window, darkens the top, bottom and right side for the form, then draws the logo, the
    /// rule and the pill.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        if (inGame) { PaintGame(e.Graphics); base.OnPaint(e); return; }
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

        if (photo != null)
        {
            // Cover fit over the full window. A 1920x1080 photo scales by max(0.533, 0.607) =
            // 0.607 to 1166x656 and shifts left by (1024 - 1166) * 0.30 ≈ 43 px.
            float s = Math.Max(W / (float)photo.Width, H / (float)photo.Height);
            float dw = photo.Width * s, dh = photo.Height * s;
            g.DrawImage(photo, (W - dw) * 0.30f, (H - dh) * 0.50f, dw, dh);
        }
        // Top and bottom fade over the whole art first.
        using (LinearGradientBrush d = new LinearGradientBrush(new Rectangle(0, 0, W, H),
            Color.Black, Color.Black, 90f))
        {
            d.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(89, Theme.Bg), Color.FromArgb(0, Theme.Bg),
                                 Color.FromArgb(0, Theme.Bg), Color.FromArgb(153, Theme.Bg) },
                Positions = new[] { 0f, 0.30f, 0.60f, 1f },
            };
            g.FillRectangle(d, 0, 0, W, H);
        }
        using (LinearGradientBrush v = new LinearGradientBrush(new Rectangle(0, 0, W, H),
            Color.Black, Color.Black, 0f))
        {
            // The horizontal blend leaves the left 36% clear and reaches a solid background by
            // 67%, so the login column sits on a flat colour.
            v.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(0, Theme.Bg), Color.FromArgb(0, Theme.Bg),
                                 Color.FromArgb(209, Theme.Bg), Theme.Bg, Theme.Bg },
                Positions = new[] { 0f, 0.36f, 0.58f, 0.67f, 1f },
            };
            g.FillRectangle(v, 0, 0, W, H);
        }
        // Right-hand info block: logo, wordmark, rule.
        Theme.Logo(g, X, 64, 46);
        Theme.Wordmark(g, X + 58, 65, 26, 700, tracking: 4f, tyOffset: 3);

        using (Pen l = new Pen(Color.FromArgb(26, 255, 255, 255)))
            g.DrawLine(l, X, 594, X + 284, 594);

        DrawPill(g, 28, 20, 36, Theme.F(700, 15), 10);

        base.OnPaint(e);
    }

    /// <summary>
    /// Shows a message on whichever page is active, muted or red for errors.
    /// </summary>
    public void Say(string text, bool error)
    {
        // On the game page the text is also stored on the current engine, so Choose can show it
        // again later. It stays hidden while Engine11 is selected without access.
        if (inGame) { cur.Said = text; cur.SaidErr = error; if (selected == "11" && !e11Allowed) return; }
        Label l = inGame ? msgLbl : status;
        l.ForeColor = error ? Theme.Red : Theme.Muted;
        // Set and repaint now, so the text shows while the UI thread is busy.
        l.Text = text;
        l.Refresh();
    }

    /// <summary>
    /// Asks the launcher status endpoint for its state. On success it replaces the player count
    /// with the ranking file's account count and capacity, and sets or clears the sign-up block.
    /// </summary>
    void CheckServerAsync()
    {
        new Thread(() =>
        {
            string text, n = ""; Color dot;
            try
            {
                Dictionary<string, object> r = Api.Call("/launcher/status");
                bool ok = Api.Ok(r);
                n = Api.Str(r, "players");
                text = ok ? "Online · " + n + " HLV" : "Máy chủ trả lời lạ";
                // Capacity from the ranking file, same number the website shows.
                if (ok) try
                {
                    // The ranking file is fetched from the home site, not the game API, with a
                    // tick query so no cache serves an old copy.
                    Dictionary<string, object> k = Api.Call("/rank/ranking.json?t=" + DateTime.UtcNow.Ticks, null, HomeUrl);
                    string acc = Api.Str(k, "accounts"), cap = Api.Str(k, "cap");
                    int a, c;
                    if (int.TryParse(acc, out a) && int.TryParse(cap, out c) && c > 0)
                    {
                        n = acc;
                        text = "Online · " + a + "/" + c + " HLV";
                        // With accounts 800 and cap 800 (a >= c) registration is blocked with this
                        // message; below capacity signupFull is cleared. A cap of zero or an
                        // unparsable value leaves everything as it was.
                        signupFull = a >= c ? "Máy chủ đã đủ " + c + " người chơi, vượt quá khả năng hỗ trợ của máy chủ hiện tại. Tạm ngừng đăng ký tài khoản mới." : null;
                    }
                }
                catch { }
                // A reply that answers but is not OK gets the warning colour; a failed call gets
                // red in the catch.
                dot = ok ? Theme.Green : Theme.Warn;
            }
            catch
            {
                text = "Không kết nối được máy chủ";
                dot = Theme.Red;
            }
            Ui(() =>
            {
                pill = text;
                pillDot = dot;
                players = n;
                // This area covers the pill on both pages, so only that corner is repainted.
                Invalidate(new Rectangle(0, 0, 460, 80));
            });
        }) { IsBackground = true }.Start();
    }

    // Failures stay silent unless the check was asked for.
    void StartupCheck(bool manual = false)
    {
        // Runs the update check on a worker; a failed check is reported only when manual is set.
        new Thread(() =>
        {
            Updater u = null; string err = null;
            try
            {
                u = new Updater(dir, gameDir, ManifestUrl, Progress);
                // With AutoLauncher off the check only reports a newer launcher. RunLauncherUpdate
                // is the path that runs Updater without turning it off.
                u.AutoLauncher = false;
                u.Run();
            }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                if (err != null) { if (manual) Say("Không kiểm tra được cập nhật: " + err, true); return; }
                // A successful check is kept in upd, so EnterGame and GameAction can use its
                // Pending list without checking again.
                upd = u;
                if (u.NewLauncher != null) AskLauncherUpdate();
                else if (manual) Say("Launcher v1.8.3 là bản mới nhất.", false);
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Declining leaves the user on the current page with a note; nothing blocks retrying through a
    /// later check.
    /// </summary>
    void AskLauncherUpdate()
    {
        if (UpdateDialog.Ask(this, "Cần cập nhật launcher", "Launcher của bạn đã cũ. Nhấn Reload để cập nhật.", "Reload", Glyph.Refresh))
            RunLauncherUpdate();
        else Say("Chưa cập nhật launcher nên chưa vào game được.", false);
    }

    /// <summary>
    /// Runs the full Updater on a worker, disabling the login button meanwhile when on the login
    /// page.
    /// </summary>
    void RunLauncherUpdate()
    {
        Say("Đang tải launcher mới…", false);
        if (!inGame) { loginBtn.Enabled = false; loginBtn.Text = "Đang cập nhật…"; }
        new Thread(() =>
        {
            bool restart = false; string err = null;
            try { restart = new Updater(dir, gameDir, ManifestUrl, Progress).Run(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                // A true result from Run exits the application. Otherwise the login button is
                // restored and any error is shown.
                if (restart) { Application.Exit(); return; }
                if (!inGame) ResetLogin();
                if (err != null) Say("Không tải được launcher mới: " + err, true);
            });
        }) { IsBackground = true }.Start();
    }

    // ---------- login ----------

    void DoLogin()
    {
        // Validates the fields, then on a worker checks the update list before logging in. If the
        // list reports a newer launcher, the login request is never sent and the user gets the
        // launcher prompt instead.
        if (loggingIn || inGame) return;
        string name = user.Box.Text.Trim(), pw = pass.Box.Text;
        if (name == "" || pw == "") { Say("Nhập tên đăng nhập và mật khẩu.", true); return; }

        loggingIn = true;
        loginBtn.Enabled = false;
        loginBtn.Text = "Đang đăng nhập…";

        new Thread(() =>
        {
            // A failed update check alone must not trigger the launcher
            // update prompt.
            Updater u = null;
            try
            {
                u = new Updater(dir, gameDir, ManifestUrl, Progress);
                u.AutoLauncher = false;
                u.Run();
            }
            catch { u = null; }

            Dictionary<string, object> r = null; string err = null;
            // Report the newest listed game version when there is a list,
            // otherwise the installed one.
            if (u == null || u.NewLauncher == null)
            {
                // The newest listed version is the last entry of All. With no list, the version
                // installed in gameDir is reported instead.
                string gv = u != null && u.All.Count > 0 ? Updater.Id(u.All[u.All.Count - 1]) : Updater.GameVersion(gameDir);
                try
                {
                    r = Api.Call("/launcher/login", new Dictionary<string, object>
                    {
                        { "username", name }, { "password", pw }, { "launcher", "v1.8.3" },
                        { "game", gv },
                    });
                }
                catch { err = "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại."; }
            }
            Ui(() =>
            {
                loggingIn = false;
                ResetLogin();
                // Checks in order: launcher update from the list, network failure, then a refusal
                // by the server.
                if (u != null && u.NewLauncher != null) { AskLauncherUpdate(); return; }
                if (err != null) { Say(err, true); return; }
                if (!Api.Ok(r))
                {
                    string reason = Api.Str(r, "reason");
                    // A refusal that carries the update flag and names the launcher opens the same
                    // launcher prompt; any other refusal shows the server's reason or a generic
                    // message.
                    if (Api.Str(r, "update") == "True" && reason.Contains("launcher")) { AskLauncherUpdate(); return; }
                    Say(reason != "" ? reason : "Sai tên đăng nhập hoặc mật khẩu.", true);
                    return;
                }
                ikey = Api.Str(r, "ikey");
                ini.Set("username", name);
                // The password is saved protected only when remember is ticked; otherwise any
                // saved copy is wiped. The username and language are always saved.
                ini.Set("password", remember.Checked ? Protect(pw) : "");
                ini.Set("lang", lang);
                ini.Save();
                // Keeping the fresh list means EnterGame can reuse it and decide about game
                // updates without a second check.
                if (u != null) upd = u;          // updater's Pending decides what to fetch
                string em = Api.Str(r, "email");
                // An email field of "False" means unverified, any other non-empty value counts as
                // verified, and "" means the server sent no email state.
                mailKnown = em != ""; mailOk = em != "False";
                mailAddr = Api.Str(r, "email_addr");
                loginPw = pw;
                // In test mode the email prompt appears only when a test email is set, so scripted
                // runs do not stop on a dialog.
                if (em == "False" && (!Program.TestMode || EmailForm.TestEmail != null)
                    && EmailForm.Ask(this, name, pw, mailAddr))
                {
                    mailOk = true;
                    if (!string.IsNullOrEmpty(EmailForm.LastEmail)) mailAddr = EmailForm.LastEmail;
                }
                EnterGame(name);                  // update prompt shows on the game page
                CheckEngine11Async(name, pw);     // checks Engine11 access
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Logs in again against the Engine11 server with the same credentials and a fixed game
    /// version; a successful reply is the only thing that grants Engine11 access.
    /// </summary>
    void CheckEngine11Async(string name, string pw)
    {
        if (snapshot) return;
        new Thread(() =>
        {
            bool ok = false;
            try
            {
                Dictionary<string, object> r = Api.Call("/launcher/login", new Dictionary<string, object>
                {
                    { "username", name }, { "password", pw }, { "launcher", "v1.8.3" }, { "game", "v1.0.0" },
                }, Engine.E11.Api);
                ok = Api.Ok(r);
            }
            catch { }
            Ui(() =>
            {
                e11Allowed = ok;
                g11.Dim = !ok;
                if (ok) g11.Set(Engine.E11.GameDir != null ? "Sẵn sàng" : "Chưa cài đặt", Engine.E11.GameDir != null ? Theme.Accent : Theme.Label);
                else g11.Set("Coming soon", Theme.Dim);
                g11.Invalidate();
                // If Engine11 is showing, Choose repaints the tile, button, message and cover so
                // they match the new access state.
                if (selected == "11") Choose("11");       // refresh through the one path
            });
        }) { IsBackground = true }.Start();
    }

    void ResetLogin()
    {
        loginBtn.Enabled = true;
        loginBtn.Text = "Đăng nhập";
    }

    /// <summary>
    /// Whole megabytes, at least 1: 300 KB shows as "1 MB", and 5.9 MB shows as "5 MB" because the
    /// shift drops the remainder.
    /// </summary>
    static string Mb(long bytes) { return Math.Max(1, bytes >> 20) + " MB"; }

    // ---------- game page actions ----------

    void UpdateGameUi()
    {
        string sub, state, action = "", detail = "";
        Color c, dc;
        bool clickable = true;
        Glyph icon = Glyph.None;

        // The installed version is shown only for Engine14.
        string file = gameDir != null && cur.Is14 ? "Game " + Updater.GameVersion(gameDir) : "";

        if (running) { sub = "Đang chạy"; c = Theme.Accent; action = "Game đang chạy"; clickable = false; state = "Đang chơi"; dc = Theme.Accent; detail = file; }
        else if (syncing) { sub = gameDir == null ? "Đang cài đặt…" : "Đang cập nhật…"; c = Theme.Warn; action = busy ?? "Đang tải…"; clickable = false; state = gameDir == null ? "Đang cài đặt" : "Đang cập nhật"; dc = Theme.Warn; detail = speed; }
        else if (checking) { sub = "Đang kiểm tra…"; c = Theme.Muted; action = busy ?? "Đang kiểm tra…"; clickable = false; state = "Đang kiểm tra"; dc = Theme.Muted; detail = file; }
        else if (gameDir == null) { sub = "Chưa cài đặt"; c = Theme.Label; action = pendingInstall != null ? "Tiếp tục cài đặt" : "Cài đặt " + cur.Title; icon = Glyph.Download; state = "Chưa cài đặt"; dc = Theme.Muted; detail = "Cần ~" + cur.NeedGb + " GB"; }
        else if (cur.Is14 && upd != null && upd.Pending.Count > 0)
        { sub = "Cần cập nhật"; c = Theme.Warn; action = "Cập nhật · " + Mb(upd.Pending.Sum(p => Updater.Size(p))); icon = Glyph.Download; state = "Cần cập nhật"; dc = Theme.Warn; detail = file; }
        else if (pending != null && pending.Count > 0)
        { sub = pendingDeep ? "Có file bị lỗi" : "Cần cập nhật"; c = Theme.Warn; icon = Glyph.Download; state = sub; dc = Theme.Warn; detail = file;
          // A content scan reads "Sửa N file · size" and a plain check reads "Cập nhật · size".
          // For example, 3 damaged files totalling 12 MB give "Sửa 3 file · 12 MB".
          action = (pendingDeep ? "Sửa " + pending.Count + " file · " : "Cập nhật · ") + Mb(pending.Sum(i => i.Size)); }
        else { sub = cur.Is14 ? "Sẵn sàng · " + Updater.GameVersion(gameDir) : "Sẵn sàng"; c = Theme.Accent; action = "Chơi " + cur.Title; icon = Glyph.Play; state = "Sẵn sàng"; dc = Theme.Accent; detail = file; }

        if (cur.Is14) g14.Set(sub, c);
        else if (e11Allowed) g11.Set(sub, c);   // Engine11 stays Soon unless our account has access
        // Once no download is running the bar value and the speed text are reset, so an old
        // percentage cannot show on the next job.
        if (!syncing && progress >= 0) { progress = -1; speed = ""; }

        // Checked after the status branches, so this override wins on every refresh while Engine11
        // has no access.
        if (selected == "11" && !e11Allowed)
        {
            // Engine11 is not released: the big button says so and stays off,
            // through every refresh, not just on first selection.
            bigBtn.Text = "Sắp ra mắt"; bigBtn.Icon = Glyph.None;
            bigBtn.Style = BtnStyle.Soon; bigBtn.Enabled = false;
            bigBtn.Font = Theme.F(600, 17);
            folderBtn.Enabled = false;
            state = "Coming soon";
            dc = Theme.Muted;
            detail = "";
        }
        else
        {
            bigBtn.Text = action;
            bigBtn.Icon = icon;
            bigBtn.Style = clickable ? BtnStyle.Main : BtnStyle.Busy;
            bigBtn.Enabled = clickable;
            bigBtn.Font = Theme.F(700, 16);
            // The bar shows only during a download; -1 hides it.
            bigBtn.Progress = syncing ? progress : -1;
            folderBtn.Enabled = true;
        }
        stateLbl.Text = state;
        stateLbl.ForeColor = dc;
        detailLbl.Text = detail;
        folderBtn.Text = syncing ? "Hủy" : "Thư mục";
        bigBtn.Invalidate();
    }

    /// <summary>
    /// Follows the same priority as UpdateGameUi, so the click does what the button says: install
    /// or resume, apply listed updates, fetch pending files, or play.
    /// </summary>
    void GameAction()
    {
        if (selected == "11" && !e11Allowed) return;     // Soon: nothing happens
        if (syncing || checking || running) return;
        if (gameDir == null)
        {
            // A stopped install resumes into the same folder without asking again.
            if (pendingInstall != null) StartInstall(pendingInstall);
            else InstallGame();
            return;
        }
        // Listed game updates apply only to Engine14.
        if (cur.Is14 && upd != null && upd.Pending.Count > 0)
        {
            InstallPatches();
            return;
        }
        if (pending != null && pending.Count > 0)
        {
            Fetch(gameDir, pending, false);
            return;
        }
        PlayGame();
    }

    /// <summary>
    /// Fetches the update list again on a worker; deep asks AfterUpdateList for a full content
    /// check instead of the quick one. Ignored while another check or download runs.
    /// </summary>
    void RefreshGameAsync(bool deep = false)
    {
        if (syncing || checking) return;
        checking = true;
        busy = null;
        UpdateGameUi();
        new Thread(() =>
        {
            Updater u = null;
            string err = null;
            try
            {
                u = new Updater(dir, gameDir, ManifestUrl, Progress);
                u.AutoLauncher = false;
                u.Run();
            }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                checking = false;
                if (err != null)
                {
                    UpdateGameUi();
                    Say("Không kiểm tra được bản cập nhật: " + err, true);
                    return;
                }
                upd = u;
                FillNews();
                // A newer launcher stops everything else; game updates wait until the launcher is
                // current.
                if (u.NewLauncher != null) { UpdateGameUi(); AskLauncherUpdate(); return; }
                AfterUpdateList(deep);
            });
        }) { IsBackground = true }.Start();
    }

    // Listed game updates come first; otherwise check the files.
    void AfterUpdateList(bool deep = false)
    {
        if (cur.Is14 && gameDir != null && upd.Pending.Count > 0)
        {
            UpdateGameUi();
            Say("Có bản cập nhật mới (bạn đang ở " + Updater.GameVersion(gameDir) + "): "
                + string.Join("; ", upd.Pending.Select(p => Updater.Id(p) + (Updater.Title(p) != "" ? " – " + Updater.Title(p) : ""))), false);
        }
        else CheckGameAsync(deep);
    }

    /// <summary>
    /// Looks for the game process by name; if the process list cannot be read, the game counts as
    /// not running.
    /// </summary>
    bool GameRunning()
    {
        try { return Process.GetProcessesByName("fifazf").Length > 0; }
        catch { return false; }
    }

    // Plain words for a file that another program holds open.
    static string Friendly(string err)
    {
        return err != null && err.Contains("being used by another process")
            ? "File game đang bị chương trình khác mở (thường là game còn đang chạy). Tắt game rồi bấm lại." : err;
    }

    // Install the listed game updates, then check the files.
    void InstallPatches()
    {
        if (GameRunning()) { Say(CloseGameFirst, true); return; }
        syncing = true;
        busy = "Đang cập nhật…";
        UpdateGameUi();
        new Thread(() =>
        {
            string err = null;
            try { upd.InstallPending(); }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                syncing = false; busy = null;
                if (err != null) { UpdateGameUi(); Say("Cập nhật lỗi: " + Friendly(err) + ". Bấm Cập nhật để thử lại.", true); return; }
                upd.Pending.Clear();
                Say("Đã cập nhật game lên " + Updater.GameVersion(gameDir) + ".", false);
                CheckGameAsync();        // catches anything else that differs
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Checks a folder against the currently selected engine, so the same path can pass for one
    /// engine and fail for the other.
    /// </summary>
    bool IsGame(string d) { return cur.IsGame(d); }

    /// <summary>
    /// The launcher folder is returned without its trailing separator so it compares with stored
    /// paths. A folder found by the search is saved, so later starts take the first branch.
    /// </summary>
    string FindGameDir()
    {
        // 1. Explicit choice from a previous session, then the launcher folder.
        string s = ini.Get("game_dir", "");
        if (IsGame(s)) return s;
        if (IsGame(dir)) return dir.TrimEnd('\\');

        // 2. Otherwise look for an existing install.
        if (snapshot || Program.TestMode) return null;
        s = Program.FindInstalledGame(dir);
        if (s != null) { ini.Set("game_dir", s); ini.Save(); }
        return s;
    }

    /// <summary>
    /// Compares the current engine's folder against its file manifest on a worker. deep reads file
    /// contents and reports progress; otherwise the check is the quick one. The result becomes
    /// pending, the list GameAction downloads.
    /// </summary>
    void CheckGameAsync(bool deep = false)
    {
        if (syncing) return;                 // buttons already show it

        if (gameDir == null)                 // nothing installed here
        {
            UpdateGameUi();
            // The message shows NeedGb - 1 as the rough download size, while the install prompt
            // asks for NeedGb free.
            Say("Chưa có game trên máy này. Bấm \"Cài đặt " + cur.Title + "\" (khoảng "
                + (cur.NeedGb - 1) + " GB), hoặc \"Thư mục\" nếu đã cài ở chỗ khác.", false);
            return;
        }

        checking = true;
        busy = deep ? "Đang kiểm tra file…" : null;
        UpdateGameUi();

        // The folder is captured before the thread starts so the worker checks the folder it began
        // with, whatever the field holds later.
        string gd = gameDir;
        new Thread(() =>
        {
            List<GameSync.Item> todo = null;
            string err = null;
            try
            {
                List<GameSync.Item> manifest = GameSync.Manifest();
                // A content check reads every file: show counts as it goes.
                todo = GameSync.Missing(gd, manifest, deep, (done, total) =>
                    Progress("Đang kiểm tra file " + done + " / " + total,
                             "Đang kiểm tra " + (done * 100 / Math.Max(1, total)) + "%"), Stop);
            }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                checking = false;
                busy = null;
                if (err != null)
                {
                    // A failed check clears pending so the button does not offer a stale repair
                    // list.
                    pending = null;
                    UpdateGameUi();
                    Say("Không kiểm tra được bản cập nhật game: " + err, true);
                    return;
                }
                pending = todo;
                pendingDeep = deep;
                UpdateGameUi();
                if (todo.Count == 0) Say(deep ? "Đã kiểm tra: game không thiếu, không lỗi file nào."
                    : !cur.Is14 ? cur.Title + " đã sẵn sàng. Bấm Chơi để vào game."
                    : "Launcher v1.8.3 · Game " + Updater.GameVersion(gameDir) + " – đều là bản mới nhất.", false);
                else Say(deep ? "Có file bị thiếu hoặc hỏng. Bấm nút bên dưới để tải lại."
                              : "Có bản cập nhật game. Bấm Cập nhật để tải về và cài.", false);
            });
        }) { IsBackground = true }.Start();
    }

    // Pick an existing install, or an empty folder to install into.
    void ChooseGameDir()
    {
        if (syncing) return;
        using (FolderBrowserDialog d = new FolderBrowserDialog
        {
            Description = "Chọn thư mục đã cài " + cur.Title + " (có file fifazf.exe), hoặc thư mục trống để cài mới.",
            ShowNewFolderButton = true,
        })
        {
            if (gameDir != null) d.SelectedPath = gameDir;
            if (d.ShowDialog(this) != DialogResult.OK) return;
            string chosen = d.SelectedPath;

            if (IsGame(chosen))
            {
                gameDir = chosen;
                // The folder is saved under the engine's own settings key, so each engine
                // remembers its own install.
                ini.Set(cur.IniKey, chosen);
                ini.Save();
                pendingInstall = null;
                Say("Đã chọn thư mục game: " + chosen, false);
                if (inGame) RefreshGameAsync();
                return;
            }

            // A folder with the game executable that failed IsGame for the current engine is taken
            // to belong to the other engine.
            if (File.Exists(Path.Combine(chosen, "fifazf.exe")))
            {
                Say("Thư mục này là game " + (cur.Is14 ? "Engine11" : "Engine14") + ", không phải " + cur.Title + ". Chọn thư mục khác.", true);
                return;
            }

            if (!inGame) { Say("Thư mục này chưa có game. Đăng nhập rồi bấm \"Cài đặt " + cur.Title + "\".", false); return; }
            if (MessageBox.Show(this, "Thư mục này chưa có game.\n\nTải và cài " + cur.Title + " vào:\n"
                + InstallPath(chosen) + " ?", "O3 Memories", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                StartInstall(InstallPath(chosen));
        }
    }

    // An empty folder, or one already named for the game, is used as is;
    // otherwise the game gets its own subfolder.
    string InstallPath(string d)
    {
        bool empty = Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any();
        string name = Path.GetFileName(d.TrimEnd('\\'));
        bool obvious = empty || name.Equals(cur.Folder, StringComparison.OrdinalIgnoreCase)
            || (cur.Is14 && name.Equals("FO3_Legacy", StringComparison.OrdinalIgnoreCase));
        return obvious ? d : Path.Combine(d, cur.Folder);
    }

    /// <summary>
    /// The free-space threshold is NeedGb + 1 GiB: with NeedGb = 7 the C drive needs more than 8
    /// GiB free. First() throws when no fixed drive is ready, and the catch then falls back to C.
    /// </summary>
    string DefaultInstallDir()
    {
        // C: when it has room, else the fixed drive with the most free space.
        string tail = @"Games\" + cur.Folder;
        try
        {
            DriveInfo c = new DriveInfo("C");
            if (c.IsReady && c.AvailableFreeSpace > (long)(cur.NeedGb + 1) << 30)
                return @"C:\" + tail;
            DriveInfo best = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
                .OrderByDescending(x => x.AvailableFreeSpace).First();
            return Path.Combine(best.RootDirectory.FullName, tail);
        }
        catch { return @"C:\" + tail; }
    }

    /// <summary>
    /// Yes installs to the default folder, No opens the folder picker, and Cancel does nothing.
    /// </summary>
    void InstallGame()
    {
        string d = DefaultInstallDir();
        DialogResult ans = MessageBox.Show(this,
            "Cài " + cur.Title + " vào:\n" + d + "\n\n(cần khoảng " + cur.NeedGb + " GB trống)"
            + "\n\nYes = cài ở đây · No = chọn thư mục khác",
            "Cài đặt " + cur.Title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (ans == DialogResult.Yes) StartInstall(d);
        else if (ans == DialogResult.No) ChooseGameDir();
    }

    /// <summary>
    /// Refuses non-ASCII paths, creates the folder, then on a worker works out which files are
    /// missing and whether the drive has room. Only when both pass does it hand off to Fetch on the
    /// UI thread.
    /// </summary>
    void StartInstall(string d)
    {
        if (d.Any(ch => ch > 127))
        {
            // Only plain ASCII install paths are accepted.
            Say("Đường dẫn cài đặt chỉ được dùng chữ không dấu: " + d, true);
            return;
        }
        try { Directory.CreateDirectory(d); }
        catch { Say("Không tạo được thư mục " + d + ". Chọn chỗ khác (ví dụ ổ D:).", true); return; }
        syncing = true;
        busy = "Đang chuẩn bị…";
        UpdateGameUi();
        new Thread(() =>
        {
            try
            {
                List<GameSync.Item> all = GameSync.Manifest();
                // On a folder that already holds part of the game, only the missing files are
                // counted, so a resumed install needs less space.
                List<GameSync.Item> todo = GameSync.Missing(d, all, false, null, Stop);
                // 700L << 20 adds 700 MB of headroom on top of the bytes still to download.
                long need = todo.Sum(i => i.Size) + (700L << 20);     // plus 700 MB of room
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(d))).AvailableFreeSpace;
                // The text shows whole GB, a comma, then one digit from the leftover megabytes
                // divided by 103.
                if (free < need) throw new Exception("ổ đĩa không đủ chỗ: cần " + (need >> 30) + "," + (need >> 20) % 1024 / 103
                    + " GB, còn " + (free >> 30) + " GB");
                Ui(() => Fetch(d, todo, true));
            }
            catch (Exception ex)
            {
                // The exception is captured in the lambda, so its message reaches the UI thread
                // with syncing cleared.
                Ui(() => { syncing = false; busy = null; UpdateGameUi(); Say("Không cài được: " + ex.Message, true); });
            }
        }) { IsBackground = true }.Start();
    }

    // Download the given files into d, reporting progress to the server.
    void Fetch(string d, List<GameSync.Item> todo, bool install)
    {
        if (!install && GameRunning()) { Say(CloseGameFirst, true); return; }

        syncing = true;
        cancelReq = false;
        busy = (install ? "Đang cài đặt… 0%" : "Đang cập nhật… 0%");
        UpdateGameUi();

        DateTime t0 = DateTime.UtcNow;
        string verb = install ? "Đang cài đặt… " : "Đang cập nhật… ";
        // The report kind is install, repair (pending came from a content scan) or update, with
        // "11" added for Engine11: a repair on Engine11 is reported as "repair11".
        InstallReport report = new InstallReport(account, ikey, (install ? "install" : pendingDeep ? "repair" : "update") + (cur.Is14 ? "" : "11"));
        // The engine is captured so the completion saves the folder and title of the engine that
        // started the job.
        Engine eng = cur;
        // Written by the worker's progress callback and read by the completion on the UI thread,
        // so the final report carries the last known byte counts.
        long lastGot = 0, lastTotal = 0;
        new Thread(() =>
        {
            string err = null;
            try
            {
                // Big jobs go through packs first; the rest file by file.
                List<GameSync.Pack> packs = null;
                List<GameSync.Item> rest = todo;
                // Packs are considered only from 2000 files up. PlanPacks splits the list into
                // packs to fetch and a remainder of single files.
                if (todo.Count >= 2000)
                {
                    List<GameSync.Pack> list = GameSync.Packs();
                    if (list != null) GameSync.PlanPacks(todo, list, out packs, out rest);
                }
                long packBytes = packs == null ? 0 : packs.Sum(p => p.Size);
                long total = packBytes + rest.Sum(i => i.Size);
                lastTotal = total;
                report.Send("start", 0, total);

                Action<long, string> show = (got, what) =>
                {
                    lastGot = got;
                    report.Send("progress", got, total);
                    // The rate averages over the whole job, with at least one second elapsed: 300
                    // MB after 60 s is 5 MB/s, and 1200 MB left then gives 00:04:00.
                    double ts = Math.Max(1, (DateTime.UtcNow - t0).TotalSeconds);
                    double rate = got / ts;                 // bytes/s, whole progress
                    // A zero total counts as 100%, and the percentage is capped at 100.
                    int pct = total > 0 ? (int)Math.Min(100, got * 100 / total) : 100;
                    string eta = rate > 0 ? TimeSpan.FromSeconds(Math.Max(0, total - got) / rate).ToString(@"hh\:mm\:ss") : "";
                    string s1 = (got >> 20) + " / " + (total >> 20) + " MB", s2 = (rate / 1048576.0).ToString("0.0") + " MB/s";
                    Progress(s1 + " · " + s2 + " · còn " + eta + " · " + what, verb + pct + "%");
                };

                if (packs != null && packs.Count > 0)
                    rest = GameSync.FetchPacks(d, todo, packs, (got, i, n) => show(got, "gói " + i + "/" + n), Stop);
                // The per-file callback counts from zero, so the pack bytes already fetched are
                // added to keep the overall progress rising.
                GameSync.Fetch(d, rest, (got, files) => show(packBytes + got, files + "/" + rest.Count + " file"), Stop);
            }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                // cancelReq is read before being reset, so a stop the user asked for is reported
                // as "cancel" rather than as an error.
                bool cancelled = cancelReq;
                syncing = false;
                busy = null;
                cancelReq = false;
                if (err != null) report.Send(cancelled ? "cancel" : "error", lastGot, lastTotal, cancelled ? null : err);
                else report.Send("done", lastTotal, lastTotal);
                if (err != null)
                {
                    if (install) { gameDir = null; pendingInstall = d; }
                    UpdateGameUi();
                    if (cancelled) Say("Đã dừng tải. Bấm Tiếp tục để tải tiếp, phần đã tải vẫn giữ.", false);
                    else Say("Dừng giữa chừng: " + Friendly(err) + ". Bấm nút để tải tiếp (file đã tải được giữ lại).", true);
                }
                else
                {
                    gameDir = d;
                    ini.Set(eng.IniKey, d);
                    ini.Save();
                    pendingInstall = null;
                    // A fresh install counts every listed update as installed.
                    if (install && eng.Is14 && upd != null)
                        try { Updater.MarkInstalled(d, upd.All.Select(Updater.Id)); } catch { }
                    pending = null;
                    ApplyLanguage(lang);
                    UpdateGameUi();
                    Say(install ? "Đã cài xong " + eng.Title + ". Bấm Chơi để vào sân!" : "Đã cập nhật xong.", false);
                }
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Posts a to the UI thread unless the form is closing; exceptions from a form whose handle is
    /// gone are swallowed.
    /// </summary>
    void Ui(Action a) { try { if (!closing) BeginInvoke(a); } catch { } }

    /// <summary>
    /// Progress callback from worker threads, marshalled through Ui. button becomes busy (and the
    /// login button's text while it is disabled on the login page); text goes to Say.
    /// </summary>
    void Progress(string text, string button)
    {
        Ui(() =>
        {
            if (button != null)
            {
                busy = button;
                if (!inGame && !loginBtn.Enabled) loginBtn.Text = button;
            }
            if (text != null) Say(text, false);
            // The first number before "%" in the button text becomes the bar value: "Đang cài đặt…
            // 42%" sets progress to 0.42.
            Match pct = button == null ? null : Regex.Match(button, @"(\d+)%");
            // The speed shown in the hidden detail label is the first "N MB/s" in the text, read
            // only while syncing.
            Match spd = text == null ? null : Regex.Match(text, @"[\d.,]+ MB/s");
            if (syncing && pct != null && pct.Success) progress = int.Parse(pct.Groups[1].Value) / 100f;
            if (syncing && spd != null && spd.Success) speed = spd.Value;
            UpdateGameUi();
        });
    }

    /// <summary>
    /// Checks the update list once more before starting the game. A newer launcher or a pending
    /// Engine14 update must be handled first; otherwise Login starts the game.
    /// </summary>
    void PlayGame()
    {
        string exe = Path.Combine(gameDir, "fifazf.exe");
        if (!File.Exists(exe)) { Say("Không thấy fifazf.exe trong thư mục game.", true); return; }
        checking = true;
        busy = "Đang kiểm tra cập nhật…";
        UpdateGameUi();
        new Thread(() =>
        {
            Updater u = null; string err = null;
            try
            {
                u = new Updater(dir, gameDir, ManifestUrl, Progress);
                u.AutoLauncher = false;
                u.Run();
            }
            catch (Exception ex) { err = ex.Message; }
            Ui(() =>
            {
                checking = false; busy = null;
                if (err == null && u.NewLauncher != null) { UpdateGameUi(); AskLauncherUpdate(); return; }
                if (err == null && cur.Is14 && u.Pending.Count > 0)
                {
                    // The fresh list is stored so InstallPatches installs exactly what the dialog
                    // listed.
                    upd = u;             // keep the list InstallPatches installs
                    UpdateGameUi();
                    if (UpdateDialog.Ask(this, "Có bản cập nhật game",
                            "Phải cập nhật trước khi vào game:\n\n"
                            + string.Join("\n", u.Pending.Select(p => "• " + Updater.Id(p) + (Updater.Title(p) != "" ? " – " + Updater.Title(p) : "")))
                            + "\n\nDung lượng: " + Mb(u.Pending.Sum(p => Updater.Size(p))), "Cập nhật", Glyph.Download))
                        InstallPatches();
                    return;
                }
                Login(exe);
            });
        }) { IsBackground = true }.Start();
    }

    // Re-authenticate at play time, then start the game with the token
    // the server hands back.
    void Login(string exe)
    {
        checking = true;
        busy = "Đang đăng nhập…";
        UpdateGameUi();
        // Refresh paints the busy button now, because the blocking call below holds the UI thread.
        bigBtn.Refresh();
        try
        {
            // Uses the current text in the login boxes, not the remembered copy, and reports the
            // installed Engine14 version or Engine11's fixed version.
            Dictionary<string, object> r = Api.Call("/launcher/login", new Dictionary<string, object>
            {
                { "username", user.Box.Text.Trim() }, { "password", pass.Box.Text },
                { "launcher", "v1.8.3" }, { "game", cur.Is14 ? Updater.GameVersion(gameDir) : "v1.0.0" },
            }, cur.Api);   // Engine14 or Engine11, same endpoint on both

            checking = false; busy = null;
            if (!Api.Ok(r))
            {
                string reason = Api.Str(r, "reason");
                UpdateGameUi();
                // A refusal mentioning an update opens the update prompt: a launcher refusal runs
                // the launcher update, anything else re-checks the game.
                if (Api.Str(r, "update") == "True" || reason.Contains("cập nhật") || reason.Contains("đã cũ"))
                {
                    if (UpdateDialog.Ask(this, "Có bản cập nhật mới", reason + "\n\nBấm Cập nhật để tải ngay.", "Cập nhật", Glyph.Download))
                    {
                        if (reason.Contains("launcher")) RunLauncherUpdate(); else RefreshGameAsync();
                    }
                    else Say("Chưa cập nhật nên chưa vào game được.", false);
                    return;
                }
                Say(reason, true);
                return;
            }
            string token = Api.Str(r, "token");
            ApplyLanguage(lang);

            // Returns the names of the gamepads it set up for the game; Gamepads.Restore runs when
            // the game exits.
            List<string> fixedPads = Gamepads.Fix(gameDir);

            // Resolution cap from the primary screen.
            Rectangle scr = Screen.PrimaryScreen.Bounds;

            // Arguments carry this process's id, the engine's game server, the token, the engine's
            // region, and the primary screen's size as the largest allowed resolution.
            string args = string.Format(
                "pid {0} gameserver {1} protocol http dumptruck 127.0.0.1 dbglog 1 region {5} token {2} accnt 1 " +
                "dlang 0 maxwidth {3} maxheight {4} maxquality 3",
                Process.GetCurrentProcess().Id, cur.GameAddr, token,
                scr.Width, scr.Height, cur.Region);

            ProcessStartInfo si;
            if (cur.Is14)
            {
                si = new ProcessStartInfo(exe, args) { WorkingDirectory = gameDir, UseShellExecute = false };
                // For Engine14 the RunAsInvoker compatibility setting starts the game with the
                // launcher's own rights instead of asking for elevation.
                si.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            }
            else
            {
                // Engine11 goes through the shell, which can raise an elevation prompt; cancelling
                // it is handled just below.
                si = new ProcessStartInfo(exe, args) { WorkingDirectory = gameDir, UseShellExecute = true };
            }
            Process proc;
            try { proc = Process.Start(si); }
            catch (Win32Exception ex)
            {
                // Cancelled UAC prompt: ERROR_CANCELLED = 1223.
                if (ex.NativeErrorCode != 1223) throw;
                running = false;
                UpdateGameUi();
                Say(cur.Title + " cần quyền quản trị (admin) để chạy: bấm Chơi lại rồi chọn Yes.", true);
                return;
            }
            running = true;
            UpdateGameUi();
            Say((fixedPads.Count > 0 ? "Đã cài tay cầm " + string.Join(", ", fixedPads) + " cho game. " : "") + "Giữ cửa sổ game ở trên cùng trong lúc tải.", false);
            WindowState = FormWindowState.Minimized;
            proc.EnableRaisingEvents = true;
            // Exited fires on a worker thread, so the cleanup goes through Ui: restore the
            // gamepads, clear running and bring the window back.
            proc.Exited += (s, e) => Ui(() =>
            {
                Gamepads.Restore();
                running = false;
                WindowState = FormWindowState.Normal;
                UpdateGameUi();
                Say("Game đã thoát.", false);
            });
        }
        catch (Exception ex)
        {
            checking = false;
            busy = null;
            running = false;
            UpdateGameUi();
            // A WebException is reported as a connection problem; any other failure shows its own
            // message.
            Say(ex is WebException ? "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại." : "Không chạy được game: " + ex.Message, true);
        }
    }

    // Copy the chosen language file over the game's string table. th restores
    // the original, which is kept as a backup.
    void ApplyLanguage(string code)
    {
        try
        {
            if (gameDir == null || !cur.Is14) return;
            string folder = Path.Combine(gameDir, @"data\ui\external");
            string live = Path.Combine(folder, "LANGUAGESTRING_THA.json");
            string backup = Path.Combine(folder, "LANGUAGESTRING_THA.orig.json");
            if (!File.Exists(backup) && File.Exists(live)) File.Copy(live, backup);
            string src = code == "th" ? backup : Path.Combine(folder, "LANGUAGESTRING_THA." + code + ".json");
            if (!File.Exists(src)) src = Path.Combine(folder, "LANGUAGESTRING_THA.vi.json");
            if (File.Exists(src)) File.Copy(src, live, true);
        }
        catch { }
    }

    /// Puts a launcher shortcut on the desktop unless one is already there.
    void EnsureDesktopShortcut()
    {
        // If a shortcut exists under either of the two names checked, nothing is created. The
        // shortcut is built through the WScript.Shell COM object using late-bound calls; the
        // executable path is then saved under "shortcut". Any failure is ignored.
        try
        {
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (File.Exists(Path.Combine(desk, "O3 Memories.lnk")) ||
                File.Exists(Path.Combine(desk, "FO3 Legacy.lnk"))) return;
            string lnk = Path.Combine(desk, "O3 Memories.lnk");
            string exe = Application.ExecutablePath;
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                                       null, sh, new object[] { lnk });
            Type s = sc.GetType();
            s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir.TrimEnd('\\') });
            s.InvokeMember("Description", BindingFlags.SetProperty, null, sc,
                                new object[] { "O3 Memories Community - đăng nhập và vào game" });
            s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            ini.Set("shortcut", exe);
            ini.Save();
        }
        catch { }
    }

    /// <summary>
    /// Encrypts with DPAPI for the current Windows user and stores the result as Base64. An empty
    /// string stays empty, so "nothing saved" is simply "".
    /// </summary>
    static string Protect(string s)
    {
        if (s == "") return "";
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(s), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Any failure, such as bad Base64 or data protected by another user, gives "", the same as no
    /// saved password.
    /// </summary>
    static string Unprotect(string s)
    {
        try
        {
            return s == "" ? "" : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// Starts the server check and a login, then polls every 500 ms. Once the run has settled for
    /// over 3 seconds, or after 90 seconds in any case, it writes a screenshot and a text report to
    /// SelfTest and closes the form.
    /// </summary>
    void RunSelfTest()
    {
        CheckServerAsync();
        DoLogin();
        DateTime t0 = DateTime.UtcNow;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 500 };
        t.Tick += (s, e) =>
        {
            // Settled means: on the game page, no check or download running; on the login page, no
            // login in progress.
            if (!((inGame ? (!checking && !syncing && (DateTime.UtcNow - t0).TotalSeconds > 3)
                          : (!loggingIn && (DateTime.UtcNow - t0).TotalSeconds > 3))
                  || (DateTime.UtcNow - t0).TotalSeconds >= 90)) return;
            t.Stop();
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(SelfTest, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The report reads the hidden state and detail labels, which UpdateGameUi fills for
            // exactly this purpose.
            File.WriteAllText(SelfTest + ".txt", "inGame=" + inGame + "\nstatus=" + (inGame ? msgLbl.Text : status.Text)
                + "\nstate=" + stateLbl.Text + " / " + detailLbl.Text
                + "\ng14=" + g14.Sub + "\nbig=" + bigBtn.Text + " enabled=" + bigBtn.Enabled
                + "\nonline=" + onlineLbl.Text + "\nnews0=" + cards[0].Title + "\n", System.Text.Encoding.UTF8);
            Close();
        };
        t.Start();
    }

    /// Self-test only: where the screenshot and its text report are written.
    public string SelfTest;

    /// Test mode only: paint the game page with fixed sample data.
    public void SnapshotGame(string view)
    {
        if (view != "game" && view != "game11" && view != "game11a" && view != "gameu") return;
        mailKnown = true;
        // The "gameu" view shows the unverified-email badge; the others show it verified.
        mailOk = view != "gameu";
        mailAddr = "admin@community.example";
        players = "798";
        pill = "Online · 798/800 HLV";
        pillDot = Theme.Green;
        news = new List<string[]>
        {
            new[]{"Quà tân thủ 500 triệu EP cho 1000 HLV đầu tiên","16/11","x","event"},
            new[]{"Xác thực email cho tài khoản trước hết ngày 21/11","18/11","","quan trọng","x"},
            new[]{"Kết bạn và đá giao hữu với bạn bè","15/11","x","feature"},
            new[]{"Việt hóa đầy đủ","15/11","x","update"},
        };
        if (bell != null) bell.Count = 3;
        bannerInfo = new[] { "Quà tân thủ 500 triệu EP", "Cho 1000 HLV đầu tiên tạo đội", "" };
        upd = new Updater(dir, null, ManifestUrl, Progress);
        gameDir = null;
        EnterGame("admin");
        Say("Chưa có game trên máy này. Bấm \"Cài đặt Engine14\" (khoảng 6 GB), hoặc \"Thư mục\" nếu đã cài ở chỗ khác.", false);
        if (view == "game11") Choose("11");
        if (view == "game11a")
        {
            // The access flag and the tile are set directly, in place of CheckEngine11Async's
            // login result.
            e11Allowed = true; g11.Dim = false;
            Engine.E11.GameDir = null;
            Choose("11");
            Say("Chưa có game trên máy này. Bấm \"Cài đặt Engine11\" (khoảng 3 GB), hoặc \"Thư mục\" nếu đã cài ở chỗ khác.", false);
        }
    }
}

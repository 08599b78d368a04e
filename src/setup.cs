/*
 * Runs the one-time, per-user launcher install. `Setup.Handle` chooses between three paths: keep
 * running normally, refresh an existing install and open it, or show `SetupForm`.
 * `SetupForm.Install` calls `CopySelf` to put the running exe at `Target`, carries over an
 * existing `FO3Play.ini`, creates or removes the three shortcuts to match the checkboxes, and then
 * starts the installed copy. `Target`, the shortcut paths and the install folder all come from
 * `Dir`, so changing `Dir` moves the whole install.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Cài đặt một lần: launcher chép vào %LOCALAPPDATA%\Programs\O3 Memories và tạo phím tắt
static class Setup
{
  public const string ExeName = "O3Memories.exe", LinkName = "O3 Memories.lnk";
  public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "O3 Memories");
  public static string Target { get { return Path.Combine(Dir, ExeName); } }

  // true = xử lý xong, thoát; false = tiếp tục bình thường
  public static bool Handle()
  {
    var exe = Application.ExecutablePath;
    // The checks run in order. A copy sitting beside `fifazf.exe` is never installed, even if an
    // install already exists.
    var cur = Path.GetDirectoryName(exe);

    // Chạy trong thư mục game → không cài
    if (File.Exists(Path.Combine(cur, "fifazf.exe"))) return false;
    // Đang chạy bản đã cài → tiếp tục bình thường
    if (string.Equals(Path.GetFullPath(cur).TrimEnd('\\'), Path.GetFullPath(Dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
    // Đã cài rồi → cập nhật bản đã cài nếu khác, rồi mở bản đã cài
    if (File.Exists(Target)) { try { CopySelf(); } catch { } Start(Target); return true; }
    // This is reached only on a first run, when `Target` does not exist yet. It returns true
    // whether the user installs or cancels, because a successful install starts the installed copy
    // itself.
    Application.Run(new SetupForm());
    return true;
  }

  /// <summary>
  /// Throws if the rename or copy fails. `Handle` ignores that and still opens the old `Target`,
  /// while `Install` shows the message in `msg`.
  /// </summary>
  public static void CopySelf()
  {
    var exe = Application.ExecutablePath;
    Directory.CreateDirectory(Dir);
    if (File.Exists(Target))
    {
      // Compares the full contents of both files. An identical installed copy is left alone, so
      // `Handle` can call this on every run from elsewhere without piling up `.old-launcher`
      // files.
      if (File.ReadAllBytes(Target).SequenceEqual(File.ReadAllBytes(exe))) return;
      // Đổi tên bản cũ (vẫn cho phép ghi đè khi bản cũ đang chạy)
      File.Move(Target, Path.Combine(Dir, "O3Memories." + DateTime.Now.Ticks + ".old-launcher"));
    }
    // Copying without overwrite works here because `Target` was either just renamed away or never
    // existed.
    File.Copy(exe, Target);
  }

  public static void Start(string exe)
  {
    // The working directory is the exe's own folder, the same choice `Updater.Run` makes when it
    // restarts the app.
    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
  }

  // Phím tắt .lnk — tạo qua WScript.Shell (IDispatch, không cần tham chiếu typelib)
  public static void Shortcut(string lnk, bool make)
  {
    // With `make` false an existing shortcut is deleted, so unticking a box on reinstall removes a
    // shortcut left by an earlier install. Delete errors are ignored.
    if (!make) { try { if (File.Exists(lnk)) File.Delete(lnk); } catch { } return; }
    Directory.CreateDirectory(Path.GetDirectoryName(lnk));
    var t = Type.GetTypeFromProgID("WScript.Shell");
    var shell = Activator.CreateInstance(t);
    var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
    var st = sc.GetType();
    st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { Target });
    st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Dir });
    st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "O3 Memories Community" });
    st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Target + ",0" }); // icon nhúng trong .exe
    // Nothing is written to disk until `Save`. A failure before this leaves no `.lnk`, only the
    // created folder.
    st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
  }
}

// ---- Cửa sổ cài đặt (viền bo, cùng theme) ----
class SetupForm : Form
{
  /// <summary>
  /// One fixed size drives the layout, the rounded `Region` and the border drawn in `OnPaint`.
  /// </summary>
  const int Wd = 520, Ht = 404;
  readonly CheckRow desk, start, auto;
  readonly Label msg;

  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, int w, int l);

  public SetupForm()
  {
    Text = "Cài đặt O3 Memories";
    FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
    BackColor = Theme.Card; ForeColor = Theme.Fg; Font = Theme.F(400, 14);
    DoubleBuffered = true;
    ClientSize = new Size(Wd, Ht);
    try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("o3.ico")) if (s != null) Icon = new Icon(s); } catch { }
    MouseDown += delegate (object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 0x2, 0); } };
    var x = new IconButton(Glyph.Close, Theme.Card) { Location = new Point(Wd - 48, 10) };
    x.Click += delegate { Close(); }; Controls.Add(x);
    Controls.Add(new Label { Text = "Cài đặt launcher", Font = Theme.F(700, 22), AutoSize = false, Size = new Size(460, 36), Location = new Point(27, 92), BackColor = Theme.Card });
    Controls.Add(new Label { Text = "Launcher được cài vào máy (khoảng 0,3 MB). Game tải sau khi đăng nhập.", Font = Theme.F(400, 13), ForeColor = Theme.Muted, AutoSize = false, Size = new Size(464, 22), Location = new Point(28, 130), BackColor = Theme.Card });
    desk = new CheckRow("Tạo biểu tượng ngoài Desktop") { Checked = true, Location = new Point(28, 170), Size = new Size(460, 32), BackColor = Theme.Card };
    start = new CheckRow("Thêm vào Start Menu") { Checked = true, Location = new Point(28, 206), Size = new Size(460, 32), BackColor = Theme.Card };
    Controls.Add(new Label { Text = "Muốn ghim lên thanh Taskbar: mở Start, chuột phải vào O3 Memories → Ghim vào thanh tác vụ (Windows chỉ cho bạn tự ghim).", Font = Theme.F(400, 12), ForeColor = Theme.Dim, AutoSize = false, Size = new Size(430, 36), Location = new Point(56, 238), BackColor = Theme.Card });
    auto = new CheckRow("Tự mở launcher khi khởi động Windows") { Checked = false, Location = new Point(28, 280), Size = new Size(460, 32), BackColor = Theme.Card };
    Controls.AddRange(new Control[] { desk, start, auto });
    msg = new Label { ForeColor = Theme.Red, Font = Theme.F(400, 12), AutoSize = false, Size = new Size(200, 40), Location = new Point(28, 338), BackColor = Theme.Card };
    Controls.Add(msg);
    var ok = new PillButton("Cài đặt") { Location = new Point(342, 332), Size = new Size(150, 46), BackColor = Theme.Card, Font = Theme.F(700, 15), Radius = 10, Icon = Glyph.Download };
    var no = new PillButton("Hủy") { Style = BtnStyle.Ghost, Location = new Point(236, 332), Size = new Size(96, 46), BackColor = Theme.Card, Font = Theme.F(600, 15), Radius = 10 };
    ok.Click += delegate { Install(); }; no.Click += delegate { Close(); };
    Controls.Add(ok); Controls.Add(no); AcceptButton = null; // Enter xử lý trong KeyDown
    KeyPreview = true; // Enter/Escape qua KeyDown
    KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) Install(); else if (e.KeyCode == Keys.Escape) Close(); };
    // Clips the window to a rounded rectangle with radius 16. `OnPaint` traces the same shape
    // slightly inset so the outline stays visible inside the clip.
    using (var rp = Theme.Round(new RectangleF(0, 0, Wd, Ht), 16)) { Region = new Region(rp); }
  }

  /// <summary>
  /// Any exception stops the remaining steps and leaves the form open to retry. Steps that already
  /// ran, such as the copied exe, stay in place.
  /// </summary>
  void Install()
  {
    try
    {
      Setup.CopySelf();
      // Mang cấu hình sẵn có (login, độ phân giải, account...) để khỏi nhập lại
      var dir = Path.GetDirectoryName(Application.ExecutablePath);
      // The lookup order is: existing config in the install folder, then a file next to the
      // running exe, then the detected game folder. Only the first found file is copied, and a
      // config already in `Dir` is never replaced.
      var ini = Program.SettingsFile(Setup.Dir); // 1) cấu hình đã có trong thư mục cài
      if (!File.Exists(ini))
      {
        // 2) Cạnh launcher; 3) thư mục game đã phát hiện
        var game = Program.FindInstalledGame(dir);
        // When no game folder is found, the second entry is null and the `src != null` check skips
        // it.
        foreach (var src in new[] { Path.Combine(dir, "FO3Play.ini"), game != null ? Path.Combine(game, "FO3Play.ini") : null })
          if (src != null && File.Exists(src)) { File.Copy(src, ini); break; }
      }
      // Each checkbox maps to one folder: Desktop, Start Menu Programs, and Startup for launching
      // at Windows sign-in.
      Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Setup.LinkName), desk.Checked);
      Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Setup.LinkName), start.Checked);
      Setup.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Setup.LinkName), auto.Checked);
      // This runs only after `CopySelf` succeeds, so `Target` exists. Closing ends
      // `Application.Run` in `Handle`, which returns true so this process exits.
      Setup.Start(Setup.Target);
      Close();
    }
    catch (Exception ex) { msg.Text = "Không cài được: " + ex.Message; }
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    var g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // The rectangle is offset by half a pixel and shrunk by 1.5 so the 1.2px pen falls inside the
    // clipped `Region` instead of being cut off at the edge.
    using (var path = Theme.Round(new RectangleF(.5f, .5f, Wd - 1.5f, Ht - 1.5f), 16))
    using (var pen = new Pen(Color.FromArgb(90, Theme.Accent), 1.2f)) g.DrawPath(pen, path);
    Theme.Logo(g, 28, 28, 42);
    Theme.Wordmark(g, 82, 30, 22, 700, 8.5f, 3.5f, 2);
    base.OnPaint(e);
  }

  // Chụp ảnh cửa sổ ra PNG
  public static void Snapshot(string png)
  {
    // Placed far off-screen and kept off the taskbar so it is never seen. `DoEvents` lets it paint
    // before `DrawToBitmap`, and disposing the form closes it.
    using (var f = new SetupForm { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false })
    {
      f.Show(); Application.DoEvents();
      using (var bm = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bm, new Rectangle(0, 0, f.Width, f.Height)); bm.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
    }
  }
}

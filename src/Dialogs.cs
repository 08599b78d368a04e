using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The look of the setup window for every small dialog: title, rows stacked from the top, an error
// line, the main button and an optional ghost cancel. Enter presses the main button, Escape closes.
class ThemedDialog : Form
{
  protected const int Wd = 340;
  int y;                                        // top of the next row
  Label err;

  protected ThemedDialog(string title)
  {
    Text = title;
    FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
    BackColor = Theme.Card; ForeColor = Theme.Fg; Font = Theme.F(400, 14);
    // KeyPreview lets the form's KeyDown see Enter and Escape before the focused field handles
    // them.
    DoubleBuffered = true; KeyPreview = true;
    var x = new IconButton(Glyph.Close, Theme.Card) { Location = new Point(Wd - 48, 10) };
    x.Click += delegate { Close(); }; Controls.Add(x);
    y = 26;
    Wrapped(title, Theme.F(700, 20), Theme.Fg, Wd - 90);
    y += 8;
    KeyDown += delegate (object s, KeyEventArgs e)
    {
      // SuppressKeyPress keeps the Enter from also reaching the focused text box.
      if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); }
      else if (e.KeyCode == Keys.Escape) Close();
    };
  }

  protected void Note(string text, Color colour) { Wrapped(text, Theme.F(400, 14), colour, Wd - 56); }

  void Wrapped(string text, Font font, Color colour, int width)
  {
    var l = new Label { Text = text, ForeColor = colour, Font = font, AutoSize = false, Location = new Point(28, y), BackColor = Theme.Card };
    // The height follows the word-wrapped text at this width, so a long title or note pushes every
    // later row down.
    l.Size = new Size(width, TextRenderer.MeasureText(text, font, new Size(width, 1000), TextFormatFlags.WordBreak).Height + 4);
    Controls.Add(l); y += l.Height + 10;
  }

  protected Field Input(string caption, bool password = false)
  {
    var f = new Field(caption, password) { Location = new Point(28, y), BackColor = Theme.Card };
    // Each field takes a fixed 78 px of height, caption included.
    Controls.Add(f); y += 78;
    // Only the first input added gets the focus.
    if (ActiveControl == null) ActiveControl = f.Box;
    return f;
  }

  // Ends the layout: error line, buttons, size and rounded edge.
  protected void Buttons(string text, Glyph icon, bool cancel)
  {
    // Call this last. It lays out below the current y and fixes the form's size, so rows added
    // afterwards fall outside the window. Error needs err, so it only works after this call.
    err = new Label { ForeColor = Theme.Red, Font = Theme.F(400, 13), AutoSize = false, Size = new Size(Wd - 56, 36), Location = new Point(28, y), BackColor = Theme.Card };
    Controls.Add(err);
    var ok = new PillButton(text) { Icon = icon, Radius = 10, BackColor = Theme.Card, Font = Theme.F(700, 15), Location = new Point(Wd - 28 - 170, y + 40), Size = new Size(170, 46) };
    ok.Click += delegate { Submit(); }; Controls.Add(ok);
    if (cancel)
    {
      var no = new PillButton("Hủy") { Style = BtnStyle.Ghost, Radius = 10, BackColor = Theme.Card, Font = Theme.F(600, 15), Location = new Point(Wd - 28 - 170 - 106, y + 40), Size = new Size(96, 46) };
      no.Click += delegate { Close(); }; Controls.Add(no);
    }
    // The height is y plus 40 for the error line, 46 for the buttons and a 26 margin. For example,
    // y = 200 gives 312.
    ClientSize = new Size(Wd, y + 40 + 46 + 26);
    // Clips the window to a rounded rectangle of radius 16. The path is only needed while the
    // Region is built.
    using (var rp = Theme.Round(new RectangleF(0, 0, Wd, ClientSize.Height), 16)) Region = new Region(rp);
  }

  /// <summary>
  /// Refresh repaints now because Submit makes its server call on the UI thread. Without it, an
  /// earlier message would stay up until the call returns.
  /// </summary>
  protected void Error(string text) { err.Text = text; err.Refresh(); }

  // The main button; the forms that talk to the server replace it.
  protected virtual void Submit() { DialogResult = DialogResult.OK; Close(); }

  // Posts to the server; false shows the server's reason, or the network error, in the form.
  protected bool Post(string path, Dictionary<string, object> body)
  {
    try
    {
      var r = Api.Call(path, body);
      if (Api.Ok(r)) return true;
      // The server's own reason wins. An empty or missing reason falls back to a generic refusal.
      Error(Api.Str(r, "reason") != "" ? Api.Str(r, "reason") : "Máy chủ từ chối yêu cầu.");
    }
    catch { Error("Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại."); }
    return false;
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    // Inset by half a pixel so the 1.2 px border stays inside the clipped Region of the same
    // radius.
    using (var path = Theme.Round(new RectangleF(.5f, .5f, Wd - 1.5f, ClientSize.Height - 1.5f), 16))
    using (var pen = new Pen(Color.FromArgb(90, Theme.Accent), 1.2f)) e.Graphics.DrawPath(pen, path);
    base.OnPaint(e);
  }
}

// A question or notice; the owner is dimmed while it is open.
class UpdateDialog : ThemedDialog
{
  UpdateDialog(string title, string text, string button, Glyph icon) : base(title)
  {
    Note(text, Theme.Body);
    Buttons(button, icon, true);
  }

  public static bool Ask(Form owner, string title, string text, string button, Glyph icon = Glyph.None)
  {
    using (var dim = new DimForm(owner))
    using (var d = new UpdateDialog(title, text, button, icon))
    {
      // The dim layer is shown first and becomes the dialog's owner, so the dialog sits above it.
      // The finally block closes it even if ShowDialog throws.
      dim.Show(owner);
      try { return d.ShowDialog(dim) == DialogResult.OK; }
      finally { dim.Close(); }
    }
  }
}

// The signed-in account; true when the player chooses to verify the email.
class AccountForm : ThemedDialog
{
  AccountForm(string account, string email, bool ok) : base("Tài khoản")
  {
    Note("Tên đăng nhập: " + account, Theme.Fg);
    Note("Email: " + (email != "" ? email : "chưa có"), Theme.Body);
    Note(ok ? "Email đã xác thực." : "Email chưa xác thực: xác thực để giữ an toàn cho tài khoản.", ok ? Theme.Accent : Theme.Warn);
    // Cancel appears only when the email is unverified. For a verified account the single button
    // just closes.
    Buttons(ok ? "Đóng" : "Xác thực email", ok ? Glyph.None : Glyph.Check, !ok);
  }

  public static bool Open(Form owner, string account, string email, bool ok)
  {
    // True only for an unverified account whose player pressed the verify button.
    using (var f = new AccountForm(account, email, ok)) return f.ShowDialog(owner) == DialogResult.OK && !ok;
  }
}

// Asks for the address and has the server verify it.
class EmailForm : ThemedDialog
{
  public static string LastEmail;
  public static string TestEmail;               // self-test: filled in and sent by itself
  readonly string account, password;
  readonly Field mail;

  EmailForm(string account, string password, string email) : base("Xác thực email")
  {
    this.account = account; this.password = password;
    Note("Tài khoản " + account + " chưa xác thực email. Nhập email của bạn để xác thực.", Theme.Body);
    mail = Input("Email");
    mail.Box.Text = email ?? "";
    Buttons("Xác thực", Glyph.Check, true);
    // Self-test: the address is typed and submitted once the form is on screen, with no player
    // input.
    if (TestEmail != null) Shown += delegate { mail.Box.Text = TestEmail; Submit(); };
  }

  public static bool Ask(Form owner, string account, string password, string email)
  {
    using (var f = new EmailForm(account, password, email)) return f.ShowDialog(owner) == DialogResult.OK;
  }

  protected override void Submit()
  {
    string e = mail.Box.Text.Trim();
    if (e == "") { Error("Nhập địa chỉ email."); return; }
    // On failure Post has already shown the reason, and the form stays open for another try.
    if (!Post("/launcher/email", new Dictionary<string, object> { { "username", account }, { "password", password }, { "email", e } })) return;
    // LastEmail is set only after the server has accepted the address.
    LastEmail = e;
    base.Submit();
  }
}

class RegisterForm : ThemedDialog
{
  readonly MainForm main;
  readonly Field user, pass, again;

  public RegisterForm(MainForm main) : base("Đăng ký")
  {
    this.main = main;
    user = Input("Tên đăng nhập");
    pass = Input("Mật khẩu", true);
    again = Input("Nhập lại mật khẩu", true);
    Buttons("Đăng ký", Glyph.None, true);
  }

  protected override void Submit()
  {
    string name = user.Box.Text.Trim();
    // Only the name is trimmed. Spaces in a password are kept and compared as typed.
    if (name == "" || pass.Box.Text == "") { Error("Nhập tên đăng nhập và mật khẩu."); return; }
    // The repeat is checked locally, before anything is sent.
    if (pass.Box.Text != again.Box.Text) { Error("Mật khẩu nhập lại không khớp."); return; }
    if (!Post("/launcher/register", new Dictionary<string, object> { { "username", name }, { "password", pass.Box.Text } })) return;
    main.Say("Đã tạo tài khoản " + name + ". Đăng nhập để vào game.", false);
    base.Submit();
  }
}

class PasswordForm : ThemedDialog
{
  readonly MainForm main;
  readonly Field user, old, pass, again;

  public PasswordForm(MainForm main) : base("Đổi mật khẩu")
  {
    this.main = main;
    user = Input("Tên đăng nhập");
    old = Input("Mật khẩu hiện tại", true);
    pass = Input("Mật khẩu mới", true);
    again = Input("Nhập lại mật khẩu mới", true);
    Buttons("Đổi mật khẩu", Glyph.None, true);
  }

  protected override void Submit()
  {
    string name = user.Box.Text.Trim();
    // All three are required. The repeated new password is checked locally before the server is
    // asked.
    if (name == "" || old.Box.Text == "" || pass.Box.Text == "") { Error("Nhập đủ tên đăng nhập, mật khẩu hiện tại và mật khẩu mới."); return; }
    if (pass.Box.Text != again.Box.Text) { Error("Mật khẩu nhập lại không khớp."); return; }
    if (!Post("/launcher/password", new Dictionary<string, object> { { "username", name }, { "password", old.Box.Text }, { "new_password", pass.Box.Text } })) return;
    main.Say("Đã đổi mật khẩu. Đăng nhập bằng mật khẩu mới.", false);
    base.Submit();
  }
}

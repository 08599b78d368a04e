/*
 * Shows a borderless, topmost window that displays a bold headline and wrapped body text next to a
 * given control, without taking focus. Show stores the head, body and important fields, sizes the
 * window from the measured body height, places it on the control's screen and shows it, and
 * OnPaint reads those fields back to draw a rounded card. Snapshot lays out a separate instance
 * the same way off screen and saves its drawing to a PNG file. The fields must be set before
 * painting, since OnPaint has no other source of text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// In-app notification (on-screen toast), NOT a native Windows toast: a small,
// frameless panel shown just above (or, if there is no room, below) a given
// card, without taking focus. Shows in-app only (launcher must be open).
internal class NewsPopup : Form {
    /// <summary>
    /// W is the fixed width and Pad the inner margin; both measuring and drawing use them, so the
    /// measured body height fits the drawn rectangle.
    /// </summary>
    private const int W = 470, Pad = 18;
    private bool important;
    private string head = "", body = "";

    public NewsPopup() {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Bg; DoubleBuffered = true; TopMost = true;
    }
    protected override bool ShowWithoutActivation { get { return true; } }   // non-focusable toast
    protected override CreateParams CreateParams {
        get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020; return cp; } // no-activate, tool window, click-through
    }

    // show above the card, or below it when there is no room above.
    public void Show(Control card, string head, string body, bool important) {
        this.head = head; this.body = body.Replace("\r", "");
        this.important = important;
        // size to content
        int bh;
        using (Font f = Theme.F(400, 13f)) bh = TextRenderer.MeasureText(this.body, f, new Size(W - Pad*2, 10000), TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix).Height;
        // The height is an 18 px top margin, a 36 px headline band, the body and a bottom Pad; a
        // 40 px body gives 18+36+40+18 = 112.
        Size = new Size(W, 18 + 36 + bh + Pad);
        Point at = card.PointToScreen(Point.Empty);
        Rectangle scr = Screen.FromControl(card).WorkingArea;
        // This clamps the left edge 4 px inside the working area; with a 0 to 1920 screen and the
        // card at X 1700 it becomes min(1700, 1446) = 1446.
        int x = Math.Max(scr.Left+4, Math.Min(at.X, scr.Right-W-4));
        int y = at.Y - Height - 8;
        // If the popup would end above the top margin, it goes 8 px below the card instead, capped
        // so its bottom stays 4 px inside the screen.
        if (y < scr.Top + 4) y = Math.Min(at.Y + card.Height + 8, scr.Bottom - Height - 4);
        Location = new Point(x, y);
        Invalidate();
        // The first call shows the popup owned by the card's form; later calls only move and
        // repaint it.
        if (!Visible) { if (Owner==null) base.Show(card.FindForm()); else base.Show(); }
    }

    // renders the popup to a PNG file
    public static void Snapshot(string png, string head, string body) {
        using (Panel host = new Panel { Size = new Size(10, 10) })
        using (NewsPopup popup = new NewsPopup()) {
            popup.head = head; popup.body = body; popup.important = true;
            int bh; using (Font f = Theme.F(400, 13f)) bh = TextRenderer.MeasureText(body, f, new Size(W - Pad*2, 10000), TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height;
            popup.Size = new Size(W, 18 + 36 + bh + Pad);
            // The popup is placed far off screen, and DoEvents runs pending messages so it has
            // painted before DrawToBitmap copies it.
            popup.Location = new Point(-4000, -4000);
            popup.Show(); Application.DoEvents();
            using (Bitmap bmp = new Bitmap(popup.Width, popup.Height))
            { popup.DrawToBitmap(bmp, new Rectangle(0, 0, popup.Width, popup.Height)); bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias; g.Clear(Theme.Bg);
        Color border = (important ? Color.FromArgb(214, 69, 69) : Color.FromArgb(52, 66, 58));
        using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width-1.5f, Height-1.5f), 12))
        {
            using (var bg = new SolidBrush(important ? Color.FromArgb(30, 17, 19) : Color.FromArgb(16, 27, 21))) g.FillPath(bg, path);
            using (var bp = new Pen(border, 1.5f)) g.DrawPath(bp, path);
        }
        // This is a 4 px red bar on the left, inset 16 px from the top and bottom.
        if (important) using (var accent = new SolidBrush(Theme.Red)) g.FillRectangle(accent, 1, 16, 4, Height-32);
        using (Font f = Theme.F(700, 14f))
            TextRenderer.DrawText(g, head, f, new Rectangle(Pad, Pad, W - Pad*2, 24), important ? Color.FromArgb(255,120,120) : Theme.Fg, TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
        // The body starts at 54 (18+36) and its box works out to Height-68, which is the measured
        // body height plus 4.
        using (Font f = Theme.F(400, 13f))
            TextRenderer.DrawText(g, body, f, new Rectangle(Pad, 54, W - Pad*2, Height-36-Pad-Pad+4), Theme.Fg, TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);
    }
}

/*
 * Builds one card from a string array where index 1 is the date, 2 the tag, 3 the title, 4 the
 * body and an optional 5 is a link, so at least five entries are required. The constructor
 * measures the title and body at the given width and fixes the height once; resizing later does
 * not re-measure. OnPaint redraws a tag chip, the date, the title and the body in the same
 * vertical layout. The mouse enter and leave handlers toggle a hover flag that tints the card only
 * when a link is present.
 */
using System.Drawing;
using System.Windows.Forms;

// One notice in the notice panel. `[id,date,tag,title,body(\n),link(url or "")]`.
internal class NoticeItem : Control {
    private const int Pad = 17;               // card padding
    private readonly string date, tag, title, body;
    private readonly bool link;
    private bool hover;

    public NoticeItem(string[] it, int width) {
        date = it[1]; tag = it[2]; title = it[3];
        body = it[4].Replace("\r", "");
        // The link counts only when a sixth entry exists and is non-empty; it changes only the
        // cursor and the hover tint.
        link = it.Length > 5 && !string.IsNullOrEmpty(it[5]);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        Cursor = link ? Cursors.Hand : Cursors.Default;
        int tw = width - Pad*2;   // text width
        // Measure height with the same WordBreak + NoPrefix flags GDI text is
        // actually drawn with, so card height matches rendered text (no overflow).
        int th, bh;
        using (Font f = Theme.F(700, 14f)) th = TextRenderer.MeasureText(title, f, new Size(tw, 1000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        using (Font f = Theme.F(400, 13f)) bh = body == "" ? 0 : TextRenderer.MeasureText(body, f, new Size(tw, 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        // The height is 14 top, 26 for the chip row, the title, then a 6 px gap plus the body if
        // any, and 16 at the bottom; a 20 px title with a 36 px body gives 118, or 76 with no
        // body.
        Size = new Size(width, 14 + 26 + th + (bh>0 ? 6+bh : 0) + 16);
        MouseEnter += HoverOn;
        MouseLeave += HoverOff;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.Clear(hover && link ? Color.FromArgb(19,30,24) : BackColor);
        // tag chip (colored pill at left, colored text inside)
        string t = tag.ToLowerInvariant(), disp; Color tc; Color tb;
        // The tag is matched lowercased against an English or a Vietnamese spelling; any
        // unrecognised tag falls through to the default update chip.
        bool important = t=="important" || t=="quan trọng";
        if (important)                                     { disp="QUAN TRỌNG"; tc=Color.FromArgb(255,120,120); tb=Color.FromArgb(78,26,28); }
        else if (t=="maintenance" || t=="bảo trì")            { disp="BẢO TRÌ"; tc=Color.FromArgb(111,181,255); tb=Color.FromArgb(25,46,54); }
        else if (t=="event" || t=="sự kiện")                  { disp="SỰ KIỆN"; tc=Theme.Accent; tb=Color.FromArgb(21,51,34); }
        else                                                  { disp="CẬP NHẬT"; tc=Theme.Warn; tb=Color.FromArgb(47,46,31); }  // update / default
        using (Font f = Theme.F(600, 11f)) {
            // The chip is the letter-spaced text width plus 8 px padding on each side, which is
            // why the text starts at Pad+8.
            float cw = Theme.SpacedWidth(g, disp, f, 1); RectangleF cr = new RectangleF(Pad, 12, cw+16, 20);
            using (var p = Theme.Round(cr, 6f)) using (var b = new SolidBrush(tb)) g.FillPath(b, p);
            Theme.Spaced(g, disp, f, tc, Pad+8, 15, 1);
        }
        // date (small, dimmed, right-aligned)
        using (Font f = Theme.F(400, 12f))
            TextRenderer.DrawText(g, date, f, new Rectangle(0, 14, Width - Pad, 18), Theme.Dim, TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.NoPadding);
        // title (wraps)
        int y = 14 + 26;
        using (Font f = Theme.F(700, 14f)) {
            Rectangle tr = new Rectangle(Pad, y, Width - Pad*2, 1000);
            // The title is re-measured with the constructor's width and flags, so y after it lands
            // where the constructor's height assumed.
            int th = TextRenderer.MeasureText(title, f, new Size(tr.Width, 1000), TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix).Height;
            TextRenderer.DrawText(g, title, f, new Rectangle(tr.X,tr.Y,tr.Width,th), Theme.Fg, TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix);
            y += th + 6;
        }
        // The body box height is Height-y-12, which equals the measured body height plus 4; in the
        // 118 example it is 40.
        if (body!="")
            using (Font f = Theme.F(400, 13f)) {
                // remaining height for body, so it wraps within card
                TextRenderer.DrawText(g, body, f, new Rectangle(Pad,y,Width-Pad*2,Height-y-12), Theme.Body, TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix);
            }
        // separator line at bottom
        using (var p = new Pen(Color.FromArgb(28,39,33))) g.DrawLine(p, Pad,Height-1, Width-Pad,Height-1);
    }

    /// <summary>
    /// The hover state repaints the whole control; cards without a link redraw unchanged because
    /// the tint requires the link.
    /// </summary>
    private void HoverOn(object s,System.EventArgs e){ hover=true; Invalidate(); }
    private void HoverOff(object s,System.EventArgs e){ hover=false; Invalidate(); }
}

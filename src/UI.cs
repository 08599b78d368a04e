/*
 * Owner-drawn WinForms controls for a dark theme, each painting its own face in OnPaint with the
 * Theme helpers for rounded paths, fonts, glyphs and letter-spaced text. State such as hover,
 * checked, selected, count or progress lives in fields, and every change to it calls Invalidate so
 * the next paint reflects it. Mouse enter and leave events drive the hover looks. NewsCard adds a
 * timer-delayed popup, NoticePanel is a borderless form listing notices that closes itself on
 * deactivation or Escape, and Field wraps a real TextBox inside a painted frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Theme-styled toggle row.
/// </summary>
class CheckRow : Control {
    bool on;
    /// <summary>
    /// The setter invalidates even when the value is unchanged; the constructor's Click handler
    /// toggles through it, so every click repaints.
    /// </summary>
    public bool Checked { get { return on; } set { on = value; Invalidate(); } }

    public CheckRow(string text) {
        Text = text; DoubleBuffered = true; Cursor = Cursors.Hand; BackColor = Theme.Bg;
        Font = Theme.F(400, 14); Size = new Size(200, 32);
        Click += (s, e) => Checked = !Checked;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // An 18px box is centred vertically; with the default height of 32 its top is (32-18)/2 =
        // 7.
        RectangleF box = new RectangleF(0.5f, (Height - 18) / 2f, 18, 18);
        using (GraphicsPath p = Theme.Round(box, 4)) {
            // Checked fills the box with the accent colour; unchecked draws only an outline.
            if (on) { using (SolidBrush br = new SolidBrush(Theme.Accent)) g.FillPath(br, p); }
            else using (Pen pn = new Pen(Theme.Label, 1.2f)) g.DrawPath(pn, p);
        }
        // The tick is a three-point polyline placed relative to the box corner; with box.Y = 7 the
        // points are (5,16.5), (8.3,19.8) and (14.3,12.6).
        if (on) using (Pen pn = new Pen(Theme.Ink, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            g.DrawLines(pn, new PointF[] { new PointF(box.X + 4.5f, box.Y + 9.5f),
                new PointF(box.X + 7.8f, box.Y + 12.8f), new PointF(box.X + 13.8f, box.Y + 5.6f) });
        // The caption starts at x = 28, ten pixels right of the box, and is centred vertically
        // from its measured height; NoPrefix keeps '&' literal.
        TextRenderer.DrawText(g, Text, Font, new Point(28, (Height - TextRenderer.MeasureText(Text, Font).Height) / 2),
            Theme.Body, TextFormatFlags.NoPrefix);
    }
}

/// <summary>Window control button (close / minimize).</summary>
class IconButton : Control {
    readonly Glyph glyph; bool hover;
    public IconButton(Glyph g, Color back) {
        glyph = g; BackColor = back; DoubleBuffered = true; Cursor = Cursors.Hand; Size = new Size(40, 36);
        MouseEnter += (s, e) => { hover = true; Invalidate(); };
        MouseLeave += (s, e) => { hover = false; Invalidate(); };
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // On hover a faint white wash (alpha 20) is laid over the background as a rounded
        // rectangle.
        if (hover) using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 7))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) g.FillPath(br, p);
        // Close and Min glyphs use a 14px square and other glyphs 18px, centred; in the default
        // 40x36 button a 14px glyph sits at (13, 11).
        float sz = (glyph == Glyph.Close || glyph == Glyph.Min) ? 14 : 18;
        Theme.DrawGlyph(g, glyph, new RectangleF((Width - sz) / 2, (Height - sz) / 2, sz, sz),
            hover ? Color.White : Theme.Muted, 1.8f);
    }
}

/// <summary>
/// One game tile — a card with a number block and game title.
/// </summary>
class GameItem : Control {
    /// <summary>
    /// Sub and SubColor are the status line under the title; callers should change them through Set
    /// so the tile repaints.
    /// </summary>
    public readonly string Num, Title;public string Sub; public Color SubColor; public bool Dim;
    readonly Color back;
    bool selected, hover;
    public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }

    public GameItem(string num, string title, Color back) {
        Num = num; Title = title; this.back = back;
        Sub = "";SubColor=Theme.Muted;
        DoubleBuffered = true; Cursor = Cursors.Hand; Size = new Size(280, 84);
        BackColor = back;
        MouseEnter += (s, e) => { hover = true; Invalidate(); };
        MouseLeave += (s, e) => { hover = false; Invalidate(); };
    }
    /// <summary>
    /// Returns early when both text and colour are unchanged, so repeated identical status updates
    /// cause no repaint.
    /// </summary>
    public void Set(string sub, Color c){if(sub==Sub&&c==SubColor)return;Sub=sub;SubColor=c;Invalidate();}

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Clears with the colour captured at construction, not the current BackColor.
        g.Clear(back);
        using (GraphicsPath card = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 14)) {
            // Selected wins over hover; when neither applies only the cleared background shows.
            if (selected) {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(10, 30, 18))) g.FillPath(fill, card);
                using (Pen bd = new Pen(Color.FromArgb(21, 74, 43), 1)) g.DrawPath(bd, card);
            } else if (hover) {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(16, 25, 20))) g.FillPath(fill, card);
            }
        }

        // The number chip is a 63px rounded square at (10.5, 10.5), forming the left column that
        // the tag and number are centred in.
        using (GraphicsPath chip = Theme.Round(new RectangleF(10.5f,10.5f,63,63),14)){
            using(SolidBrush chipBrush=new SolidBrush(Color.FromArgb(14,27,20)))g.FillPath(chipBrush,chip);
            using(Pen chipPen=new Pen(Color.FromArgb(43,55,48)))g.DrawPath(chipPen,chip);
        }
        using (Font fTag = Theme.F(600, 9)) {
            // The tag is centred in the 64px column starting at x = 10: a tag 40px wide starts at
            // 10 + (64 - 40) / 2 = 22.
            float tagWidth=Theme.SpacedWidth(g,"ENGINE",fTag,1.5f);Theme.Spaced(g,"ENGINE",fTag,Theme.Muted,10+(64-tagWidth)/2,25,1.5f);
        }
        // The number is centred in the same column below the tag; Dim switches it from accent to
        // the dim colour.
        using (Font f = Theme.F(800, 24))
            TextRenderer.DrawText(g, Num, f, new Rectangle(10, 36, 64, 30),
                Dim ? Theme.Dim : Theme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // Title and status text start at x = 88, to the right of the chip column.
        using (Font f = Theme.F(700, 16))
            TextRenderer.DrawText(g, Title, f, new Point(88, 22), Theme.Fg,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        using (Font f = Theme.F(400, 13))
            TextRenderer.DrawText(g, Sub, f, new Point(88, 47), SubColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}

/// <summary>News card: kind badge, date/time and title. Opens a popup after
/// hovering for a short time.</summary>
class NewsCard : Control {
    /// <summary>
    /// All text fields start empty, and Set maps null to empty, so the comparisons with "" below
    /// never meet null.
    /// </summary>
    public string Kind = "", Date = "", Title = "", Url = "", Body = "";bool hover;
    /// <summary>
    /// Matches "important" exactly, or the second label after lowercasing it.
    /// </summary>
    public bool Important{get{return Kind=="important"||Kind.ToLowerInvariant()=="quan trọng";}}
    NewsPopup popup;System.Windows.Forms.Timer showTimer;

    public NewsCard() {
        DoubleBuffered = true; BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
        // The 250 ms delay means the popup opens only if the cursor stays on the card; leaving
        // stops the timer.
        showTimer=new System.Windows.Forms.Timer{Interval=250};
        showTimer.Tick+=(s,e)=>{showTimer.Stop();ShowPopup();};
        // The timer starts only when there is a body to show.
        MouseEnter += (s, e) => { hover = true; Invalidate();if(Body!="")showTimer.Start(); };
        // Leaving cancels any pending popup and hides an open one.
        MouseLeave += (s, e) => { hover = false; Invalidate();showTimer.Stop();HidePopup(); };
        VisibleChanged += (s,e)=>{if(!Visible)HidePopup();};
    }
    public void Set(string title, string date, string url, string kind, string body = "") {
        Title = title ?? ""; Date = date ?? ""; Url = url ?? ""; Kind = kind ?? ""; Body = body ?? "";
        // The hand cursor appears only when there is a URL or a body to act on.
        Cursor = (Url != "" || Body != "") ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }
    /// <summary>
    /// Body, hover and Visible are re-checked because they may change during the delay; the popup
    /// is created lazily and recreated if disposed, and important items get a fixed heading instead
    /// of the title.
    /// </summary>
    void ShowPopup(){if(Body==""||!hover||!Visible)return;if(popup==null||popup.IsDisposed)popup=new NewsPopup();popup.Show(this,Important?"THÔNG BÁO QUAN TRỌNG":Title,Body,Important);}
    void HidePopup(){if(popup!=null&&!popup.IsDisposed)popup.Hide();}
    protected override void Dispose(bool disposing){if(disposing){showTimer.Dispose();if(popup!=null)popup.Dispose();}base.Dispose(disposing);}
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.Clear(Theme.Bg);
        // The highlighted look needs both hover and something to open, matching the cursor rule in
        // Set.
        bool clickable = hover && (Url != "" || Body != "");
        using (GraphicsPath card = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12)) {
            // Four fill and border pairs: red-tinted for important items and green otherwise, each
            // brighter when clickable.
            Color fill=Important?(clickable?Color.FromArgb(46,22,24):Color.FromArgb(36,19,21)):(clickable?Color.FromArgb(21,33,26):Color.FromArgb(16,27,21)),border=Important?(clickable?Color.FromArgb(214,69,69):Color.FromArgb(150,52,54)):(clickable?Color.FromArgb(52,66,58):Color.FromArgb(28,39,33));
            using(SolidBrush br=new SolidBrush(fill))g.FillPath(br,card);
            using (Pen bd = new Pen(border)) g.DrawPath(bd, card);
        }
        // Important items also get a red bar on the left edge, inset 14px at top and bottom.
        if(Important)using(SolidBrush bar=new SolidBrush(Theme.Red))g.FillRectangle(bar,1,14,3,Height-28);

        string kind; Color tc, bc;
        // Important forces the "important" case, so the second label maps there too; unknown kinds
        // fall to default and are shown uppercased.
        switch (Important?"important":Kind) {
            case "important": kind = "QUAN TRỌNG"; tc = Color.FromArgb(255, 120, 120); bc = Color.FromArgb(78, 26, 28); break;
            case "event":   kind = "SỰ KIỆN";   tc = Theme.Accent;                       bc = Color.FromArgb(21, 51, 34); break;
            case "feature": kind = "TÍNH NĂNG"; tc = Color.FromArgb(111, 181, 255);      bc = Color.FromArgb(25, 46, 54); break;
            case "update":  kind = "CẬP NHẬT";  tc = Theme.Warn;                         bc = Color.FromArgb(47, 46, 31); break;
            default:        kind = Kind.ToUpper(); tc = Theme.Body; bc = Color.FromArgb(35, 45, 40); break;
        }
        // An empty Kind gives an empty label, and the badge is skipped.
        if (kind != "") {
            // The badge is the spaced text width plus 16px of padding; text drawn at x = 22 sits
            // 8px inside the badge's left edge at 14.
            using(Font f=Theme.F(600,11)){float w=Theme.SpacedWidth(g,kind,f,1);RectangleF r=new RectangleF(14,12,w+16,20);using(GraphicsPath p=Theme.Round(r,6))using(SolidBrush br=new SolidBrush(bc))g.FillPath(br,p);Theme.Spaced(g,kind,f,tc,22,15,1);}
        }

        // The date is right-aligned, ending 14px from the right edge.
        using (Font f = Theme.F(400, 12))
            TextRenderer.DrawText(g, Date, f, new Rectangle(0, 14, Width - 14, 18), Theme.Dim,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.NoPadding);

        // The title wraps inside a 42px-tall box and is cut with an ellipsis when it overflows.
        using (Font f = Theme.F(600, 15))
            TextRenderer.DrawText(g, Title, f, new Rectangle(14, 41, Width - 28, 42), Theme.Fg,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

}
class BellChip:Control{
    int count;bool hover;
    public int Count{get{return count;}set{count=value;Invalidate();}}
    /// <summary>
    /// A transparent back colour with SupportsTransparentBackColor lets the parent show around the
    /// pill, which is why OnPaint does not clear.
    /// </summary>
    public BellChip(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.SupportsTransparentBackColor,true);BackColor=Color.Transparent;Cursor=Cursors.Hand;Size=new Size(44,40);MouseEnter+=(s,e)=>{hover=true;Invalidate();};MouseLeave+=(s,e)=>{hover=false;Invalidate();};}
    protected override void OnPaint(PaintEventArgs e){
        var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;
        // The 36x32 pill sits 6.5px down, leaving the top-right corner free for the count badge;
        // hover raises the fill and border alpha.
        RectangleF r=new RectangleF(.5f,6.5f,36,32);using(GraphicsPath p=Theme.Round(r,16)){using(SolidBrush b=new SolidBrush(Color.FromArgb(hover?235:209,Theme.Bg)))g.FillPath(b,p);using(Pen pen=new Pen(Color.FromArgb(hover?70:32,255,255,255)))g.DrawPath(pen,p);}
        // The bell turns white when there are unread items or on hover.
        Theme.DrawGlyph(g,Glyph.Bell,new RectangleF(r.X+8.5f,r.Y+6.5f,19,19),count>0||hover?Color.White:Theme.Muted,1.8f);
        if(count>0){
            // Counts above 9 read "9+"; the 19px red dot sits in the top-right corner, at x = 44 -
            // 19.5 = 24.5 for the default width, and a count of 0 or less draws no dot.
            string txt=count>9?"9+":count.ToString();RectangleF dot=new RectangleF(Width-19.5f,.5f,19,19);using(SolidBrush b=new SolidBrush(Theme.Red))g.FillEllipse(b,dot);using(Font f=Theme.F(700,11))TextRenderer.DrawText(g,txt,f,Rectangle.Round(dot),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        }
    }
}
/// <summary>Notification center overlay.</summary>
class NoticePanel:Form{
    /// <summary>
    /// W is the fixed width; MaxH caps the height, beyond which the list scrolls.
    /// </summary>
    const int W=460,MaxH=480;
    /// <summary>
    /// Each item is a string array; a non-empty element at index 5 is passed to open when that item
    /// is clicked.
    /// </summary>
    public NoticePanel(List<string[]> items,Action<string> open){
        FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;
        BackColor=Theme.Card;DoubleBuffered=true;KeyPreview=true;
        Controls.Add(new Label{Text="Thông báo",Font=Theme.F(700,16),ForeColor=Theme.Fg,AutoSize=true,Location=new Point(18,14),BackColor=BackColor});
        Panel list=new Panel{AutoScroll=true,Location=new Point(1,50),BackColor=BackColor};
        int y=0;
        // An empty list shows a placeholder label instead of items.
        if(items.Count==0)list.Controls.Add(new Label{Text="Chưa có thông báo nào.",ForeColor=Theme.Dim,Font=Theme.F(400,13),AutoSize=true,Location=new Point(17,6),BackColor=BackColor});
        // Items stack downward from y = 0 and are narrowed by the scrollbar width so they still
        // fit when it appears; u is copied so each handler keeps its own URL.
        foreach(string[] n in items){NoticeItem c=new NoticeItem(n,W-2-SystemInformation.VerticalScrollBarWidth){Location=new Point(0,y)};if(n.Length>5&&n[5]!=""){string u=n[5];c.Click+=(s,e)=>open(u);}list.Controls.Add(c);y+=c.Height;}
        // Height is the 50px header plus content (at least 34) plus 8, capped at MaxH; no items
        // give 92 with a 38px list, and 600px of items give 480 with a 426px scrolling list.
        int h=Math.Min(MaxH,50+Math.Max(y,34)+8);list.Size=new Size(W-2,h-50-4);Controls.Add(list);ClientSize=new Size(W,h);
        // KeyPreview lets the form see Escape before the focused child does.
        Deactivate+=(s,e)=>Close();KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Escape)Close();};
        // The list takes focus once the form is shown.
        Shown+=(s,e)=>list.Focus();
    }
    /// <summary>
    /// Draws the outer border and a separator at y = 49, just above the list at y = 50.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){using(Pen p=new Pen(Color.FromArgb(52,66,58)))e.Graphics.DrawRectangle(p,0,0,Width-1,Height-1);using(Pen p=new Pen(Color.FromArgb(28,39,33)))e.Graphics.DrawLine(p,1,49,Width-2,49);}
    /// <summary>
    /// Shows the panel far off-screen and pumps messages with DoEvents so it lays out and paints,
    /// then copies it to a bitmap and saves it as PNG; clicks do nothing here.
    /// </summary>
    public static void Snapshot(string png,List<string[]> items){using(NoticePanel f=new NoticePanel(items,u=>{})){f.Location=new Point(-4000,-4000);f.Show();Application.DoEvents();using(Bitmap b=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(b,new Rectangle(0,0,f.Width,f.Height));b.Save(png,System.Drawing.Imaging.ImageFormat.Png);}}}
}
/// <summary>Caption above a themed box holding a borderless text box.</summary>
class Field:Control{
    public readonly TextBox Box;
    /// <summary>
    /// Shared by the TextBox background and the painted frame so the two blend.
    /// </summary>
    static readonly Color BoxFill=Color.FromArgb(16,27,21);
    public Field(string caption,bool password=false){
        Text=caption;DoubleBuffered=true;TabStop=false;BackColor=Theme.Bg;Font=Theme.F(600,13);Size=new Size(284,70);
        Box=new TextBox{BorderStyle=BorderStyle.None,UseSystemPasswordChar=password,BackColor=BoxFill,ForeColor=Theme.Fg,Font=Theme.F(400,15),Location=new Point(14,34),Width=256};
        // Centres the box vertically in the 44px frame that starts at y = 24, replacing the y of
        // 34 given in the initializer.
        Box.Top=24+(44-Box.Height)/2;
        // Focus changes repaint so the frame border switches between accent and the normal line
        // colour.
        Box.GotFocus+=(s,e)=>Invalidate();Box.LostFocus+=(s,e)=>Invalidate();
        Click+=(s,e)=>Box.Focus();
        Controls.Add(Box);
    }
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);
        TextRenderer.DrawText(g,Text,Font,new Point(0,0),Theme.Label,TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
        using(GraphicsPath p=Theme.Round(new RectangleF(.5f,24.5f,Width-1.5f,44),10)){
            using(SolidBrush b=new SolidBrush(BoxFill))g.FillPath(b,p);
            using(Pen pen=new Pen(Box.Focused?Theme.Accent:Theme.CardLine))g.DrawPath(pen,p);
        }
    }
}
/// <summary>Owner-drawn rounded button; Progress 0..1 fills a Busy button, -1 shows none.</summary>
class PillButton:Control{
    /// <summary>
    /// Progress below 0 hides the bar; Radius sets corner rounding.
    /// </summary>
    public BtnStyle Style=BtnStyle.Main;public Glyph Icon=Glyph.None;public int Radius=12;public float Progress=-1;bool hover;
    public PillButton(string text){
        Text=text;DoubleBuffered=true;Cursor=Cursors.Hand;BackColor=Theme.Bg;Font=Theme.F(700,15);Size=new Size(160,46);
        MouseEnter+=(s,e)=>{hover=true;Invalidate();};MouseLeave+=(s,e)=>{hover=false;Invalidate();};
    }
    protected override void OnTextChanged(EventArgs e){base.OnTextChanged(e);Invalidate();}
    /// <summary>
    /// The cursor falls back to the default arrow while disabled.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e);Cursor=Enabled?Cursors.Hand:Cursors.Default;Invalidate();}
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;g.Clear(BackColor);
        bool lit=hover&&Enabled;Color fill,line,text;
        switch(Style){
            case BtnStyle.Ghost:fill=lit?Color.FromArgb(21,33,26):BackColor;line=lit?Theme.Accent:Theme.CardLine;text=Enabled?Theme.Fg:Theme.Dim;break;
            case BtnStyle.Busy:fill=Color.FromArgb(21,51,34);line=Color.FromArgb(22,79,45);text=Theme.Fg;break;
            case BtnStyle.Soon:fill=Color.FromArgb(28,39,33);line=fill;text=Theme.Dim;break;
            // Main, the default style, darkens when disabled and brightens on hover.
            default:fill=!Enabled?Color.FromArgb(40,110,70):lit?Color.FromArgb(96,232,150):Theme.Accent;line=fill;text=Theme.Ink;break;
        }
        RectangleF r=new RectangleF(.5f,.5f,Width-1.5f,Height-1.5f);
        using(GraphicsPath p=Theme.Round(r,Radius)){
            using(SolidBrush b=new SolidBrush(fill))g.FillPath(b,p);
            // The overlay is clipped to the left fraction of the width, with values above 1
            // clamped; width 160 and Progress 0.25 fill 40px.
            if(Style==BtnStyle.Busy&&Progress>=0){
                g.SetClip(new RectangleF(0,0,Width*Math.Min(1,Progress),Height));
                using(SolidBrush b=new SolidBrush(Color.FromArgb(120,Theme.Accent)))g.FillPath(b,p);
                g.ResetClip();
            }
            // The border is drawn after the overlay so it stays on top.
            using(Pen pen=new Pen(line))g.DrawPath(pen,p);
        }
        Size ts=TextRenderer.MeasureText(g,Text,Font,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix);
        // Icon and text are centred as one block with a 10px gap; text 80px wide with an icon
        // gives w = 108 and x = 26 in a 160px button.
        float icon=Icon==Glyph.None?0:18,w=ts.Width+(icon>0?icon+10:0),x=(Width-w)/2;
        if(icon>0)Theme.DrawGlyph(g,Icon,new RectangleF(x,(Height-icon)/2,icon,icon),text,2f);
        TextRenderer.DrawText(g,Text,Font,new Point((int)(x+(icon>0?icon+10:0)),(Height-ts.Height)/2),text,TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix);
    }
}
/// <summary>Small badge beside the account name: a verified mark, or a warning while the email is not verified.</summary>
class MailBadge:Control{
    /// <summary>
    /// Ok picks an accent check mark; false shows a warning mark on the warning colour.
    /// </summary>
    public bool Ok=true;
    public MailBadge(Color back){BackColor=back;DoubleBuffered=true;Cursor=Cursors.Hand;Size=new Size(18,18);}
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);
        using(SolidBrush b=new SolidBrush(Ok?Theme.Accent:Theme.Warn))g.FillEllipse(b,.5f,.5f,Width-1.5f,Height-1.5f);
        // The glyph is inset 4px from the circle on every side.
        Theme.DrawGlyph(g,Ok?Glyph.Check:Glyph.Warn,new RectangleF(4,4,Width-8,Height-8),Theme.Ink,2f);
    }
}

using System.Drawing;
using System.Windows.Forms;

// Semi-transparent dark overlay over the window, shown behind an UpdateDialog, so the
// app visibly dims while the dialog is open (instead of just the dialog floating over
// the app).
internal class DimForm : Form {
    /// <summary>
    /// The owner must be non-null. It is used only for its bounds, not assigned as this form's
    /// Owner, so stacking is left to how the form is shown.
    /// </summary>
    public DimForm(Form owner) {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual; BackColor = Color.Black;
        Opacity = 0.55;
        Bounds = owner.Bounds;
    }
}

/// <summary>
/// Selected, pressed and checked states all share one colour, and the image margin matches the card
/// so it blends into the menu background.
/// </summary>
internal class DarkColors : ProfessionalColorTable {
    // restrained dark context menu (avoid the default white/high-contrast Win UI)
    private static readonly Color Sel = Color.FromArgb(22, 44, 31);
    public override Color MenuItemSelected { get { return Sel; } }
    public override Color MenuItemSelectedGradientBegin { get { return Sel; } }
    public override Color MenuItemSelectedGradientEnd { get { return Sel; } }
    public override Color MenuItemPressedGradientBegin { get { return Sel; } }
    public override Color MenuItemPressedGradientEnd { get { return Sel; } }
    public override Color MenuItemBorder { get { return Theme.CardLine; } }
    public override Color MenuBorder { get { return Theme.CardLine; } }
    public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
    public override Color SeparatorDark { get { return Theme.CardLine; } }
    public override Color SeparatorLight { get { return Theme.Card; } }
    public override Color CheckBackground { get { return Sel; } }
    public override Color CheckSelectedBackground { get { return Sel; } }
    public override Color CheckPressedBackground { get { return Sel; } }
}

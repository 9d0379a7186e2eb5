/*
 * Supplies a dark and a light colour scheme for Windows Forms menus and tool strips. A renderer
 * picks one of the two colour tables when it is built and passes it to
 * ToolStripProfessionalRenderer, which uses it for backgrounds, borders, margins and separators.
 * The renderer then sets item text colour itself, from the same scheme choice and each item's
 * Enabled state. Nothing switches the scheme afterwards, so a different look needs a new renderer.
 */
using System.Windows.Forms;
using System.Drawing;

namespace LorbeVik {
/// <summary>
/// Dark scheme. Each gradient's begin, middle and end return the same colour, so menu strips, tool
/// strips and image margins paint as flat fills. MenuItemBorder and ButtonSelectedBorder share one
/// blue, so a hovered menu item and a hovered button get the same outline.
/// </summary>
public class DarkAcrobatColorTable : ProfessionalColorTable {
    public override Color MenuStripGradientBegin { get { return Color.FromArgb(11, 18, 34); } }
    public override Color MenuStripGradientEnd { get { return Color.FromArgb(11, 18, 34); } }
    public override Color MenuBorder { get { return Color.FromArgb(30, 41, 59); } }
    public override Color MenuItemBorder { get { return Color.FromArgb(59, 130, 246); } }
    public override Color MenuItemSelected { get { return Color.FromArgb(23, 37, 66); } }
    public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(23, 37, 66); } }
    public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(23, 37, 66); } }
    public override Color MenuItemPressedGradientBegin { get { return Color.FromArgb(17, 28, 51); } }
    public override Color MenuItemPressedGradientEnd { get { return Color.FromArgb(17, 28, 51); } }
    public override Color ToolStripDropDownBackground { get { return Color.FromArgb(17, 28, 51); } }
    public override Color ImageMarginGradientBegin { get { return Color.FromArgb(17, 28, 51); } }
    public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(17, 28, 51); } }
    public override Color ImageMarginGradientEnd { get { return Color.FromArgb(17, 28, 51); } }
    public override Color SeparatorDark { get { return Color.FromArgb(30, 41, 59); } }
    public override Color SeparatorLight { get { return Color.FromArgb(30, 41, 59); } }
    public override Color ToolStripBorder { get { return Color.FromArgb(23, 37, 66); } }
    public override Color ToolStripGradientBegin { get { return Color.FromArgb(13, 21, 39); } }
    public override Color ToolStripGradientMiddle { get { return Color.FromArgb(13, 21, 39); } }
    public override Color ToolStripGradientEnd { get { return Color.FromArgb(13, 21, 39); } }
    public override Color ButtonSelectedHighlight { get { return Color.FromArgb(23, 37, 66); } }
    public override Color ButtonSelectedBorder { get { return Color.FromArgb(59, 130, 246); } }
    /// <summary>
    /// A pressed button is a stronger blue than the hover fill, so pressing is visible against a
    /// selected but unpressed button.
    /// </summary>
    public override Color ButtonPressedHighlight { get { return Color.FromArgb(37, 99, 235); } }
    /// <summary>
    /// The checked and selected-checked backgrounds are the same green, so a checked item keeps its
    /// colour under the pointer.
    /// </summary>
    public override Color CheckBackground { get { return Color.FromArgb(16, 185, 129); } }
    public override Color CheckSelectedBackground { get { return Color.FromArgb(16, 185, 129); } }
}

/// <summary>
/// Light scheme. It overrides only menu, drop-down, image-margin and separator colours. Tool-strip
/// gradients and border, button highlights and check backgrounds keep the values
/// ProfessionalColorTable gives them.
/// </summary>
public class LightAcrobatColorTable : ProfessionalColorTable {
    public override Color MenuStripGradientBegin { get { return Color.FromArgb(255, 255, 255); } }
    public override Color MenuStripGradientEnd { get { return Color.FromArgb(255, 255, 255); } }
    public override Color MenuBorder { get { return Color.FromArgb(203, 213, 225); } }
    public override Color MenuItemBorder { get { return Color.FromArgb(2, 132, 199); } }
    public override Color MenuItemSelected { get { return Color.FromArgb(239, 246, 255); } }
    public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(239, 246, 255); } }
    public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(239, 246, 255); } }
    public override Color MenuItemPressedGradientBegin { get { return Color.FromArgb(224, 242, 254); } }
    public override Color MenuItemPressedGradientEnd { get { return Color.FromArgb(224, 242, 254); } }
    public override Color ToolStripDropDownBackground { get { return Color.FromArgb(255, 255, 255); } }
    public override Color ImageMarginGradientBegin { get { return Color.FromArgb(248, 250, 252); } }
    public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(248, 250, 252); } }
    public override Color ImageMarginGradientEnd { get { return Color.FromArgb(248, 250, 252); } }
    public override Color SeparatorDark { get { return Color.FromArgb(226, 232, 240); } }
    /// <summary>
    /// The two separator colours differ here, unlike the dark table, so separators draw as a
    /// two-tone line.
    /// </summary>
    public override Color SeparatorLight { get { return Color.FromArgb(241, 245, 249); } }
}

public partial class DarkAcrobatRenderer : ToolStripProfessionalRenderer {
    private bool _isDark;
    /// <summary>
    /// With no argument the renderer uses the dark scheme.
    /// </summary>
    public DarkAcrobatRenderer() : this(true) { }

    /// <summary>
    /// Hands the base renderer the colour table of the chosen scheme and keeps the scheme for the
    /// text colours.
    /// </summary>
    public DarkAcrobatRenderer(bool isDark)
        : base(isDark ? (ProfessionalColorTable)new DarkAcrobatColorTable() : new LightAcrobatColorTable()) {
        _isDark = isDark;
    }

    /// <summary>
    /// Picks text colour from _isDark and the item's Enabled state. Only the constructors set
    /// _isDark, so the scheme is fixed when the renderer is built.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        if (_isDark) {
            // Example: on the dark scheme an enabled item gets 241,245,249 (near white) and a
            // disabled one 100,116,139, which stands out less against the dark background. The
            // light branch reverses this, with dark text for enabled items.
            e.TextColor = e.Item.Enabled ? Color.FromArgb(241, 245, 249) : Color.FromArgb(100, 116, 139);
        } else {
            e.TextColor = e.Item.Enabled ? Color.FromArgb(15, 23, 42) : Color.FromArgb(148, 163, 184);
        }
        // The base call draws the text with e.TextColor, so the colour must be set before it.
        // Calling the base first would draw the text in its default colour.
        base.OnRenderItemText(e);
    }
}

}

/*
 * Built-in color themes and the WinForms renderer that paints tool strips and menus with them.
 * Each EditorTheme holds seven colors unpacked from RGB integers. LightBlueColorTable maps them
 * onto the professional renderer's color slots, and ToolbarCardRenderer, built on that table,
 * draws top-level buttons as rounded cards while leaving drop-down items to the base renderer.
 * Drop-down menus stay light on dark themes, so both classes switch drop-down text or arrows to
 * black when IsDark is true.
 */
using System.Drawing.Drawing2D;

namespace Jalvelin.Editor;

internal sealed class EditorTheme
{
    public string Name { get; set; } = string.Empty;
    public Color Base { get; set; }
    public Color Surface { get; set; }
    public Color Section { get; set; }
    public Color Hover { get; set; }
    public Color Border { get; set; }
    public Color Text { get; set; }
    public Color Accent { get; set; }
    /// <summary>
    /// Light text implies a dark background: white text has brightness 1.0 and marks the theme
    /// dark, black text has 0.
    /// </summary>
    internal bool IsDark => Text.GetBrightness() > 0.5f;

    private static readonly EditorTheme[] Themes =
    [
        Create("清爽蓝", 0xE5F3FA, 0xE8F6FC, 0xCFEBF8, 0xB6DEF2, 0x92C4E0, 0x1B4C65, 0x125E97),
        Create("烟晶黑", 0x2D2D30, 0x252526, 0x373634, 0x46464B, 0x5A5A60, 0xE6E6E6, 0x3794D9),
        Create("薄荷绿", 0xE4F5EC, 0xECF9F2, 0xCCECDA, 0xB4E0C8, 0x8CC4A6, 0x1E5238, 0x228B57),
        Create("樱花粉", 0xFAEAF0, 0xFCF2F6, 0xF5D6E2, 0xEEBED0, 0xD696B0, 0x6E2846, 0xD64C80),
        Create("琥珀金", 0xFCF2E2, 0xFDF7EC, 0xF8E2C0, 0xF2D0A0, 0xDAAC6E, 0x693E12, 0xDE801C),
        Create("典雅灰", 0xEEEFF1, 0xF6F6F7, 0xE0E2E5, 0xCED2D7, 0xAAAFB6, 0x2D3238, 0x5A6473)
    ];

    /// <summary>
    /// Returns the shared array itself, not a copy; entry 0 is the default used by DialogUi and by
    /// the parameterless color table.
    /// </summary>
    public static EditorTheme[] All() => Themes;

    /// <summary>
    /// Each integer is a packed 0xRRGGBB value converted by Rgb.
    /// </summary>
    private static EditorTheme Create(string name, int baseColor, int surface, int section, int hover, int border, int text, int accent) => new()
    {
        Name = name,
        Base = Rgb(baseColor),
        Surface = Rgb(surface),
        Section = Rgb(section),
        Hover = Rgb(hover),
        Border = Rgb(border),
        Text = Rgb(text),
        Accent = Rgb(accent)
    };

    /// <summary>
    /// Shifts bind tighter than &amp;, so each channel is (value &gt;&gt; n) &amp; 0xFF; 0x123456
    /// gives red 0x12, green 0x34 and blue 0x56, with alpha 255 from the three-argument FromArgb.
    /// </summary>
    private static Color Rgb(int value) => Color.FromArgb(value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF);
}

/// <summary>
/// Supplies every renderer color from one theme; turning UseSystemColors off makes the professional
/// renderer use these overrides.
/// </summary>
internal sealed class LightBlueColorTable : ProfessionalColorTable
{
    private readonly EditorTheme theme;
    // 下拉菜单的文字沿用系统颜色，深色主题下菜单保持浅色，以免文字看不清。
    private readonly Color menuBack, menuHover, menuMargin;

    public LightBlueColorTable() : this(EditorTheme.All()[0]) { }

    public LightBlueColorTable(EditorTheme theme)
    {
        this.theme = theme;
        UseSystemColors = false;
        // On dark themes the drop-down background, hover and image margin are fixed light greys
        // instead of theme colors.
        menuBack = theme.IsDark ? Color.FromArgb(248, 248, 248) : theme.Surface;
        menuHover = theme.IsDark ? Color.FromArgb(218, 230, 242) : theme.Hover;
        menuMargin = theme.IsDark ? Color.FromArgb(234, 234, 234) : theme.Section;
    }

    public override Color ToolStripGradientBegin => theme.Base;
    public override Color ToolStripGradientMiddle => theme.Base;
    public override Color ToolStripGradientEnd => theme.Base;
    public override Color ToolStripBorder => theme.Border;
    public override Color ToolStripContentPanelGradientBegin => theme.Base;
    public override Color ToolStripContentPanelGradientEnd => theme.Base;
    public override Color ToolStripDropDownBackground => menuBack;
    public override Color MenuStripGradientBegin => theme.Base;
    public override Color MenuStripGradientEnd => theme.Base;
    public override Color MenuBorder => theme.Border;
    public override Color MenuItemBorder => theme.Accent;
    public override Color MenuItemSelected => menuHover;
    public override Color MenuItemSelectedGradientBegin => menuHover;
    public override Color MenuItemSelectedGradientEnd => menuHover;
    public override Color MenuItemPressedGradientBegin => menuMargin;
    public override Color MenuItemPressedGradientMiddle => menuMargin;
    public override Color MenuItemPressedGradientEnd => menuMargin;
    public override Color ImageMarginGradientBegin => menuMargin;
    public override Color ImageMarginGradientMiddle => menuMargin;
    public override Color ImageMarginGradientEnd => menuMargin;
    public override Color ButtonSelectedHighlight => theme.Hover;
    public override Color ButtonSelectedHighlightBorder => theme.Accent;
    public override Color ButtonSelectedBorder => theme.Accent;
    public override Color ButtonSelectedGradientBegin => theme.Hover;
    public override Color ButtonSelectedGradientMiddle => theme.Hover;
    public override Color ButtonSelectedGradientEnd => theme.Hover;
    public override Color ButtonPressedHighlight => theme.Section;
    public override Color ButtonPressedBorder => theme.Accent;
    public override Color ButtonPressedGradientBegin => theme.Section;
    public override Color ButtonPressedGradientMiddle => theme.Section;
    public override Color ButtonPressedGradientEnd => theme.Section;
    public override Color ButtonCheckedHighlight => theme.Section;
    public override Color ButtonCheckedGradientBegin => theme.Section;
    public override Color ButtonCheckedGradientMiddle => theme.Section;
    public override Color ButtonCheckedGradientEnd => theme.Section;
    public override Color CheckBackground => menuHover;
    public override Color CheckSelectedBackground => menuHover;
    public override Color CheckPressedBackground => menuHover;
    public override Color StatusStripGradientBegin => theme.Section;
    public override Color StatusStripGradientEnd => theme.Section;
    public override Color SeparatorDark => theme.Border;
    public override Color SeparatorLight => theme.Surface;
    public override Color GripDark => theme.Border;
    public override Color GripLight => theme.Surface;
}

/// <summary>
/// Paints top-level strips flat in the theme's base color with no border and draws their buttons as
/// rounded cards; anything on a drop-down goes to the professional renderer and the color table
/// above.
/// </summary>
internal sealed class ToolbarCardRenderer : ToolStripProfessionalRenderer
{
    private readonly EditorTheme theme;

    public ToolbarCardRenderer(EditorTheme theme) : base(new LightBlueColorTable(theme))
    {
        this.theme = theme;
        RoundedEdges = false;
    }

    /// <summary>
    /// Returns a new path that the caller must dispose. The diameter is twice the radius, cut to
    /// the shorter side and at least 1, so bounds of 40x10 with radius 6 give diameter 10 and a
    /// pill shape. Arcs run clockwise from the top-left corner.
    /// </summary>
    internal static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        GraphicsPath path = new();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip.IsDropDown) { base.OnRenderToolStripBackground(e); return; }
        using SolidBrush brush = new(theme.Base);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip.IsDropDown) base.OnRenderToolStripBorder(e);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item.IsOnDropDown) base.OnRenderButtonBackground(e);
        else DrawCard(e.Graphics, e.Item, e.Item.Pressed);
    }

    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item.IsOnDropDown) base.OnRenderDropDownButtonBackground(e);
        else DrawCard(e.Graphics, e.Item, e.Item.Pressed);
    }

    protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // A split button gets one card over both halves, pressed when either half is; the divider
        // shows only while hovered, inset 6 pixels at each end, and the arrow uses the theme text
        // color.
        if (e.Item is not ToolStripSplitButton button || button.IsOnDropDown) { base.OnRenderSplitButtonBackground(e); return; }
        DrawCard(e.Graphics, button, button.ButtonPressed || button.DropDownButtonPressed);
        Rectangle arrow = button.DropDownButtonBounds;
        if (button.Selected)
        {
            using Pen pen = new(theme.Border);
            e.Graphics.DrawLine(pen, arrow.Left, arrow.Top + 6, arrow.Left, arrow.Bottom - 6);
        }
        DrawArrow(new ToolStripArrowRenderEventArgs(e.Graphics, button, arrow, theme.Text, ArrowDirection.Down));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Drop-down menus stay light on dark themes, so enabled drop-down text is forced to black
        // there; disabled items keep the base renderer's color.
        if (e.Item.IsOnDropDown && e.Item.Enabled) e.TextColor = theme.IsDark ? Color.Black : theme.Text;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // The same rule applies to arrows, and top-level arrows always take the theme text color.
        e.ArrowColor = e.Item is { IsOnDropDown: true } && theme.IsDark ? Color.Black : theme.Text;
        base.OnRenderArrow(e);
    }

    private void DrawCard(System.Drawing.Graphics graphics, ToolStripItem item, bool pressed)
    {
        // Offsets by 1 and shrinks by 3 so the one-pixel border fits inside the item; items 5
        // pixels or less in either direction draw nothing.
        Rectangle bounds = new(1, 1, item.Width - 3, item.Height - 3);
        if (bounds.Width <= 2 || bounds.Height <= 2) return;
        // The fill is Section when pressed, Hover when hovered and Surface otherwise, and the
        // border turns Accent in both active states; the caller's smoothing mode is restored
        // afterwards.
        bool hot = item.Selected || pressed;
        SmoothingMode smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = RoundedRectangle(bounds, 6))
        using (SolidBrush fill = new(pressed ? theme.Section : hot ? theme.Hover : theme.Surface))
        using (Pen border = new(hot ? theme.Accent : theme.Border))
        {
            graphics.FillPath(fill, path);
            graphics.DrawPath(border, path);
        }
        graphics.SmoothingMode = smoothing;
    }
}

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
    public static EditorTheme[] All() { throw new NotImplementedException(); }
}

internal sealed class LightBlueColorTable : ProfessionalColorTable
{
    public LightBlueColorTable() { }
    public LightBlueColorTable(EditorTheme theme) { }
}

internal sealed class ToolbarCardRenderer : ToolStripProfessionalRenderer
{
    public ToolbarCardRenderer(EditorTheme theme) { }
}

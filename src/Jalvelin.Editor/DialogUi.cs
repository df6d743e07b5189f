namespace Jalvelin.Editor;

internal static class DialogUi
{
    internal static void Configure(Form form, string caption, int clientWidth, int clientHeight) { throw new NotImplementedException(); }
    internal static Label LabelBefore(Control parent, string text, int labelLeft, int labelTop, Control input, int inputTop, int rightMargin) { throw new NotImplementedException(); }
    internal static void Buttons(Form form, int okLeft, int cancelLeft, int top, string okText) { throw new NotImplementedException(); }
    internal static RadioButton Radio(Control parent, string text, int left, int top, bool isChecked) { throw new NotImplementedException(); }
    internal static NumericUpDown Number(Control parent, int left, int top, int width, int value) { throw new NotImplementedException(); }
    internal static void SetTheme(EditorTheme theme) { throw new NotImplementedException(); }
}

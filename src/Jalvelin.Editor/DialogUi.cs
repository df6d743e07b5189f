/*
 * Shared layout helpers that give every editor dialog one look. Configure turns a Form into a
 * fixed, centered dialog painted with the current theme. The other helpers create a control, add
 * it to its parent and return it so the caller can adjust it further. The theme is a single static
 * value read only inside Configure, so SetTheme affects dialogs configured after the call.
 */
namespace Jalvelin.Editor;

internal static class DialogUi
{
    /// <summary>
    /// Defaults to the first built-in theme until SetTheme supplies a non-null one.
    /// </summary>
    private static EditorTheme theme = EditorTheme.All()[0];

    internal static void SetTheme(EditorTheme value) => theme = value ?? theme;

    internal static void Configure(Form form, string caption, int clientWidth, int clientHeight)
    {
        form.Text = caption;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.ShowIcon = false;
        form.ClientSize = new Size(clientWidth, clientHeight);
        form.BackColor = theme.Surface;
        form.ForeColor = theme.Text;
    }

    /// <summary>
    /// Places the label first, then starts the input 4 pixels past the label's preferred width and
    /// stretches it to the parent's right margin, never narrower than 40. For example, a client
    /// width of 284, a margin of 12 and a label at 12 with preferred width 60 give the input Left
    /// 76 and Width 196, so the parent needs its final size first.
    /// </summary>
    internal static Label LabelBefore(Control parent, string text, int labelLeft, int labelTop, Control input, int inputTop, int rightMargin)
    {
        Label label = new() { Text = text, Left = labelLeft, Top = labelTop, AutoSize = true };
        parent.Controls.Add(label);
        input.Left = label.Left + label.PreferredWidth + 4;
        input.Top = inputTop;
        input.Width = Math.Max(40, parent.ClientSize.Width - rightMargin - input.Left);
        parent.Controls.Add(input);
        return label;
    }

    internal static void Buttons(Form form, int okLeft, int cancelLeft, int top, string okText)
    {
        // Both buttons carry a DialogResult, so a click closes the modal dialog with that result;
        // AcceptButton and CancelButton map Enter and Esc to them.
        Button ok = new() { Text = okText, Left = okLeft, Top = top, Width = 76, Height = 25, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "取消", Left = cancelLeft, Top = top, Width = 76, Height = 25, DialogResult = DialogResult.Cancel };
        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
    }

    internal static RadioButton Radio(Control parent, string text, int left, int top, bool isChecked)
    {
        RadioButton radio = new() { Text = text, Left = left, Top = top, AutoSize = true, Checked = isChecked };
        parent.Controls.Add(radio);
        radio.Width = radio.PreferredSize.Width; // Mono 不会按 AutoSize 收窄单选框，过宽时会盖住右侧控件。
        return radio;
    }

    internal static NumericUpDown Number(Control parent, int left, int top, int width, int value)
    {
        // 先放宽范围再赋值：坐标可以为负，图片编号可以很大；调用方随后可自行收窄。
        NumericUpDown number = new() { Left = left, Top = top, Width = width, Minimum = short.MinValue, Maximum = int.MaxValue };
        // Mono 下从未离开初值 0 的数字框会丢掉第一次键入的内容，所以先让显示的文字变一次。
        if (value == 0) number.Value = 1;
        number.Value = value;
        parent.Controls.Add(number);
        return number;
    }
}

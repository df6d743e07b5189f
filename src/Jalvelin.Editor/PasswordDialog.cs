/*
 * Modal prompt that returns the typed archive password; OK and Cancel set the dialog result and
 * are bound to Enter and Escape.
 */
using System.Windows.Forms;

namespace Jalvelin.Editor {
    internal sealed class PasswordDialog : Form {
        private readonly TextBox text = new TextBox();
        public string Password { get { return text.Text; } }
        public PasswordDialog(string caption, string value) {
            DialogUi.Configure(this, caption, 360, 118);
            // A null starting value falls back to a default text, so the box never starts from
            // null.
            text.Text = value ?? "JalveLin";
            DialogUi.LabelBefore(this, "PAK 密码：", 18, 22, text, 18, 22);
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Left = 182, Top = 68, Width = 75 };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Left = 263, Top = 68, Width = 75 };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}

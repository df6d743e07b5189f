/*
 * Changes the passwords of queued .pak, .jpk, .pdb and .rom files in one batch and records the new
 * passwords. Old passwords come from constructor records, imported password text files or an
 * optional resolver callback, and ResolvePassword tests each candidate against the validator for
 * that file's extension before the change runs on a worker thread. Each success updates
 * oldPasswords and changedPasswords; ChangedRecords exposes the changes, and WritePasswordFiles
 * merges them into a pak密码.txt in each affected directory. The running and cancelRequested flags
 * are shared by the start button, the context menu and the cancel button, so only one batch runs
 * at a time and a stop takes effect between files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed class BatchPasswordDialog : FileQueueDialog
{
    private readonly TextBox password = new();
    private readonly CheckBox noPassword = new();
    private readonly CheckBox createPasswordFile = new();
    private readonly ProgressBar total = new();
    private readonly ProgressBar current = new();
    /// <summary>
    /// Last known password per file, keyed by full path and compared case-insensitively; a
    /// successful change overwrites it with the new password, so a second run in the same dialog
    /// validates against that.
    /// </summary>
    private readonly Dictionary<string, string> oldPasswords = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only files changed while this dialog is open and is never cleared, so it accumulates
    /// across runs; it feeds PasswordsChanged, ChangedRecords and the written password files.
    /// </summary>
    private readonly Dictionary<string, string> changedPasswords = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional fallback lookup that ResolvePassword tries after the stored password.
    /// </summary>
    private readonly Func<string, string>? passwordResolver;
    private readonly Button startButton = new();
    private readonly Button cancelButton = new();
    private ToolStripMenuItem? modifySelectedItem;
    /// <summary>
    /// True only while ChangePasswordsAsync is looping; it blocks a second start and disables the
    /// menu's modify item.
    /// </summary>
    private bool running;
    /// <summary>
    /// Read only at the top of each loop pass, so the file being processed always finishes before a
    /// stop takes effect.
    /// </summary>
    private bool cancelRequested;

    public bool PasswordsChanged { get; private set; }
    /// <summary>
    /// Builds a new sequence from the dictionary on each enumeration, so it reflects changes made
    /// after the dialog was shown.
    /// </summary>
    public IEnumerable<PasswordRecord> ChangedRecords => changedPasswords.Select(item => new PasswordRecord { FilePath = item.Key, Password = item.Value });

    public BatchPasswordDialog(IEnumerable<PasswordRecord>? records, Func<string, string>? resolver = null)
        : base("批量修改密码", 550, 344)
    {
        passwordResolver = resolver;
        // AddPaths may reject the file (missing or wrong extension), but the password is still
        // stored under its full path.
        void AddRecord(string filePath, string oldPassword)
        {
            AddPaths(new[] { filePath });
            oldPasswords[NormalizePath(filePath)] = oldPassword;
        }

        if (records != null)
        {
            foreach (PasswordRecord record in records) AddRecord(record.FilePath, record.Password);
        }

        BuildPasswordMenu();

        GroupBox gpoFiles = new()
        {
            Text = "待修改文件列表（使用右键添加或减少文件，支持拖拽文件或文件夹）",
            Left = 8,
            Top = 8,
            Width = 534,
            Height = 183,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Files.Dock = DockStyle.Fill;
        Files.Margin = new Padding(8);
        gpoFiles.Controls.Add(Files);
        Controls.Add(gpoFiles);

        GroupBox gpoOptions = new()
        {
            Text = "新密码选项",
            Left = 8,
            Top = 198,
            Width = 534,
            Height = 55,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        Controls.Add(gpoOptions);
        gpoOptions.Controls.Add(new Label { Text = "新密码:", Left = 14, Top = 23, AutoSize = true });
        password.SetBounds(67, 18, 145, 21);
        password.Text = "JalveLin";
        gpoOptions.Controls.Add(password);
        noPassword.Text = "无密码(如果可以)";
        noPassword.SetBounds(220, 20, 125, 22);
        // The new-password box is unusable while no-password is checked; SetRunningState keeps the
        // same rule.
        noPassword.CheckedChanged += (_, _) => password.Enabled = !noPassword.Checked;
        gpoOptions.Controls.Add(noPassword);
        createPasswordFile.Text = "生成新的密码文件";
        createPasswordFile.SetBounds(360, 20, 150, 22);
        createPasswordFile.Checked = true;
        gpoOptions.Controls.Add(createPasswordFile);

        startButton.Text = "开始修改(&O)";
        startButton.SetBounds(378, 260, 86, 25);
        startButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        startButton.Click += Start;
        Controls.Add(startButton);
        cancelButton.Text = "取消(&C)";
        cancelButton.SetBounds(470, 260, 72, 25);
        cancelButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        cancelButton.Click += CancelOrClose;
        Controls.Add(cancelButton);

        total.SetBounds(8, 291, 534, 17);
        total.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.Add(total);
        current.SetBounds(8, 314, 534, 17);
        current.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.Add(current);
    }

    protected override string FileFilter => "PAK/JPK/HGE PDB/GOH ROM 补丁 (*.pak;*.jpk;*.pdb;*.rom)|*.pak;*.jpk;*.pdb;*.rom";

    /// <summary>
    /// Case-insensitive extension whitelist used by AddPaths for browsed and dropped files and by
    /// ImportPasswordFiles for imported records.
    /// </summary>
    protected override bool AcceptFile(string path)
    {
        string extension = Path.GetExtension(path);
        return string.Equals(extension, ".pak", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the queue into a list first, so the loop works on a fixed snapshot of paths.
    /// </summary>
    private async void Start(object? sender, EventArgs e) => await ChangePasswordsAsync(QueuedPaths.ToList());

    private void BuildPasswordMenu()
    {
        // Replaces the base menu to put the import item first while reusing the base items, so the
        // base Opening handler still sets their enabled state.
        QueueMenu.Items.Clear();
        QueueMenu.Items.Add(new ToolStripMenuItem("导入密码文件(&I)", null, (_, _) => ImportPasswordFile()));
        QueueMenu.Items.Add(new ToolStripSeparator());
        QueueMenu.Items.Add(QueueAddFileItem);
        QueueMenu.Items.Add(QueueAddFolderItem);
        QueueMenu.Items.Add(QueueRemoveItem);
        QueueMenu.Items.Add(QueueClearItem);
        QueueMenu.Items.Add(new ToolStripSeparator());
        // Runs the batch on the selected rows only, taking each row's text as the file path.
        modifySelectedItem = new ToolStripMenuItem("修改密码(&P)", null, async (_, _) => await ChangePasswordsAsync(Files.SelectedItems.Cast<ListViewItem>().Select(item => item.Text).ToList()));
        QueueMenu.Items.Add(modifySelectedItem);
        QueueMenu.Opening += (_, _) => modifySelectedItem.Enabled = !running && Files.SelectedItems.Count > 0;
    }

    private void ImportPasswordFile()
    {
        using OpenFileDialog dialog = new() { Filter = "密码文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", Multiselect = true, Title = "导入密码文件" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        ImportPasswordFiles(dialog.FileNames);
    }

    internal void ImportPasswordFiles(IEnumerable<string> passwordFiles)
    {
        void ImportRecord(string filePath, string oldPassword)
        {
            AddPaths(new[] { filePath });
            oldPasswords[NormalizePath(filePath)] = oldPassword;
        }

        // A null argument is treated as no files; password files that don't exist are skipped.
        foreach (string passwordFile in passwordFiles ?? Enumerable.Empty<string>())
        {
            if (!File.Exists(passwordFile)) continue;
            string directory = Path.GetDirectoryName(passwordFile) ?? string.Empty;
            foreach (string line in PasswordTextFile.ReadAllLines(passwordFile))
            {
                if (!PasswordTextFile.TryParseRecord(line, out string filePath, out string password)) continue;
                // Relative record paths are resolved against the password file's own folder, e.g.
                // record "x.pak" in folder dir becomes dir\x.pak.
                if (!Path.IsPathRooted(filePath)) filePath = Path.Combine(directory, filePath);
                // Records for missing or unsupported files are dropped; a later record for the
                // same file overwrites the earlier password.
                if (File.Exists(filePath) && AcceptFile(filePath)) ImportRecord(NormalizePath(filePath), password);
            }
        }
    }

    private async Task ChangePasswordsAsync(List<string> paths)
    {
        if (running) return;
        if (paths == null || paths.Count == 0)
        {
            MessageBox.Show(this, "请先添加需要修改的 PAK 文件。", "批量修改密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // With no-password checked the new password is the empty string; otherwise an empty box
        // stops the run before anything changes.
        string next = noPassword.Checked ? string.Empty : password.Text;
        if (next.Length == 0 && !noPassword.Checked)
        {
            MessageBox.Show(this, "请输入新密码。", "批量修改密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        running = true;
        cancelRequested = false;
        SetRunningState(true);
        total.Maximum = Math.Max(1, paths.Count);
        total.Value = 0;
        // The per-file bar only jumps from 0 to 100 when a file succeeds and is reset at the start
        // of the next.
        current.Style = ProgressBarStyle.Blocks;
        current.Maximum = 100;
        current.Value = 0;
        int succeeded = 0, failed = 0;
        List<string> failures = [];
        try
        {
            for (int i = 0; i < paths.Count; i++)
            {
                if (cancelRequested) break;
                string path = paths[i];
                current.Value = 0;
                try
                {
                    // Resolution runs on a worker thread because the validators read the file; a
                    // failed resolution throws and is counted as a failure for this file only.
                    string old = await Task.Run(() => ResolvePassword(path));
                    await Task.Run(() =>
                    {
                        string extension = Path.GetExtension(path);
                        // Same extension dispatch as ResolvePassword: anything that isn't .pdb,
                        // .jpk or .rom goes to Etmir2Pak.
                        if (string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase)) HgePdb.ChangePassword(path, old, next);
                        else if (string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase)) JpkArchive.ChangePassword(path, old, next);
                        else if (string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase)) GohRom.ChangePassword(path, old, next);
                        else Etmir2Pak.ChangePassword(path, old, next);
                    });
                    string normalizedPath = NormalizePath(path);
                    // Stored only after the change succeeded, so a failed file keeps its old
                    // password for a retry.
                    oldPasswords[normalizedPath] = next;
                    changedPasswords[normalizedPath] = next;
                    SetQueueStatus(path, true, "已完成");
                    succeeded++;
                    current.Value = 100;
                }
                catch (Exception exception)
                {
                    BugLog.Write(exception, "批量修改密码：" + path);
                    failed++;
                    // Collects per-file messages; the summary shows at most the first 8.
                    failures.Add(Path.GetFileName(path) + "：" + exception.Message);
                    SetQueueStatus(path, false, "失败：" + exception.Message);
                }
                // Advanced for failures too, so the total bar counts files processed rather than
                // files changed.
                total.Value = i + 1;
            }
            PasswordsChanged = changedPasswords.Count > 0;
            // A write failure is added to the summary but doesn't undo the password changes
            // already made.
            if (createPasswordFile.Checked && changedPasswords.Count > 0)
                try { WritePasswordFiles(changedPasswords); }
                catch (Exception exception) { BugLog.Write(exception, "批量修改密码：写入 pak密码.txt"); failures.Add("pak密码.txt：" + exception.Message); }
            // E.g. 5 queued files, stopped after 4 with 3 successes and 1 failure, gives "已取消，成功 3
            // 个，失败 1 个。".
            string status = cancelRequested ? "已取消，成功 " + succeeded + " 个，失败 " + failed + " 个。" : "批量修改完成，成功 " + succeeded + " 个，失败 " + failed + " 个。";
            if (failures.Count > 0) status += "\r\n\r\n" + string.Join("\r\n", failures.Take(8));
            MessageBox.Show(this, status, "批量修改密码", MessageBoxButtons.OK, failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs even if a message box or the password-file step throws, so the controls never
            // stay locked.
            running = false;
            SetRunningState(false);
        }
    }

    private void SetRunningState(bool value)
    {
        startButton.Enabled = !value;
        password.Enabled = !value && !noPassword.Checked;
        noPassword.Enabled = !value;
        createPasswordFile.Enabled = !value;
        // Disabling the menu blocks queue edits and the modify-selected item during a run.
        QueueMenu.Enabled = !value;
        cancelButton.Text = value ? "停止(&C)" : "取消(&C)";
    }

    private void CancelOrClose(object? sender, EventArgs e)
    {
        // The same button means stop while running and close otherwise.
        if (running) cancelRequested = true;
        else Close();
    }

    /// <summary>
    /// Colours and annotates only the first row whose text matches the path case-insensitively.
    /// </summary>
    private void SetQueueStatus(string path, bool success, string status)
    {
        foreach (ListViewItem item in Files.Items)
        {
            if (!string.Equals(item.Text, path, StringComparison.OrdinalIgnoreCase)) continue;
            item.ForeColor = success ? Color.Green : Color.Red;
            item.ToolTipText = status;
            break;
        }
    }

    /// <summary>
    /// Writes one pak密码.txt per directory of the changed files, merging in that file's existing
    /// records so entries for other files are kept.
    /// </summary>
    private static void WritePasswordFiles(IDictionary<string, string> values)
    {
        foreach (var group in values.GroupBy(item => Path.GetDirectoryName(item.Key) ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            string passwordFile = Path.Combine(group.Key, "pak密码.txt");
            Dictionary<string, string> existing = new(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(passwordFile))
            {
                foreach (string line in PasswordTextFile.ReadAllLines(passwordFile))
                    if (PasswordTextFile.TryParseRecord(line, out string path, out string password)) existing[path] = password;
            }
            foreach (var item in group) { existing.Remove(Path.GetFileName(item.Key)); existing[item.Key] = item.Value; } // 同目录文件名条目与完整路径是同一文件
            // Sorting by key gives a stable, case-insensitive order in the written file.
            string[] lines = existing.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase).Select(item => PasswordTextFile.FormatRecord(item.Key, item.Value)).ToArray();
            PasswordTextFile.WriteAllLines(passwordFile, lines);
        }
    }

    private static string NormalizePath(string path)
    {
        // If GetFullPath throws, the path is kept as given, and null becomes an empty string.
        try { return Path.GetFullPath(path); } catch { return path ?? string.Empty; }
    }

    /// <summary>
    /// Candidates are tried in order: the stored password, then the resolver's non-empty answer,
    /// with exact duplicates removed; the first one the format validator accepts is returned.
    /// </summary>
    private string ResolvePassword(string path)
    {
        List<string> candidates = new();
        if (oldPasswords.TryGetValue(NormalizePath(path), out string? known)) candidates.Add(known);
        if (passwordResolver != null)
        {
            string? resolved = passwordResolver.Invoke(path);
            if (!string.IsNullOrEmpty(resolved)) candidates.Add(resolved);
        }
        string extension = Path.GetExtension(path);
        foreach (string candidate in candidates.Distinct(StringComparer.Ordinal))
        {
            if (string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase) ? HgePdb.ValidatePassword(path, candidate)
                : string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase) ? JpkArchive.ValidatePassword(path, candidate)
                : string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase) ? GohRom.ValidatePassword(path, candidate)
                : Etmir2Pak.ValidatePassword(path, candidate)) return candidate;
        }
        // Reached when no candidate validates or none exist; ChangePasswordsAsync catches this and
        // marks the file failed.
        throw new InvalidDataException("无法验证原密码：" + path + "。请先在密码管理中导入或保存正确密码。");
    }
}

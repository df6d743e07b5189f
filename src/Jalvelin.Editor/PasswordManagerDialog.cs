/*
 * Manages pairs of archive file path and password in two lists: an incoming list the user builds
 * up and checks, and a saved list read from and written back to `passwordFile`. Each grid row
 * keeps its record in `Tag`, so cell edits, deletions and verification results go back to the list
 * objects rather than to grid copies. Verification runs on a background task that writes `Error`
 * into each record, and the grid then shows failures in red. Saving merges copies of the incoming
 * records into the saved list and rewrites the whole file. The saved tab can be narrowed to a
 * group, which is derived from each path's game directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jalvelin.Editor;

internal sealed class PasswordManagerDialog : Form
{
    private readonly TabControl tabs = new TabControl();
    private readonly DataGridView incoming = CreateGrid();
    private readonly DataGridView saved = CreateGrid();
    private readonly ComboBox groups = new ComboBox();
    private readonly CheckBox incomingErrors = new CheckBox();
    private readonly CheckBox savedErrors = new CheckBox();
    /// <summary>
    /// Paths are unique within each list, compared case-insensitively, because every insert goes
    /// through `AddOrUpdate`.
    /// </summary>
    private readonly List<PasswordRecord> incomingRecords = new List<PasswordRecord>();
    private readonly List<PasswordRecord> savedRecords = new List<PasswordRecord>();
    private readonly string passwordFile;
    /// <summary>
    /// Set once a read of the password file fails; while it is set, `PersistSaved` refuses every
    /// write.
    /// </summary>
    private bool savedFileUnreadable;
    /// <summary>
    /// Exposes the live saved list rather than a copy, so the caller sees every deletion, clear and
    /// save made in the dialog.
    /// </summary>
    public IList<PasswordRecord> Records => savedRecords;

    /// <summary>
    /// Order matters here: both tabs must exist before the grids are filled, and the saved list
    /// must be loaded before `RefreshSavedGroups` builds the group list from it.
    /// </summary>
    public PasswordManagerDialog(string file, IEnumerable<PasswordRecord> current)
    {
        passwordFile = file;
        DialogUi.Configure(this, "密码管理", 744, 392);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(650, 360);
        tabs.Dock = DockStyle.Fill;
        tabs.Padding = new Point(10, 4);
        Controls.Add(tabs);
        BuildIncomingTab();
        BuildSavedTab();
        LoadSavedFile();
        // Records passed in are cloned before they enter the incoming list; a later duplicate path
        // overwrites the password of the earlier one.
        if (current != null) foreach (PasswordRecord record in current) AddOrUpdate(incomingRecords, record.Clone());
        RefreshGrid(incoming, incomingRecords, incomingErrors.Checked);
        RefreshSavedGroups();
    }

    private void BuildIncomingTab()
    {
        TabPage page = new TabPage("导入新密码"); tabs.TabPages.Add(page); page.Padding = new Padding(8);
        Panel toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30, WrapContents = false };
        toolbar.Controls.Add(ActionButton("导入(&I)", ImportIncoming));
        toolbar.Controls.Add(ActionButton("一键替换根目录(&C)", ReplaceRoot));
        toolbar.Controls.Add(ActionButton("添加(&A)", AddIncoming));
        toolbar.Controls.Add(ActionButton("删除(&D)", (a,b)=>{ RemoveSelected(incoming, incomingRecords); RefreshGrid(incoming, incomingRecords, incomingErrors.Checked); }));
        toolbar.Controls.Add(ActionButton("清空(&C)", (a,b)=>{ incomingRecords.Clear(); RefreshGrid(incoming, incomingRecords, false); }));
        toolbar.Controls.Add(ActionButton("验证密码(&C)", (a,b)=>VerifyRecords(incomingRecords, incoming, incomingErrors)));
        incomingErrors.Text = "只显示错误内容"; incomingErrors.AutoSize = true; incomingErrors.Margin = new Padding(5, 5, 3, 0);
        incomingErrors.CheckedChanged += (a,b)=>RefreshGrid(incoming, incomingRecords, incomingErrors.Checked);
        toolbar.Controls.Add(incomingErrors);
        toolbar.Controls.Add(ActionButton("保存密码(&S)", SaveIncoming));
        // The grid is added before the toolbar. WinForms docks the last-added control first, so
        // the toolbar takes the bottom strip and the grid fills what is left.
        page.Controls.Add(incoming);
        page.Controls.Add(toolbar);
        incoming.Dock = DockStyle.Fill;
    }

    private void BuildSavedTab()
    {
        TabPage page = new TabPage("已保存密码"); tabs.TabPages.Add(page); page.Padding = new Padding(8);
        Panel filterPanel = new Panel { Dock = DockStyle.Top, Height = 27 };
        groups.DropDownStyle = ComboBoxStyle.DropDownList; groups.Width = 390; groups.Dock = DockStyle.Right;
        groups.SelectedIndexChanged += (a, b) => RefreshSavedGrid();
        filterPanel.Controls.Add(new Label { Text = "←可选择由软件智能进行分组的密码，单独显示", Dock = DockStyle.Fill, Height = 18, Padding = new Padding(6, 4, 0, 0), AutoEllipsis = true });
        filterPanel.Controls.Add(groups);
        Panel toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30, WrapContents = false };
        toolbar.Controls.Add(ActionButton("删除(&D)", (a,b)=>{ RemoveSelected(saved, savedRecords); PersistSaved(); RefreshSavedGroups(); }));
        toolbar.Controls.Add(ActionButton("清空(&C)", (a,b)=>{ savedRecords.Clear(); PersistSaved(); RefreshSavedGroups(); }));
        Panel spacer = new Panel { Width = 240, Height = 20 };
        toolbar.Controls.Add(spacer);
        toolbar.Controls.Add(ActionButton("验证密码(&C)", (a,b)=>VerifyRecords(savedRecords, saved, savedErrors)));
        savedErrors.Text = "只显示错误内容"; savedErrors.AutoSize = true; savedErrors.Margin = new Padding(5, 5, 3, 0);
        savedErrors.CheckedChanged += (a,b) => RefreshSavedGrid();
        toolbar.Controls.Add(savedErrors);
        toolbar.Controls.Add(ActionButton("导出密码(&O)", ExportSaved));
        page.Controls.Add(saved);
        page.Controls.Add(filterPanel);
        page.Controls.Add(toolbar);
        saved.Dock = DockStyle.Fill;
    }

    /// <summary>
    /// Column 0 is the row number, column 1 the path and column 2 the password; only column 2 is
    /// editable, and `CellEndEdit` copies its text into the row's `Tag` record, storing an empty
    /// string when the value is null.
    /// </summary>
    private static DataGridView CreateGrid()
    {
        DataGridView grid = new DataGridView();
        grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
        grid.ReadOnly = false; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = true; grid.BackgroundColor = SystemColors.Window; grid.BorderStyle = BorderStyle.Fixed3D;
        grid.AutoGenerateColumns = false;
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "序号", Width = 42, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "文件路径", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "密码", Width = 190 });
        grid.CellEndEdit += delegate(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView editedGrid = (DataGridView)sender;
            if (e.RowIndex < 0 || e.ColumnIndex != 2) return;
            PasswordRecord record = editedGrid.Rows[e.RowIndex].Tag as PasswordRecord;
            if (record != null) record.Password = Convert.ToString(editedGrid.Rows[e.RowIndex].Cells[2].Value) ?? string.Empty;
        };
        return grid;
    }

    private static Button ActionButton(string text, EventHandler click)
    {
        // Widths follow the caption: text containing "替换" gets 120, text containing "验证", "保存" or
        // "导出" gets 86, and anything else gets 62; for example "删除(&D)" is 62 wide.
        int width = text.IndexOf("替换", StringComparison.Ordinal) >= 0 ? 120 : text.IndexOf("验证", StringComparison.Ordinal) >= 0 || text.IndexOf("保存", StringComparison.Ordinal) >= 0 || text.IndexOf("导出", StringComparison.Ordinal) >= 0 ? 86 : 62;
        Button button = new Button { Text = text, AutoSize = false, Width = width, Height = 24, Margin = new Padding(0, 1, 6, 0) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// A missing file leaves the saved list empty with no message. Because `ReadPasswordFile`
    /// yields lazily, records parsed before an exception stay in the list even though the flag then
    /// blocks saving.
    /// </summary>
    private void LoadSavedFile()
    {
        savedRecords.Clear();
        if (!File.Exists(passwordFile)) return;
        try { foreach (PasswordRecord record in ReadPasswordFile(passwordFile)) AddOrUpdate(savedRecords, record); }
        catch (Exception exception) { BugLog.Write(exception, "密码管理读取密码"); savedFileUnreadable = true; MessageBox.Show(exception.Message, "读取密码失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Lines that `TryParseRecord` rejects are skipped silently, and a null password becomes an
    /// empty string.
    /// </summary>
    private static IEnumerable<PasswordRecord> ReadPasswordFile(string file)
    {
        foreach (string line in PasswordTextFile.ReadAllLines(file))
        {
            string path, password;
            if (PasswordTextFile.TryParseRecord(line, out path, out password)) yield return new PasswordRecord { FilePath = path, Password = password ?? string.Empty };
        }
    }

    /// <summary>
    /// The existing record is updated in place, so its position and object identity stay the same
    /// and grid rows tagged with it remain valid. `Error` is overwritten along with the password.
    /// </summary>
    private static void AddOrUpdate(List<PasswordRecord> records, PasswordRecord record)
    {
        PasswordRecord current = records.FirstOrDefault(item => string.Equals(item.FilePath, record.FilePath, StringComparison.OrdinalIgnoreCase));
        if (current == null) records.Add(record);
        else { current.Password = record.Password; current.Error = record.Error; }
    }

    /// <summary>
    /// Row numbers count only the rows shown. With the error filter on and errors only on records 2
    /// and 5, those rows are numbered 1 and 2.
    /// </summary>
    private static void RefreshGrid(DataGridView grid, IEnumerable<PasswordRecord> records, bool onlyErrors)
    {
        grid.Rows.Clear();
        int index = 1;
        foreach (PasswordRecord record in records)
        {
            if (onlyErrors && string.IsNullOrEmpty(record.Error)) continue;
            int row = grid.Rows.Add(index++, record.FilePath, record.Password);
            grid.Rows[row].Tag = record;
            if (!string.IsNullOrEmpty(record.Error))
            {
                grid.Rows[row].DefaultCellStyle.ForeColor = Color.Firebrick;
                grid.Rows[row].Cells[1].ToolTipText = record.Error;
            }
        }
    }

    private void ImportIncoming(object sender, EventArgs e)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Filter = "密码文本文件 (*.txt)|*.txt|所有文件|*.*";
            dialog.Multiselect = true; dialog.Title = "导入密码";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            foreach (string file in dialog.FileNames)
                foreach (PasswordRecord record in ReadPasswordFile(file)) AddOrUpdate(incomingRecords, record);
            RefreshGrid(incoming, incomingRecords, incomingErrors.Checked);
        }
    }

    /// <summary>
    /// Only the file name of each path is kept; for example `C:\old\Data\a.pak` with a chosen
    /// folder `D:\new` becomes `D:\new\a.pak`, dropping any subfolders.
    /// </summary>
    private void ReplaceRoot(object sender, EventArgs e)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择新的 PAK 根目录";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            foreach (PasswordRecord record in incomingRecords) record.FilePath = Path.Combine(dialog.SelectedPath, Path.GetFileName(record.FilePath));
            RefreshGrid(incoming, incomingRecords, incomingErrors.Checked);
        }
    }

    private void AddIncoming(object sender, EventArgs e)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Filter = "PAK/JPK/HGE PDB/GOH ROM 文件 (*.pak;*.jpk;*.pdb;*.rom)|*.pak;*.jpk;*.pdb;*.rom"; dialog.Multiselect = true; dialog.Title = "添加带密码的资源文件";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            foreach (string file in dialog.FileNames)
            {
                string extension = Path.GetExtension(file);
                // A `.jpk` file takes the JPK suggestion, `.pdb` the fixed literal, and `.rom` the
                // GOH suggestion. Every other extension, including `.pak`, asks `Etmir2Pak` for a
                // suggestion based on the full path.
                string suggested = string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase) ? Pak.JpkArchive.SuggestedPassword : string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase) ? "JalveLin" : string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase) ? Pak.GohRom.SuggestedPassword : Pak.Etmir2Pak.SuggestedPassword(file);
                AddOrUpdate(incomingRecords, new PasswordRecord { FilePath = file, Password = suggested });
            }
            RefreshGrid(incoming, incomingRecords, incomingErrors.Checked);
        }
    }

    /// <summary>
    /// Records are matched by reference through the row `Tag` and removed from the list only;
    /// callers refresh the grid or persist afterwards.
    /// </summary>
    private static void RemoveSelected(DataGridView grid, List<PasswordRecord> records)
    {
        List<PasswordRecord> selected = new List<PasswordRecord>();
        foreach (DataGridViewRow row in grid.SelectedRows) { PasswordRecord record = row.Tag as PasswordRecord; if (record != null) selected.Add(record); }
        foreach (PasswordRecord record in selected) records.Remove(record);
    }

    /// <summary>
    /// Runs as an async event handler. The form is disabled so the lists and cells cannot change
    /// while the background task writes `Error` on the same record objects. The array snapshot
    /// gives the parallel loop a fixed set of indexes, and `degree` is used only in the title text.
    /// </summary>
    private async void VerifyRecords(List<PasswordRecord> records, DataGridView grid, CheckBox errors)
    {
        if (records == null || records.Count == 0) return;
        PasswordRecord[] snapshot = records.ToArray();
        string originalTitle = Text;
        int degree = Pak.CpuWorkPolicy.GetDegree(snapshot.Length, false);
        Enabled = false; Cursor = Cursors.WaitCursor;
        Text = "密码管理 - 正在使用 " + degree + " 个并行任务验证 " + snapshot.Length + " 个文件";
        try { await Task.Run(() => VerifyPasswordRecords(snapshot)); }
        finally
        {
            Text = originalTitle; Enabled = true; Cursor = Cursors.Default;
            // The saved grid is refreshed through `RefreshSavedGrid` so that the selected group
            // filter still applies; the incoming grid is redrawn directly.
            if (grid == saved) RefreshSavedGrid(); else RefreshGrid(grid, records, errors.Checked);
        }
    }

    /// <summary>
    /// Each record's `Error` is cleared first, so it ends up null on success or holding the
    /// exception message on any failure, including exceptions thrown by the validators. The
    /// validator is chosen by extension, and unknown extensions fall through to the PAK check.
    /// </summary>
    internal static void VerifyPasswordRecords(IList<PasswordRecord> records)
    {
        if (records == null || records.Count == 0) return;
        Parallel.For(0, records.Count, Pak.CpuWorkPolicy.CreateOptions(records.Count, false), delegate(int index)
        {
            PasswordRecord record = records[index];
            record.Error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(record.FilePath) || !File.Exists(record.FilePath)) throw new FileNotFoundException("文件不存在");
                string extension = Path.GetExtension(record.FilePath);
                bool isJpk = string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase);
                bool isPdb = string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase);
                bool isRom = string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase);
                bool ok = isJpk ? Pak.JpkArchive.ValidatePassword(record.FilePath, record.Password)
                    : isPdb ? Pak.HgePdb.ValidatePassword(record.FilePath, record.Password)
                    : isRom ? Pak.GohRom.ValidatePassword(record.FilePath, record.Password)
                    : Pak.Etmir2Pak.ValidatePassword(record.FilePath, record.Password);
                if (!ok) throw new InvalidDataException("密码不正确或 " + (isJpk ? "JPK" : isPdb ? "HGE PDB" : isRom ? "GOH ROM" : "PAK") + " 文件格式不受支持");
            }
            catch (Exception exception) { BugLog.Write(exception, "密码管理验证文件"); record.Error = exception.Message; }
        });
    }

    private void SaveIncoming(object sender, EventArgs e)
    {
        if (SaveIncomingRecords()) MessageBox.Show(this, "密码已正确保存。", "密码管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private bool SaveIncomingRecords()
    {
        // `EndEdit` commits a cell that is still being edited, so its `CellEndEdit` handler stores
        // the password before the records are copied.
        incoming.EndEdit(); Validate();
        // Clones, not the incoming objects, go into the saved list. The merge stays in memory even
        // if the file write that follows fails.
        foreach (PasswordRecord record in incomingRecords) AddOrUpdate(savedRecords, record.Clone());
        if (!PersistSaved()) return false;
        RefreshSavedGroups();
        return true;
    }

    private bool PersistSaved()
    {
        // 密码文件没能读全时，写回会用不完整的列表覆盖已保存的密码。
        if (savedFileUnreadable) { MessageBox.Show(this, "密码文件读取失败，为免覆盖已保存的密码，本次不写入：" + passwordFile, "保存密码失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        // The whole saved list is written every time, one formatted line per record, in list
        // order.
        try { PasswordTextFile.WriteAllLines(passwordFile, savedRecords.Select(record => PasswordTextFile.FormatRecord(record.FilePath, record.Password))); return true; }
        catch (Exception exception) { BugLog.Write(exception, "密码管理保存密码"); MessageBox.Show(this, exception.Message, "保存密码失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
    }

    /// <summary>
    /// Remembers the selected group and reselects it after the rebuild; if that group no longer
    /// exists, selection falls back to index 0, "全部密码". The explicit refresh at the end also covers
    /// the case where the selection did not change, so no `SelectedIndexChanged` event fires.
    /// </summary>
    private void RefreshSavedGroups()
    {
        string current = Convert.ToString(groups.SelectedItem);
        groups.BeginUpdate(); groups.Items.Clear(); groups.Items.Add("全部密码");
        foreach (string group in savedRecords.Select(record => GetSavedPasswordGroup(record.FilePath)).Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase)) groups.Items.Add(group);
        groups.SelectedItem = current; if (groups.SelectedIndex < 0) groups.SelectedIndex = 0; groups.EndUpdate();
        RefreshSavedGrid();
    }

    private void RefreshSavedGrid()
    {
        string group = Convert.ToString(groups.SelectedItem);
        IEnumerable<PasswordRecord> records = savedRecords;
        // An empty selection or "全部密码" shows every saved record; any other value keeps only
        // records whose computed group matches it, ignoring case.
        if (!string.IsNullOrEmpty(group) && group != "全部密码") records = records.Where(record => string.Equals(GetSavedPasswordGroup(record.FilePath), group, StringComparison.OrdinalIgnoreCase));
        RefreshGrid(saved, records, savedErrors.Checked);
    }

    /// <summary>
    /// Groups by game root. If the path contains a `Data` or `Graphics` folder, everything before
    /// it is kept: `D:\Game\Data\x.pak` gives `D:\Game\`. Otherwise the parent folder is used,
    /// moving up one level when that folder's name contains "补丁" or ends in "pak":
    /// `D:\Game\Patchpak\a.pak` gives `D:\Game\`, while `D:\Game\Mods\a.pak` gives `D:\Game\Mods\`.
    /// </summary>
    private static string GetSavedPasswordGroup(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return string.Empty;
        string full;
        // A path that `GetFullPath` cannot resolve is grouped using its trimmed text instead;
        // relative paths resolve against the current directory.
        try { full = Path.GetFullPath(filePath.Trim()); } catch { full = filePath.Trim(); }
        string normalized = full.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        foreach (string marker in new[] { "Data", "Graphics" }) { string pattern = Path.DirectorySeparatorChar + marker + Path.DirectorySeparatorChar; int index = normalized.IndexOf(pattern, StringComparison.OrdinalIgnoreCase); if (index >= 0) return EnsureTrailingSeparator(normalized.Substring(0, index + 1)); }
        string directory = Path.GetDirectoryName(normalized); if (string.IsNullOrEmpty(directory)) return string.Empty;
        string name = Path.GetFileName(directory) ?? string.Empty;
        if (name.IndexOf("补丁", StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("pak", StringComparison.OrdinalIgnoreCase)) { string parent = Path.GetDirectoryName(directory); if (!string.IsNullOrEmpty(parent)) directory = parent; }
        return EnsureTrailingSeparator(directory);
    }
    private static string EnsureTrailingSeparator(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? value : value + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Exports every saved record, regardless of the group filter or the error-only check box.
    /// </summary>
    private void ExportSaved(object sender, EventArgs e)
    {
        if (savedRecords.Count == 0) { MessageBox.Show(this, "没有可导出的密码内容。", "导出密码", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (SaveFileDialog dialog = new SaveFileDialog())
        {
            dialog.Filter = "文本文件 (*.txt)|*.txt"; dialog.DefaultExt = "txt"; dialog.AddExtension = true; dialog.FileName = "pak.txt"; dialog.Title = "导出密码";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            PasswordTextFile.WriteAllLines(dialog.FileName, savedRecords.Select(record => PasswordTextFile.FormatRecord(record.FilePath, record.Password)));
        }
    }
}

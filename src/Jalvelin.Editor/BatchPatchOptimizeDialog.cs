/*
 * Batch-optimizes queued patch archives (.pak, .wzl, .jpk, .pdb, .rom) into an export folder
 * through a WinForms dialog built on FileQueueDialog. Files arrive from pickers, drag-drop or
 * recursive folder scans, which also record each file's source root so the output can mirror the
 * folder layout; a password TXT can both enqueue PAK files and supply passwords. ValidatePasswords
 * checks every queued file in parallel and stores the working password on the row, then Start runs
 * OptimizeFile one file at a time on a pool thread, posting progress back through TryPostUiUpdate.
 * Per-row OptimizeRowState objects in each list item's Tag carry status between runs, so a later
 * Start skips completed rows, and failures are mirrored to a list file in the export folder. The
 * running, cancelRequested and closeWhenStopped flags coordinate buttons, closing and
 * cancellation.
 */
using System.IO.Compression;
using System.Text;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

/// <summary>
/// Reuses the base queue's Files list view but replaces its columns with path, password status, run
/// status and an owner-drawn progress bar.
/// </summary>
internal sealed class BatchPatchOptimizeDialog : FileQueueDialog
{
    /// <summary>
    /// Optional fallback that Start asks for a file's password when validation has not stored one
    /// on the row; when it is null or returns null, a non-WZL file fails inside OptimizeFile.
    /// </summary>
    private readonly Func<string, string?>? passwordResolver;
    private readonly TextBox output = new();
    private readonly TextBox passwordFile = new();
    private readonly Label originalTotal = new();
    private readonly Label optimizedTotal = new();
    private readonly Button validatePasswords = new();
    private readonly Button start = new();
    private readonly Button cancel = new();
    /// <summary>
    /// Maps a queued file's full path to the folder it was found under, so BuildOutputDestination
    /// can reproduce its relative subpath; files added one by one are removed from it and land flat
    /// in the export folder.
    /// </summary>
    private readonly Dictionary<string, string> sourceRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Full paths of sources marked failed on their rows or failing in the current run; this set,
    /// filtered in queue order, is what the failure list file contains.
    /// </summary>
    private readonly HashSet<string> failedSources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while validation or optimization is in progress; set on the UI thread and cleared only
    /// by FinishOperation.
    /// </summary>
    private bool running;
    /// <summary>
    /// Volatile because worker threads poll it inside Parallel.For loops and through the
    /// cancellation callback while the UI thread sets it.
    /// </summary>
    private volatile bool cancelRequested;
    /// <summary>
    /// Set when the user closes the form mid-run; FinishOperation then closes the form once the
    /// work has stopped.
    /// </summary>
    private bool closeWhenStopped;
    /// <summary>
    /// Export folder of the last Start; choosing a different folder resets every row so rows
    /// completed into the old folder are redone.
    /// </summary>
    private string? runOutputFolder;
    /// <summary>
    /// Name of the file written into the export folder listing failed sources one per line.
    /// </summary>
    internal const string FailureListFileName = "批量优化失败.txt";

    public BatchPatchOptimizeDialog(Func<string, string?>? resolver)
        : base("批量优化补丁", 760, 535)
    {
        passwordResolver = resolver;
        output.Text = string.Empty;
        passwordFile.Text = string.Empty;
        // Columns are rebuilt so index 1 is password status, 2 run status and 3 progress;
        // DrawSubItem and EnsureRow rely on these positions.
        Files.Columns.Clear();
        Files.Columns.Add("文件路径", 380);
        Files.Columns.Add("密码是否正确", 100);
        Files.Columns.Add("进度状态", 86);
        Files.Columns.Add("优化进度", 135);
        Files.ShowItemToolTips = true;
        // Owner draw is needed for the colored password text and the progress bar; headers still
        // use default drawing.
        Files.OwnerDraw = true;
        Files.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        Files.DrawSubItem += DrawSubItem;

        var group = new GroupBox { Text = "待优化文件列表（使用右键添加或减少文件，支持拖拽文件或文件夹）", Left = 8, Top = 8, Width = 744, Height = 286, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Files.Dock = DockStyle.Fill;
        group.Controls.Add(Files);
        Controls.Add(group);

        originalTotal.Text = "原补丁大小总和：0 B";
        originalTotal.SetBounds(14, 302, 330, 24);
        originalTotal.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        Controls.Add(originalTotal);

        optimizedTotal.Text = "优化后补丁大小总和：0 B";
        optimizedTotal.SetBounds(354, 302, 350, 24);
        optimizedTotal.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.Add(optimizedTotal);

        var options = new GroupBox { Text = "导出与密码设置", Left = 8, Top = 328, Width = 744, Height = 92, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Controls.Add(options);
        options.Controls.Add(new Label { Text = "导出目录:", Left = 14, Top = 22, Width = 72, Height = 23, TextAlign = ContentAlignment.MiddleLeft });
        output.SetBounds(90, 22, 580, 23);
        output.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        options.Controls.Add(output);
        var outputBrowse = new Button { Text = "...", Left = 676, Top = 21, Width = 52, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        outputBrowse.Click += (_, _) =>
        {
            // The cache key is shared with Start and ConfigureOutputForRoot, so all three keep the
            // same last-used export folder.
            var selected = DialogPathCache.SelectFolder(this, "BatchPatchOptimize.OutputFolder", "选择优化补丁导出目录");
            if (selected is not null) output.Text = selected;
        };
        options.Controls.Add(outputBrowse);
        options.Controls.Add(new Label { Text = "补丁密码TXT:", Left = 14, Top = 56, Width = 78, Height = 23, TextAlign = ContentAlignment.MiddleLeft });
        passwordFile.SetBounds(98, 56, 572, 23);
        passwordFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        options.Controls.Add(passwordFile);
        var passwordBrowse = new Button { Text = "...", Left = 676, Top = 55, Width = 52, Height = 25, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        passwordBrowse.Click += (_, _) =>
        {
            var selected = DialogPathCache.SelectOpenFile(this, "BatchPatchOptimize.PasswordFile", "密码文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", "选择补丁密码 TXT 文件");
            if (selected is null) return;
            passwordFile.Text = selected;
            try
            {
                // Choosing a password file immediately enqueues the existing .pak paths it lists;
                // a zero count only triggers a notice and the path stays in the box for later
                // validation.
                if (ImportPakPasswordFile(selected) == 0)
                    MessageBox.Show(this, "密码文件中没有找到可用且实际存在的 PAK 路径。", "导入 PAK 路径", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                BugLog.Write(ex, "批量优化读取密码文件");
                MessageBox.Show(this, ex.Message, "读取密码文件失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        options.Controls.Add(passwordBrowse);

        validatePasswords.Text = "验证密码(&V)";
        validatePasswords.SetBounds(468, 432, 100, 28);
        validatePasswords.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        validatePasswords.Click += ValidatePasswords;
        Controls.Add(validatePasswords);

        start.Text = "开始优化(&O)";
        start.SetBounds(574, 432, 100, 28);
        start.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        start.Click += Start;
        Controls.Add(start);
        cancel.Text = "取消(&C)";
        cancel.SetBounds(680, 432, 72, 28);
        cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancel.Click += Cancel;
        Controls.Add(cancel);
        // Refreshes the original-size total when the dialog first appears.
        Shown += (_, _) => UpdateOriginalTotal();
    }

    internal string OutputFolderText => output.Text;
    internal string PasswordFileText => passwordFile.Text;

    /// <summary>
    /// Marshals update onto the UI thread asynchronously and returns false without running it when
    /// the form is gone or has no handle; the queued delegate rechecks disposal because the form
    /// may close before it runs. Worker callers ignore the result.
    /// </summary>
    internal bool TryPostUiUpdate(Action update)
    {
        if (update is null || IsDisposed || Disposing || !IsHandleCreated) return false;
        try
        {
            BeginInvoke(new MethodInvoker(() =>
            {
                if (IsDisposed || Disposing) return;
                update();
            }));
            return true;
        }
        catch (InvalidOperationException)
        {
            // Background validation or optimization can finish while the dialog is
            // closing. Once the handle disappears there is no meaningful UI left to update.
            return false;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close during a run becomes a cancel request and is refused, and the form closes
        // later from FinishOperation; Windows shutdown and Task Manager closes go through but
        // still signal the workers to stop.
        if (running && e.CloseReason is not CloseReason.WindowsShutDown and not CloseReason.TaskManagerClosing)
        {
            cancelRequested = true;
            closeWhenStopped = true;
            cancel.Text = "停止中...";
            cancel.Enabled = false;
            e.Cancel = true;
        }
        else if (running)
        {
            cancelRequested = true;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // Tells any worker loop to stop once the form is disposed, since its posted UI updates
        // would be dropped by TryPostUiUpdate.
        if (disposing) cancelRequested = true;
        base.Dispose(disposing);
    }

    protected override string FileFilter => "PAK/WZL/JPK/HGE PDB/GOH ROM 补丁 (*.pak;*.wzl;*.jpk;*.pdb;*.rom)|*.pak;*.wzl;*.jpk;*.pdb;*.rom";
    /// <summary>
    /// Case-insensitive extension check matching the five types in FileFilter; used for single
    /// files and folder scans alike.
    /// </summary>
    protected override bool AcceptFile(string path) =>
        string.Equals(Path.GetExtension(path), ".pak", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetExtension(path), ".wzl", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetExtension(path), ".jpk", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetExtension(path), ".pdb", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetExtension(path), ".rom", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Folders are scanned recursively, each accepted file is recorded with the folder's full path
    /// as its root, and the export folder is pointed at a sibling _New folder; single files are
    /// added without a root. Adding the same file later as a single file drops its root, and a
    /// later folder scan overwrites it.
    /// </summary>
    protected override void AddPaths(IEnumerable<string> values)
    {
        foreach (var path in values ?? Enumerable.Empty<string>())
        {
            if (Directory.Exists(path))
            {
                string root;
                // A path that cannot be made absolute is skipped silently.
                try { root = Path.GetFullPath(path); }
                catch { continue; }
                string[] nestedFiles;
                try
                {
                    nestedFiles = Directory
                        .GetFiles(root, "*.*", SearchOption.AllDirectories)
                        .Where(AcceptFile)
                        .ToArray();
                }
                catch (Exception exception)
                {
                    // An unreadable folder is logged and reported but does not stop the remaining
                    // paths.
                    BugLog.Write(exception, "添加文件夹：" + root);
                    MessageBox.Show(this, exception.Message, "添加文件夹失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                foreach (var nested in nestedFiles)
                {
                    var fullPath = NormalizeFullPath(nested);
                    base.AddPaths(new[] { fullPath });
                    sourceRoots[fullPath] = root;
                }
                // Each folder add creates its _New folder and replaces the current export path, so
                // the last folder added wins.
                ConfigureOutputForRoot(root);
            }
            else if (File.Exists(path) && AcceptFile(path))
            {
                var fullPath = NormalizeFullPath(path);
                base.AddPaths(new[] { fullPath });
                sourceRoots.Remove(fullPath);
            }
        }
        UpdateOriginalTotal();
    }

    /// <summary>
    /// Enqueues the .pak files listed in a password TXT, rooting them at their deepest common
    /// folder so output keeps their relative layout, and returns how many were found; errors from
    /// reading the TXT propagate to the caller.
    /// </summary>
    internal int ImportPakPasswordFile(string path)
    {
        var files = ResolvePakPathsFromPasswordFile(path);
        var root = FindCommonDirectory(files);
        foreach (var file in files)
        {
            var full = NormalizeFullPath(file);
            base.AddPaths(new[] { full });
            if (!string.IsNullOrEmpty(root)) sourceRoots[full] = root;
        }
        if (!string.IsNullOrEmpty(root)) ConfigureOutputForRoot(root);
        UpdateOriginalTotal();
        return files.Count;
    }

    /// <summary>
    /// Returns distinct existing .pak paths from the records of a password TXT, resolving relative
    /// entries against the TXT's own folder; unparsable lines, blank paths, other extensions and
    /// missing files are skipped. Unlike LoadPasswordFile, a bare file name here also resolves to
    /// the TXT's folder. Throws FileNotFoundException when the TXT is absent.
    /// </summary>
    internal static List<string> ResolvePakPathsFromPasswordFile(string passwordTextPath)
    {
        if (string.IsNullOrWhiteSpace(passwordTextPath) || !File.Exists(passwordTextPath))
            throw new FileNotFoundException("补丁密码 TXT 文件不存在。", passwordTextPath);
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(passwordTextPath)) ?? string.Empty;
        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in PasswordTextFile.ReadAllLines(passwordTextPath))
        {
            if (!PasswordTextFile.TryParseRecord(line, out var path, out _) || string.IsNullOrWhiteSpace(path)) continue;
            if (!Path.IsPathRooted(path)) path = Path.Combine(baseDirectory, path);
            var full = NormalizeFullPath(path);
            if (!string.Equals(Path.GetExtension(full), ".pak", StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(full)) continue;
            if (seen.Add(full)) results.Add(full);
        }
        return results;
    }

    /// <summary>
    /// Widens a running common folder by climbing to its parent until each file's folder lies
    /// inside it. Example: C:\a\b\x.pak then C:\a\c\y.pak start at C:\a\b, which climbs to C:\a.
    /// Returns null for no usable paths or when the climb passes the filesystem root, as with files
    /// on two drives.
    /// </summary>
    internal static string? FindCommonDirectory(IEnumerable<string> filePaths)
    {
        string? common = null;
        foreach (var path in filePaths ?? Enumerable.Empty<string>())
        {
            string directory;
            try { directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty; }
            catch { continue; }
            if (string.IsNullOrEmpty(directory)) continue;
            if (common is null)
            {
                common = directory;
                continue;
            }
            while (!IsPathInside(directory, common))
            {
                var parent = Directory.GetParent(common);
                if (parent is null) return null;
                common = parent.FullName;
            }
        }
        return common;
    }

    /// <summary>
    /// Builds the default export folder beside the source root with _New appended to its name, e.g.
    /// D:\Patch\Data becomes D:\Patch\Data_New; a drive root such as D:\ has no name, so D:\_New is
    /// used. A blank root yields an empty string.
    /// </summary>
    internal static string BuildNewOutputFolder(string sourceRoot)
    {
        if (string.IsNullOrWhiteSpace(sourceRoot)) return string.Empty;
        var trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceRoot));
        var name = Path.GetFileName(trimmed);
        var parent = Path.GetDirectoryName(trimmed);
        return string.IsNullOrEmpty(name)
            ? Path.Combine(trimmed, "_New")
            : Path.Combine(parent ?? trimmed, name + "_New");
    }

    /// <summary>
    /// Appends a separator before the prefix test so C:\ab is not treated as inside C:\a; equal
    /// paths count as inside, and case is ignored.
    /// </summary>
    private static bool IsPathInside(string path, string root)
    {
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase) ||
               fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the folder on disk at once and stores it in the path cache, so adding sources alone
    /// already makes an empty _New folder.
    /// </summary>
    private void ConfigureOutputForRoot(string root)
    {
        var output = BuildNewOutputFolder(root);
        if (output.Length == 0) return;
        Directory.CreateDirectory(output);
        this.output.Text = output;
        DialogPathCache.Set("BatchPatchOptimize.OutputFolder", output);
    }

    /// <summary>
    /// Column 1 draws the password status centered, green for the correct label, red for the
    /// incorrect one and gray otherwise, switching to the highlight text color when selected;
    /// column 3 draws a framed gradient bar; every other column uses default drawing.
    /// </summary>
    private void DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        var state = e.Item?.Tag as OptimizeRowState;
        if (e.ColumnIndex == 1)
        {
            e.Graphics.FillRectangle(e.Item!.Selected ? SystemBrushes.Highlight : SystemBrushes.Window, e.Bounds);
            var text = state?.PasswordState ?? "待校验";
            var color = text == "正确"
                ? Color.FromArgb(24, 150, 62)
                : text == "不正确" ? Color.FromArgb(210, 43, 43) : SystemColors.GrayText;
            TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, e.Item.Selected ? SystemColors.HighlightText : color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        if (e.ColumnIndex != 3) { e.DrawDefault = true; return; }
        e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
        int progress = state?.Progress ?? 0;
        // The bar is inset 7 px horizontally and 5 px vertically, with a minimum size of 20 by 8
        // for narrow cells.
        var frame = new Rectangle(e.Bounds.X + 7, e.Bounds.Y + 5, Math.Max(20, e.Bounds.Width - 14), Math.Max(8, e.Bounds.Height - 10));
        using (var pen = new Pen(Color.FromArgb(115, 166, 121))) e.Graphics.DrawRectangle(pen, frame);
        // Fill width scales with progress, e.g. a 121 px frame at 50% gives (120 * 50) / 100 = 60
        // px; integer division rounds down, so only 100% fills the whole 120 px interior.
        var fill = new Rectangle(frame.X + 1, frame.Y + 1, Math.Max(0, (frame.Width - 1) * progress / 100), Math.Max(1, frame.Height - 1));
        if (fill.Width > 0)
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(fill, Color.FromArgb(91, 205, 105), Color.FromArgb(39, 155, 70), System.Drawing.Drawing2D.LinearGradientMode.Vertical)) e.Graphics.FillRectangle(brush, fill);
        TextRenderer.DrawText(e.Graphics, $"{progress}%", Font, frame, Color.FromArgb(25, 80, 38), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Sums the sizes of queued files including their .pdx or .wzx companions; a file that cannot
    /// be measured counts as zero.
    /// </summary>
    private void UpdateOriginalTotal()
    {
        long total = 0;
        foreach (var path in QueuedPaths)
        {
            try { total += PairLength(path); }
            catch { }
        }
        originalTotal.Text = $"原补丁大小总和：{FormatSize(total)}";
    }

    /// <summary>
    /// Checks every queued file's password in parallel on a pool thread; a password file is
    /// required unless all queued files are .wzl, which are checked by opening them. Each result is
    /// posted back to its row, storing the working password for Start, and a summary is shown
    /// unless cancelled or the form has closed.
    /// </summary>
    private async void ValidatePasswords(object? sender, EventArgs e)
    {
        var paths = QueuedPaths.ToList();
        if (paths.Count == 0)
        {
            MessageBox.Show(this, "请先添加需要验证的补丁文件。", "验证密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        bool needsPasswordFile = paths.Any(path => !string.Equals(Path.GetExtension(path), ".wzl", StringComparison.OrdinalIgnoreCase));
        if (needsPasswordFile && (string.IsNullOrWhiteSpace(passwordFile.Text) || !File.Exists(passwordFile.Text)))
        {
            MessageBox.Show(this, "请先选择有效的补丁密码 TXT 文件。WZL/WZX 不需要密码。", "验证密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Caches the password path, which may be blank when every queued file is WZL.
        DialogPathCache.Set("BatchPatchOptimize.PasswordFile", passwordFile.Text);
        Dictionary<string, string> passwords;
        try { passwords = needsPasswordFile ? LoadPasswordFile(passwordFile.Text) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) { BugLog.Write(ex, "批量优化验证密码文件"); MessageBox.Show(this, ex.Message, "读取密码文件失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        // Every row is reset to pending first so results from an earlier validation are not shown
        // during this one.
        for (int index = 0; index < paths.Count; index++)
        {
            EnsureRow(index).PasswordState = "待校验";
            SetRow(index, "校验密码", EnsureRow(index).Progress);
        }
        // Locks inputs, drag-drop and the context menu so the indices the workers use keep
        // pointing at the same list items.
        running = true;
        cancelRequested = false;
        validatePasswords.Enabled = false;
        start.Enabled = false;
        output.Enabled = false;
        passwordFile.Enabled = false;
        Files.AllowDrop = false;
        if (Files.ContextMenuStrip is not null) Files.ContextMenuStrip.Enabled = false;
        try
        {
            int correct = 0, incorrect = 0;
            // Parallel.For runs inside Task.Run so the UI thread stays free to process the posted
            // row updates; the counters use Interlocked because iterations run concurrently.
            await Task.Run(() => System.Threading.Tasks.Parallel.For(0, paths.Count, Jalvelin.Pak.CpuWorkPolicy.CreateOptions(paths.Count, false), (index, parallelState) =>
            {
                // Stop prevents new iterations from starting, while iterations already running
                // finish.
                if (cancelRequested) { parallelState.Stop(); return; }
                var found = TryFindPassword(passwords, paths[index], out var password);
                var extension = Path.GetExtension(paths[index]);
                bool valid;
                if (string.Equals(extension, ".wzl", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var opened = LegacyWzl.Open(paths[index]);
                        // A successful pair parse is the WZL/WZX validation. The count itself may be zero.
                        valid = opened.Images.Count >= 0;
                    }
                    catch { valid = false; }
                    // WZL needs no password, so found is forced true and a failure's tooltip never
                    // claims a missing record.
                    password = string.Empty;
                    found = true;
                }
                else
                    valid = found && (string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase) ? HgePdb.ValidatePassword(paths[index], password) :
                        string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase) ? JpkArchive.ValidatePassword(paths[index], password!) :
                        string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase) ? GohRom.ValidatePassword(paths[index], password!) :
                        Etmir2Pak.ValidatePassword(paths[index], password!));
                if (valid) Interlocked.Increment(ref correct); else Interlocked.Increment(ref incorrect);
                // The row update is posted, so it runs later on the UI thread while the worker
                // moves on to other files.
                TryPostUiUpdate(() =>
                {
                    var state = EnsureRow(index);
                    // Only a validated password is kept; Start falls back to the resolver when
                    // this is null.
                    state.Password = valid ? password : null;
                    state.PasswordState = valid ? "正确" : "不正确";
                    state.State = valid ? "等待优化" : "密码错误";
                    Files.Items[index].ToolTipText = valid ? string.Empty : found ? "密码 TXT 中记录的密码不正确。" : "密码 TXT 中没有找到该补丁的密码记录。";
                    RefreshRow(index);
                });
            }));
            // The counters are read after the await, when all iterations have finished.
            if (!cancelRequested && IsUiAvailable())
                MessageBox.Show(this, $"密码验证完成：正确 {correct} 个，不正确 {incorrect} 个。", "验证密码", MessageBoxButtons.OK, incorrect == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally { FinishOperation(); }
    }

    /// <summary>
    /// Optimizes queued files one after another, each on a pool thread, into the export folder.
    /// Rows already complete are skipped, so pressing Start again resumes, while a changed export
    /// folder restarts everything. Successes add to the optimized total and leave the failure list;
    /// failures are logged, kept in the list with the message as tooltip, and the loop continues.
    /// </summary>
    private async void Start(object? sender, EventArgs e)
    {
        var paths = QueuedPaths.ToList();
        if (paths.Count == 0)
        {
            MessageBox.Show(this, "请先添加需要优化的 PAK、WZL、JPK、HGE PDB 或 GOH ROM 文件。", "批量优化补丁", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(output.Text))
        {
            MessageBox.Show(this, "请选择导出目录。", "批量优化补丁", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DialogPathCache.Set("BatchPatchOptimize.OutputFolder", output.Text);
        if (!string.IsNullOrWhiteSpace(passwordFile.Text))
            DialogPathCache.Set("BatchPatchOptimize.PasswordFile", passwordFile.Text);

        // A different export folder from the previous run discards all row progress, since
        // completed outputs live in the old folder.
        var currentOutput = Path.GetFullPath(output.Text);
        if (!string.IsNullOrEmpty(runOutputFolder) &&
            !string.Equals(runOutputFolder, currentOutput, StringComparison.OrdinalIgnoreCase))
            ResetRows();
        runOutputFolder = currentOutput;
        Directory.CreateDirectory(currentOutput);
        UpdateOriginalTotal();
        // Rebuilds the failure set from row flags so the list on disk reflects earlier runs of
        // this dialog before any new file is processed.
        failedSources.Clear();
        for (int index = 0; index < paths.Count; index++)
            if (EnsureRow(index).Failed) failedSources.Add(NormalizeFullPath(paths[index]));
        WriteFailureListSafe(currentOutput, paths);
        // Starts the total from outputs already completed, so a resumed run reports the cumulative
        // size.
        long optimizedBytes = RowStates().Where(value => value.Complete).Sum(value => value.OutputBytes);
        int failed = 0;
        optimizedTotal.Text = $"优化后补丁大小总和：{FormatSize(optimizedBytes)}";
        running = true;
        cancelRequested = false;
        validatePasswords.Enabled = false;
        start.Enabled = false;
        output.Enabled = false;
        passwordFile.Enabled = false;
        Files.AllowDrop = false;
        if (Files.ContextMenuStrip is not null) Files.ContextMenuStrip.Enabled = false;
        try
        {
            for (int i = 0; i < paths.Count && !cancelRequested; i++)
            {
                var state = EnsureRow(i);
                if (state.Complete) continue;
                // A password stored by validation wins; otherwise the resolver is asked, and a
                // null result is passed on for OptimizeFile to reject.
                var password = state.Password ?? passwordResolver?.Invoke(paths[i]);
                SetRow(i, "正在进行", 0);
                var source = paths[i];
                // The lookup misses for files added singly, giving a null root and a flat
                // destination.
                sourceRoots.TryGetValue(NormalizeFullPath(source), out var sourceRoot);
                var destination = BuildOutputDestination(currentOutput, source, sourceRoot);
                // The index is copied for the lambda because progress callbacks run on the UI
                // thread after i may have moved on.
                var row = i;
                try
                {
                    // Progress values from OptimizeFile reach the row through the UI thread; 90
                    // and above show the saving status.
                    await Task.Run(() => OptimizeFile(source, destination, password, value =>
                        TryPostUiUpdate(() => SetRow(row, value >= 90 ? "正在保存" : "正在进行", value)), () => cancelRequested));
                    // Measured after the await, back on the UI thread, and includes any companion
                    // index file.
                    state.OutputBytes = PairLength(destination);
                    state.Complete = true;
                    state.Failed = false;
                    failedSources.Remove(NormalizeFullPath(source));
                    WriteFailureListSafe(currentOutput, paths);
                    // Stops quietly when the form was closed during the await.
                    if (!IsUiAvailable()) return;
                    optimizedBytes += state.OutputBytes;
                    optimizedTotal.Text = $"优化后补丁大小总和：{FormatSize(optimizedBytes)}";
                    SetRow(i, "已完成", 100);
                }
                catch (OperationCanceledException)
                {
                    if (!IsUiAvailable()) return;
                    SetRow(i, "已取消", state.Progress);
                }
                catch (Exception ex)
                {
                    BugLog.Write(ex, "批量优化补丁：" + source);
                    failed++;
                    state.Failed = true;
                    failedSources.Add(NormalizeFullPath(source));
                    WriteFailureListSafe(currentOutput, paths);
                    if (!IsUiAvailable()) return;
                    SetRow(i, "失败", 0);
                    Files.Items[i].ToolTipText = ex.Message;
                }
            }

            if (!cancelRequested && IsUiAvailable())
            {
                var message = failed == 0 ? "所有补丁优化完成，是否打开优化目录查看？" :
                    $"批量优化已结束，其中 {failed} 个文件失败（鼠标停留在失败项可查看原因）。是否打开优化目录查看？";
                if (MessageBox.Show(this, message, "批量优化补丁",
                        MessageBoxButtons.YesNo, failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning) == DialogResult.Yes)
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + output.Text + "\"");
            }
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "批量优化补丁");
            if (IsUiAvailable())
                MessageBox.Show(this, ex.Message, "批量优化补丁失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            FinishOperation();
        }
    }

    /// <summary>
    /// Opens source with the reader for its extension, shrinks every image with PatchImageOptimizer
    /// and saves to destination, reporting 0 to 85 during images, 90 before saving and 100 at the
    /// end; GOM and JalveLin variant PAKs go through SaveOptimizedGom instead. If the result is not
    /// smaller than the source, pair sizes included, the original is restored to the destination.
    /// Throws InvalidDataException when a non-WZL file has no password or cannot be opened, and
    /// OperationCanceledException on cancellation.
    /// </summary>
    internal static void OptimizeFile(string source, string destination, string? preferredPassword, Action<int> report, Func<bool>? cancellationRequested = null)
    {
        var extension = Path.GetExtension(source);
        bool isJpk = string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase);
        bool isPdb = string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase);
        bool isRom = string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase);
        bool isWzl = string.Equals(extension, ".wzl", StringComparison.OrdinalIgnoreCase);
        // WZL is the only format opened without a password.
        if (!isWzl && preferredPassword is null)
        {
            throw new InvalidDataException("未提供补丁密码，请先验证密码或在密码管理中保存正确密码：" + source);
        }
        string password = preferredPassword!;
        Etmir2Pak? pak = null;
        try
        {
            // Every format is read into an Etmir2Pak instance; any open failure, a wrong password
            // included, is wrapped with the source path.
            pak = isWzl ? LegacyWzl.Open(source) : isJpk ? JpkArchive.Open(source, preferredPassword) : isPdb ? HgePdb.Open(source, preferredPassword) : isRom ? GohRom.Open(source, preferredPassword) : Etmir2Pak.Open(source, preferredPassword);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("无法读取补丁或密码不正确：" + source, ex);
        }
        using (pak)
        {
            int count = pak.Images.Count;
            int processed = 0;
            int lastReported = -1;
            // Only plain .pak files reach this branch, and their variant chooses between GOM
            // saving and the generic in-memory path.
            if (!isWzl && !isJpk && !isPdb && !isRom &&
                (string.Equals(pak.Variant, "GOM", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(pak.Variant, "JalveLin", StringComparison.OrdinalIgnoreCase)))
            {
                pak.SaveOptimizedGom(destination, original =>
                {
                    // The callback tells SaveOptimizedGom whether the image became empty after
                    // optimizing; progress and cancellation are handed to it directly.
                    PatchImageOptimizer.Optimize(original, out var becameEmpty);
                    return becameEmpty;
                }, report, cancellationRequested);
                report(90);
            }
            else
            {
                try
                {
                    // Images are optimized in parallel in place; each index is handled by exactly
                    // one iteration, so Images needs no lock.
                    System.Threading.Tasks.Parallel.For(0, count, CpuWorkPolicy.CreateOptions(count, true), (i, loop) =>
                    {
                        if (cancellationRequested?.Invoke() == true)
                        {
                            loop.Stop();
                            return;
                        }
                        if (PatchImageOptimizer.Optimize(pak.Images[i], out var becameEmpty) && becameEmpty)
                        {
                            // An image optimized to nothing is replaced by an empty PakImage.
                            pak.Images[i] = new PakImage();
                        }
                        int done = Interlocked.Increment(ref processed);
                        // Progress maps onto 0 to 85, e.g. 50 of 200 images done gives 50 * 85 /
                        // 200 = 21; an empty archive reports 85.
                        int value = count == 0 ? 85 : Math.Min(85, done * 85 / count);
                        int seen = Volatile.Read(ref lastReported);
                        // Reports only when progress rose by at least 2 points or the last image
                        // is done, and the CompareExchange lets just one thread report each step,
                        // limiting UI posts.
                        if ((done == count || value >= seen + 2) &&
                            Interlocked.CompareExchange(ref lastReported, value, seen) == seen)
                            report(value);
                    });
                }
                catch (AggregateException aggregate)
                {
                    // Preserve the useful exception for an error or cancellation instead of
                    // reporting a generic "one or more" aggregate message to the user.
                    aggregate = aggregate.Flatten();
                    if (aggregate.InnerExceptions.Count == 1) throw aggregate.InnerExceptions[0];
                    throw;
                }
                // loop.Stop raises no exception, so cancellation is checked again here before
                // anything is saved.
                if (cancellationRequested?.Invoke() == true) throw new OperationCanceledException();
                report(90);
                // JPK and PDB are saved with the same password that opened them; ROM, WZL and PAK
                // saves take none.
                if (isWzl)
                    Jalvelin.Pak.LegacyWzl.Save(pak, destination);
                else if (isJpk)
                    JpkArchive.Save(pak, destination, password);
                else if (isPdb)
                    HgePdb.Save(pak, destination, password);
                else if (isRom)
                    GohRom.Save(pak, destination);
                else
                    pak.Save(destination);
            }
            // Whole pairs are compared, so a .pdb with its .pdx or a .wzl with its .wzx is judged
            // by combined size; an equal size also triggers the restore.
            var originalLength = PairLength(source);
            if (PairLength(destination) >= originalLength &&
                !string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            {
                // PDB is restored by re-saving the unmodified source through HgePdb with the same
                // password.
                if (isPdb)
                    RestorePdbPair(source, destination, password);
                else if (isWzl)
                    RestoreWzlPair(source, destination);
                else
                {
                    // Other formats copy the source into a temporary beside the destination and
                    // commit it as a replacement, deleting the temporary if either step fails.
                    var temporary = Etmir2Pak.CreateTemporarySibling(destination, Path.GetExtension(destination));
                    try
                    {
                        File.Copy(source, temporary, overwrite: true);
                        Etmir2Pak.CommitReplacement(temporary, destination);
                    }
                    catch
                    {
                        Etmir2Pak.DeleteTemporary(temporary);
                        throw;
                    }
                }
            }
            report(100);
        }
    }

    /// <summary>
    /// Pads an item to four subitems, attaches a fresh state to its Tag when none exists, and
    /// mirrors the state's text into columns 1 and 2; every row accessor goes through it, so items
    /// added after a run still get state.
    /// </summary>
    private OptimizeRowState EnsureRow(int index)
    {
        var item = Files.Items[index];
        while (item.SubItems.Count < 4) item.SubItems.Add(string.Empty);
        var state = item.Tag as OptimizeRowState;
        if (state is null)
        {
            state = new OptimizeRowState();
            item.Tag = state;
        }
        item.SubItems[1].Text = state.PasswordState;
        item.SubItems[2].Text = state.State;
        return state;
    }

    /// <summary>
    /// Iterates lazily, creating state for any row that lacks one.
    /// </summary>
    private IEnumerable<OptimizeRowState> RowStates()
    {
        for (int i = 0; i < Files.Items.Count; i++) yield return EnsureRow(i);
    }

    /// <summary>
    /// Discards all progress, passwords and completion flags so the next Start redoes every row.
    /// </summary>
    private void ResetRows()
    {
        for (int index = 0; index < Files.Items.Count; index++)
        {
            Files.Items[index].Tag = new OptimizeRowState();
            Files.Items[index].ToolTipText = string.Empty;
            RefreshRow(index);
        }
        optimizedTotal.Text = "优化后补丁大小总和：0 B";
    }

    /// <summary>
    /// Invalidates only the item's bounds so its owner-drawn columns repaint.
    /// </summary>
    private void RefreshRow(int index)
    {
        var state = EnsureRow(index);
        var item = Files.Items[index];
        item.SubItems[1].Text = state.PasswordState;
        item.SubItems[2].Text = state.State;
        Files.Invalidate(item.Bounds);
    }

    /// <summary>
    /// Maps normalized PAK paths from a password TXT to their passwords: relative paths with
    /// folders are resolved against the TXT's folder, rooted paths are made absolute, and a null
    /// password becomes empty. A duplicate path keeps its last record.
    /// </summary>
    private static Dictionary<string, string> LoadPasswordFile(string? path)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(path)) return result;
        var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        foreach (var line in PasswordTextFile.ReadAllLines(path))
        {
            if (!PasswordTextFile.TryParseRecord(line, out var pakPath, out var password)) continue;
            // 只写文件名的条目保持原样，由 TryFindPassword 按文件名匹配其它文件夹中的补丁。
            if (!Path.IsPathRooted(pakPath) && !string.Equals(pakPath, Path.GetFileName(pakPath), StringComparison.Ordinal)) pakPath = Path.Combine(baseDirectory, pakPath);
            result[NormalizePasswordPath(pakPath)] = password ?? string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Exact normalized path first; otherwise the first bare file-name key equal to the file's
    /// name, ignoring case, is used, e.g. key patch1.pak matches D:\x\patch1.pak in any folder.
    /// </summary>
    private static bool TryFindPassword(Dictionary<string, string> passwords, string pakPath, out string? password)
    {
        if (passwords.TryGetValue(NormalizePasswordPath(pakPath), out password)) return true;
        foreach (var item in passwords)
            if (string.Equals(item.Key, Path.GetFileName(item.Key), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Key, Path.GetFileName(pakPath), StringComparison.OrdinalIgnoreCase))
            { password = item.Value; return true; }
        password = null;
        return false;
    }

    /// <summary>
    /// Trims, and makes rooted paths absolute; relative paths and bare names stay as given so they
    /// match LoadPasswordFile's keys, and a path GetFullPath rejects is returned unchanged.
    /// </summary>
    private static string NormalizePasswordPath(string? path)
    {
        var value = (path ?? string.Empty).Trim();
        if (value.Length == 0 || !Path.IsPathRooted(value)) return value;
        try { return Path.GetFullPath(value); }
        catch { return value; }
    }

    /// <summary>
    /// Sets status and progress together and refreshes the row; it touches controls, so workers
    /// reach it only through TryPostUiUpdate.
    /// </summary>
    private void SetRow(int index, string state, int progress)
    {
        var row = EnsureRow(index);
        row.State = state;
        row.Progress = progress;
        RefreshRow(index);
    }

    /// <summary>
    /// Writes failedSources in queue order; write errors are only logged so the list file cannot
    /// abort a run.
    /// </summary>
    private void WriteFailureListSafe(string outputFolder, IEnumerable<string> queueOrder)
    {
        try
        {
            SaveFailureList(
                outputFolder,
                (queueOrder ?? Enumerable.Empty<string>())
                    .Where(path => failedSources.Contains(NormalizeFullPath(path))));
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "写入批量优化失败清单");
        }
    }

    /// <summary>
    /// Writes distinct, normalized failed paths one per line as UTF-8 without BOM to the list file
    /// in outputFolder and returns its path; an empty set deletes any existing list instead. Throws
    /// ArgumentException for a blank folder.
    /// </summary>
    internal static string SaveFailureList(string outputFolder, IEnumerable<string> failedPaths)
    {
        if (string.IsNullOrWhiteSpace(outputFolder))
            throw new ArgumentException("批量优化导出目录不能为空。", nameof(outputFolder));

        var outputRoot = Path.GetFullPath(outputFolder);
        Directory.CreateDirectory(outputRoot);
        var listPath = Path.Combine(outputRoot, FailureListFileName);
        var lines = (failedPaths ?? Enumerable.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (lines.Length == 0)
        {
            if (File.Exists(listPath)) File.Delete(listPath);
            return listPath;
        }

        // Do not truncate the durable failure record before a new batch is known to
        // contain at least one failure. Replace it through an unpredictable temporary.
        var temporaryPath = listPath + "." + Environment.ProcessId + "." +
            Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(temporaryPath, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temporaryPath, listPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary is gone, so this cleanup only matters when
            // writing or moving failed.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }

        return listPath;
    }

    private bool IsUiAvailable() => !IsDisposed && !Disposing && IsHandleCreated;

    /// <summary>
    /// Runs in the finally of both operations: clears running, re-enables the controls, labels
    /// Start as continue while any row is still incomplete, then performs a close the user asked
    /// for mid-run.
    /// </summary>
    private void FinishOperation()
    {
        running = false;
        if (!IsUiAvailable()) return;
        validatePasswords.Enabled = true;
        start.Enabled = true;
        output.Enabled = true;
        passwordFile.Enabled = true;
        Files.AllowDrop = true;
        cancel.Enabled = true;
        cancel.Text = "取消(&C)";
        start.Text = RowStates().Any(value => !value.Complete) ? "继续优化(&O)" : "开始优化(&O)";
        if (Files.ContextMenuStrip is not null) Files.ContextMenuStrip.Enabled = true;
        if (closeWhenStopped)
        {
            closeWhenStopped = false;
            Close();
        }
    }

    /// <summary>
    /// While running, only requests a stop that the workers see at their next check; otherwise
    /// closes the dialog.
    /// </summary>
    private void Cancel(object? sender, EventArgs e)
    {
        if (running)
        {
            cancelRequested = true;
            cancel.Text = "停止中...";
            cancel.Enabled = false;
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Computes where an optimized source is written. With a source root the relative path is kept,
    /// e.g. root D:\Data, source D:\Data\sub\a.pak and output E:\Out give E:\Out\sub\a.pak; without
    /// a root, or when the relative path leaves it, only the file name is used. The result is kept
    /// inside the output folder, its directory is created, it is renamed if it equals the source,
    /// and a numeric suffix avoids existing files.
    /// </summary>
    internal static string BuildOutputDestination(string outputFolder, string source, string? sourceRoot)
    {
        var full = Path.GetFullPath(outputFolder);
        var fullSource = Path.GetFullPath(source);
        string? relative = null;
        if (!string.IsNullOrWhiteSpace(sourceRoot))
        {
            try
            {
                var candidate = Path.GetRelativePath(Path.GetFullPath(sourceRoot), fullSource);
                // Rejects relative results that climb out of the root, such as ..\x.pak, and
                // rooted results from another drive.
                if (!Path.IsPathRooted(candidate) && candidate != ".." &&
                    !candidate.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                    !candidate.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
                    relative = candidate;
            }
            catch { }
        }
        if (string.IsNullOrEmpty(relative)) relative = Path.GetFileName(fullSource);
        var destination = Path.GetFullPath(Path.Combine(full, relative));
        var containmentRoot = Path.TrimEndingDirectorySeparator(full) + Path.DirectorySeparatorChar;
        // Falls back to the bare file name if combining still lands outside the output folder.
        if (!destination.StartsWith(containmentRoot, StringComparison.OrdinalIgnoreCase))
            destination = Path.Combine(full, Path.GetFileName(fullSource));
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // Even an explicit custom output folder must not overwrite the queued source.
        if (string.Equals(destination, fullSource, StringComparison.OrdinalIgnoreCase))
        {
            // When the output folder is the source's own folder, a marker suffix is added before
            // the extension.
            destination = Path.Combine(directory ?? full,
                Path.GetFileNameWithoutExtension(fullSource) + "_优化" + Path.GetExtension(fullSource));
        }
        if (!DestinationExists(destination)) return destination;
        var baseName = Path.GetFileNameWithoutExtension(destination);
        var extension = Path.GetExtension(destination);
        int suffix = 1;
        // Tries a.pak, then a_1.pak, a_2.pak and so on until a free name is found; for .pdb an
        // existing matching .pdx also counts as taken.
        do { destination = Path.Combine(directory ?? full, $"{baseName}_{suffix++}{extension}"); }
        while (DestinationExists(destination));
        return destination;
    }

    private static bool DestinationExists(string path) =>
        File.Exists(path) ||
        (string.Equals(Path.GetExtension(path), ".pdb", StringComparison.OrdinalIgnoreCase) &&
         File.Exists(Path.ChangeExtension(path, ".pdx")));

    /// <summary>
    /// Returns the input, or empty for null, when GetFullPath throws, so callers get no exception.
    /// </summary>
    private static string NormalizeFullPath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path ?? string.Empty; }
    }

    /// <summary>
    /// Size of a patch plus its companion index, .pdx for .pdb and .wzx for .wzl; a missing main
    /// file counts as zero.
    /// </summary>
    private static long PairLength(string path)
    {
        long length = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (string.Equals(Path.GetExtension(path), ".pdb", StringComparison.OrdinalIgnoreCase))
        {
            var index = Path.ChangeExtension(path, ".pdx");
            if (File.Exists(index)) length += new FileInfo(index).Length;
        }
        else if (string.Equals(Path.GetExtension(path), ".wzl", StringComparison.OrdinalIgnoreCase))
        {
            var index = Path.ChangeExtension(path, ".wzx");
            if (File.Exists(index)) length += new FileInfo(index).Length;
        }
        return length;
    }

    private static void RestorePdbPair(string source, string destination, string password)
    {
        using var original = HgePdb.Open(source, password);
        HgePdb.Save(original, destination, password);
    }

    /// <summary>
    /// Copies the .wzl and its .wzx to temporaries beside the destination and commits them
    /// together, deleting both temporaries on failure; a source without a .wzx throws
    /// FileNotFoundException.
    /// </summary>
    private static void RestoreWzlPair(string source, string destination)
    {
        var sourceIndex = Path.ChangeExtension(source, ".wzx");
        var destinationIndex = Path.ChangeExtension(destination, ".wzx");
        if (!File.Exists(sourceIndex))
            throw new FileNotFoundException("没有找到与 WZL 同名的 WZX 索引文件。", sourceIndex);
        var temporaryPath = Etmir2Pak.CreateTemporarySibling(destination, ".wzl");
        var temporaryIndex = Path.ChangeExtension(temporaryPath, ".wzx");
        try
        {
            File.Copy(source, temporaryPath, overwrite: true);
            File.Copy(sourceIndex, temporaryIndex, overwrite: true);
            Etmir2Pak.CommitReplacementPair(temporaryPath, destination, temporaryIndex, destinationIndex);
        }
        catch
        {
            Etmir2Pak.DeleteTemporary(temporaryPath);
            Etmir2Pak.DeleteTemporary(temporaryIndex);
            throw;
        }
    }

    /// <summary>
    /// Uses 1024-based units with two decimals, e.g. 1536 gives 1.50 KB; below 1024 the exact byte
    /// count is shown.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
        if (bytes >= 1024L * 1024) return (bytes / 1024.0 / 1024).ToString("0.00") + " MB";
        if (bytes >= 1024L) return (bytes / 1024.0).ToString("0.00") + " KB";
        return bytes + " B";
    }

    /// <summary>
    /// Per-row status kept in a list item's Tag; it survives between runs until ResetRows replaces
    /// it, and OutputBytes of complete rows is summed into the optimized total.
    /// </summary>
    private sealed class OptimizeRowState
    {
        public string State = "等待";
        public string PasswordState = "待校验";
        public int Progress;
        /// <summary>
        /// Password that passed validation; null before validation or after a failed check.
        /// </summary>
        public string? Password;
        public bool Complete;
        public bool Failed;
        public long OutputBytes;
    }
}

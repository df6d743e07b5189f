/*
 * Queues resource files and converts each one to a chosen target format (PAK, JPK, ROM, WIL or
 * WZL). AddPaths expands folders, merges entries that share a full path and checks each file
 * through PreflightSource before it joins the list. Source passwords come first from
 * sourcePasswords, which is filled by password-file import or the modify-password dialog, and then
 * from the optional resolver callback; ResolvePassword checks each candidate against the file.
 * Start works through the queue one file at a time, awaiting ConvertOne on the thread pool while
 * list rows and progress bars update between files, and can merge the new passwords into a text
 * file. The running flag blocks a second start and drives control enabling through
 * SetRunningState.
 */
using Jalvelin.Pak;

namespace Jalvelin.Editor;

/// <summary>
/// Relies on the base dialog's Files list, QueueMenu, queue menu items and QueuedPaths for the file
/// queue itself.
/// </summary>
internal sealed class BatchConvertDialog : FileQueueDialog
{
    /// <summary>
    /// Optional callback tried after imported passwords; when null, only entries in sourcePasswords
    /// are candidates.
    /// </summary>
    private readonly Func<string, string?>? passwordResolver;
    private ToolStripMenuItem? modifyPasswordItem;
    /// <summary>
    /// running stays true for the whole of Start; cancelRequested is read only at the top of each
    /// loop pass, so the file being converted always finishes first.
    /// </summary>
    private bool running, cancelRequested;
    protected override string FileFilter => "资源文件 (*.pak;*.jpk;*.pdb;*.rom;*.wil;*.wzl)|*.pak;*.jpk;*.pdb;*.rom;*.wil;*.wzl";
    private readonly TextBox output = new();
    private readonly ComboBox target = new();
    private readonly ComboBox variant = new();
    private readonly ComboBox depth = new();
    private readonly RadioButton useOldPassword = new();
    private readonly RadioButton useNewPassword = new();
    private readonly TextBox newPassword = new();
    private readonly CheckBox autoRename = new();
    private readonly CheckBox passwordFile = new();
    private readonly RadioButton compressImages = new();
    private readonly RadioButton uncompressedImages = new();
    private readonly ProgressBar total = new();
    private readonly ProgressBar current = new();
    private readonly Button startButton = new();
    private readonly Button cancelButton = new();
    private readonly Button outputBrowseButton = new();
    /// <summary>
    /// Keys are full paths from NormalizePath, compared case-insensitively; a later password for
    /// the same file replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, string> sourcePasswords = new(StringComparer.OrdinalIgnoreCase);

    public BatchConvertDialog(Func<string, string?>? resolver = null) : base("批量文件格式转换", 620, 414)
    {
        passwordResolver = resolver;
        DialogPathCache.Restore(output, "BatchConvert.OutputFolder");
        // Builds the context menu before layout so the queue menu already holds its final items.
        BuildConvertMenu();
        Files.Columns[0].Width = 462;
        Files.Columns.Add("输出状态", 112);

        var inputGroup = new GroupBox { Text = "待转换文件列表（使用右键添加或减少文件，支持拖拽文件或文件夹）", Left = 8, Top = 8, Width = 604, Height = 178, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Files.Dock = DockStyle.Fill;
        inputGroup.Controls.Add(Files);
        Controls.Add(inputGroup);
        var saveGroup = new GroupBox { Text = "保存位置", Left = 8, Top = 192, Width = 604, Height = 46, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Controls.Add(saveGroup);
        saveGroup.Controls.Add(new Label { Text = "文件夹:", Left = 14, Top = 16, Width = 50, Height = 23, TextAlign = ContentAlignment.MiddleLeft });
        output.SetBounds(68, 17, 285, 21);
        output.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        saveGroup.Controls.Add(output);
        outputBrowseButton.Text = "...";
        outputBrowseButton.SetBounds(357, 16, 25, 23);
        outputBrowseButton.TextAlign = ContentAlignment.TopCenter;
        outputBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        outputBrowseButton.Click += (_, _) => { var folder = DialogPathCache.SelectFolder(this, "BatchConvert.OutputFolder", "选择转换文件保存目录"); if (folder is not null) output.Text = folder; };
        saveGroup.Controls.Add(outputBrowseButton);
        autoRename.Text = "自动重命名";
        autoRename.SetBounds(388, 16, 100, 23);
        autoRename.TextAlign = ContentAlignment.MiddleLeft;
        autoRename.CheckAlign = ContentAlignment.MiddleLeft;
        autoRename.Checked = true;
        autoRename.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        saveGroup.Controls.Add(autoRename);
        passwordFile.Text = "生成密码文件";
        passwordFile.SetBounds(490, 16, 108, 23);
        passwordFile.TextAlign = ContentAlignment.MiddleLeft;
        passwordFile.CheckAlign = ContentAlignment.MiddleLeft;
        passwordFile.Checked = true;
        passwordFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        saveGroup.Controls.Add(passwordFile);
        var optionGroup = new GroupBox { Text = "新文件选项", Left = 8, Top = 244, Width = 236, Height = 72, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        Controls.Add(optionGroup);
        optionGroup.Controls.Add(new Label { Text = "转换格式:", Left = 6, Top = 17, Width = 62, Height = 23, TextAlign = ContentAlignment.MiddleLeft });
        // Configure selects index 0 before the handler is attached, so UpdateTarget does not run
        // until every control exists; the explicit call at the end of the constructor covers the
        // first sync.
        Configure(target, 72, 17, 58, "PAK", "JPK", "ROM", "WIL", "WZL");
        target.SelectedIndexChanged += UpdateTarget;
        optionGroup.Controls.Add(target);
        Configure(variant, 134, 17, 96, "JalveLin", "GEE/V8/翎风", "LZ/LEG3.0", "KSF/361/APPLE", "VVGAME");
        variant.DropDownWidth = 150;
        variant.SelectedIndexChanged += UpdateVariant;
        optionGroup.Controls.Add(variant);
        optionGroup.Controls.Add(new Label { Text = "图像格式:", Left = 6, Top = 43, Width = 62, Height = 23, TextAlign = ContentAlignment.MiddleLeft });
        // Starts with a single placeholder entry; UpdateTarget refills the list and sets whether
        // it is enabled.
        Configure(depth, 72, 43, 158, "32Bit");
        depth.Enabled = false;
        optionGroup.Controls.Add(depth);
        var imageGroup = new GroupBox { Text = "是否压缩", Left = 250, Top = 244, Width = 100, Height = 72, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
        Controls.Add(imageGroup);
        compressImages.Text = "压缩";
        compressImages.SetBounds(14, 19, 75, 22);
        imageGroup.Controls.Add(compressImages);
        compressImages.Checked = true;
        uncompressedImages.Text = "不压缩";
        uncompressedImages.SetBounds(14, 44, 82, 22);
        uncompressedImages.Checked = false;
        uncompressedImages.AutoSize = false;
        uncompressedImages.TextAlign = ContentAlignment.MiddleLeft;
        uncompressedImages.AccessibleDescription = "保留源记录的图像类型，以未压缩像素写入 GOM PAK";
        imageGroup.Controls.Add(uncompressedImages);
        var passwordGroup = new GroupBox { Text = "文件密码", Left = 356, Top = 244, Width = 256, Height = 72, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Controls.Add(passwordGroup);
        useOldPassword.Text = "使用原密码"; useOldPassword.SetBounds(12, 17, 85, 22); useOldPassword.Enabled = false; passwordGroup.Controls.Add(useOldPassword);
        // This radio button is never stored or read and stays disabled, so it has no effect on
        // conversion.
        passwordGroup.Controls.Add(new RadioButton { Text = "不使用密码", Left = 103, Top = 17, AutoSize = true, Enabled = false });
        useNewPassword.Text = "使用新密码"; useNewPassword.SetBounds(12, 43, 85, 22); useNewPassword.Checked = true; useNewPassword.CheckedChanged += (_, _) => newPassword.Enabled = useNewPassword.Checked; passwordGroup.Controls.Add(useNewPassword);
        // Default text; UpdateTarget and UpdateVariant may replace it depending on the target and
        // variant.
        newPassword.SetBounds(103, 42, 150, 21); newPassword.Text = "JalveLin"; newPassword.Enabled = true; passwordGroup.Controls.Add(newPassword);
        startButton.Text = "开始转换(&O)"; startButton.SetBounds(448, 323, 86, 25); startButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; startButton.Click += Start; Controls.Add(startButton);
        cancelButton.Text = "取消(&C)"; cancelButton.SetBounds(540, 323, 72, 25); cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; cancelButton.Click += CancelOrClose; Controls.Add(cancelButton);
        total.SetBounds(8, 354, 604, 17); total.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom; Controls.Add(total);
        current.SetBounds(8, 377, 604, 17); current.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom; Controls.Add(current);
        // Brings the variant, depth, compression and password controls into line with the initial
        // PAK target.
        UpdateTarget(null, EventArgs.Empty);
    }

    /// <summary>
    /// Fixed height of 21 and a drop-down list style, so users can only pick listed items; index 0
    /// is selected after filling.
    /// </summary>
    private static void Configure(ComboBox combo, int left, int top, int width, params object[] items) { combo.SetBounds(left, top, width, 21); combo.DropDownStyle = ComboBoxStyle.DropDownList; combo.Items.AddRange(items); combo.SelectedIndex = 0; }
    /// <summary>
    /// The extension is lower-cased first, so ".PAK" and ".Pak" are accepted as well.
    /// </summary>
    protected override bool AcceptFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".pak" or ".jpk" or ".pdb" or ".rom" or ".wil" or ".wzl";
    /// <summary>
    /// Works in two passes: first collect candidate files, with folders searched recursively, then
    /// normalize, merge duplicates, preflight and add rows, counting added, rejected and error
    /// files for the summary.
    /// </summary>
    protected override void AddPaths(IEnumerable<string> paths)
    {
        var candidates = new List<string>();
        int added = 0, rejected = 0, errors = 0;
        // A null sequence is treated as empty.
        foreach (var path in paths ?? Enumerable.Empty<string>())
        {
            if (Directory.Exists(path))
            {
                // Any exception while listing a folder counts as one error, and nothing from that
                // folder is added.
                try { candidates.AddRange(Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Where(AcceptFile)); }
                catch (Exception exception) { BugLog.Write(exception, "添加文件夹：" + path); errors++; }
            }
            else if (File.Exists(path) && AcceptFile(path)) candidates.Add(path);
        }
        // Paths are made absolute before merging, so "data\a.pak" and "DATA\A.PAK" resolved from
        // the same folder become one candidate.
        foreach (var candidate in candidates.Select(NormalizePath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Rows already in the queue are skipped silently and are not counted as added or
            // rejected.
            if (Files.Items.Cast<ListViewItem>().Any(item => string.Equals(item.Text, candidate, StringComparison.OrdinalIgnoreCase))) continue;
            try
            {
                // A false result (missing index sidecar or a header that is too short) counts as
                // rejected; exceptions from opening the file go to the catch below and count as
                // errors.
                if (!PreflightSource(candidate, out var statusText, out var statusColor)) { rejected++; continue; }
                // Makes sure the status column sub-item exists before writing the preflight text
                // and colour into it.
                var item = Files.Items.Add(candidate); while (item.SubItems.Count < 2) item.SubItems.Add(string.Empty); item.SubItems[1].Text = statusText; item.ForeColor = statusColor; item.ToolTipText = statusText; added++;
            }
            catch { errors++; }
        }
        // The summary appears only while the dialog is visible, so paths added before it is shown
        // produce no message; a batch made only of duplicates still reports 0 added.
        if (Visible && (candidates.Count > 0 || errors > 0)) MessageBox.Show(this, $"成功添加 {added} 个文件，失败 {rejected} 个，{errors} 个错误文件", "提示", MessageBoxButtons.OK, errors == 0 && rejected == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Returns false only for a missing sidecar index or a file under 32 bytes. An
    /// InvalidDataException from password resolution or opening turns the status orange but still
    /// accepts the file; any other exception propagates to AddPaths.
    /// </summary>
    private bool PreflightSource(string path, out string status, out Color color)
    {
        status = "预检通过"; color = Color.Green; var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".wil")
        {
            if (!SidecarExists(path, ".wix")) { status = "缺少同名 WIX 索引"; color = Color.Red; return false; }
            // Reads Images.Count after opening and discards the value, so a file that fails beyond
            // the open call throws here instead of during conversion.
            using var document = LegacyWil.Open(path); _ = document.Images.Count;
        }
        else if (extension is ".wzl")
        {
            if (!SidecarExists(path, ".wzx")) { status = "缺少同名 WZX 索引"; color = Color.Red; return false; }
            using var document = LegacyWzl.Open(path); _ = document.Images.Count;
        }
        else if (extension is ".pdb")
        {
            if (!SidecarExists(path, ".pdx")) { status = "缺少同名 PDX 索引"; color = Color.Red; return false; }
            // ResolvePassword throws InvalidDataException when no candidate validates; that is
            // caught here and the file is added with a pending-password status.
            try { var password = ResolvePassword(path); using var document = HgePdb.Open(path, password); _ = document.Images.Count; }
            catch (InvalidDataException) { status = "已添加，待验证密码"; color = Color.DarkOrange; }
        }
        else
        {
            // Files shorter than 32 bytes are rejected before any format parser opens them.
            if (new FileInfo(path).Length < 32) { status = "文件头不完整"; color = Color.Red; return false; }
            // .jpk goes to JpkArchive, .rom to GohRom, and everything else reaching this branch
            // (.pak) to Etmir2Pak.
            try { var password = ResolvePassword(path); using var document = extension == ".jpk" ? JpkArchive.Open(path, password) : extension == ".rom" ? GohRom.Open(path, password) : Etmir2Pak.Open(path, password); _ = document.Images.Count; }
            catch (InvalidDataException) { status = "已添加，待验证密码"; color = Color.DarkOrange; }
        }
        return true;
    }

    /// <summary>
    /// Tries the exact sibling name first, then scans the folder for a case-insensitive match, so
    /// "Hum.wil" is accepted next to "HUM.WIX" even on a case-sensitive file system.
    /// </summary>
    private static bool SidecarExists(string path, string extension)
    {
        if (File.Exists(Path.ChangeExtension(path, extension))) return true;
        var directory = Path.GetDirectoryName(path); var name = Path.GetFileNameWithoutExtension(path) + extension;
        return !string.IsNullOrEmpty(directory) && Directory.Exists(directory) && Directory.GetFiles(directory).Any(file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the variant and depth lists for the selected target, resets compression to on, and
    /// enables password controls only for PAK, JPK and ROM.
    /// </summary>
    private void UpdateTarget(object? sender, EventArgs e)
    {
        var item = Convert.ToString(target.SelectedItem);
        var isPak = item == "PAK";
        var isWil = item == "WIL";
        var isWzl = item == "WZL";
        var isPakJpkOrRom = isPak || item == "JPK" || item == "ROM";
        // PAK and WZL offer several variants; JPK and ROM get one fixed entry each, and WIL falls
        // through to a single entry named after itself.
        var values = isPak ? new[] { "JalveLin", "GEE/V8/翎风", "LZ/LEG3.0", "KSF/361/APPLE", "VVGAME" } : item == "JPK" ? new[] { "996/XUW" } : item == "ROM" ? new[] { "GOH" } : isWzl ? new[] { "标准 WZL", "盛大新三端", "盛大新WZL" } : new[] { item! };
        // The list is rebuilt only when its contents differ, because rebuilding resets the
        // selection to the first entry.
        if (!values.SequenceEqual(variant.Items.Cast<object>().Select(Convert.ToString))) { variant.BeginUpdate(); variant.Items.Clear(); variant.Items.AddRange(values.Cast<object>().ToArray()); variant.SelectedIndex = 0; variant.EndUpdate(); }
        depth.Items.Clear();
        if (isWil) depth.Items.AddRange(new object[] { "8Bit", "16Bit", "24Bit", "32Bit" });
        else depth.Items.Add(isPak ? "8Bit" : item == "JPK" ? "24Bit" : item == "ROM" ? "16Bit" : "32Bit");
        depth.SelectedIndex = 0;
        depth.Enabled = isWil;
        variant.Enabled = isPak || isWzl;
        // Every target change restores the compressed option; the choice is enabled only for PAK
        // and ROM.
        compressImages.Checked = true;
        uncompressedImages.Checked = false;
        compressImages.Enabled = isPak || item == "ROM";
        uncompressedImages.Enabled = isPak || item == "ROM";
        useOldPassword.Checked = false;
        useOldPassword.Enabled = false;
        useNewPassword.Checked = true;
        useNewPassword.Enabled = isPakJpkOrRom;
        newPassword.Enabled = isPakJpkOrRom;
        passwordFile.Enabled = isPakJpkOrRom;
        // Replaces only an empty box or the JPK suggested password, so a password the user typed
        // survives a target change; ROM gets its own suggestion and PAK/JPK get the new-archive
        // default.
        if ((item == "JPK" || item == "PAK" || item == "ROM") && (string.IsNullOrEmpty(newPassword.Text) || newPassword.Text == JpkArchive.SuggestedPassword))
            newPassword.Text = item == "ROM" ? GohRom.SuggestedPassword : JpkArchive.NewArchivePassword;
        // Called last so variant-specific password rules override the defaults set above.
        UpdateVariant(null, EventArgs.Empty);
    }

    /// <summary>
    /// Legacy PAK variants always get the fixed password and a disabled box; sender is null for
    /// calls made from code, which keeps VVGAME from overwriting a typed password at those times.
    /// </summary>
    private void UpdateVariant(object? sender, EventArgs e)
    {
        var isPak = Convert.ToString(target.SelectedItem) == "PAK";
        var selected = Convert.ToString(variant.SelectedItem) ?? "JalveLin";
        var isVvgame = isPak && selected == "VVGAME";
        var isLegacyPak = isPak && (selected == "GEE/V8/翎风" || selected == "LZ/LEG3.0" || selected == "KSF/361/APPLE");
        if (isLegacyPak)
        {
            useNewPassword.Checked = true;
            newPassword.Text = "JalveLin";
        }
        else if (isVvgame && sender != null) // 只在选中 VVGAME 时填入默认密码，运行状态切换时保留已输入的密码
        {
            useNewPassword.Checked = true;
            newPassword.Text = "JalveLin";
        }
        // Disabled while running, for WIL/WZL targets and for legacy PAK variants, matching
        // ConvertOne, which ignores the typed password for those variants.
        newPassword.Enabled = !running && (isPak || Convert.ToString(target.SelectedItem) is "JPK" or "ROM") && !isLegacyPak;
    }

    private void BuildConvertMenu()
    {
        // Replaces the base menu's contents, then puts the base add, remove and clear items back
        // around the import and modify entries.
        QueueMenu.Items.Clear();
        QueueMenu.Items.Add(new ToolStripMenuItem("导入密码文件(&I)", null, (_, _) => ImportPasswordFile()));
        QueueMenu.Items.Add(new ToolStripSeparator());
        QueueMenu.Items.Add(QueueAddFileItem);
        QueueMenu.Items.Add(QueueAddFolderItem);
        QueueMenu.Items.Add(QueueRemoveItem);
        QueueMenu.Items.Add(QueueClearItem);
        QueueMenu.Items.Add(new ToolStripSeparator());
        modifyPasswordItem = new ToolStripMenuItem("修改密码(&P)", null, (_, _) => ModifySelectedPasswords());
        QueueMenu.Items.Add(modifyPasswordItem);
        // Modify-password is offered only when idle and at least one selected row has a .pak,
        // .jpk, .pdb or .rom extension; other formats carry no password.
        QueueMenu.Opening += (_, e) => { modifyPasswordItem!.Enabled = !running && Files.SelectedItems.Cast<ListViewItem>().Any(item => { var ex = Path.GetExtension(item.Text); return string.Equals(ex, ".pak", StringComparison.OrdinalIgnoreCase) || string.Equals(ex, ".jpk", StringComparison.OrdinalIgnoreCase) || string.Equals(ex, ".pdb", StringComparison.OrdinalIgnoreCase) || string.Equals(ex, ".rom", StringComparison.OrdinalIgnoreCase); }); };
    }

    private void ImportPasswordFile()
    {
        using var picker = new OpenFileDialog { Filter = "密码文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", Multiselect = true, Title = "导入密码文件" };
        if (picker.ShowDialog(this) == DialogResult.OK) ImportPasswordFiles(picker.FileNames);
    }

    /// <summary>
    /// Relative paths in a record are resolved against the password file's own folder; records for
    /// missing or unsupported files are skipped, and a path listed twice keeps its last password.
    /// </summary>
    internal void ImportPasswordFiles(IEnumerable<string> passwordFiles)
    {
        var paths = new List<string>();
        foreach (var passwordFile in passwordFiles ?? Enumerable.Empty<string>())
        {
            if (!File.Exists(passwordFile)) continue;
            var directory = Path.GetDirectoryName(passwordFile) ?? string.Empty;
            foreach (var line in PasswordTextFile.ReadAllLines(passwordFile))
            {
                if (!PasswordTextFile.TryParseRecord(line, out var path, out var password)) continue;
                if (!Path.IsPathRooted(path)) path = Path.Combine(directory, path);
                if (!File.Exists(path) || !AcceptFile(path)) continue;
                // Passwords are stored before AddPaths runs, so preflight already validates with
                // them.
                var normalized = NormalizePath(path); sourcePasswords[normalized] = password; paths.Add(normalized);
            }
        }
        // Rows already queued keep their old status text, although their password in the map is
        // updated.
        AddPaths(paths);
    }

    /// <summary>
    /// Collects the password-bearing selected rows with their current or default password, shows
    /// the batch dialog, and writes back only the records it reports as changed.
    /// </summary>
    private void ModifySelectedPasswords()
    {
        ListViewItem[] items = Files.SelectedItems.Cast<ListViewItem>().ToArray();
        var records = new List<PasswordRecord>();
        foreach (var item in items)
        {
            var extension = Path.GetExtension(item.Text);
            if (!string.Equals(extension, ".pak", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase)) continue;
            // Any failure to resolve, including a password that fails validation, leaves existing
            // null so a format default is offered instead.
            string? existing = null; try { existing = ResolvePassword(item.Text); } catch { }
            // Defaults: .pdb uses the fixed text, .rom and .jpk use their format suggestions, and
            // .pak asks Etmir2Pak for a suggestion based on the file path.
            records.Add(new PasswordRecord { FilePath = item.Text, Password = existing ?? (string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase) ? "JalveLin" : string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase) ? GohRom.SuggestedPassword : string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase) ? JpkArchive.SuggestedPassword : Etmir2Pak.SuggestedPassword(item.Text)) });
        }
        if (records.Count == 0) return;
        using var dialog = new BatchPasswordDialog(records, ResolveImportedOrConfiguredPassword);
        dialog.ShowDialog(this);
        // Row status text is not refreshed here; the new passwords are only used from the next
        // resolution onward.
        foreach (var changed in dialog.ChangedRecords) sourcePasswords[NormalizePath(changed.FilePath)] = changed.Password;
    }

    /// <summary>
    /// Lookup handed to BatchPasswordDialog: the imported password first, otherwise the resolver's
    /// answer, with no validation against the file.
    /// </summary>
    private string? ResolveImportedOrConfiguredPassword(string path)
    {
        if (sourcePasswords.TryGetValue(NormalizePath(path), out var imported)) return imported;
        return passwordResolver?.Invoke(path);
    }

    /// <summary>
    /// An async void event handler, so code after each await resumes on the UI thread and can touch
    /// controls directly.
    /// </summary>
    private async void Start(object? sender, EventArgs e)
    {
        if (running) return;
        // Takes a snapshot of the queue; the list itself is disabled during the run.
        var paths = QueuedPaths.ToList();
        if (paths.Count == 0 || string.IsNullOrWhiteSpace(output.Text)) { MessageBox.Show(this, "请添加待转换文件并选择保存文件夹。", "批量文件格式转换", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The output folder is saved only after the empty-queue and empty-folder checks pass.
        DialogPathCache.Set("BatchConvert.OutputFolder", output.Text);
        var targetType = Convert.ToString(target.SelectedItem)!;
        // Read once, so every file in the batch gets the same new password.
        var newPass = newPassword.Text;
        if (targetType is "PAK" or "JPK" or "ROM" && string.IsNullOrEmpty(newPass)) { MessageBox.Show(this, "请输入新文件密码。", "批量文件格式转换", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var passwordLines = new List<string>();
        running = true; cancelRequested = false; SetRunningState(true);
        // Total progress has one step per file; the current bar runs from 0 to 100.
        total.Maximum = Math.Max(1, paths.Count); total.Value = 0; current.Maximum = 100; current.Value = 0;
        int succeeded = 0, failed = 0; int skippedImages = 0, autoCompressedFiles = 0; var failures = new List<string>(); var warnings = new List<string>();
        try
        {
            Directory.CreateDirectory(output.Text);
            for (var i = 0; i < paths.Count; i++)
            {
                if (cancelRequested) break;
                var source = paths[i];
                string? destination = null;
                // A marquee is shown because ConvertOne reports no progress of its own while it
                // runs.
                current.Style = ProgressBarStyle.Marquee;
                SetQueueStatus(source, null, "正在转换");
                try
                {
                    var extension = targetType.ToLowerInvariant();
                    destination = Path.Combine(output.Text, Path.GetFileNameWithoutExtension(source) + "." + extension);
                    // With auto-rename off, an existing destination fails only this file; the loop
                    // moves on.
                    if (!autoRename.Checked && File.Exists(destination)) throw new IOException("目标文件已经存在：" + destination);
                    // UniquePath adds _1, _2 and so on until the name is free.
                    if (autoRename.Checked) destination = UniquePath(destination);
                    // Validation reads the source file, so it runs on the thread pool; WIL and WZL
                    // sources need no password, and ConvertOne does not use this value for them.
                    var sourcePassword = Path.GetExtension(source).ToLowerInvariant() is ".pak" or ".jpk" or ".pdb" or ".rom" ? await Task.Run(() => ResolvePassword(source)) : "JalveLin";
                    var selectedVariant = Convert.ToString(variant.SelectedItem) ?? "JalveLin";
                    var usesLegacyPak = targetType == "PAK" && (selectedVariant == "GEE/V8/翎风" || selectedVariant == "LZ/LEG3.0" || selectedVariant == "KSF/361/APPLE");
                    // The three legacy PAK variants always get the fixed password; WIL and WZL
                    // targets get an empty one.
                    var outputPassword = targetType == "PAK" || targetType == "JPK" || targetType == "ROM" ? (usesLegacyPak ? "JalveLin" : newPass) : string.Empty;
                    var selectedText = Convert.ToString(depth.SelectedItem)!;
                    // Parsed from the label prefix: "8Bit" gives 8, "16Bit" 16, "24Bit" 24, and
                    // anything else 32.
                    var selectedDepth = selectedText.StartsWith("8", StringComparison.OrdinalIgnoreCase) ? 8 : selectedText.StartsWith("16", StringComparison.OrdinalIgnoreCase) ? 16 : selectedText.StartsWith("24", StringComparison.OrdinalIgnoreCase) ? 24 : 32;
                    // The compression choice applies only to PAK and ROM; every other target is
                    // passed true.
                    var shouldCompress = (targetType != "PAK" && targetType != "ROM") || compressImages.Checked;
                    // The lambda below captures this copy of the destination path.
                    var finalDestination = destination;
                    var conversion = await Task.Run(() => ConvertOne(source, finalDestination, sourcePassword, targetType, outputPassword, selectedVariant, selectedDepth, shouldCompress));
                    // The record uses the final, possibly renamed, destination and is added only
                    // after a successful save.
                    if (targetType == "PAK" || targetType == "JPK" || targetType == "ROM") passwordLines.Add(PasswordTextFile.FormatRecord(destination, outputPassword));
                    succeeded++;
                    // Skipped images take precedence: a file that also had compression forced is
                    // counted only under skipped images, and its row stays orange.
                    if (conversion.SkippedImageCount > 0)
                    {
                        skippedImages += conversion.SkippedImageCount;
                        // Lists at most 12 skipped indices and adds an ellipsis when there are
                        // more.
                        var indices = string.Join("、", conversion.SkippedImageIndices.Take(12)); if (conversion.SkippedImageIndices.Length > 12) indices += "…";
                        warnings.Add(Path.GetFileName(source) + "：跳过 " + conversion.SkippedImageCount + " 张损坏图片（编号 " + indices + "）");
                        SetQueueStatus(source, null, "已完成，跳过 " + conversion.SkippedImageCount + " 张");
                    }
                    else if (conversion.AutoCompressedForPakLimit)
                    {
                        autoCompressedFiles++;
                        warnings.Add(Path.GetFileName(source) + "：预计不压缩体积 " + FormatSize(conversion.EstimatedUncompressedBytes) + "，已自动使用无损压缩以避免 PAK 2GB 索引限制");
                        SetQueueStatus(source, true, "已完成（超限自动无损压缩）");
                    }
                    else SetQueueStatus(source, true, "已完成");
                    current.Style = ProgressBarStyle.Blocks; current.Value = 100;
                }
                catch (Exception error)
                {
                    // The failure is logged and counted, and the loop carries on with the next
                    // file.
                    BugLog.Write(error, "批量格式转换：" + source); failed++; failures.Add(Path.GetFileName(source) + "：" + error.Message);
                    SetQueueStatus(source, false, "失败：" + error.Message);
                    current.Style = ProgressBarStyle.Blocks; current.Value = 0;
                }
                // Total progress advances for failed files too.
                total.Value = i + 1;
            }
            // Written only when the option is checked and at least one PAK, JPK or ROM file
            // succeeded; it merges into any file of that name already in the output folder.
            if (passwordFile.Checked && passwordLines.Count > 0) MergePasswordFile(Path.Combine(output.Text, "pak密码.txt"), passwordLines);
            var message = cancelRequested ? $"转换已停止，成功 {succeeded} 个，失败 {failed} 个。" : $"批量格式转换完成，成功 {succeeded} 个，失败 {failed} 个。";
            if (skippedImages > 0) message += "\r\n已保留编号并跳过损坏图片 " + skippedImages + " 张。";
            if (autoCompressedFiles > 0) message += "\r\n其中 " + autoCompressedFiles + " 个大体积 PAK 已自动使用无损压缩。";
            // At most 8 failures and 8 warnings are listed so the message box stays readable.
            if (failures.Count > 0) message += "\r\n\r\n" + string.Join("\r\n", failures.Take(8));
            if (warnings.Count > 0) message += "\r\n\r\n转换警告：\r\n" + string.Join("\r\n", warnings.Take(8));
            // Failures or skipped images raise the warning icon; forced compression alone keeps
            // the information icon.
            MessageBox.Show(this, message, "批量文件格式转换", MessageBoxButtons.OK, failed == 0 && skippedImages == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception error)
        {
            // Reached by errors outside the per-file handling, such as failing to create the
            // output folder.
            BugLog.Write(error, "批量格式转换");
            MessageBox.Show(this, error.Message, "批量格式转换失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { current.Style = ProgressBarStyle.Blocks; running = false; SetRunningState(false); }
    }

    /// <summary>
    /// While running, the button only sets the stop flag, because the file in progress cannot be
    /// interrupted; when idle it closes the dialog.
    /// </summary>
    private void CancelOrClose(object? sender, EventArgs e)
    {
        if (running)
        {
            cancelRequested = true;
            cancelButton.Text = "正在停止...";
            cancelButton.Enabled = false;
            return;
        }
        Close();
    }

    /// <summary>
    /// Reapplies the per-target rules on top of the running flag. The cancel button stays enabled,
    /// and its text is reset, which clears the stopping state left by CancelOrClose.
    /// </summary>
    private void SetRunningState(bool value)
    {
        startButton.Enabled = !value;
        Files.Enabled = !value;
        QueueMenu.Enabled = !value;
        output.Enabled = !value;
        outputBrowseButton.Enabled = !value;
        target.Enabled = !value;
        variant.Enabled = !value && (Convert.ToString(target.SelectedItem) == "PAK" || Convert.ToString(target.SelectedItem) == "WZL");
        autoRename.Enabled = !value;
        depth.Enabled = !value && Convert.ToString(target.SelectedItem) == "WIL";
        var targetIsPak = Convert.ToString(target.SelectedItem) == "PAK";
        var targetIsRom = Convert.ToString(target.SelectedItem) == "ROM";
        compressImages.Enabled = !value && (targetIsPak || targetIsRom);
        uncompressedImages.Enabled = !value && (targetIsPak || targetIsRom);
        var pakTarget = Convert.ToString(target.SelectedItem) == "PAK" || Convert.ToString(target.SelectedItem) == "JPK" || Convert.ToString(target.SelectedItem) == "ROM";
        // The keep-old-password option is disabled in every state.
        useOldPassword.Enabled = false;
        useNewPassword.Enabled = !value && pakTarget;
        newPassword.Enabled = !value && pakTarget;
        passwordFile.Enabled = !value && pakTarget;
        cancelButton.Enabled = true;
        cancelButton.Text = value ? "停止(&C)" : "取消(&C)";
        // Called with a null sender, so legacy variants stay locked but a typed VVGAME password is
        // not reset.
        UpdateVariant(null, EventArgs.Empty);
    }

    /// <summary>
    /// A null success gives orange (in progress or partial), true gives green and false gives red;
    /// only the first row whose text matches the path is updated.
    /// </summary>
    private void SetQueueStatus(string path, bool? success, string status)
    {
        foreach (ListViewItem item in Files.Items)
        {
            if (!string.Equals(item.Text, path, StringComparison.OrdinalIgnoreCase)) continue;
            item.ForeColor = success.HasValue ? (success.Value ? Color.Green : Color.Red) : Color.DarkOrange;
            while (item.SubItems.Count < 2) item.SubItems.Add(string.Empty);
            item.SubItems[1].Text = status; item.ToolTipText = status;
            break;
        }
    }


    /// <summary>
    /// Result that ConvertOne hands back to Start for status text and batch warnings.
    /// </summary>
    internal sealed class ConversionResult
    {
        public int SkippedImageCount;
        public int[] SkippedImageIndices = [];
        public bool AutoCompressedForPakLimit;
        public long EstimatedUncompressedBytes;
    }

    /// <summary>
    /// Existing records are loaded first and new ones overwrite entries with the same path,
    /// compared case-insensitively; lines that fail to parse are dropped, and the file is rewritten
    /// sorted by path.
    /// </summary>
    internal static void MergePasswordFile(string path, IEnumerable<string> newLines)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path)) foreach (var line in PasswordTextFile.ReadAllLines(path)) if (PasswordTextFile.TryParseRecord(line, out var file, out var password)) map[file] = password;
        foreach (var line in newLines) if (PasswordTextFile.TryParseRecord(line, out var file, out var password)) map[file] = password;
        PasswordTextFile.WriteAllLines(path, map.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase).Select(item => PasswordTextFile.FormatRecord(item.Key, item.Value)));
    }

    /// <summary>
    /// Runs off the UI thread. It opens the source by extension, materializes its images, then
    /// saves through the target format's writer; both documents are disposed even when saving
    /// throws.
    /// </summary>
    internal static ConversionResult ConvertOne(string source, string destination, string sourcePassword, string targetType, string outputPassword, string selectedVariant, int selectedDepth, bool shouldCompress)
    {
        var sourceExtension = Path.GetExtension(source).ToLowerInvariant();
        Etmir2Pak? document = null, replacementDocument = null;
        try
        {
            document = sourceExtension is ".wil" ? LegacyWil.Open(source)
                : sourceExtension is ".wzl" ? LegacyWzl.Open(source)
                : sourceExtension is ".jpk" ? JpkArchive.Open(source, sourcePassword)
                : sourceExtension is ".pdb" ? HgePdb.Open(source, sourcePassword)
                : sourceExtension is ".rom" ? GohRom.Open(source, sourcePassword)
                : Etmir2Pak.Open(source, sourcePassword);
            // The items it returns are reported as the skipped image indices of this file.
            var materializationResult = document.MaterializeImagesForFormatConversion();
            var autoCompressedForPakLimit = false;
            var estimatedUncompressedBytes = 0L;
            if (targetType == "WIL")
            {
                // WIL takes the selected depth; JPK below receives 24, the only depth its list
                // offers.
                document.SetBitDepth(selectedDepth);
                LegacyWil.Save(document, destination);
            }
            else if (targetType == "WZL")
            {
                // The WZL layout is configured with the destination before saving; any
                // unrecognised variant uses the standard layout.
                if (string.Equals(selectedVariant, "盛大新三端", StringComparison.OrdinalIgnoreCase))
                    document.ConfigureShandaNewWzl(destination);
                else if (string.Equals(selectedVariant, "盛大新WZL", StringComparison.OrdinalIgnoreCase))
                    document.ConfigureShandaTrueColorWzl(destination);
                else
                    document.ConfigureStandardWzl(destination);
                LegacyWzl.Save(document, destination);
            }
            else if (targetType == "JPK")
            {
                document.SetBitDepth(selectedDepth);
                JpkArchive.Save(document, destination, outputPassword);
            }
            else if (targetType == "ROM")
            {
                // ROM takes the output password and applies the compression choice to each image.
                document.Password = outputPassword;
                foreach (var image in document.Images) image.CompressOnSave = shouldCompress;
                GohRom.Save(document, destination);
            }
            else
            {
                var gee = string.Equals(selectedVariant, "GEE/V8/翎风", StringComparison.OrdinalIgnoreCase);
                var legacyLz = string.Equals(selectedVariant, "LZ/LEG3.0", StringComparison.OrdinalIgnoreCase);
                var legacyKsf = string.Equals(selectedVariant, "KSF/361/APPLE", StringComparison.OrdinalIgnoreCase);
                var vvgame = string.Equals(selectedVariant, "VVGAME", StringComparison.OrdinalIgnoreCase);
                var legacy = gee || legacyLz || legacyKsf || vvgame;
                // When the source variant differs from the selection, the images are moved into a
                // new document of the selected variant; each image's Bitmap is read first, while
                // it still belongs to the source document.
                if (!string.Equals(document.Variant, selectedVariant, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var image in document.Images) _ = image.Bitmap;
                    replacementDocument = gee ? Etmir2Pak.CreateGeePak3(selectedDepth) : legacyLz ? Etmir2Pak.CreateLzLeg30() : legacyKsf ? Etmir2Pak.CreateLegKsf() : vvgame ? Etmir2Pak.CreateVvgame(outputPassword, selectedDepth) : Etmir2Pak.Create(outputPassword, selectedDepth);
                    // Taking images from the front one at a time keeps their original order in the
                    // new document.
                    while (document.Images.Count > 0) { var image = document.Images[0]; document.Images.RemoveAt(0); replacementDocument.Images.Add(image); }
                }
                var target = replacementDocument ?? document;
                // VVGAME and the JalveLin variant use the output password; the other legacy
                // variants get the fixed one.
                target.Password = vvgame ? outputPassword : (legacy ? "JalveLin" : outputPassword);
                // LZ and KSF variants are always written at 16 bits, whatever depth was chosen.
                target.SetBitDepth(legacyLz || legacyKsf ? 16 : selectedDepth);
                if (!shouldCompress && !legacy) estimatedUncompressedBytes = target.EstimateUncompressedSaveSize();
                // Compression is forced when an uncompressed save is estimated above uint.MaxValue
                // (4,294,967,295 bytes); for example, a 5 GB estimate saves compressed and is
                // flagged. Legacy variants are never estimated, so their flag stays false.
                autoCompressedForPakLimit = !shouldCompress && estimatedUncompressedBytes > uint.MaxValue;
                var compressForSave = shouldCompress || autoCompressedForPakLimit;
                foreach (var image in target.Images) image.CompressOnSave = compressForSave;
                target.Save(destination);
            }
            return new ConversionResult { SkippedImageCount = materializationResult.Count, SkippedImageIndices = materializationResult.ToArray(), AutoCompressedForPakLimit = autoCompressedForPakLimit, EstimatedUncompressedBytes = estimatedUncompressedBytes };
        }
        finally
        {
            // Images moved into the replacement document are disposed with it; the emptied source
            // is disposed after it.
            replacementDocument?.Dispose();
            document?.Dispose();
        }
    }

    /// <summary>
    /// For example, 5,368,709,120 gives "5.00 GB" and 1,572,864 gives "1.50 MB"; anything under 1
    /// MiB is shown in plain bytes. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1L << 30) return (bytes / (double)(1L << 30)).ToString("0.00") + " GB";
        if (bytes >= 1L << 20) return (bytes / (double)(1L << 20)).ToString("0.00") + " MB";
        return bytes + " B";
    }

    /// <summary>
    /// Tries the imported password, then the resolver's answer, each checked with the validator for
    /// the extension (.pak and others go to Etmir2Pak). No default password is tried, so with no
    /// candidates it throws InvalidDataException at once.
    /// </summary>
    private string ResolvePassword(string path)
    {
        var candidates = new List<string>();
        if (sourcePasswords.TryGetValue(NormalizePath(path), out var imported)) candidates.Add(imported);
        var configured = passwordResolver?.Invoke(path);
        if (!string.IsNullOrEmpty(configured)) candidates.Add(configured);
        var extension = Path.GetExtension(path);
        var isHgePdb = string.Equals(extension, ".pdb", StringComparison.OrdinalIgnoreCase);
        var isGohRom = string.Equals(extension, ".rom", StringComparison.OrdinalIgnoreCase);
        var isJpk = string.Equals(extension, ".jpk", StringComparison.OrdinalIgnoreCase);
        // Candidates that differ only in letter case count as one, and the first one is kept.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var valid = isJpk ? JpkArchive.ValidatePassword(path, candidate)
                : isHgePdb ? HgePdb.ValidatePassword(path, candidate)
                : isGohRom ? GohRom.ValidatePassword(path, candidate)
                : Etmir2Pak.ValidatePassword(path, candidate);
            if (valid) return candidate;
        }
        throw new InvalidDataException("无法验证源 " + (isJpk ? "JPK" : isHgePdb ? "HGE PDB" : isGohRom ? "GOH ROM" : "PAK") + " 密码：" + path + "。请先在密码管理中导入或保存正确密码。");
    }

    /// <summary>
    /// Falls back to the input when it cannot be made absolute, and turns null into an empty
    /// string.
    /// </summary>
    private static string NormalizePath(string path) { try { return Path.GetFullPath(path); } catch { return path ?? string.Empty; } }

    /// <summary>
    /// For example, if out.pak and out_1.pak both exist, the result is out_2.pak; a path that does
    /// not exist is returned unchanged.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var index = 1;
        do { path = Path.Combine(directory, stem + "_" + index++ + extension); } while (File.Exists(path));
        return path;
    }
}

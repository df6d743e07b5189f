/*
 * Modal option dialogs for the editor's create, import and export commands. Each builds its
 * controls through DialogUi in its constructor and exposes the choices as read-only properties
 * that the caller reads after ShowDialog. Folder paths are restored from DialogPathCache on open
 * and stored only on a successful close. Selection handlers keep dependent controls consistent:
 * the create dialog refills its variant and depth lists from the chosen type, and the batch import
 * dialog enables groups from the chosen content and mode. The batch export dialog instead runs the
 * export itself through a callback before it closes.
 */
using Jalvelin.Pak;

namespace Jalvelin.Editor;

/// <summary>
/// Collects settings for a new resource file; the type picks the variant list, and type plus
/// variant pick the depths offered and whether a password applies.
/// </summary>
internal sealed class CreateDataDialog : Form
{
    private static readonly object[] PakVariants = ["JalveLin", "GEE/V8/翎风", "LZ/LEG3.0", "KSF/361/APPLE", "VVGAME"];
    private static readonly object[] WzlVariants = ["标准 WZL", "盛大新三端", "盛大新WZL"];
    private readonly ComboBox type = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox variant = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox depth = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox password = new() { Text = "JalveLin" };

    public string ResourceType => Convert.ToString(type.SelectedItem) ?? "PAK";
    public string ResourceVariant => Convert.ToString(variant.SelectedItem) ?? string.Empty;
    /// <summary>
    /// Strips the suffix from the chosen item and parses the rest, so 24Bit gives 24; the
    /// non-numeric placeholder used for fixed-depth formats fails to parse and reports 16.
    /// </summary>
    public int BitDepth => int.TryParse(Convert.ToString(depth.SelectedItem)?.Replace("Bit", string.Empty), out int bits) ? bits : 16;
    public string Password => password.Text;

    public CreateDataDialog()
    {
        DialogUi.Configure(this, "新建资源文件", 300, 218);
        var format = new GroupBox { Text = "文件格式", Left = 8, Top = 8, Width = 284, Height = 112 };
        type.Items.AddRange(["PAK", "JPK", "PDB", "ROM", "WIL", "WZL"]);
        DialogUi.LabelBefore(format, "资源类型:", 12, 26, type, 22, 12);
        DialogUi.LabelBefore(format, "格式版本:", 12, 55, variant, 51, 12);
        DialogUi.LabelBefore(format, "图像格式:", 12, 84, depth, 80, 12);
        Controls.Add(format);
        var secret = new GroupBox { Text = "文件密码", Left = 8, Top = 126, Width = 284, Height = 52 };
        DialogUi.LabelBefore(secret, "密码:", 12, 24, password, 20, 12);
        Controls.Add(secret);
        DialogUi.Buttons(this, 130, 216, 186, "创建(&O)");
        type.SelectedIndexChanged += (_, _) => UpdateType();
        variant.SelectedIndexChanged += (_, _) => UpdateVariant();
        // Assigned after both handlers are attached: this runs UpdateType, whose own SelectedIndex
        // assignment runs UpdateVariant, so every list and the password box are filled before the
        // dialog shows.
        type.SelectedIndex = 0;
    }

    private void UpdateType()
    {
        string kind = ResourceType;
        // PAK and WZL offer several variants; every other type gets one fixed entry, which
        // disables the variant box below.
        object[] values = kind == "PAK" ? PakVariants : kind == "WZL" ? WzlVariants
            : [kind == "JPK" ? "996/XUW" : kind == "PDB" ? "HGE PDB" : kind == "ROM" ? "GOH" : "WIL/WIX"];
        variant.Items.Clear();
        variant.Items.AddRange(values);
        variant.Enabled = values.Length > 1;
        // Prefills the type's suggested password; UpdateVariant, triggered by the next line,
        // resets it to the default and locks the box for combinations without a password.
        password.Text = kind == "JPK" ? JpkArchive.NewArchivePassword : kind == "ROM" ? GohRom.SuggestedPassword : kind == "PDB" ? HgePdb.SuggestedPassword : "JalveLin";
        variant.SelectedIndex = 0;
    }

    private void UpdateVariant()
    {
        string kind = ResourceType, name = ResourceVariant;
        // Only WIL files and the first, second and fifth PAK variants plus the first WZL variant
        // let the user choose a depth.
        bool selectable = kind == "WIL" || name is "JalveLin" or "GEE/V8/翎风" or "VVGAME" or "标准 WZL";
        // Read before the list is cleared, so the earlier depth survives a variant change when the
        // new list still has it, and otherwise becomes 16Bit; 32Bit on a selectable PAK variant
        // becomes 16Bit on the first WZL variant.
        object previous = depth.SelectedItem ?? "16Bit";
        // Fixed entries: 16Bit for the third PAK variant and ROM, 24Bit for JPK, 32Bit for the
        // third WZL variant, otherwise a non-numeric placeholder.
        depth.Items.Clear();
        if (selectable) depth.Items.AddRange(name == "标准 WZL" ? ["8Bit", "16Bit"] : ["8Bit", "16Bit", "24Bit", "32Bit"]); // 标准 WZL 只有 8 位（类型 3）与 16 位（类型 5）。
        else depth.Items.Add(name == "LZ/LEG3.0" || kind == "ROM" ? "16Bit" : kind == "JPK" ? "24Bit" : name == "盛大新WZL" ? "32Bit" : "默认");
        depth.SelectedItem = selectable && depth.Items.Contains(previous) ? previous : selectable ? "16Bit" : depth.Items[0];
        depth.Enabled = selectable;
        // A password applies to JPK, PDB and ROM files and to the first and fifth PAK variants;
        // elsewhere the box is reset to the default text and disabled.
        bool usesPassword = kind is "JPK" or "PDB" or "ROM" || name is "JalveLin" or "VVGAME";
        if (!usesPassword) password.Text = "JalveLin";
        password.Enabled = usesPassword;
    }
}

/// <summary>
/// Asks for placement coordinates and where one imported image goes; overwrite and insert need a
/// selected image, so without one only appending is possible.
/// </summary>
internal sealed class SingleImportDialog : Form
{
    private readonly NumericUpDown x, y;
    private readonly RadioButton overwrite, insert;

    /// <summary>
    /// The casts stay in range because the constructor narrows both boxes to the short range after
    /// DialogUi.Number widened them.
    /// </summary>
    public short XValue => (short)x.Value;
    public short YValue => (short)y.Value;
    /// <summary>
    /// The append button is kept in no field; when neither stored button is checked the mode is
    /// Append.
    /// </summary>
    public ImportMode Mode => overwrite.Checked ? ImportMode.Overwrite : insert.Checked ? ImportMode.Insert : ImportMode.Append;

    public SingleImportDialog(short xValue, short yValue, bool hasSelection)
    {
        DialogUi.Configure(this, "导入图片", 300, 162);
        var coordinates = new GroupBox { Text = "图片坐标", Left = 8, Top = 8, Width = 284, Height = 54 };
        x = DialogUi.Number(coordinates, 62, 21, 76, xValue); x.Minimum = short.MinValue; x.Maximum = short.MaxValue;
        y = DialogUi.Number(coordinates, 196, 21, 76, yValue); y.Minimum = short.MinValue; y.Maximum = short.MaxValue;
        coordinates.Controls.Add(new Label { Text = "X坐标:", Left = 12, Top = 22, Width = 48, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        coordinates.Controls.Add(new Label { Text = "Y坐标:", Left = 146, Top = 22, Width = 48, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        Controls.Add(coordinates);
        var modes = new GroupBox { Text = "导入方式", Left = 8, Top = 68, Width = 284, Height = 54 };
        overwrite = DialogUi.Radio(modes, "覆盖所选", 12, 23, false);
        insert = DialogUi.Radio(modes, "插入所选位置", 96, 23, false);
        DialogUi.Radio(modes, "追加到末尾", 196, 23, true);
        overwrite.Enabled = insert.Enabled = hasSelection;
        Controls.Add(modes);
        DialogUi.Buttons(this, 130, 216, 130, "导入(&I)");
    }
}

/// <summary>
/// Options for importing many images or coordinates at once; the properties are read after the
/// dialog closes with OK.
/// </summary>
internal sealed class BatchImportDialog : Form
{
    private readonly RadioButton imagesAndCoordinates, images, coordinates, empty, append, insert, sameCoordinates;
    private readonly NumericUpDown start, end;
    private readonly TextBox folder = new();
    private readonly TextBox coordinateText = new() { Text = "0,0" };
    private readonly CheckBox subfolders = new() { Text = "包含子文件夹", Left = 12, Top = 48, AutoSize = true };
    private readonly CheckBox compress = new() { Text = "压缩图片", Left = 12, Top = 322, AutoSize = true, Checked = true };
    private readonly GroupBox source, coordinateGroup, modeGroup, range;

    /// <summary>
    /// Unchecked stored buttons fall through to the value of the first radio, ImagesAndCoordinates.
    /// Mode likewise ends at overwrite for its unstored third button, and CoordinateMode ends at
    /// the sidecar-file option.
    /// </summary>
    public BatchContent Content => images.Checked ? BatchContent.Images : coordinates.Checked ? BatchContent.Coordinates : empty.Checked ? BatchContent.EmptyImages : BatchContent.ImagesAndCoordinates;
    public BatchImportMode Mode => append.Checked ? BatchImportMode.AppendToEnd : insert.Checked ? BatchImportMode.InsertByNumber : BatchImportMode.OverwriteByNumber;
    public int StartIndex => (int)start.Value;
    public int EndIndex => (int)end.Value;
    public string FolderPath => folder.Text.Trim();
    public bool IncludeSubfolders => subfolders.Checked;
    public CoordinateSource CoordinateMode => sameCoordinates.Checked ? CoordinateSource.SameCoordinates : CoordinateSource.SidecarFile;
    public string CoordinateText => coordinateText.Text.Trim();
    public bool CompressImages => compress.Checked;

    public BatchImportDialog(int count)
    {
        DialogUi.Configure(this, "批量导入", 440, 352);
        var content = new GroupBox { Text = "导入内容", Left = 8, Top = 8, Width = 424, Height = 50 };
        imagesAndCoordinates = DialogUi.Radio(content, "图片和坐标", 12, 20, true);
        images = DialogUi.Radio(content, "仅图片", 118, 20, false);
        coordinates = DialogUi.Radio(content, "仅坐标", 214, 20, false);
        empty = DialogUi.Radio(content, "空图片", 310, 20, false);
        Controls.Add(content);
        modeGroup = new GroupBox { Text = "导入方式", Left = 8, Top = 64, Width = 424, Height = 50 };
        append = DialogUi.Radio(modeGroup, "追加到末尾", 12, 20, true);
        insert = DialogUi.Radio(modeGroup, "按编号插入", 150, 20, false);
        DialogUi.Radio(modeGroup, "按编号替换", 288, 20, false);
        Controls.Add(modeGroup);
        range = new GroupBox { Text = "编号范围（按编号导入、导入坐标或空图片时使用）", Left = 8, Top = 120, Width = 424, Height = 52 };
        start = DialogUi.Number(range, 84, 21, 110, 0); start.Minimum = 0;
        // The end number starts at count minus 1, or 0 for an empty file. Number leaves the
        // maximum at int.MaxValue, so numbers past the current count can be entered.
        end = DialogUi.Number(range, 298, 21, 110, Math.Max(0, count - 1)); end.Minimum = 0;
        range.Controls.Add(new Label { Text = "起始编号:", Left = 12, Top = 22, Width = 70, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        range.Controls.Add(new Label { Text = "结束编号:", Left = 226, Top = 22, Width = 70, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        Controls.Add(range);
        source = new GroupBox { Text = "图片文件夹", Left = 8, Top = 178, Width = 424, Height = 76 };
        DialogPathCache.Restore(folder, "BatchImport.Folder");
        DialogUi.LabelBefore(source, "文件夹:", 12, 23, folder, 19, 44);
        var browse = new Button { Text = "...", Left = 386, Top = 18, Width = 28, Height = 23 };
        browse.Click += (_, _) => { var path = DialogPathCache.SelectFolder(this, "BatchImport.Folder", "选择要导入的图片文件夹"); if (path != null) folder.Text = path; };
        source.Controls.Add(browse);
        source.Controls.Add(subfolders);
        Controls.Add(source);
        coordinateGroup = new GroupBox { Text = "坐标来源", Left = 8, Top = 260, Width = 424, Height = 52 };
        DialogUi.Radio(coordinateGroup, "读取同名坐标文件（Placements\\*.txt / *.xy）", 12, 21, true);
        sameCoordinates = DialogUi.Radio(coordinateGroup, "统一坐标:", 290, 21, false);
        coordinateText.SetBounds(368, 19, 46, 21);
        coordinateGroup.Controls.Add(coordinateText);
        Controls.Add(coordinateGroup);
        Controls.Add(compress);
        DialogUi.Buttons(this, 270, 356, 318, "导入(&I)");
        // Each listed radio re-runs UpdateState; sameCoordinates also fires when its unstored
        // sibling is picked, because it becomes unchecked. The call after the loop applies the
        // initial state.
        foreach (var radio in new[] { imagesAndCoordinates, images, coordinates, empty, append, insert, sameCoordinates })
            radio.CheckedChanged += (_, _) => UpdateState();
        UpdateState();
    }

    /// <summary>
    /// Empty images need no folder, coordinate-only imports ignore the import mode, and the number
    /// range matters unless pictures are appended to the end. For example, Images with AppendToEnd
    /// disables the range, while Coordinates enables it whatever the mode.
    /// </summary>
    private void UpdateState()
    {
        var kind = Content;
        bool files = kind != BatchContent.EmptyImages;
        bool pictures = kind is BatchContent.Images or BatchContent.ImagesAndCoordinates;
        source.Enabled = files;
        modeGroup.Enabled = kind != BatchContent.Coordinates;
        range.Enabled = !pictures || Mode != BatchImportMode.AppendToEnd;
        coordinateGroup.Enabled = kind == BatchContent.ImagesAndCoordinates;
        coordinateText.Enabled = sameCoordinates.Checked;
        compress.Enabled = pictures;
    }

    /// <summary>
    /// The folder is remembered only on OK and only when the content reads files, so an empty-image
    /// import leaves the saved path alone.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // 文件夹是否有效由 RunBatchImport 检查并提示。
        if (DialogResult == DialogResult.OK && Content != BatchContent.EmptyImages) DialogPathCache.Set("BatchImport.Folder", FolderPath);
        base.OnFormClosing(e);
    }
}

/// <summary>
/// Exports while this dialog stays open: the export button has no DialogResult, and RunExport hands
/// the dialog to ExportAction, which reads the properties and can call ReportProgress.
/// </summary>
internal sealed class BatchExportDialog : Form
{
    private readonly NumericUpDown start, end;
    private readonly TextBox folder = new();
    private readonly ComboBox format = new() { Left = 80, Top = 125, Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox filterEmpty = new() { Text = "过滤空图片", Left = 184, Top = 127, AutoSize = true };
    private readonly ProgressBar progress = new() { Left = 8, Top = 156, Width = 384, Height = 18 };
    private readonly Button export = new() { Text = "导出(&E)", Left = 230, Top = 184, Width = 76, Height = 25 };

    /// <summary>
    /// Returning true means the export finished and the dialog closes with OK; false keeps it open
    /// for another try.
    /// </summary>
    public Func<BatchExportDialog, bool>? ExportAction { get; set; }
    public string FolderPath => folder.Text.Trim();
    public int StartIndex => (int)start.Value;
    public int EndIndex => (int)end.Value;
    public string Format => Convert.ToString(format.SelectedItem) ?? "PNG";
    public bool FilterEmptyImages => filterEmpty.Checked;

    public BatchExportDialog(int count)
    {
        DialogUi.Configure(this, "批量导出", 400, 218);
        // The range is limited to existing indices, 0 to count minus 1; with count 0 both ends are
        // 0.
        int last = Math.Max(0, count - 1);
        var range = new GroupBox { Text = "导出编号", Left = 8, Top = 8, Width = 384, Height = 52 };
        start = DialogUi.Number(range, 80, 21, 100, 0); start.Minimum = 0; start.Maximum = last;
        end = DialogUi.Number(range, 272, 21, 100, last); end.Minimum = 0; end.Maximum = last;
        range.Controls.Add(new Label { Text = "起始编号:", Left = 12, Top = 22, Width = 66, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        range.Controls.Add(new Label { Text = "结束编号:", Left = 204, Top = 22, Width = 66, Height = 22, TextAlign = ContentAlignment.MiddleLeft });
        Controls.Add(range);
        var target = new GroupBox { Text = "保存位置", Left = 8, Top = 66, Width = 384, Height = 50 };
        DialogPathCache.Restore(folder, "BatchExport.Folder");
        DialogUi.LabelBefore(target, "文件夹:", 12, 22, folder, 18, 44);
        var browse = new Button { Text = "...", Left = 346, Top = 17, Width = 28, Height = 23 };
        browse.Click += (_, _) => { var path = DialogPathCache.SelectFolder(this, "BatchExport.Folder", "选择图片导出文件夹"); if (path != null) folder.Text = path; };
        target.Controls.Add(browse);
        Controls.Add(target);
        Controls.Add(new Label { Text = "图片格式:", Left = 12, Top = 127, AutoSize = true });
        format.Items.AddRange(["PNG", "BMP", "TGA", "AUTO"]);
        format.SelectedIndex = 0;
        Controls.Add(format);
        Controls.Add(filterEmpty);
        Controls.Add(progress);
        export.Click += (_, _) => RunExport();
        Controls.Add(export);
        var cancel = new Button { Text = "取消", Left = 316, Top = 184, Width = 76, Height = 25, DialogResult = DialogResult.Cancel };
        Controls.Add(cancel);
        AcceptButton = export;
        CancelButton = cancel;
    }

    /// <summary>
    /// Clamps the inputs so the bar accepts them: total 0 becomes maximum 1, and done 5 of total 3
    /// shows 3. Update repaints immediately, because ExportAction runs synchronously inside the
    /// click handler on the UI thread.
    /// </summary>
    public void ReportProgress(int done, int total)
    {
        progress.Maximum = Math.Max(1, total);
        progress.Value = Math.Max(0, Math.Min(progress.Maximum, done));
        progress.Update();
    }

    private void RunExport()
    {
        if (string.IsNullOrEmpty(FolderPath))
        {
            MessageBox.Show(this, "请选择导出文件夹。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (ExportAction == null) return;
        // The button is disabled and the wait cursor shown for the synchronous call; the finally
        // block restores both even when ExportAction throws, and the exception then propagates.
        export.Enabled = false;
        UseWaitCursor = true;
        bool done;
        try { done = ExportAction(this); }
        finally { UseWaitCursor = false; export.Enabled = true; }
        if (!done) return;
        // Only a successful export stores the folder and sets DialogResult, which closes the modal
        // dialog.
        DialogPathCache.Set("BatchExport.Folder", FolderPath);
        DialogResult = DialogResult.OK;
    }
}

/// <summary>
/// Explains how a thumbnail multi-selection limits the export; the caller reads
/// PermanentlyDismissed after it closes.
/// </summary>
internal sealed class BatchExportSelectionTipDialog : Form
{
    private readonly CheckBox dismiss = new() { Text = "不再提示", Left = 12, Top = 100, AutoSize = true };

    public bool PermanentlyDismissed => dismiss.Checked;

    public BatchExportSelectionTipDialog()
    {
        DialogUi.Configure(this, "批量导出提示", 360, 136);
        Controls.Add(new Label
        {
            Text = "提示：在缩略图中按住 Ctrl 或 Shift 选中多张图片后再批量导出，只会导出选中的图片；未多选时按编号范围导出。",
            Left = 12, Top = 14, Width = 336, Height = 72
        });
        Controls.Add(dismiss);
        DialogUi.Buttons(this, 190, 276, 96, "继续(&O)");
    }
}

/// <summary>
/// Collects resource files and an output folder for exporting several files at once; the queue list
/// comes from the FileQueueDialog base, which receives the FileFilter and AcceptFile overrides
/// below.
/// </summary>
internal sealed class OneClickExportDialog : FileQueueDialog
{
    private readonly TextBox output = new();
    private readonly ComboBox format = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    public string OutputFolder => output.Text.Trim();
    public string[] ResourcePaths => QueuedPaths.ToArray();
    public string ExportFormat => Convert.ToString(format.SelectedItem) ?? "PNG";

    protected override string FileFilter => "资源文件 (*.pak;*.jpk;*.pdb;*.rom;*.wil;*.wzl)|*.pak;*.jpk;*.pdb;*.rom;*.wil;*.wzl";
    /// <summary>
    /// Matches on the extension case-insensitively, so DATA.WZL is accepted; the set equals the
    /// extensions in FileFilter.
    /// </summary>
    protected override bool AcceptFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".pak" or ".jpk" or ".pdb" or ".rom" or ".wil" or ".wzl";

    public OneClickExportDialog(string? currentPath) : base("一键导出", 520, 318)
    {
        var files = new GroupBox { Text = "资源文件（右键添加或移除，支持拖拽文件或文件夹）", Left = 8, Top = 8, Width = 504, Height = 188, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Files.Dock = DockStyle.Fill;
        Files.Columns[0].Width = 480;
        files.Controls.Add(Files);
        Controls.Add(files);
        var settings = new GroupBox { Text = "导出设置", Left = 8, Top = 202, Width = 504, Height = 76, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        DialogPathCache.Restore(output, "OneClickExport.OutputFolder");
        DialogUi.LabelBefore(settings, "保存位置:", 12, 22, output, 18, 44);
        output.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        var browse = new Button { Text = "...", Left = 466, Top = 17, Width = 28, Height = 23, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        browse.Click += (_, _) => { var path = DialogPathCache.SelectFolder(this, "OneClickExport.OutputFolder", "选择图片导出文件夹"); if (path != null) output.Text = path; };
        settings.Controls.Add(browse);
        format.Items.AddRange(["PNG", "BMP", "TGA", "AUTO"]);
        format.SelectedIndex = 0;
        settings.Controls.Add(new Label { Text = "图片格式:", Left = 12, Top = 50, AutoSize = true });
        format.SetBounds(76, 46, 80, 21);
        settings.Controls.Add(format);
        Controls.Add(settings);
        // The casts on the next line hold because Buttons has just set AcceptButton and
        // CancelButton to Button controls; the anchors keep both at the bottom right if the client
        // area changes size.
        DialogUi.Buttons(this, 350, 436, 286, "导出(&E)");
        ((Control)AcceptButton).Anchor = ((Control)CancelButton).Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        // The open file, if there is one, is queued up front.
        if (!string.IsNullOrEmpty(currentPath)) AddPaths([currentPath!]);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            // 没有添加文件时 OneClickExport 导出当前文件。
            if (string.IsNullOrEmpty(OutputFolder))
            {
                MessageBox.Show(this, "请选择保存位置。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Cancelling the close keeps the dialog and its entries open so a folder can be
                // chosen; the base handler is skipped for this attempt.
                e.Cancel = true;
                return;
            }
            DialogPathCache.Set("OneClickExport.OutputFolder", OutputFolder);
        }
        base.OnFormClosing(e);
    }
}

namespace Jalvelin.Editor;

internal sealed class CreateDataDialog : Form
{
    public string ResourceType { get; private set; } = "PAK";
    public string ResourceVariant { get; private set; } = "JalveLin";
    public int BitDepth { get; private set; } = 16;
    public string Password { get; private set; } = "JalveLin";
}

internal sealed class SingleImportDialog : Form
{
    public SingleImportDialog(short x, short y, bool hasSelection) { }
    public short XValue { get; private set; }
    public short YValue { get; private set; }
    public ImportMode Mode { get; private set; }
}

internal sealed class BatchImportDialog : Form
{
    public BatchImportDialog(int count) { }
    public BatchContent Content { get; private set; }
    public BatchImportMode Mode { get; private set; }
    public int StartIndex { get; private set; }
    public int EndIndex { get; private set; }
    public string FolderPath { get; private set; } = string.Empty;
    public bool IncludeSubfolders { get; private set; }
    public CoordinateSource CoordinateMode { get; private set; }
    public string CoordinateText { get; private set; } = string.Empty;
    public bool CompressImages { get; private set; }
}

internal sealed class BatchExportDialog : Form
{
    public BatchExportDialog(int count) { }
    public Func<BatchExportDialog, bool>? ExportAction { get; set; }
    public string FolderPath { get; private set; } = string.Empty;
    public int StartIndex { get; private set; }
    public int EndIndex { get; private set; }
    public string Format { get; private set; } = "PNG";
    public bool FilterEmptyImages { get; private set; }
    public void ReportProgress(int done, int total) { }
}

internal sealed class BatchExportSelectionTipDialog : Form
{
    public bool PermanentlyDismissed { get; private set; }
}

internal sealed class OneClickExportDialog : Form
{
    public OneClickExportDialog(string? currentPath) { }
    public string OutputFolder { get; private set; } = string.Empty;
    public string[] ResourcePaths { get; private set; } = [];
    public string ExportFormat { get; private set; } = "PNG";
}

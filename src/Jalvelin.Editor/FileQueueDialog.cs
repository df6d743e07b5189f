/*
 * Base form for dialogs that build a queue of files shown as rows in a ListView. Paths come in by
 * drag-and-drop, the add-file and add-folder menu items, or subclass calls to AddPaths, which
 * expands folders recursively and keeps only existing files that the subclass's AcceptFile allows,
 * skipping case-insensitive duplicates. Subclasses read the queue through QueuedPaths and may
 * rebuild QueueMenu from the exposed menu items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Jalvelin.Editor;

internal abstract class FileQueueDialog : Form
{
    protected readonly ListView Files = new();
    protected readonly ContextMenuStrip QueueMenu = new();
    /// <summary>
    /// Exposed so subclasses can place the standard items in their own menu layout.
    /// </summary>
    protected readonly ToolStripMenuItem QueueAddFileItem;
    protected readonly ToolStripMenuItem QueueAddFolderItem;
    protected readonly ToolStripMenuItem QueueRemoveItem;
    protected readonly ToolStripMenuItem QueueClearItem;

    protected FileQueueDialog(string title, int width, int height)
    {
        DialogUi.Configure(this, title, width, height);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(width, height);
        Files.View = View.Details;
        Files.FullRowSelect = true;
        Files.GridLines = false;
        Files.ShowItemToolTips = true;
        Files.Columns.Add("文件路径", width - 50);
        Files.AllowDrop = true;
        // Only file drops get the Copy effect; any other data keeps the default None and the drop
        // is refused.
        Files.DragEnter += (_, e) => { if (e.Data!.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        Files.DragDrop += (_, e) => AddPaths((string[])e.Data!.GetData(DataFormats.FileDrop)!);
        QueueAddFileItem = new ToolStripMenuItem("添加文件(&F)", null, (_, _) => BrowseFiles());
        QueueAddFolderItem = new ToolStripMenuItem("添加文件夹(&Z)", null, (_, _) => BrowseFolder());
        QueueRemoveItem = new ToolStripMenuItem("移除文件(&D)", null, (_, _) => RemoveSelectedFiles());
        QueueClearItem = new ToolStripMenuItem("全部清空(&C)", null, (_, _) => Files.Items.Clear());
        QueueMenu.Items.AddRange(new ToolStripItem[] { QueueAddFileItem, QueueAddFolderItem, QueueRemoveItem, QueueClearItem });
        // Enabled states are recomputed each time the menu opens, because selection and item count
        // change in between.
        QueueMenu.Opening += (_, _) =>
        {
            QueueRemoveItem.Enabled = Files.SelectedItems.Count > 0;
            QueueClearItem.Enabled = Files.Items.Count > 0;
        };
        Files.ContextMenuStrip = QueueMenu;
    }

    protected virtual string FileFilter => "PAK 文件 (*.pak)|*.pak";
    protected abstract bool AcceptFile(string path);

    protected void BrowseFiles()
    {
        // The key is per concrete dialog type and BrowseFolder uses the same one, so each dialog
        // type remembers its own last folder.
        string historyKey = GetType().Name + ".QueueFolder";
        string lastFolder = DialogPathCache.Get(historyKey);
        using OpenFileDialog dialog = new() { Filter = FileFilter, Multiselect = true };
        if (Directory.Exists(lastFolder)) dialog.InitialDirectory = lastFolder;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            if (dialog.FileNames.Length > 0) DialogPathCache.Set(historyKey, Path.GetDirectoryName(dialog.FileNames[0]));
            AddPaths(dialog.FileNames);
        }
    }

    protected void BrowseFolder()
    {
        string? folder = DialogPathCache.SelectFolder(this, GetType().Name + ".QueueFolder", "选择资源文件夹");
        if (folder != null) AddPaths(new[] { folder });
    }

    /// <summary>
    /// Folders are expanded to every file in all subfolders and fed back through this method, so
    /// the extension filter and duplicate check apply to each file.
    /// </summary>
    protected virtual void AddPaths(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                string[] files;
                try { files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories); }
                catch (Exception exception) { BugLog.Write(exception, "添加文件夹：" + path); MessageBox.Show(this, exception.Message, "添加文件夹失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); continue; }
                AddPaths(files);
                continue;
            }

            if (!File.Exists(path) || !AcceptFile(path)) continue;
            bool exists = false;
            // The duplicate check compares row text case-insensitively and scans every row, so
            // each added file costs a pass over the list.
            foreach (ListViewItem item in Files.Items)
            {
                if (string.Equals(item.Text, path, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
            }
            if (!exists) Files.Items.Add(path);
        }
    }

    protected IEnumerable<string> QueuedPaths
    {
        get
        {
            foreach (ListViewItem item in Files.Items) yield return item.Text;
        }
    }

    protected void RemoveSelectedFiles()
    {
        // The selection is copied first because removing rows changes SelectedItems during the
        // loop.
        foreach (ListViewItem item in Files.SelectedItems.Cast<ListViewItem>().ToArray()) Files.Items.Remove(item);
    }
}

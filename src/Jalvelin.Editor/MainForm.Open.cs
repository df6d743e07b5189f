/*
 * Holds the main form's file-opening commands, the status-bar progress helpers and the vector
 * drawing for several toolbar icons. Opening goes either through a dialog and then hand-off
 * helpers, or through NewPak, OpenLegacyResource and OpenPakPaths, which put the loaded archive
 * into pak, currentPath and activePakIndex and register an entry in the active source group.
 * pakFiles is the same list object as that group's Entries, so clearing or appending to it changes
 * the group. List changes made in code are wrapped in the changingPakSelection and
 * changingCategorySelection flags. The progress helpers keep the operation name in
 * operationText.Tag between BeginOperation and EndOperation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
#region 工具栏图标绘制
    /// <summary>
    /// Draws on a grid about 28 pixels wide. The tray is an outline open at the top: sides run from
    /// y 16 to 21 and the floor is at y 21. Its top edge is two short stubs, x 4–9 and 19–24,
    /// leaving a gap for the arrow shaft. Incoming draws a shaft from y 2 down to a head at y 15
    /// inside the tray. Otherwise the shaft rises from y 18 to a head at y 4 above the tray.
    /// </summary>
    private static void DrawTrayArrow(Graphics graphics, Pen pen, bool incoming)
    {
        graphics.DrawLine(pen, 4, 16, 4, 21);
        graphics.DrawLine(pen, 4, 21, 24, 21);
        graphics.DrawLine(pen, 24, 21, 24, 16);
        graphics.DrawLine(pen, 4, 16, 9, 16);
        graphics.DrawLine(pen, 19, 16, 24, 16);
        if (incoming)
        {
            graphics.DrawLine(pen, 14, 2, 14, 15);
            graphics.DrawLine(pen, 14, 15, 9, 10);
            graphics.DrawLine(pen, 14, 15, 19, 10);
        }
        else
        {
            graphics.DrawLine(pen, 14, 18, 14, 4);
            graphics.DrawLine(pen, 14, 4, 9, 9);
            graphics.DrawLine(pen, 14, 4, 19, 9);
        }
    }

    /// <summary>
    /// Incoming draws a left-pointing arrow on the upper row (y 9) with its tip at x 12. Otherwise
    /// it draws a right-pointing arrow on the lower row (y 15) with its tip at x 23. Each head is
    /// two 4-pixel diagonal strokes.
    /// </summary>
    private static void DrawLineArrow(Graphics graphics, Pen pen, bool incoming)
    {
        if (incoming)
        {
            graphics.DrawLine(pen, 23, 9, 12, 9);
            graphics.DrawLine(pen, 12, 9, 16, 5);
            graphics.DrawLine(pen, 12, 9, 16, 13);
        }
        else
        {
            graphics.DrawLine(pen, 10, 15, 23, 15);
            graphics.DrawLine(pen, 23, 15, 19, 11);
            graphics.DrawLine(pen, 23, 15, 19, 19);
        }
    }

    /// <summary>
    /// Builds a five-pointed star as ten vertices 36 degrees (π/5) apart. Even indexes use the
    /// outer radius and odd indexes the inner one. The first angle is -π/2, so vertex 0 sits
    /// straight above the centre: sin(-π/2) is -1, and screen y grows downward, giving (cx, cy -
    /// outer). Vertex 1 is at -54 degrees on the inner radius.
    /// </summary>
    private static PointF[] StarPoints(float cx, float cy, float outer, float inner)
    {
        PointF[] points = new PointF[10];
        for (int index = 0; index < 10; index++)
        {
            double angle = -Math.PI / 2 + index * Math.PI / 5;
            float radius = index % 2 == 0 ? outer : inner;
            points[index] = new PointF(cx + (float)Math.Cos(angle) * radius,
                cy + (float)Math.Sin(angle) * radius);
        }
        return points;
    }

    /// <summary>
    /// Draws a 2-pixel shaft along y 12 and then a filled triangle for the head. The right head's
    /// tip at (21,12) covers the shaft end. The left head's tip is at x 7, one pixel beyond the
    /// shaft start at x 8. The pen and brush are disposed by their using blocks.
    /// </summary>
    private static void DrawArrow(Graphics g, Color color, bool right)
    {
        using (Pen pen = new Pen(color, 2))
        {
            if (right)
            {
                g.DrawLine(pen, 8, 12, 21, 12);
            }
            else
            {
                g.DrawLine(pen, 21, 12, 8, 12);
            }
        }
        using (SolidBrush brush = new SolidBrush(color))
        {
            Point[] head = right
                ? new[] { new Point(21, 12), new Point(15, 7), new Point(15, 17) }
                : new[] { new Point(7, 12), new Point(13, 7), new Point(13, 17) };
            g.FillPolygon(brush, head);
        }
    }
#endregion

#region 长任务进度显示
    /// <summary>
    /// While a file is open, the status label keeps showing its path and the message goes only into
    /// the tooltip. With no current path, the message itself is shown.
    /// </summary>
    private void SetStatus(string text)
    {
        statusText.Text = string.IsNullOrEmpty(currentPath) ? text : currentPath;
        statusText.ToolTipText = text;
    }

    /// <summary>
    /// total is raised to at least 1, so the progress bar always gets a valid Maximum: a total of 0
    /// shows "0/1". The name is stored in Tag so that later report and completion calls can reuse
    /// it; a null name falls back to the default label. Refresh repaints the strip straight away
    /// instead of waiting for the message loop.
    /// </summary>
    private void BeginOperation(string operation, int total)
    {
        int maximum = Math.Max(1, total);
        operationText.Tag = operation ?? "操作";
        operationText.Text = (operation ?? "操作") + "：准备中 0/" + maximum;
        operationProgress.Style = ProgressBarStyle.Continuous;
        operationProgress.Minimum = 0;
        operationProgress.Maximum = maximum;
        operationProgress.Value = 0;
        operationText.Visible = true;
        operationProgress.Visible = true;
        status.Refresh();
    }

    private void ReportOperation(int completed, int total, string detail)
    {
        // completed is clamped into 0..maximum: 12 of 10 shows 10/10, and -3 shows 0/10. Maximum
        // is assigned before Value, because a Value above the old Maximum would throw
        // ArgumentOutOfRangeException.
        int maximum = Math.Max(1, total);
        int value = Math.Max(0, Math.Min(completed, maximum));
        operationProgress.Style = ProgressBarStyle.Continuous;
        operationProgress.Maximum = maximum;
        operationProgress.Value = value;
        string name = operationText.Tag as string ?? "操作";
        operationText.Text = name + "：" + (string.IsNullOrWhiteSpace(detail) ? "正在执行" : detail) +
            " " + value + "/" + maximum;
        status.Refresh();
    }

    /// <summary>
    /// Saving has no countable steps, so the bar switches to marquee style and the text carries no
    /// count.
    /// </summary>
    private void ReportOperationSaving(string detail)
    {
        string name = operationText.Tag as string ?? "操作";
        operationText.Text = name + "：" + (string.IsNullOrWhiteSpace(detail) ? "正在保存补丁" : detail);
        operationProgress.Style = ProgressBarStyle.Marquee;
        status.Refresh();
    }

    /// <summary>
    /// Fills the bar and posts the message to the status label before the modal box. The completed
    /// bar therefore stays visible until the user dismisses the box, after which EndOperation hides
    /// it.
    /// </summary>
    private void CompleteOperation(string message)
    {
        string name = operationText.Tag as string ?? "操作";
        operationProgress.Style = ProgressBarStyle.Continuous;
        operationProgress.Value = operationProgress.Maximum;
        operationText.Text = name + "：已经完成";
        SetStatus(message);
        status.Refresh();
        MessageBox.Show(this, string.IsNullOrWhiteSpace(message) ? name + "已经完成。" : message,
            "操作完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        EndOperation();
    }

    /// <summary>
    /// Clearing Tag makes a report without a prior BeginOperation fall back to the default name.
    /// </summary>
    private void EndOperation()
    {
        operationProgress.Style = ProgressBarStyle.Continuous;
        operationProgress.Value = 0;
        operationProgress.Visible = false;
        operationText.Visible = false;
        operationText.Tag = null;
    }

    /// <summary>
    /// Disables or re-enables all three toolbars together, so no other command can start while a
    /// long open is running.
    /// </summary>
    private void SetToolbarsEnabled(bool enabled)
    {
        toolbar.Enabled = enabled;
        leftToolbar.Enabled = enabled;
        personalBar.Enabled = enabled;
    }
#endregion

    /// <summary>
    /// Returns true at once when nothing has changed. Otherwise only a Yes answer lets the caller
    /// continue.
    /// </summary>
    private bool ConfirmDiscard()
    {
        return !changed || MessageBox.Show(this, "当前修改尚未保存，确定继续吗？", "JalveLin", MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Releases only the open archive and its view; pakFiles and the list box items stay, so the
    /// list can still be browsed. changed is reset, so unsaved edits are dropped here, and callers
    /// check ConfirmDiscard first. activePakIndex -1 marks that no entry is open, and the format
    /// label returns to the PAK default.
    /// </summary>
    private void DisposeCurrentPak()
    {
        ClearResourceViewState();
        if (pak != null)
        {
            pak.Dispose();
        }
        pak = null;
        currentPath = null;
        currentResourceFormat = "PAK";
        changed = false;
        activePakIndex = -1;
        SetCurrentFolderDisplay(null);
        UpdateStatusDetails(-1);
    }

    /// <summary>关闭当前图像控制文件，同时保持左侧资源列表继续可浏览。</summary>
    private void ClearResourceViewState()
    {
        // Playback is stopped and its selection and flags are reset before the images are removed
        // from the preview, thumbnails and jump strip.
        playTimer.Enabled = false;
        playbackSelection.Clear();
        advancingPlayback = false;
        if (autoPlay.Checked)
        {
            autoPlay.Checked = false;
        }
        preview.Image = null;
        preview.PreviewOffsetX = 0;
        preview.PreviewOffsetY = 0;
        preview.ShowWelcome = true;
        thumbnails.SetImages(null);
        quickJumpStrip.SetSegments(null, 1);
        imageText.Text = string.Empty;
        // The panel is laid out again and all three views are invalidated, so the cleared content
        // and welcome screen are repainted.
        contentSplit.Panel2.PerformLayout();
        preview.Invalidate();
        thumbnails.Invalidate();
        quickJumpStrip.Invalidate();
    }

    /// <summary>
    /// Fully empties the current source: the archive, the entry list and the category list. The
    /// active group's LastActiveIndex becomes -1 so reactivating it won't try to restore an entry
    /// that is gone. Because pakFiles is the group's Entries list, clearing it also empties the
    /// group.
    /// </summary>
    private void DisposePak()
    {
        DisposeCurrentPak();
        if (activeSourceGroup != null)
        {
            activeSourceGroup.LastActiveIndex = -1;
        }
        changingPakSelection = true;
        pakFiles.Clear();
        pakFileList.Items.Clear();
        pakFileList.SelectedIndex = -1;
        changingPakSelection = false;
        changingCategorySelection = true;
        categoryEntries.Clear();
        categoryList.Items.Clear();
        categoryList.SelectedIndex = -1;
        changingCategorySelection = false;
        expandedCategoryIndex = -1;
        categoryPakFileList.Items.Clear();
        // The main list becomes the current list again, since the category expansion it may have
        // pointed at has been cleared.
        currentPakFileList = pakFileList;
        UpdateSourceTabsAndCategoryLayout();
    }

    /// <summary>激活页签分组，并恢复该组最后打开的条目或文件夹路径。</summary>
    private async Task ActivateSourceGroup(SourceGroup target, bool restoreLastFile)
    {
        // switchingSourceGroup blocks a second activation while this one is still awaiting
        // BrowsePakEntry.
        if (target == null || switchingSourceGroup)
        {
            return;
        }
        switchingSourceGroup = true;
        try
        {
            // Teardown happens only when the group really changes. The outgoing group first
            // remembers its open index. A full dispose is used when something is open or selected;
            // otherwise only the view is cleared.
            if (!ReferenceEquals(activeSourceGroup, target))
            {
                if (activeSourceGroup != null)
                {
                    activeSourceGroup.LastActiveIndex = activePakIndex;
                }
                if (pak != null || activePakIndex >= 0)
                {
                    DisposeCurrentPak();
                }
                else
                {
                    ClearResourceViewState();
                }
                activeSourceGroup = target;
                // From here on, additions to pakFiles go straight into the target group's Entries.
                pakFiles = target.Entries;
            }
            // The list is rebound even when the group is unchanged, so activating the same tab
            // refreshes it.
            BindActiveSourceGroup();
            int index = target.LastActiveIndex;
            // The remembered index is used only if it still falls inside the list. Otherwise the
            // folder display shows the group's root folder, or the project root for non-folder
            // groups.
            if (restoreLastFile && index >= 0 && index < pakFiles.Count)
            {
                await BrowsePakEntry(index);
            }
            else
            {
                SetCurrentFolderDisplay(target.IsFolder ? target.RootFolder : GetProjectRootFolder());
            }
        }
        finally
        {
            // The flag reset goes through RunOnUiThread. That call runs directly on the window
            // thread, marshals from any other thread, and is skipped if the form is already
            // disposed.
            RunOnUiThread(delegate
            {
                switchingSourceGroup = false;
                UpdateSourceTabsAndCategoryLayout();
            });
        }
    }

    /// <summary>保证资源加载与控件更新始终在窗口线程执行，避免跨线程访问。</summary>
    private void RunOnUiThread(Action action)
    {
        // A null action, or a form that is disposing or disposed, is silently skipped. Invoke is
        // synchronous, so the caller waits for the action to finish.
        if (action == null || IsDisposed || Disposing)
        {
            return;
        }
        if (InvokeRequired)
        {
            Invoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>把当前总列表绑定为左侧列表和分类展开列表的共同数据来源。</summary>
    private void BindActiveSourceGroup()
    {
        // Rebuilds the list box from pakFiles between BeginUpdate and EndUpdate. The previous
        // selection is kept only when activePakIndex is inside the new list. The category
        // expansion is reset and the categories are recomputed from the rebound list.
        changingPakSelection = true;
        pakFileList.BeginUpdate();
        pakFileList.Items.Clear();
        foreach (PakFileEntry entry in pakFiles)
        {
            pakFileList.Items.Add(entry);
        }
        pakFileList.SelectedIndex = activePakIndex >= 0 && activePakIndex < pakFiles.Count ? activePakIndex : -1;
        pakFileList.EndUpdate();
        changingPakSelection = false;
        expandedCategoryIndex = -1;
        categoryPakFileList.Items.Clear();
        currentPakFileList = pakFileList;
        RefreshCategories();
    }

    /// <summary>
    /// Asks for a type, variant and password, then a target file. It builds an empty archive in
    /// memory, writes it with the writer for that type, and disposes it. If the user agrees to load
    /// it, the file is reopened from disk rather than reusing the in-memory object. The reopened
    /// file is then registered in the single-file group.
    /// </summary>
    private void NewPak()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        using (CreateDataDialog types = new CreateDataDialog())
        {
            if (types.ShowDialog(this) == DialogResult.OK)
            {
                string resourceType = types.ResourceType.ToUpperInvariant();
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = SaveFilterForResourceFormat(resourceType);
                    dialog.DefaultExt = resourceType.ToLowerInvariant();
                    dialog.AddExtension = true;
                    dialog.OverwritePrompt = true;
                    dialog.Title = "请选择保存文件";
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    Etmir2Pak created = null;
                    try
                    {
                        Cursor = Cursors.WaitCursor;
                        // PDB, JPK and ROM are chosen by type alone, while PAK and WZL also look
                        // at the variant string. Anything not matched falls through to
                        // Etmir2Pak.Create with the password and bit depth; WIL, for example,
                        // reaches that last branch.
                        created = resourceType == "PDB" ? HgePdb.Create(types.Password)
                            : resourceType == "JPK" ? JpkArchive.Create(types.Password)
                            : resourceType == "ROM" ? GohRom.Create(types.Password)
                            : resourceType == "PAK" && types.ResourceVariant == "GEE/V8/翎风"
                                ? Etmir2Pak.CreateGeePak3(types.BitDepth)
                            : resourceType == "PAK" && types.ResourceVariant == "LZ/LEG3.0"
                                ? Etmir2Pak.CreateLzLeg30()
                            : resourceType == "PAK" && types.ResourceVariant == "KSF/361/APPLE"
                                ? Etmir2Pak.CreateLegKsf()
                            : resourceType == "PAK" && types.ResourceVariant == "VVGAME"
                                ? Etmir2Pak.CreateVvgame(types.Password, types.BitDepth)
                            : resourceType == "WZL" && types.ResourceVariant == "盛大新三端"
                                ? Etmir2Pak.CreateShandaNewWzl()
                            : resourceType == "WZL" && types.ResourceVariant == "盛大新WZL"
                                ? Etmir2Pak.CreateShandaTrueColorWzl()
                                : Etmir2Pak.Create(types.Password, types.BitDepth);
                        // Each type has its own writer; the fall-through branch uses the archive's
                        // own Save.
                        if (resourceType == "PDB")
                        {
                            HgePdb.Save(created, dialog.FileName, types.Password);
                        }
                        else if (resourceType == "WIL")
                        {
                            LegacyWil.Save(created, dialog.FileName);
                        }
                        else if (resourceType == "WZL")
                        {
                            LegacyWzl.Save(created, dialog.FileName);
                        }
                        else if (resourceType == "JPK")
                        {
                            JpkArchive.Save(created, dialog.FileName, types.Password);
                        }
                        else if (resourceType == "ROM")
                        {
                            GohRom.Save(created, dialog.FileName);
                        }
                        else
                        {
                            created.Save(dialog.FileName);
                        }
                        // created is set to null after disposal, so the catch block won't dispose
                        // it a second time if a later step throws.
                        created.Dispose();
                        created = null;
                        Cursor = Cursors.Default;
                        AddRecentFile(dialog.FileName);
                        DialogResult loadNow = MessageBox.Show(this, "文件创建成功，是否立即加载文件？", "确认",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                        if (loadNow != DialogResult.OK)
                        {
                            SetStatus("文件创建成功，尚未加载：" + dialog.FileName);
                            return;
                        }
                        Cursor = Cursors.WaitCursor;
                        Etmir2Pak opened = resourceType == "PDB" ? HgePdb.Open(dialog.FileName, types.Password)
                            : resourceType == "WIL" ? LegacyWil.Open(dialog.FileName)
                            : resourceType == "WZL" ? LegacyWzl.Open(dialog.FileName)
                            : resourceType == "JPK" ? JpkArchive.Open(dialog.FileName, types.Password)
                            : resourceType == "ROM" ? GohRom.Open(dialog.FileName, types.Password)
                            : Etmir2Pak.Open(dialog.FileName, types.Password);
                        // If the single-file group can't be activated, the reopened archive is
                        // disposed and nothing else changes.
                        if (!ActivateSourceGroupForRegistration(singleFileGroup))
                        {
                            opened.Dispose();
                            return;
                        }
                        // The previously open file's index is stored in the group before it is
                        // torn down, so switching back can restore it.
                        if (pak != null)
                        {
                            singleFileGroup.LastActiveIndex = activePakIndex;
                            DisposeCurrentPak();
                        }
                        PakFileEntry entry = new PakFileEntry { Path = dialog.FileName, Password = types.Password };
                        // Paths are matched case-insensitively. An existing entry is replaced so
                        // the new password takes effect; otherwise the entry is appended and its
                        // index is the last one.
                        int entryIndex = pakFiles.FindIndex(item => String.Equals(item.Path, dialog.FileName,
                            StringComparison.OrdinalIgnoreCase));
                        if (entryIndex < 0)
                        {
                            pakFiles.Add(entry);
                            entryIndex = pakFiles.Count - 1;
                        }
                        else
                        {
                            pakFiles[entryIndex] = entry;
                        }
                        BindActiveSourceGroup();
                        SetCurrentFolderDisplay(Path.GetDirectoryName(dialog.FileName));
                        pak = opened;
                        currentPath = dialog.FileName;
                        currentResourceFormat = resourceType;
                        activePakIndex = entryIndex;
                        singleFileGroup.LastActiveIndex = entryIndex;
                        // The selection is set inside the flag so the list reflects the opened
                        // entry.
                        changingPakSelection = true;
                        pakFileList.SelectedIndex = entryIndex;
                        changingPakSelection = false;
                        RefreshThumbnails();
                        UpdateStatusDetails(-1);
                        RefreshCategories();
                        // Because currentPath is already set, this message appears in the tooltip
                        // rather than the label. The bit depth is mentioned for every type, and
                        // the variant only for PAK.
                        SetStatus("已创建并打开 " + types.BitDepth + "Bit " + (resourceType == "PAK"
                            ? types.ResourceVariant + " "
                            : String.Empty) + resourceType + " 资源文件。 ");
                    }
                    catch (Exception ex)
                    {
                        if (created != null)
                        {
                            created.Dispose();
                        }
                        BugLog.Write(ex, "创建资源文件：" + dialog.FileName);
                        MessageBox.Show(this, ex.Message, "创建资源文件失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // Runs on every exit, including the early returns after saving, so the
                        // wait cursor never stays on.
                        Cursor = Cursors.Default;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hands the single chosen path to AppendDroppedPakPaths. The awaited task is already complete,
    /// so the method continues synchronously.
    /// </summary>
    private async void OpenPak()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Filter = "PAK/JPK/PDB/ROM 资源文件 (*.pak;*.jpk;*.pdb;*.rom)|*.pak;*.jpk;*.pdb;*.rom|PAK 文件 (*.pak)|*.pak|JPK 文件 (*.jpk)|*.jpk|HGE PDB 文件 (*.pdb)|*.pdb|GOH ROM 文件 (*.rom)|*.rom|所有文件 (*.*)|*.*";
            dialog.Title = "打开 JalveLin 资源文件";
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                AppendDroppedPakPaths(new[] { dialog.FileName });
            }
        }
        await Task.FromResult(0);
    }

    /// <summary>单独打开 WIL 或 WZL 传奇资源。</summary>
    private async void OpenLegacyResource()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Filter = "传奇资源文件 (*.wil;*.wzl)|*.wil;*.wzl|WIL 文件 (*.wil)|*.wil|WZL 文件 (*.wzl)|*.wzl";
            dialog.Title = "打开 WIL/WZL 资源文件";
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            try
            {
                SetToolbarsEnabled(false);
                Cursor = Cursors.WaitCursor;
                string path = dialog.FileName;
                string extension = Path.GetExtension(path).ToLowerInvariant();
                Etmir2Pak opened = await Task.Run(() => extension == ".wil" ? LegacyWil.Open(path)
                    : LegacyWzl.Open(path));
                // If activation fails, the parsed archive is disposed and the current state is
                // left as it was.
                if (!ActivateSourceGroupForRegistration(singleFileGroup))
                {
                    opened.Dispose();
                    return;
                }
                if (pak != null)
                {
                    singleFileGroup.LastActiveIndex = activePakIndex;
                    DisposeCurrentPak();
                }
                // The entry carries no password. If the path is already listed, the existing entry
                // and its index are reused.
                PakFileEntry entry = new PakFileEntry { Path = path };
                int entryIndex = pakFiles.FindIndex(item => String.Equals(item.Path, path,
                    StringComparison.OrdinalIgnoreCase));
                if (entryIndex < 0)
                {
                    pakFiles.Add(entry);
                    entryIndex = pakFiles.Count - 1;
                }
                BindActiveSourceGroup();
                pak = opened;
                currentPath = path;
                currentResourceFormat = extension == ".wil" ? "WIL" : "WZL";
                activePakIndex = entryIndex;
                singleFileGroup.LastActiveIndex = entryIndex;
                changingPakSelection = true;
                pakFileList.SelectedIndex = entryIndex;
                changingPakSelection = false;
                SetCurrentFolderDisplay(Path.GetDirectoryName(path));
                RefreshThumbnails();
                AddRecentFile(path);
                SetStatus("已打开 " + Path.GetFileName(path) + "，共 " + pak.Images.Count + " 项。 ");
            }
            catch (Exception ex)
            {
                BugLog.Write(ex, "打开 WIL/WZL 资源文件：" + dialog.FileName);
                MessageBox.Show(this, ex.Message, "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The cursor and toolbars are restored on success, on failure and on the early
                // return.
                Cursor = Cursors.Default;
                SetToolbarsEnabled(true);
            }
        }
    }

    /// <summary>
    /// One case-insensitive key set is shared across all selected names, so AddDroppedResource sees
    /// every path against the same set. The collected paths are then registered in a single call.
    /// </summary>
    private async void OpenPakBatch()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Filter = "资源文件 (*.pak;*.jpk;*.pdb;*.pdx;*.rom;*.wil;*.wix;*.wzl;*.wzx)|*.pak;*.jpk;*.pdb;*.pdx;*.rom;*.wil;*.wix;*.wzl;*.wzx|所有文件 (*.*)|*.*";
            dialog.Title = "打开 JalveLin 资源文件";
            dialog.Multiselect = true;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                List<string> paths = new List<string>();
                HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in dialog.FileNames)
                {
                    AddDroppedResource(path, paths, keys);
                }
                RegisterDroppedPakPaths(paths.ToArray());
            }
        }
        await Task.FromResult(0);
    }

    private async void OpenPakFolder()
    {
        if (!ConfirmDiscard())
        {
            return;
        }
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择包含 PAK 补丁的文件夹";
            dialog.ShowNewFolderButton = false;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                await OpenFolderPath(dialog.SelectedPath);
            }
        }
    }

    /// <summary>打开文件夹时校验记录仍有效，避免旧项目指向已删除目录后误导用户。</summary>
    private async Task OpenFolderPath(string folderPath)
    {
        // A null, empty or missing folder is reported and dropped from the recent-folder list
        // instead of being scanned.
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
        {
            MessageBox.Show(this, "打开记录中的文件夹已经不存在。", "打开文件夹", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            RemoveRecentFolder(folderPath);
            return;
        }
        List<string> paths = new List<string>();
        HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Every search root is scanned recursively. Any exception, including one raised while
            // the lazy root sequence is enumerated, aborts the whole scan with one error message.
            foreach (string root in GetResourceSearchRoots(folderPath))
            {
                foreach (string path in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                {
                    AddDroppedResource(path, paths, keys);
                }
            }
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "读取资源文件夹：" + folderPath);
            MessageBox.Show(this, ex.Message, "读取文件夹失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Sorting case-insensitively gives a stable order whatever order the file system returned.
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        if (paths.Count == 0)
        {
            MessageBox.Show(this, "所选文件夹及其子文件夹中没有 PAK、JPK、HGE PDB/PDX、GOH ROM、WIL/WIX 或 WZL/WZX 文件。",
                "批量打开", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        RegisterFolderPakPaths(paths.ToArray(), folderPath);
        await Task.FromResult(0);
    }

    /// <summary>返回所选目录；启用自动图形目录且所选目录为 data 时追加同级 Graphics。</summary>
    private IEnumerable<string> GetResourceSearchRoots(string folderPath)
    {
        string selected = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        yield return selected;
        if (settingAutoGraphics == null || !settingAutoGraphics.Checked)
        {
            yield break;
        }
        DirectoryInfo selectedDirectory = new DirectoryInfo(selected);
        if (!String.Equals(selectedDirectory.Name, "data", StringComparison.OrdinalIgnoreCase)
            || selectedDirectory.Parent == null)
        {
            yield break;
        }
        string graphics = Path.Combine(selectedDirectory.Parent.FullName, "Graphics");
        if (Directory.Exists(graphics))
        {
            yield return graphics;
        }
    }

    /// <summary>
    /// Blank entries, files that don't exist and duplicates are skipped. Duplicates are judged by
    /// full path, ignoring case, so "a.pak" and "A.PAK" in the same folder give one entry. Every
    /// entry gets the same password. The distinct containing folders are added to the recent-folder
    /// list before the group is activated. The list is then emptied, refilled with the entries, and
    /// the first entry is loaded.
    /// </summary>
    private async Task OpenPakPaths(string[] paths, string password)
    {
        if (paths == null || paths.Length == 0)
        {
            return;
        }
        HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<PakFileEntry> entries = new List<PakFileEntry>();
        foreach (string path in paths)
        {
            if (!String.IsNullOrWhiteSpace(path))
            {
                string full = Path.GetFullPath(path);
                if (File.Exists(full) && keys.Add(full))
                {
                    entries.Add(new PakFileEntry { Path = full, Password = password });
                }
            }
        }
        if (entries.Count == 0)
        {
            return;
        }
        WarnFileStates(entries);
        HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PakFileEntry entry in entries)
        {
            string directory = Path.GetDirectoryName(entry.Path);
            if (!String.IsNullOrEmpty(directory))
            {
                folders.Add(directory);
            }
        }
        foreach (string folder in folders)
        {
            AddRecentFolder(folder);
        }
        // If activation fails, the recent folders have already been recorded but the list is
        // untouched.
        if (!ActivateSourceGroupForRegistration(singleFileGroup))
        {
            return;
        }
        DisposePak();
        changingPakSelection = true;
        foreach (PakFileEntry entry in entries)
        {
            pakFiles.Add(entry);
            pakFileList.Items.Add(entry);
        }
        pakFileList.SelectedIndex = 0;
        changingPakSelection = false;
        RefreshCategories();
        await LoadPakEntry(0);
    }

    /// <summary>打开前检查只读和占用，便于用户识别保存失败或非独占打开的风险。</summary>
    private void WarnFileStates(System.Collections.Generic.IList<PakFileEntry> entries)
    {
        List<string> readOnlyFiles = new List<string>();
        List<string> sharedFiles = new List<string>();
        foreach (PakFileEntry entry in entries)
        {
            bool readOnly = false;
            try
            {
                readOnly = new FileInfo(entry.Path).IsReadOnly;
            }
            catch
            {
            }
            if (readOnly)
            {
                readOnlyFiles.Add(Path.GetFileName(entry.Path));
                continue;
            }
            if (settingOccupiedPrompt != null && settingOccupiedPrompt.Checked)
            {
                try
                {
                    using (FileStream probe = new FileStream(entry.Path, FileMode.Open, FileAccess.ReadWrite,
                        FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    sharedFiles.Add(Path.GetFileName(entry.Path));
                }
                catch (UnauthorizedAccessException)
                {
                    readOnlyFiles.Add(Path.GetFileName(entry.Path));
                }
            }
        }
        // The read-only notice depends on its own setting. The sharing notice shows whenever a
        // probe failed, and probes only run when the occupied setting is on.
        if (settingReadOnlyPrompt != null && settingReadOnlyPrompt.Checked && readOnlyFiles.Count > 0)
        {
            MessageBox.Show(this, "以下文件为只读，允许浏览但保存时需要取消只读属性：\r\n" +
                string.Join("\r\n", readOnlyFiles.ToArray()), "只读文件提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        if (sharedFiles.Count > 0)
        {
            MessageBox.Show(this, "以下文件正被其他程序占用，将采用非独占方式读取；覆盖保存可能失败：\r\n" +
                string.Join("\r\n", sharedFiles.ToArray()), "文件占用提示", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only file drops are accepted, and they are shown as a copy; any other data is refused.
    /// </summary>
    private void OnFileDragEnter(object sender, DragEventArgs e)
    {
        e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }
}

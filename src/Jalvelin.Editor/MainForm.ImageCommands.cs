/*
 * Provides the main form's image commands for the loaded pak. They export a multi-frame GIF and
 * insert, delete, blank or replace images. They also shift offsets, import and export PAK password
 * files, save single bitmaps as BMP, TGA or PNG, and scale or strip black pixels from a range of
 * images. The editing commands share one sequence: RequirePak guard, BeginOperation with a total,
 * ReportOperation per item, set changed, refresh the view, ReportOperationSaving, then
 * AutoSaveCurrent. CompleteOperation runs on success, EndOperation when the autosave or the work
 * fails. Playback is driven by playbackSelection, a snapshot of selected indices shared by the
 * start command, the autoPlay handler and the selection-change handler.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds a frame list in the order of thumbnails.SelectedIndices. An index outside the image
    /// list, or an image whose GetBitmapForRead returns null, is skipped.
    /// </summary>
    private void SaveSelectedAnimation()
    {
        if (!RequirePak()) return;
        var frames = new List<Bitmap>();
        foreach (var i in thumbnails.SelectedIndices)
        {
            if (i >= 0 && i < pak!.Images.Count && pak.Images[i].GetBitmapForRead() is { } frame) frames.Add(frame);
        }
        // Counts usable frames, not selected items: three selected images with two of them empty
        // still give one frame and stop here.
        if (frames.Count < 2)
        {
            MessageBox.Show(this, "请至少选择两张有效图片。按住 Ctrl 或 Shift 可以多选。", "保存动画", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Filter = "GIF 动画 (*.gif)|*.gif",
            DefaultExt = "gif",
            AddExtension = true,
            FileName = "animation.gif"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Encoding is one call, so progress only jumps from 0 to the full frame count.
        BeginOperation("导出 GIF 动画", frames.Count);
        try
        {
            ReportOperation(0, frames.Count, "正在编码动画");
            // playInterval holds milliseconds; SaveAnimatedGif converts them to GIF delay units.
            SaveAnimatedGif(frames, dialog.FileName, (int)playInterval.Value);
            ReportOperation(frames.Count, frames.Count, "已导出");
            CompleteOperation("GIF 动画导出已经完成：" + dialog.FileName);
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "保存 GIF 动画");
            // A failed export ends the operation without the completion message.
            EndOperation();
            MessageBox.Show(this, ex.Message, "保存动画失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Every frame is drawn centred on a transparent canvas as wide as the widest source and as
    /// tall as the tallest. Example: sources 40x30 and 20x50 give a 40x50 canvas, with the first
    /// drawn at (0,10) and the second at (10,0). Starting at 1 keeps the canvas at least 1x1.
    /// </summary>
    private static void SaveAnimatedGif(IList<Bitmap> sources, string path, int intervalMilliseconds)
    {
        int width = 1, height = 1;
        foreach (var source in sources)
        {
            width = Math.Max(width, source.Width);
            height = Math.Max(height, source.Height);
        }
        var frames = new List<Bitmap>();
        try
        {
            foreach (var source in sources)
            {
                var frame = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(frame))
                {
                    graphics.Clear(Color.Transparent);
                    // Integer division: an odd size difference puts the extra pixel on the right
                    // or bottom.
                    graphics.DrawImage(source, (width - source.Width) / 2, (height - source.Height) / 2, source.Width, source.Height);
                }
                frames.Add(frame);
            }
            // GIF delays are in hundredths of a second: 100 ms becomes 10, and 5 ms becomes 0,
            // which is raised to 1.
            int delay = Math.Max(1, intervalMilliseconds / 10);
            // One 4-byte delay per frame, all equal, as GDI+ expects for the frame-delay property
            // (0x5100, type 4 = long array).
            byte[] durations = new byte[frames.Count * 4];
            for (int i = 0; i < frames.Count; i++) Buffer.BlockCopy(BitConverter.GetBytes(delay), 0, durations, i * 4, 4);
            SetGifProperty(frames[0], 0x5100, 4, durations);
            // Loop-count property (0x5101, type 3 = short); a count of 0 makes viewers loop
            // forever.
            SetGifProperty(frames[0], 0x5101, 3, BitConverter.GetBytes((ushort)0));

            ImageCodecInfo? encoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(item => item.FormatID == ImageFormat.Gif.Guid);
            if (encoder == null) throw new InvalidOperationException("系统未找到 GIF 编码器。 ");
            using var parameters = new EncoderParameters(1);
            // GDI+ multi-frame sequence: Save the first frame with MultiFrame, SaveAdd each later
            // frame with FrameDimensionTime, then Flush to close the file. The order is required.
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
            frames[0].Save(path, encoder, parameters);
            for (int i = 1; i < frames.Count; i++)
            {
                parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionTime);
                frames[0].SaveAdd(frames[i], parameters);
            }
            parameters.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
            frames[0].SaveAdd(parameters);
        }
        finally
        {
            // Only the canvases built here are disposed; the source bitmaps passed in are left
            // alone.
            foreach (var frame in frames) frame.Dispose();
        }
    }

    /// <summary>
    /// PropertyItem has no public constructor, so an uninitialized instance is filled in by hand.
    /// Len must equal the byte length of value.
    /// </summary>
    private static void SetGifProperty(Image image, int id, short type, byte[] value)
    {
        var property = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
        property.Id = id;
        property.Type = type;
        property.Len = value.Length;
        property.Value = value;
        image.SetPropertyItem(property);
    }

    /// <summary>
    /// Append inserts at the end; otherwise it inserts at the selected index and shifts later
    /// images right. Example: position 5, count 3 puts empties at 5, 6 and 7, and the old image 5
    /// moves to 8. Selection then moves to the first new image.
    /// </summary>
    private void InsertEmptyImages(bool append)
    {
        if (!RequirePak()) return;
        if (!PromptCount(append ? "尾部添加空图片" : "插入空图片", append ? "请输入增加数量:" : "请输入插入数量:", out int count)) return;
        int position = append ? pak!.Images.Count : SelectedIndex;
        // Can only be negative in insert mode with no selection, since append uses Count.
        if (position < 0)
        {
            MessageBox.Show(this, "请先选择要插入空图片的位置。", "插入空图片", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        BeginOperation(append ? "尾部添加空图片" : "插入空图片", count);
        for (int i = 0; i < count; i++)
        {
            pak!.Images.Insert(position + i, new PakImage());
            ReportOperation(i + 1, count, "正在添加");
        }
        changed = true;
        RefreshThumbnails();
        SelectIndex(position);
        ReportOperationSaving("正在自动保存补丁");
        // If autosave fails, the inserted images stay in memory with changed set; only the
        // completion message is skipped.
        if (!AutoSaveCurrent("空图片添加完成"))
        {
            EndOperation();
            return;
        }
        CompleteOperation((append ? "尾部添加" : "插入") + count + " 张空图片已经完成。 ");
    }

    /// <summary>
    /// The old image is disposed first. It is then either swapped for an empty PakImage, which
    /// keeps all indices, or removed, which shifts later images down by one.
    /// </summary>
    private void DeleteCurrentDirect(bool replaceWithEmpty)
    {
        if (!RequirePak() || SelectedIndex < 0) return;
        int selected = SelectedIndex;
        string actionName = replaceWithEmpty ? "替换为空图片" : "彻底删除";
        if (MessageBox.Show(this, "确定" + actionName + "当前图片 " + selected + " 吗？", "单张删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        BeginOperation(actionName, 1);
        pak!.Images[selected].Dispose();
        if (replaceWithEmpty) pak.Images[selected] = new PakImage();
        else pak.Images.RemoveAt(selected);
        ReportOperation(1, 1, "已处理编号 " + selected);
        changed = true;
        RefreshThumbnails();
        // Selection is clamped after a removal: deleting index 9 of 10 selects 8. An emptied pak
        // gets no selection.
        if (pak.Images.Count > 0) SelectIndex(Math.Min(selected, pak.Images.Count - 1));
        ReportOperationSaving("正在自动保存补丁");
        if (!AutoSaveCurrent(actionName + "完成"))
        {
            EndOperation();
            return;
        }
        CompleteOperation(actionName + "已经完成。 ");
    }

    /// <summary>
    /// Files are sorted case-insensitively and paired in order with the selected indices; the
    /// shorter list sets the count. Example: selection [3,7,9] with files b.png and a.png gives a→3
    /// and b→7, and 9 is untouched. Each replacement keeps the old image's offsets.
    /// </summary>
    private void ReplaceSelectedFromFiles()
    {
        if (!RequirePak()) return;
        IList<int> selected = thumbnails.SelectedIndices;
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "请先选择要批量替换的图片。", "批量替换", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Filter = "图像文件|*.png;*.bmp;*.jpg;*.jpeg;*.gif",
            Multiselect = true,
            Title = "按文件名顺序替换所选图片"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string[] files = dialog.FileNames;
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        if (files.Length != selected.Count)
        {
            if (MessageBox.Show(this, "选择了 " + selected.Count + " 个位置，但选择了 " + files.Length + " 个文件。将按较少数量替换，是否继续？", "批量替换", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        }
        int count = Math.Min(files.Length, selected.Count);
        int replaced = 0;
        BeginOperation("批量替换", Math.Max(1, count));
        try
        {
            for (int offset = 0; offset < count; offset++)
            {
                int index = selected[offset];
                PakImage old = pak!.Images[index];
                // The file is loaded before the old image is disposed, so a file that fails to
                // load leaves that slot's old image in place and jumps to the catch.
                PakImage replacement = LoadPakImage(files[offset], old.OffsetX, old.OffsetY);
                old.Dispose();
                pak.Images[index] = replacement;
                replaced++;
                ReportOperation(replaced, Math.Max(1, count), "正在替换编号 " + index);
            }
            // Keeps an earlier unsaved change flag even when nothing was replaced.
            changed = changed || replaced > 0;
            RefreshThumbnails();
            if (selected.Count > 0) SelectIndex(selected[0]);
            if (replaced > 0)
            {
                ReportOperationSaving("正在自动保存补丁");
                if (!AutoSaveCurrent("批量替换完成"))
                {
                    EndOperation();
                    return;
                }
            }
            CompleteOperation("批量替换已经完成，共 " + replaced + " 张图片。");
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "批量替换图片");
            EndOperation();
            MessageBox.Show(this, ex.Message, "批量替换失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Copies the current selection into playbackSelection so playback keeps its frame set even
    /// while the timer moves the visible selection. The timer interval is playInterval in
    /// milliseconds.
    /// </summary>
    private void StartSelectedAnimation()
    {
        // The same message is shown when no pak is loaded.
        if (!RequirePak() || thumbnails.SelectedIndices.Count < 2)
        {
            MessageBox.Show(this, "请按住鼠标左键拖动，至少选择两张图片。", "播放动画", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        playbackSelection.Clear();
        playbackSelection.AddRange(thumbnails.SelectedIndices);
        autoPlay.Checked = true;
        playTimer.Interval = (int)playInterval.Value;
        playTimer.Enabled = true;
        SetStatus("正在循环播放所选图片动画。");
    }

    private void OnAutoPlayChanged(object? sender, EventArgs e)
    {
        // On enable, an existing snapshot is reused and the current selection is used only when
        // there is none. The timer runs only while a pak is loaded.
        if (autoPlay.Checked)
        {
            if (playbackSelection.Count == 0)
                playbackSelection.AddRange(thumbnails.SelectedIndices);
            playTimer.Enabled = pak is not null;
        }
        else
        {
            playTimer.Enabled = false;
            // Clearing the snapshot makes the next enable read the selection again.
            playbackSelection.Clear();
        }
    }

    private void OnThumbnailSelectionChanged(object? sender, EventArgs e)
    {
        ShowSelection();
        quickJumpStrip.SetSelectedIndex(SelectedIndex);
        // While advancingPlayback is set, selection changes do not stop playback.
        if (!autoPlay.Checked || advancingPlayback) return;
        IList<int> current = thumbnails.SelectedIndices;
        bool same = current.Count == playbackSelection.Count;
        // Order-sensitive, element-by-element comparison: the same indices selected in a different
        // order count as a different set.
        if (same) for (int i = 0; i < current.Count; i++) if (current[i] != playbackSelection[i]) { same = false; break; }
        if (!same)
        {
            autoPlay.Checked = false;
            SetStatus("已选择其他素材，动画播放已停止。");
        }
    }

    /// <summary>
    /// On cancel, returns false with count 0. On OK, count lies in 1..1,000,000 from the spinner's
    /// range.
    /// </summary>
    private bool PromptCount(string caption, string prompt, out int count)
    {
        count = 0;
        using var form = new Form();
        DialogUi.Configure(form, caption, 245, 92);
        NumericUpDown numeric = new() { Minimum = 1, Maximum = 1000000, Value = 1 };
        DialogUi.LabelBefore(form, prompt, 12, 18, numeric, 14, 14);
        DialogUi.Buttons(form, 40, 132, 52, "确定");
        if (form.ShowDialog(this) != DialogResult.OK) return false;
        count = (int)numeric.Value;
        return true;
    }

    private void ReplaceSelectedWithEmpty()
    {
        if (!RequirePak()) return;
        IList<int> selected = thumbnails.SelectedIndices;
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "请先选择要替换的图片。", "空图片替换", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, "确定将所选 " + selected.Count + " 张图片替换为空图片吗？", "空图片替换", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        BeginOperation("空图片替换", selected.Count);
        int replaced = 0;
        // Slots are replaced in place, so the indices stay valid for the whole loop and the
        // selection afterwards.
        foreach (int index in selected)
        {
            pak!.Images[index].Dispose();
            pak.Images[index] = new PakImage();
            replaced++;
            ReportOperation(replaced, selected.Count, "正在替换编号 " + index);
        }
        changed = true;
        RefreshThumbnails();
        // The selection returns to the first selected index, clamped to the last image.
        SelectIndex(Math.Min(selected[0], pak!.Images.Count - 1));
        ReportOperationSaving("正在自动保存补丁");
        if (!AutoSaveCurrent("空图片替换完成"))
        {
            EndOperation();
            return;
        }
        CompleteOperation("空图片替换已经完成，共处理 " + replaced + " 张图片。 ");
    }

    /// <summary>
    /// Reads records into a dictionary keyed by path, ignoring case, so a later line for the same
    /// path overrides an earlier one; a null password is stored as empty. For each registered pak
    /// entry, the first record in dictionary order that PasswordKeyMatches accepts sets its
    /// password. All parsed records are then written to PakPasswordFile.
    /// </summary>
    private void ImportPasswordFile()
    {
        using var dialog = new OpenFileDialog { Filter = "文本文件 (*.txt)|*.txt|所有文件|*.*", Title = "导入 PAK 密码文件" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var records = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = PasswordTextFile.ReadAllLines(dialog.FileName);
            // Progress counts raw lines, including ones TryParseRecord rejects.
            BeginOperation("导入密码文件", Math.Max(1, lines.Length));
            int processed = 0;
            foreach (string rawLine in lines)
            {
                processed++;
                ReportOperation(processed, Math.Max(1, lines.Length), "正在读取第 " + processed + " 行");
                if (PasswordTextFile.TryParseRecord(rawLine, out string path, out string password)) records[path] = password ?? string.Empty;
            }
            int matched = 0;
            foreach (PakFileEntry entry in pakFiles)
            {
                foreach (KeyValuePair<string, string> pair in records)
                {
                    if (!PasswordKeyMatches(pair.Key, entry.Path)) continue;
                    entry.Password = pair.Value;
                    // matched counts pak entries, not records; one record may match several
                    // entries.
                    matched++;
                    break;
                }
            }
            PasswordTextFile.WriteAllLines(PakPasswordFile, records.Select(pair => PasswordTextFile.FormatRecord(pair.Key, pair.Value)));
            CompleteOperation("密码文件导入已经完成，已匹配 " + matched + " 个已登记 PAK。 ");
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "导入 PAK 密码文件");
            EndOperation();
            MessageBox.Show(this, ex.Message, "导入密码失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Writes one record per registered entry that has a path. Only when there are none does it
    /// fall back to the open pak's path and password.
    /// </summary>
    private void ExportPasswordFile()
    {
        var records = new List<string>();
        foreach (PakFileEntry entry in pakFiles)
        {
            if (!string.IsNullOrEmpty(entry.Path)) records.Add(PasswordTextFile.FormatRecord(entry.Path, entry.Password));
        }
        if (records.Count == 0 && pak is not null && !string.IsNullOrEmpty(currentPath)) records.Add(PasswordTextFile.FormatRecord(currentPath, pak.Password));
        if (records.Count == 0)
        {
            MessageBox.Show(this, "没有可导出的密码内容。", "导出密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog { Filter = "文本文件 (*.txt)|*.txt", DefaultExt = "txt", AddExtension = true, FileName = "pak.txt", Title = "导出 PAK 密码文件" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        BeginOperation("导出密码文件", records.Count);
        try
        {
            ReportOperation(0, records.Count, "正在写入密码文件");
            PasswordTextFile.WriteAllLines(dialog.FileName, records);
            ReportOperation(records.Count, records.Count, "已导出");
            CompleteOperation("密码文件导出已经完成：" + dialog.FileName);
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "导出 PAK 密码文件");
            EndOperation();
            MessageBox.Show(this, ex.Message, "导出密码失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// ImageExportFormat.Resolve may change the requested format. BMP and TGA are matched ignoring
    /// case; anything else becomes PNG, written by GmPngWriter when TrySave succeeds and by GDI+
    /// otherwise.
    /// </summary>
    private static void SaveBitmap(Bitmap bitmap, string path, string format)
    {
        format = ImageExportFormat.Resolve(bitmap, format);
        if (string.Equals(format, "BMP", StringComparison.OrdinalIgnoreCase))
            bitmap.Save(path, ImageFormat.Bmp);
        else if (string.Equals(format, "TGA", StringComparison.OrdinalIgnoreCase))
            SaveTga(bitmap, path);
        else if (!GmPngWriter.TrySave(bitmap, path))
            bitmap.Save(path, ImageFormat.Png);
    }

    private static void SaveTga(Bitmap source, string path)
    {
        // Redrawing into a new 32bpp ARGB bitmap gives every source format the same BGRA byte
        // layout for LockBits, and that is the byte order TGA stores.
        using var argb = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(argb)) graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        byte[] header = new byte[18];
        // Uncompressed true-colour TGA header: image type 2, little-endian width at bytes 12–13,
        // height at 14–15, 32 bits per pixel at 16.
        header[2] = 2;
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)argb.Width), 0, header, 12, 2);
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)argb.Height), 0, header, 14, 2);
        header[16] = 32;
        // 40 is 0x28: 8 alpha bits plus the top-left-origin flag (0x20), which matches writing
        // rows top to bottom below.
        header[17] = 40;
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(header, 0, header.Length);
        var rect = new Rectangle(0, 0, argb.Width, argb.Height);
        var data = argb.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte[] row = new byte[argb.Width * 4];
            for (int y = 0; y < argb.Height; y++)
            {
                // Each row starts at Scan0 + y * Stride, and only Width * 4 bytes are copied, so
                // any stride padding is not written.
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                stream.Write(row, 0, row.Length);
            }
        }
        finally
        {
            argb.UnlockBits(data);
        }
    }

    private void EditCoordinates()
    {
        if (!RequirePak()) return;
        int current = SelectedIndex;
        if (current < 0)
        {
            MessageBox.Show(this, "请先选择图片。", "偏移坐标", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        PakImage selected = pak!.Images[current];
        IList<int> selection = thumbnails.SelectedIndices;
        // The dialog gets the image count, the current index and offsets, and the selection size,
        // and returns the range and values.
        using var dialog = new CoordinateDialog(pak.Images.Count, current, selected.OffsetX, selected.OffsetY, selection.Count);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var indices = new List<int>();
        // A multi-selection overrides the dialog's range. Otherwise the range is ordered and
        // clamped: start 12 and end 5 with 10 images give indices 5..9.
        if (selection.Count > 1)
        {
            indices.AddRange(selection);
        }
        else
        {
            int firstIndex = Math.Max(0, Math.Min(dialog.StartIndex, dialog.EndIndex));
            int lastIndex = Math.Min(pak.Images.Count - 1, Math.Max(dialog.StartIndex, dialog.EndIndex));
            for (int i = firstIndex; i <= lastIndex; i++) indices.Add(i);
        }
        BeginOperation("坐标调整", Math.Max(1, indices.Count));
        int changedCount = 0;
        foreach (int index in indices)
        {
            // The same X/Y values and mode apply to every target index.
            ApplyCoordinateAdjustment(pak.Images[index], dialog.XValue, dialog.YValue, dialog.Relative);
            changedCount++;
            ReportOperation(changedCount, Math.Max(1, indices.Count), "正在修改编号 " + index);
        }
        changed = true;
        // Only offsets changed, so the current selection view is updated and thumbnails are not
        // rebuilt.
        ShowSelection();
        ReportOperationSaving("正在自动保存补丁");
        if (!AutoSaveCurrent("坐标调整完成"))
        {
            EndOperation();
            return;
        }
        CompleteOperation("坐标调整已经完成，共处理 " + changedCount + " 张图片。 ");
    }

    /// <summary>
    /// Relative mode adds to the current offsets and absolute mode replaces them. A null target is
    /// ignored. The sum is computed as int, so it cannot wrap before ClampShort.
    /// </summary>
    private static void ApplyCoordinateAdjustment(PakImage? target, short x, short y, bool relative)
    {
        if (target is null) return;
        target.OffsetX = relative ? ClampShort(target.OffsetX + x) : x;
        target.OffsetY = relative ? ClampShort(target.OffsetY + y) : y;
    }

    /// <summary>
    /// Opens a batch dialog over files, handing it LookupPakPassword as a callback. Unlike the
    /// editing commands, it is not gated on a loaded pak.
    /// </summary>
    private void ConvertImages()
    {
        using var dialog = new BatchConvertDialog(LookupPakPassword);
        dialog.ShowDialog(this);
    }

    private void OptimizeImages()
    {
        if (!RequirePak()) return;
        // Applies image optimization to the indices from GetOperationIndices(false).
        OptimizeImageIndices(GetOperationIndices(false));
    }

    private void OptimizePatchFiles()
    {
        using var dialog = new BatchPatchOptimizeDialog(LookupPakPassword);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The dialog's range is ordered and clamped as in EditCoordinates. Images without a bitmap are
    /// skipped and not counted as processed.
    /// </summary>
    private void OptimizeResources()
    {
        if (!RequirePak()) return;
        using var dialog = new ResourceOptimizeDialog(pak!.Images.Count, SelectedIndex);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        int first = Math.Max(0, Math.Min(dialog.StartIndex, dialog.EndIndex));
        int last = Math.Min(pak!.Images.Count - 1, Math.Max(dialog.StartIndex, dialog.EndIndex));
        int processed = 0;
        try
        {
            // The total uses the ordered range, never below 1, so progress stays valid even for an
            // empty range.
            int total = Math.Max(1, last - first + 1);
            BeginOperation("资源优化", total);
            Cursor = Cursors.WaitCursor;
            for (int index = first; index <= last; index++)
            {
                ReportOperation(index - first + 1, total, "正在优化编号 " + index);
                PakImage image = pak.Images[index];
                if (image.Bitmap is null) continue;
                if (dialog.Mode == ResourceOptimizeMode.Scale)
                {
                    // Scale mode: 50% of 101x40 gives Math.Round(50.5) = 50, since the default
                    // rounding goes to even, and 20. Each side is at least 1.
                    float ratio = dialog.ScalePercent / 100f;
                    int width = Math.Max(1, (int)Math.Round(image.Bitmap.Width * ratio));
                    int height = Math.Max(1, (int)Math.Round(image.Bitmap.Height * ratio));
                    var scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(scaled))
                    {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(image.Bitmap, 0, 0, width, height);
                    }
                    image.Bitmap.Dispose();
                    image.Bitmap = scaled;
                    image.Width = (short)width;
                    image.Height = (short)height;
                    if (dialog.AdjustCoordinates)
                    {
                        // With AdjustCoordinates, offsets scale by the same ratio: -15 at 50% is
                        // -7.5, which rounds to -8.
                        image.OffsetX = ClampShort((int)Math.Round(image.OffsetX * ratio));
                        image.OffsetY = ClampShort((int)Math.Round(image.OffsetY * ratio));
                    }
                }
                else
                {
                    // Non-scale modes first remove black pixels, either only those reachable from
                    // the outer edge or all of them.
                    if (dialog.OuterEdgeOnly) RemoveOuterBlackPixels(image.Bitmap); else RemoveBlackPixels(image.Bitmap);
                    if (dialog.Mode == ResourceOptimizeMode.RemoveBlackBorder)
                    {
                        Rectangle bounds = FindVisibleBounds(image.Bitmap);
                        // Cropping is skipped when nothing is visible (empty bounds) or when the
                        // visible area already fills the bitmap.
                        if (!bounds.IsEmpty && bounds != new Rectangle(Point.Empty, image.Bitmap.Size))
                        {
                            var cropped = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                            using (Graphics graphics = Graphics.FromImage(cropped))
                            {
                                // SourceCopy copies alpha exactly instead of blending onto the
                                // transparent new bitmap.
                                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                                graphics.DrawImage(image.Bitmap, new Rectangle(Point.Empty, cropped.Size), bounds, GraphicsUnit.Pixel);
                            }
                            image.Bitmap.Dispose();
                            image.Bitmap = cropped;
                            image.Width = (short)cropped.Width;
                            image.Height = (short)cropped.Height;
                            // Offsets move by the crop origin so the visible content stays where
                            // it was drawn. Example: bounds at (3,5) with offset (-20,-30) give
                            // offset (-17,-25).
                            image.OffsetX = ClampShort(image.OffsetX + bounds.X);
                            image.OffsetY = ClampShort(image.OffsetY + bounds.Y);
                        }
                    }
                }
                // Counts every image that has a bitmap, whether or not its pixels actually
                // changed.
                processed++;
            }
            changed = processed > 0 || changed;
            RefreshThumbnails();
            if (processed > 0)
            {
                ReportOperationSaving("正在自动保存补丁");
                if (!AutoSaveCurrent("资源优化完成"))
                {
                    EndOperation();
                    return;
                }
            }
            CompleteOperation("资源优化已经完成，共处理 " + processed + " 张图片。");
        }
        catch (Exception ex)
        {
            BugLog.Write(ex, "优化单张资源");
            EndOperation();
            MessageBox.Show(this, ex.Message, "资源优化失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The wait cursor is restored on every path, including autosave failure and
            // exceptions.
            Cursor = Cursors.Default;
        }
    }
}

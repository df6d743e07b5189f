/*
 * Imports, deletes and exports the images of the open resource held in `pak`, driven by dialogs
 * and reporting through shared progress routines. Edits change pak.Images in place, set `changed`,
 * refresh the thumbnails and auto-save. Long operations start with BeginOperation and finish with
 * CompleteOperation on success, or with EndOperation after an exception or a failed auto-save.
 * Exports write zero-padded numbered images into a folder named after the resource, plus one "X,Y"
 * text file per image in its Placements subfolder. The importers read coordinates back from that
 * same layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Imports one chosen file as a single image. The selected image's offsets prefill the
    /// coordinate dialog. The dialog's overwrite and insert modes only apply when something is
    /// selected; with no selection the image is appended. Afterwards the new entry is selected and
    /// the resource is auto-saved.
    /// </summary>
    private void AddOneImage()
    {
        if (!RequirePak()) return;
        using var open = new OpenFileDialog { Filter = "图像文件|*.png;*.bmp;*.jpg;*.jpeg;*.gif|所有文件|*.*" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // A value of -1 means nothing is selected, which forces the append branch below.
        var selected = SelectedIndex;
        short x = selected >= 0 ? pak.Images[selected].OffsetX : (short)0;
        short y = selected >= 0 ? pak.Images[selected].OffsetY : (short)0;
        using var dialog = new SingleImportDialog(x, y, selected >= 0);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        BeginOperation("导入图片", 1);
        try
        {
            ReportOperation(0, 1, $"正在读取 {Path.GetFileName(open.FileName)}");
            // Loading happens before any list change, so an unreadable or oversized file reaches
            // the catch with the image list untouched.
            var item = LoadPakImage(open.FileName, dialog.XValue, dialog.YValue);
            int target;
            if (dialog.Mode == ImportMode.Overwrite && selected >= 0)
            {
                // The replaced entry is disposed before it leaves the list.
                pak.Images[selected].Dispose();
                pak.Images[selected] = item;
                target = selected;
            }
            else if (dialog.Mode == ImportMode.Insert && selected >= 0)
            {
                // Insert puts the new image at the selected index and shifts the selected and
                // later images up by one, so the target equals the old selection.
                pak.Images.Insert(selected, item);
                target = selected;
            }
            else
            {
                pak.Images.Add(item);
                target = pak.Images.Count - 1;
            }
            changed = true;
            RefreshThumbnails();
            SelectIndex(target);
            ReportOperationSaving("正在自动保存补丁");
            // If auto-save reports failure, the operation ends without the completion message; the
            // in-memory change and the changed flag remain.
            if (!AutoSaveCurrent("图片导入完成")) { EndOperation(); return; }
            ReportOperation(1, 1, "已导入");
            CompleteOperation("图片导入已经完成。 ");
        }
        catch (Exception exception)
        {
            BugLog.Write(exception, "导入单张图片");
            EndOperation();
            MessageBox.Show(this, exception.Message, "图片导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Entry point for batch import. The dialog gets the current image count, and all the work
    /// happens in RunBatchImport.
    /// </summary>
    private void AddImages()
    {
        if (!RequirePak()) return;
        using var dialog = new BatchImportDialog(pak.Images.Count);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        RunBatchImport(dialog);
    }

    /// <summary>
    /// Builds a PakImage with the given offsets from an image file. A file recognised as the
    /// empty-slot placeholder yields an entry that has offsets only, with no bitmap and no size.
    /// </summary>
    private static Jalvelin.Pak.PakImage LoadPakImage(string path, short x, short y)
    {
        // The returned image gets its own copy made with new Bitmap(source). The bitmap loaded
        // from the file is disposed on return, so the file is not held open.
        using var source = new Bitmap(path);
        // PAK 以 int16 存储宽高，超过 32767 的图像在加载阶段直接拒绝，
        // 调用方会把 InvalidDataException 当作"某张图片无效"处理。
        if (source.Width > short.MaxValue || source.Height > short.MaxValue)
            throw new InvalidDataException("图像尺寸超过 PAK 限制。 ");
        if (IsGmEmptySlotPlaceholder(path, source))
        {
            return new Jalvelin.Pak.PakImage { OffsetX = x, OffsetY = y };
        }
        return new Jalvelin.Pak.PakImage
        {
            Bitmap = new Bitmap(source),
            Width = (short)source.Width, Height = (short)source.Height,
            OffsetX = x, OffsetY = y
        };
    }

    /// <summary>
    /// Recognises one exact file: a 58-byte BMP whose 14-byte file header and 40-byte info header
    /// describe a 1x1, one-plane, 32-bit image, followed by one pixel whose four bytes are all 255.
    /// Any other file, including any other 1x1 image, counts as a real image.
    /// </summary>
    private static bool IsGmEmptySlotPlaceholder(string path, Bitmap source)
    {
        // The cheap checks on the decoded bitmap and on the extension run first, so the file is
        // read a second time only for 1x1 .bmp files.
        if (source.Width != 1 || source.Height != 1 || !string.Equals(Path.GetExtension(path), ".bmp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var bytes = File.ReadAllBytes(path);
            // Offsets 10, 14, 18, 22, 26 and 28 hold the pixel-data offset, info-header size,
            // width, height, plane count and bit count of the standard BMP header. A length of 54
            // + 4 = 58 means exactly one 32-bit pixel and nothing after it.
            return bytes.Length == 58
                && bytes[0] == (byte)'B' && bytes[1] == (byte)'M'
                && BitConverter.ToInt32(bytes, 10) == 54
                && BitConverter.ToInt32(bytes, 14) == 40
                && BitConverter.ToInt32(bytes, 18) == 1
                && BitConverter.ToInt32(bytes, 22) == 1
                && BitConverter.ToUInt16(bytes, 26) == 1
                && BitConverter.ToUInt16(bytes, 28) == 32
                && bytes[54] == 255 && bytes[55] == 255 && bytes[56] == 255 && bytes[57] == 255;
        }
        catch
        {
            // A read failure here makes the file count as a normal image instead of failing the
            // import.
            return false;
        }
    }

    /// <summary>
    /// Runs a batch import by content type. EmptyImages places blank entries over an index range.
    /// Coordinates only updates the offsets of existing images from text files. Any other content
    /// loads image files from a folder. `processed` counts applied items in every branch and
    /// decides whether to auto-save, including after an exception.
    /// </summary>
    private void RunBatchImport(BatchImportDialog dialog)
    {
        int processed = 0;
        try
        {
            if (dialog.Content == BatchContent.EmptyImages)
            {
                // Normalises the range so the dialog's start and end may come in either order, and
                // clamps negatives to 0. Example: start 7 and end 3 give start 3, end 7 and total
                // 5.
                int start = Math.Max(0, Math.Min(dialog.StartIndex, dialog.EndIndex));
                int end = Math.Max(start, Math.Max(dialog.StartIndex, dialog.EndIndex));
                int total = end - start + 1;
                BeginOperation("批量导入", total);
                for (int index = start; index <= end; index++)
                {
                    // Each fresh empty entry goes through the same mode logic as file images, so
                    // overwrite mode can also grow the list up to the end of the range.
                    ApplyBatchItem(new Jalvelin.Pak.PakImage(), index, dialog.Mode);
                    processed++;
                    ReportOperation(processed, total, "正在导入空图片");
                }
            }
            else
            {
                if (string.IsNullOrEmpty(dialog.FolderPath) || !Directory.Exists(dialog.FolderPath))
                    throw new DirectoryNotFoundException("请选择有效的图片文件夹。 ");
                // "*.*" lists every file; files that are neither images nor coordinate files are
                // filtered out later in the loop.
                var files = Directory.GetFiles(dialog.FolderPath, "*.*", dialog.IncludeSubfolders
                    ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                // A recursive search already covers a Placements subfolder, so it is added
                // explicitly only for a top-level coordinate import.
                if (!dialog.IncludeSubfolders && dialog.Content == BatchContent.Coordinates)
                {
                    var placements = Path.Combine(dialog.FolderPath, "Placements");
                    if (Directory.Exists(placements)) files = files.Concat(Directory.GetFiles(placements, "*.*", SearchOption.TopDirectoryOnly)).ToArray();
                }
                // The sort fixes the order in which files without a numeric name use up fallback
                // indices. It is ordinal text order, so "10.png" sorts before "2.png".
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                // Uses the same extension tests as the loop, so the progress total matches the
                // files that are reported.
                int total = files.Count(path => dialog.Content == BatchContent.Coordinates
                    ? string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(path), ".xy", StringComparison.OrdinalIgnoreCase)
                    : IsImageFile(path));
                // Math.Max(1, ...) keeps the progress total nonzero when the folder holds no
                // matching files.
                BeginOperation("批量导入", Math.Max(1, total));
                // Fallback index for image files whose names carry no number. It starts at the
                // dialog's start index and advances after each imported image.
                int fallback = Math.Max(0, dialog.StartIndex);
                int processedFiles = 0;
                short sameX = 0, sameY = 0;
                // The shared coordinates are parsed once, before any file is touched, so a
                // malformed "X,Y" entry aborts with nothing imported.
                if (dialog.CoordinateMode == CoordinateSource.SameCoordinates && !TryParseCoordinates(dialog.CoordinateText, out sameX, out sameY))
                    throw new InvalidDataException("相同坐标格式应为 X,Y。 ");
                foreach (var file in files)
                {
                    bool image = IsImageFile(file);
                    bool coordinate = string.Equals(Path.GetExtension(file), ".txt", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(file), ".xy", StringComparison.OrdinalIgnoreCase);
                    if (dialog.Content == BatchContent.Coordinates)
                    {
                        if (!coordinate) continue;
                        processedFiles++;
                        ReportOperation(processedFiles, Math.Max(1, total), $"正在导入 {Path.GetFileName(file)}");
                        // A coordinate file applies only when its name gives the index of an
                        // existing image inside the dialog range and its text parses. Otherwise it
                        // is skipped silently but still counted in the progress. Example:
                        // "0012.txt" containing "5,-3" sets image 12 to (5,-3) when 12 is in
                        // range.
                        if (TryFileIndex(file, out int coordinateIndex) && coordinateIndex >= 0 && coordinateIndex < pak.Images.Count
                            && coordinateIndex >= Math.Min(dialog.StartIndex, dialog.EndIndex)
                            && coordinateIndex <= Math.Max(dialog.StartIndex, dialog.EndIndex)
                            && TryParseCoordinates(File.ReadAllText(file), out short coordinateX, out short coordinateY))
                        {
                            pak.Images[coordinateIndex].OffsetX = coordinateX;
                            pak.Images[coordinateIndex].OffsetY = coordinateY;
                            processed++;
                        }
                        continue;
                    }
                    if (!image) continue;
                    processedFiles++;
                    ReportOperation(processedFiles, Math.Max(1, total), $"正在导入 {Path.GetFileName(file)}");
                    // A numbered name such as "hero_0007.png" targets index 7; other names take
                    // the fallback.
                    if (!TryFileIndex(file, out int target)) target = fallback;
                    // AppendToEnd ignores both the file's number and the range, and always adds
                    // after the last image.
                    int targetIndex = dialog.Mode == BatchImportMode.AppendToEnd ? pak.Images.Count : target;
                    // In the other modes, targets outside the dialog range are skipped, and such
                    // files do not advance the fallback.
                    if (dialog.Mode != BatchImportMode.AppendToEnd
                        && (targetIndex < Math.Min(dialog.StartIndex, dialog.EndIndex) || targetIndex > Math.Max(dialog.StartIndex, dialog.EndIndex)))
                        continue;
                    // Images imported without coordinate content get offsets 0,0.
                    short itemX = 0, itemY = 0;
                    if (dialog.Content == BatchContent.ImagesAndCoordinates)
                    {
                        if (dialog.CoordinateMode == CoordinateSource.SameCoordinates) { itemX = sameX; itemY = sameY; }
                        else ReadSidecarCoordinates(file, out itemX, out itemY);
                    }
                    var item = LoadPakImage(file, itemX, itemY);
                    // The dialog's compression choice is recorded on each imported image.
                    item.CompressOnSave = dialog.CompressImages;
                    ApplyBatchItem(item, targetIndex, dialog.Mode);
                    processed++;
                    // The fallback advances after every imported image, even when the file
                    // supplied its own number. Example: range 0 to 9, start 0, and the sorted
                    // files "5.png", "a.png", "b.png" give targets 5, 1 and 2.
                    fallback++;
                }
            }
            // Keeps an earlier unsaved change flagged even when this import applied nothing.
            changed = processed > 0 || changed;
            RefreshThumbnails();
            // Auto-save runs only when something was imported or updated. A batch that applied
            // nothing just refreshes the thumbnails and reports 0.
            if (processed > 0)
            {
                ReportOperationSaving("正在自动保存补丁");
                if (!AutoSaveCurrent("批量导入完成")) { EndOperation(); return; }
            }
            CompleteOperation($"批量导入已经完成，共处理 {processed} 项（{(dialog.CompressImages ? "压缩" : "不压缩")}选项）。 ");
        }
        catch (Exception exception)
        {
            // Items applied before the exception stay in the list; nothing is rolled back.
            BugLog.Write(exception, "批量导入图片");
            EndOperation();
            // 出错前已导入的图片已经在补丁中：与正常完成时一样标记改动、刷新并自动保存。
            if (processed > 0) { changed = true; RefreshThumbnails(); AutoSaveCurrent("批量导入部分完成"); }
            MessageBox.Show(this, exception.Message, "批量导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Places one batch item according to the mode. AppendToEnd adds it at the end, InsertByNumber
    /// inserts it at the index, and any other mode overwrites the index.
    /// </summary>
    private void ApplyBatchItem(Jalvelin.Pak.PakImage item, int target, BatchImportMode mode)
    {
        if (mode == BatchImportMode.AppendToEnd)
        {
            pak.Images.Add(item);
            return;
        }
        // Negative targets clamp to 0. InsertByNumber turns a target past the end into an append.
        // Overwrite first pads the list with new empty images until the target exists. Example:
        // with 3 images and target 5, three empty entries are added (indices 3 to 5), and index 5
        // is then replaced.
        target = Math.Max(0, target);
        if (mode == BatchImportMode.InsertByNumber)
        {
            pak.Images.Insert(Math.Min(target, pak.Images.Count), item);
            return;
        }
        while (pak.Images.Count <= target) pak.Images.Add(new Jalvelin.Pak.PakImage());
        // The replaced entry is disposed before it leaves the list, whether it was a real image or
        // padding.
        pak.Images[target].Dispose();
        pak.Images[target] = item;
    }

    /// <summary>
    /// Lower-casing makes ".PNG" and ".png" match. The accepted set is the same as the image filter
    /// of the single-import dialog.
    /// </summary>
    private static bool IsImageFile(string path)
    {
        string value = Path.GetExtension(path).ToLowerInvariant();
        return value is ".png" or ".bmp" or ".jpg" or ".jpeg" or ".gif";
    }

    /// <summary>
    /// Gets the index encoded in a file name: the whole stem if it parses as an int, otherwise its
    /// trailing run of digits. Examples: "42" gives 42, "hero_007" gives 7, and "icon" fails.
    /// </summary>
    private static bool TryFileIndex(string path, out int index)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        // int.TryParse also accepts a leading sign, so "-3" yields -3; callers check the range.
        if (int.TryParse(stem, out index)) return true;
        int end = stem.Length - 1;
        while (end >= 0 && char.IsDigit(stem[end])) end--;
        // end < stem.Length - 1 means at least one trailing digit was found. A digit run too long
        // for an int fails to parse and returns false.
        return end < stem.Length - 1 && int.TryParse(stem[(end + 1)..], out index);
    }

    /// <summary>
    /// Reads an image's coordinates from a companion file, or leaves 0,0 when none exists. The
    /// lookup order is Placements\stem.txt, Placements\stem.xy, then stem.txt and stem.xy beside
    /// the image. Only the first file that exists is read, and its parse result is not checked.
    /// </summary>
    private static void ReadSidecarCoordinates(string imagePath, out short x, out short y)
    {
        x = y = 0;
        var txt = Path.ChangeExtension(imagePath, ".txt");
        var xy = Path.ChangeExtension(imagePath, ".xy");
        string directory = Path.GetDirectoryName(imagePath) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(imagePath);
        // The Placements folder under the image's own folder is where the exporters in this class
        // write coordinates.
        var placementsTxt = Path.Combine(directory, "Placements", stem + ".txt");
        var placementsXy = Path.Combine(directory, "Placements", stem + ".xy");
        string? source = File.Exists(placementsTxt) ? placementsTxt : File.Exists(placementsXy) ? placementsXy : File.Exists(txt) ? txt : File.Exists(xy) ? xy : null;
        if (source != null) TryParseCoordinates(File.ReadAllText(source), out x, out y);
    }

    /// <summary>
    /// Chooses the export folder for a resource: a subfolder of the selected root named after the
    /// resource file's stem, unless the root already has that name. Example: root "D:\out" with
    /// "hero.pak" gives "D:\out\hero"; root "D:\out\Hero" is used as it is, because the comparison
    /// ignores case.
    /// </summary>
    private static string GetResourceExportFolder(string selectedRoot, string resourcePath)
    {
        string root = Path.GetFullPath(selectedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // 驱动器根目录（如 "E:\"）修剪后会变成 "E:"，而 "E:" 表示该驱动器上的
        // 当前路径。此处把尾部恢复成带分隔符的形式。
        if (root.EndsWith(":", StringComparison.Ordinal)) root += Path.DirectorySeparatorChar;
        // An empty stem, such as for a path ending in ".pak", falls back to a fixed default folder
        // name.
        string name = Path.GetFileNameWithoutExtension(resourcePath);
        if (string.IsNullOrWhiteSpace(name)) name = "资源文件";
        return string.Equals(new DirectoryInfo(root).Name, name, StringComparison.OrdinalIgnoreCase)
            ? root : Path.Combine(root, name);
    }

    /// <summary>
    /// Creates the Placements subfolder if needed and returns it; it holds one "X,Y" text file per
    /// exported image.
    /// </summary>
    private static string CreatePlacementsFolder(string resourceFolder)
    {
        string folder = Path.Combine(resourceFolder, "Placements");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Parses coordinate text. Commas, semicolons and whitespace all act as separators, empty
    /// pieces are dropped, and anything after the second number is ignored. Example: " 12 ; -7\r\n"
    /// gives 12 and -7; "40000,0" fails because 40000 does not fit in a short.
    /// </summary>
    private static bool TryParseCoordinates(string value, out short x, out short y)
    {
        x = y = 0;
        if (string.IsNullOrEmpty(value)) return false;
        var parts = value.Trim().Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // y is parsed only after x succeeds, so when y fails, x can keep its parsed value while
        // the method returns false.
        return parts.Length >= 2 && short.TryParse(parts[0], out x) && short.TryParse(parts[1], out y);
    }

    private int SelectedIndex => thumbnails.SelectedIndex;

    /// <summary>
    /// Width of the zero-padded file number used by the exports here; it is 6 when the setting
    /// control does not exist. Example: index 42 with 6 digits becomes "000042".
    /// </summary>
    private int ExportDigits => settingExportDigits == null ? 6 : (int)settingExportDigits.Value;

    /// <summary>
    /// Deletes or blanks images. With more than one thumbnail selected, the selection is used and
    /// the dialog's range is ignored; otherwise the dialog's clamped range is used. Remove shrinks
    /// the list, while the other mode swaps in empty images so later indices stay where they are.
    /// </summary>
    private void DeleteImage()
    {
        if (!RequirePak() || pak.Images.Count == 0) return;
        int selected = SelectedIndex;
        var selectedIndices = thumbnails.SelectedIndices;
        using var dialog = new DeleteRangeDialog(pak.Images.Count, selected, selectedIndices.Count);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        int start = Math.Max(0, Math.Min(dialog.StartIndex, dialog.EndIndex));
        // End clamps to the last image, so a range past the end affects only existing images; an
        // empty clamped range does nothing.
        int end = Math.Min(pak.Images.Count - 1, Math.Max(dialog.StartIndex, dialog.EndIndex));
        if (start > end) return;
        bool multi = selectedIndices.Count > 1;
        string range = multi ? $"当前选择的 {selectedIndices.Count} 张图片" : $"编号 {start} 到 {end} 的图片";
        if (MessageBox.Show(this, $"确定处理{range}吗？", "删除图片",
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        int total = multi ? selectedIndices.Count : end - start + 1;
        int done = 0;
        BeginOperation("删除图片", total);
        if (multi)
        {
            // Copied and sorted ascending so that removal can run from the highest index down.
            var indices = new List<int>(selectedIndices);
            indices.Sort();
            if (dialog.Mode == DeleteMode.Remove)
            {
                // Removing from the back keeps the lower indices still to be removed valid.
                // Example: selection 2 and 5 removes 5 and then 2, which are the original entries.
                for (int i = indices.Count - 1; i >= 0; i--)
                {
                    int index = indices[i]; pak.Images[index].Dispose(); pak.Images.RemoveAt(index); done++;
                    ReportOperation(done, total, $"正在删除编号 {index}");
                }
            }
            else foreach (int index in indices) { pak.Images[index].Dispose(); pak.Images[index] = new Jalvelin.Pak.PakImage(); done++; ReportOperation(done, total, $"正在置空编号 {index}"); }
            // After a multi-selection operation, the selection moves to the lowest processed
            // index.
            start = indices[0];
        }
        // The range branches below run only when no multi-selection was handled above, so each
        // entry is processed once.
        if (dialog.Mode == DeleteMode.Remove)
        {
            if (!multi)
                for (int index = end; index >= start; index--) { pak.Images[index].Dispose(); pak.Images.RemoveAt(index); done++; ReportOperation(done, total, $"正在删除编号 {index}"); }
        }
        else if (!multi)
            for (int index = start; index <= end; index++) { pak.Images[index].Dispose(); pak.Images[index] = new Jalvelin.Pak.PakImage(); done++; ReportOperation(done, total, $"正在置空编号 {index}"); }
        changed = true;
        RefreshThumbnails();
        // Clamped because a removal can leave fewer images than start.
        if (pak.Images.Count > 0) SelectIndex(Math.Min(start, pak.Images.Count - 1));
        ReportOperationSaving("正在自动保存补丁");
        if (!AutoSaveCurrent("删除操作完成")) { EndOperation(); return; }
        CompleteOperation($"删除操作已经完成，共处理 {done} 张图片。 ");
    }

    /// <summary>
    /// Exports the selected image in the format given by the save dialog's extension, and writes
    /// its offsets to Placements\stem.txt.
    /// </summary>
    private void ExportImage()
    {
        if (!RequirePak()) return;
        int index = SelectedIndex;
        // Entries without a bitmap, such as blank slots, cannot be exported one at a time.
        if (index < 0 || pak.Images[index].GetBitmapForRead() == null)
        {
            MessageBox.Show(this, "请先选择一张可导出的图片。", "图片导出", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var save = new SaveFileDialog();
        save.Filter = "PNG 图像 (*.png)|*.png|BMP 图像 (*.bmp)|*.bmp|TGA 图像 (*.tga)|*.tga";
        save.DefaultExt = "png";
        save.FileName = index.ToString("D" + ExportDigits) + ".png";
        if (save.ShowDialog(this) != DialogResult.OK) return;
        BeginOperation("导出图片", 1);
        try
        {
            // The chosen file name only supplies its folder and extension. Example: saving as
            // "D:\out\x.bmp" for index 3 of "hero.pak" writes "D:\out\hero\000003.bmp" and
            // "D:\out\hero\Placements\000003.txt".
            string parent = GetResourceExportFolder(Path.GetDirectoryName(save.FileName)!, currentPath!);
            Directory.CreateDirectory(parent);
            string stem = index.ToString("D" + ExportDigits);
            // The format name passed to SaveBitmap is the extension in upper case, so "png"
            // becomes "PNG".
            string format = Path.GetExtension(save.FileName).TrimStart('.').ToLowerInvariant();
            string path = Path.Combine(parent, $"{stem}.{format}");
            ReportOperation(0, 1, $"正在导出编号 {index}");
            SaveBitmap(pak.Images[index].GetBitmapForRead()!, path, format.ToUpperInvariant());
            File.WriteAllText(Path.Combine(CreatePlacementsFolder(parent), stem + ".txt"),
                pak.Images[index].OffsetX + "," + pak.Images[index].OffsetY);
            ReportOperation(1, 1, "已导出");
            CompleteOperation($"图片导出已经完成，文件位于 {parent}，坐标位于 Placements。 ");
        }
        catch (Exception exception)
        {
            BugLog.Write(exception, "导出单张图片");
            EndOperation();
            MessageBox.Show(this, exception.Message, "图片导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens the batch export dialog, optionally after a tip. The dialog is handed
    /// ExportBatchImages as its export action. The message that method leaves in
    /// batchExportCompletionMessage is shown only when the dialog closes with OK.
    /// </summary>
    private void ExportAll()
    {
        if (!RequirePak()) return;
        if (showBatchExportSelectionTip)
        {
            using var tip = new BatchExportSelectionTipDialog();
            var tipResult = tip.ShowDialog(this);
            // 只要勾选永久不提示，本机设置就持久保存，并继续进入批量导出。
            if (tip.PermanentlyDismissed)
            {
                showBatchExportSelectionTip = false;
                SavePersonalSettings();
            }
            else if (tipResult != DialogResult.OK) return;
        }

        using var dialog = new BatchExportDialog(pak.Images.Count);
        // Cleared first so that a message from an earlier run is never shown for this one.
        batchExportCompletionMessage = null;
        dialog.ExportAction = ExportBatchImages;
        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(batchExportCompletionMessage))
            CompleteOperation(batchExportCompletionMessage);
    }

    /// <summary>
    /// Runs the batch export for the dialog and returns whether it succeeded. Indices come from the
    /// thumbnail selection when more than one item is selected, otherwise from the dialog's clamped
    /// range. Empty entries are either skipped or written as a 1x1 transparent placeholder,
    /// depending on FilterEmptyImages.
    /// </summary>
    private bool ExportBatchImages(BatchExportDialog dialog)
    {
        try
        {
            string output = GetResourceExportFolder(dialog.FolderPath, currentPath!);
            Directory.CreateDirectory(output);
            string placementsFolder = CreatePlacementsFolder(output);
            int start = Math.Max(0, Math.Min(dialog.StartIndex, dialog.EndIndex));
            int end = Math.Min(pak.Images.Count - 1, Math.Max(dialog.StartIndex, dialog.EndIndex));
            var selected = thumbnails.SelectedIndices;
            var indices = new List<int>();
            if (selected.Count > 1) indices.AddRange(selected);
            else for (int index = start; index <= end; index++) indices.Add(index);
            int done = 0;
            int skippedEmpty = 0;
            // At least 1, so an empty range still reports a valid progress total.
            int total = Math.Max(1, indices.Count);
            BeginOperation("批量导出", total);
            dialog.ReportProgress(0, total);
            for (int item = 0; item < indices.Count; item++)
            {
                int index = indices[item];
                var image = pak.Images[index];
                bool ownsBitmap;
                // ownsBitmap says whether this loop must dispose the returned bitmap. The finally
                // below does so even on continue or on an exception.
                var bitmap = image.LoadBitmapForTransientRead(out ownsBitmap);
                ReportOperation(item + 1, total, $"正在导出编号 {index}");
                dialog.ReportProgress(item + 1, total);
                try
                {
                    if (bitmap == null)
                    {
                        // An empty entry is counted even when a placeholder is then written; the
                        // count is only reported when filtering is on.
                        skippedEmpty++;
                        if (dialog.FilterEmptyImages) continue;
                        // A placeholder keeps the numbered sequence, and its Placements file,
                        // complete for entries that have no image.
                        using var placeholder = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        placeholder.SetPixel(0, 0, Color.Transparent);
                        SaveBatchExportImage(placeholder, image, index, output, placementsFolder, dialog.Format);
                        done++;
                        continue;
                    }
                    SaveBatchExportImage(bitmap, image, index, output, placementsFolder, dialog.Format);
                    done++;
                }
                finally
                {
                    if (ownsBitmap && bitmap != null) bitmap.Dispose();
                }
            }
            string skippedMessage = dialog.FilterEmptyImages && skippedEmpty > 0
                ? $"，已过滤空图片 {skippedEmpty} 张"
                : string.Empty;
            batchExportCompletionMessage = $"批量导出已经完成，共 {done} 张图片{skippedMessage}；坐标已保存到 {placementsFolder}。 ";
            return true;
        }
        catch (Exception exception)
        {
            BugLog.Write(exception, "批量导出图片");
            EndOperation();
            // The error box is owned by the export dialog, which is still open.
            MessageBox.Show(dialog, exception.Message, "批量导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Writes one image and its coordinate file under the same zero-padded stem. The requested
    /// format is resolved against the bitmap first, so the extension matches the format actually
    /// written.
    /// </summary>
    private void SaveBatchExportImage(Bitmap bitmap, Jalvelin.Pak.PakImage image, int index, string resourceFolder, string placementsFolder, string requestedFormat)
    {
        string format = ImageExportFormat.Resolve(bitmap, requestedFormat);
        string extension = format.ToLowerInvariant();
        string stem = index.ToString("D" + ExportDigits);
        SaveBitmap(bitmap, Path.Combine(resourceFolder, stem + "." + extension), format);
        File.WriteAllText(Path.Combine(placementsFolder, stem + ".txt"),
            image.OffsetX + "," + image.OffsetY);
    }

    /// <summary>
    /// Exports whole resources, each into its own folder under the output folder. The open resource
    /// is reused; any other path is opened according to its extension and disposed after its
    /// export. A cancelled password prompt skips that resource.
    /// </summary>
    private void OneClickExport()
    {
        if (!RequirePak()) return;
        using var dialog = new OneClickExportDialog(currentPath);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Directory.CreateDirectory(dialog.OutputFolder);
            int exported = 0;
            string[] paks = dialog.ResourcePaths;
            // With no paths chosen, the open resource is exported. With neither, the loop does
            // nothing and the count is 0.
            if (paks.Length == 0 && !string.IsNullOrEmpty(currentPath)) paks = new[] { currentPath };
            BeginOperation("一键导出", Math.Max(1, paks.Length));
            int pakIndex = 0;
            foreach (string pakPath in paks)
            {
                Etmir2Pak? sourcePak = null;
                // The open resource is matched by path, ignoring case, so this loop never disposes
                // it.
                bool disposeSource = !string.Equals(pakPath, currentPath, StringComparison.OrdinalIgnoreCase);
                try
                {
                    if (!disposeSource) sourcePak = pak;
                    else
                    {
                        string extension = Path.GetExtension(pakPath).ToLowerInvariant();
                        // .wil and .wzl files are opened without a password; every other extension
                        // goes through the password step.
                        if (extension == ".wil") sourcePak = LegacyWil.Open(pakPath);
                        else if (extension == ".wzl") sourcePak = LegacyWzl.Open(pakPath);
                        else
                        {
                            string? password = LookupPakPassword(pakPath);
                            bool passwordFromPrompt = false;
                            if (password == null)
                            {
                                using var passwordDialog = new PasswordDialog("请输入 " + Path.GetFileName(pakPath) + " 的密码",
                                    extension == ".jpk" ? JpkArchive.SuggestedPassword : extension == ".pdb" ? HgePdb.SuggestedPassword : extension == ".rom" ? GohRom.SuggestedPassword : Etmir2Pak.SuggestedPassword(pakPath));
                                // continue leaves the try, so the finally runs with sourcePak
                                // still null, and this resource is skipped without advancing
                                // pakIndex.
                                if (passwordDialog.ShowDialog(this) != DialogResult.OK) continue;
                                password = passwordDialog.Password;
                                passwordFromPrompt = true;
                            }
                            sourcePak = extension == ".jpk" ? JpkArchive.Open(pakPath, password) : extension == ".pdb" ? HgePdb.Open(pakPath, password) : extension == ".rom" ? GohRom.Open(pakPath, password) : Etmir2Pak.Open(pakPath, password);
                            // A typed password is stored in the password library, while a
                            // looked-up one is only remembered for the session. Either is stored
                            // only after Open returns.
                            if (passwordFromPrompt)
                            {
                                SavePakPasswordToLibrary(pakPath, password);
                            }
                            else
                            {
                                RememberPakPasswordForSession(pakPath, password);
                            }
                        }
                    }
                    // Each resource gets its own folder, so resources with different file names do
                    // not overwrite each other's numbered files.
                    string parent = GetResourceExportFolder(dialog.OutputFolder, pakPath);
                    Directory.CreateDirectory(parent);
                    string placementsFolder = CreatePlacementsFolder(parent);
                    for (int index = 0; index < sourcePak!.Images.Count; index++)
                    {
                        ReportOperation(pakIndex, Math.Max(1, paks.Length), $"正在导出 {Path.GetFileName(pakPath)} 第 {index + 1}/{sourcePak.Images.Count} 项");
                        var image = sourcePak.Images[index];
                        bool ownsBitmap;
                        var bitmap = image.LoadBitmapForTransientRead(out ownsBitmap);
                        try
                        {
                            // Empty entries are skipped here with no placeholder or coordinate
                            // file, unlike in the batch export.
                            if (bitmap == null) continue;
                            string stem = index.ToString("D" + ExportDigits);
                            string format = ImageExportFormat.Resolve(bitmap, dialog.ExportFormat);
                            string extension = format.ToLowerInvariant();
                            SaveBitmap(bitmap, Path.Combine(parent, $"{stem}.{extension}"), format);
                            File.WriteAllText(Path.Combine(placementsFolder, stem + ".txt"),
                                image.OffsetX + "," + image.OffsetY);
                            exported++;
                        }
                        finally { if (ownsBitmap && bitmap != null) bitmap.Dispose(); }
                    }
                    // pakIndex drives the progress per resource, not per image.
                    pakIndex++;
                    ReportOperation(pakIndex, Math.Max(1, paks.Length), $"已完成 {Path.GetFileName(pakPath)}");
                }
                finally { if (disposeSource && sourcePak != null) sourcePak.Dispose(); }
            }
            CompleteOperation($"一键导出已经完成，共 {exported} 张图片；各补丁坐标位于 Placements 子目录。 ");
        }
        catch (Exception exception)
        {
            BugLog.Write(exception, "一键导出资源");
            EndOperation();
            MessageBox.Show(this, exception.Message, "一键导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the indices an operation should act on. The selection is returned when more than one
    /// item is selected, or when any is selected and requireMultipleSelection is true. Otherwise it
    /// returns every image index, or an empty list when no resource is open.
    /// </summary>
    private IList<int> GetOperationIndices(bool requireMultipleSelection)
    {
        var selected = thumbnails.SelectedIndices;
        if (selected.Count > 1 || (requireMultipleSelection && selected.Count > 0)) return selected;
        var all = new List<int>();
        if (pak != null) for (int index = 0; index < pak.Images.Count; index++) all.Add(index);
        return all;
    }

}

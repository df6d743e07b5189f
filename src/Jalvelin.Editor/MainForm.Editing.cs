/*
 * Image-editing, archive-composition, password and navigation commands of the main editor window,
 * all working on the open archive `pak` and the thumbnail selection. Batch edits (crop-optimize,
 * flip, offset changes) change PakImage entries in place, set `changed`, refresh the view and then
 * call AutoSaveCurrent, with BeginOperation/ReportOperation followed by CompleteOperation or
 * EndOperation around the work. Composition opens several archives, layers each image number from
 * every source by its offsets, and saves the result as a new archive. Password commands keep the
 * per-file passwords in `pakFiles` in step with the password library. The selection helpers keep
 * the preview, the coordinate boxes and the status texts matched to SelectedIndex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Built once when the type initializes, so the build date from ResolveBuildDate is read a
        /// single time per run.
        /// </summary>
        private static readonly string WindowCaption = "JalveLin 资源编辑器(Wil, Wis, Wzl, Pak, Jpk, Pdb/HGE, Rom/GOH, GEE/V8/翎风, LZ/LEG3.0, KSF/361/APPLE, VVGAME) [" + ResolveBuildDate() + "]";
        /// <summary>
        /// Fixed display order of category names; ClassifyPak returns some of these same strings,
        /// as UpdateQuickJumpStrip compares its result against them.
        /// </summary>
        private static readonly string[] ResourceCategoryOrder = {"界面(UI)","游戏道具(Items)","NPC","怪物(Mon)","人物外观(Hum)","武器外观(Weapon)","自定义地砖(Objects)","大号地砖(Tiles)","小号地砖(SmTiles)","小地图(Mmap)","技能(Magic)","技能图标(MagIcon)","头盔发型(Hair)","坐骑(Horse)"};
        /// <summary>
        /// One archive file in a source list, with the password last known for it and flags
        /// recording how opening it went.
        /// </summary>
        private sealed class PakFileEntry {
            public string Path;
            public string Password;
            public bool PasswordFromPrompt;
            public bool PasswordRejected;
            public bool OpenFailed;
            /// <summary>
            /// Shows only the file name, not the full path, wherever the entry is displayed as
            /// text.
            /// </summary>
            public override string ToString() { return System.IO.Path.GetFileName(Path); }
        }
        private sealed class SourceGroup {
            public string Name;
            public string RootFolder;
            public bool IsFolder;
            /// <summary>
            /// -1 stands for no remembered active entry.
            /// </summary>
            public int LastActiveIndex = -1;
            public readonly List<PakFileEntry> Entries = new List<PakFileEntry>();
        }
        private sealed class CategoryEntry {
            public string Name;
            public readonly List<int> PakIndices = new List<int>();
            /// <summary>
            /// The category name is the display text; PakIndices holds the integer indices grouped
            /// under it.
            /// </summary>
            public override string ToString() { return Name; }
        }
        /// <summary>
        /// Makes every near-black pixel fully transparent by zeroing its alpha, anywhere in the
        /// image. Locking as 32bppArgb gives 4 bytes per pixel, and each row is copied through a
        /// Width*4 buffer because Stride may be wider than the pixel data.
        /// </summary>
        private static void RemoveBlackPixels(Bitmap source) {
            var rect = new Rectangle(Point.Empty, source.Size);
            var data = source.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try {
                var row = new byte[source.Width * 4];
                for (var y = 0; y < source.Height; y++) {
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (var x = 0; x < source.Width; x++) {
                        var offset = x * 4;
                        if (IsNearBlack(row, offset)) row[offset + 3] = 0;
                    }
                    // Writes the edited row back to the same offset it was read from; without this
                    // the alpha changes would be lost.
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                }
            } finally { source.UnlockBits(data); }
        }
        /// <summary>
        /// Tests the first three bytes of a pixel (blue, green and red in 32bppArgb memory order)
        /// against 8 and ignores alpha: (8,8,8) matches, (9,0,0) does not.
        /// </summary>
        private static bool IsNearBlack(byte[] pixels, int offset) { return pixels[offset] <= 8 && pixels[offset + 1] <= 8 && pixels[offset + 2] <= 8; }
        // 仅外边缘：只去掉与图片边框相连的近黑像素，图片内部的黑色保留。
        private static void RemoveOuterBlackPixels(Bitmap source) {
            int width = source.Width, height = source.Height;
            var data = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try {
                // The whole bitmap is copied at once because the fill below jumps between rows;
                // offsets are computed with Stride.
                var pixels = new byte[data.Stride * height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                // Marks each pixel once, so the fill ends even though neighbours push each other
                // back.
                var visited = new bool[width * height];
                var pending = new Stack<Point>();
                // Seeds the fill with every border pixel; corners are pushed twice, and the
                // visited check drops the repeat.
                for (var x = 0; x < width; x++) { pending.Push(new Point(x, 0)); pending.Push(new Point(x, height - 1)); }
                for (var y = 0; y < height; y++) { pending.Push(new Point(0, y)); pending.Push(new Point(width - 1, y)); }
                while (pending.Count > 0) {
                    var point = pending.Pop();
                    // Neighbours pushed past the edge are discarded here instead of being checked
                    // before each push.
                    if (point.X < 0 || point.Y < 0 || point.X >= width || point.Y >= height || visited[point.Y * width + point.X]) continue;
                    visited[point.Y * width + point.X] = true;
                    var offset = point.Y * data.Stride + point.X * 4;
                    // A pixel that is not near-black is marked visited but does not spread, so
                    // black areas enclosed by coloured pixels keep their alpha. The explicit stack
                    // avoids deep recursion on large images.
                    if (!IsNearBlack(pixels, offset)) continue;
                    pixels[offset + 3] = 0;
                    pending.Push(new Point(point.X + 1, point.Y)); pending.Push(new Point(point.X - 1, point.Y)); pending.Push(new Point(point.X, point.Y + 1)); pending.Push(new Point(point.X, point.Y - 1));
                }
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            } finally { source.UnlockBits(data); }
        }
        /// <summary>
        /// Needs an open archive and at least one selected thumbnail before the batch step runs.
        /// </summary>
        private void OptimizeSelectedImages() {
            if (!RequirePak()) return;
            var indices = thumbnails.SelectedIndices;
            if (indices.Count == 0) { MessageBox.Show(this, "请先选择需要优化的图片。", "资源优化", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            OptimizeImageIndices(indices);
        }
        /// <summary>
        /// After confirmation, each listed image without a bitmap is skipped, a fully transparent
        /// one becomes an empty PakImage, and any other is cropped to its visible bounds with its
        /// offset moved by the crop origin so it still draws in the same place. Example: offset
        /// (-20,-40) with visible area starting at (3,5) becomes offset (-17,-35).
        /// </summary>
        private void OptimizeImageIndices(IList<int> indices) {
            if (MessageBox.Show(this, "将裁剪透明边缘并自动修正图片坐标，共检查 " + indices.Count + " 张图片。确定继续吗？", "批量优化资源", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var cropped = 0;
            var emptied = 0;
            try {
                // Math.Max(1, ...) keeps the progress total above zero.
                BeginOperation("批量优化资源", Math.Max(1, indices.Count));
                var done = 0;
                Cursor = Cursors.WaitCursor;
                foreach (var index in indices) {
                    done++;
                    ReportOperation(done, Math.Max(1, indices.Count), "正在优化编号 " + index);

                    var image = pak.Images[index];
                    if (image.Bitmap == null) continue;
                    var bounds = FindVisibleBounds(image.Bitmap);
                    if (bounds.IsEmpty) {
                        image.Dispose();
                        pak.Images[index] = new PakImage();
                        emptied++;
                        continue;
                    }
                    // An image that is already tight is left alone and not counted as cropped.
                    if (bounds.X == 0 && bounds.Y == 0 && bounds.Width == image.Bitmap.Width && bounds.Height == image.Bitmap.Height) continue;
                    var cropped32 = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                    using (var graphics = Graphics.FromImage(cropped32)) {
                        // SourceCopy copies alpha as it is instead of blending onto the new
                        // transparent bitmap.
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        graphics.DrawImage(image.Bitmap, new Rectangle(0, 0, cropped32.Width, cropped32.Height), bounds, GraphicsUnit.Pixel);
                    }
                    image.Bitmap.Dispose();
                    image.Bitmap = cropped32;
                    image.Width = (short)cropped32.Width;
                    image.Height = (short)cropped32.Height;
                    // Summing can leave the short range, so the new offset is clamped.
                    image.OffsetX = ClampShort(image.OffsetX + bounds.X);
                    image.OffsetY = ClampShort(image.OffsetY + bounds.Y);
                    cropped++;
                }
                // Only a real change marks the archive dirty and triggers the auto-save.
                if (cropped > 0 || emptied > 0) changed = true;
                RefreshThumbnails();
                if (cropped > 0 || emptied > 0) {
                    ReportOperationSaving("正在自动保存补丁");
                    // If the auto-save fails, progress is closed and the completion message is not
                    // shown.
                    if (!AutoSaveCurrent("批量优化完成")) { EndOperation(); return; }
                }
                CompleteOperation("批量优化已经完成：裁剪 " + cropped + " 张，全透明转空图 " + emptied + " 张。 ");
            } catch (Exception ex) {
                BugLog.Write(ex, "优化选中资源");
                EndOperation();
                MessageBox.Show(this, ex.Message, "批量优化失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Redraws the source onto a 32bpp ARGB copy so any pixel format can be read as bytes, then
        /// tracks the smallest and largest x and y of pixels whose alpha is nonzero. Returns
        /// Rectangle.Empty when none are found, otherwise a rectangle with exclusive right and
        /// bottom: visible pixels at x 2..5 on row 1 only give (2,1,4,1).
        /// </summary>
        private static Rectangle FindVisibleBounds(Bitmap source) {
            using (var normalized = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb)) {
                using (var graphics = Graphics.FromImage(normalized)) {
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                }
                var rect = new Rectangle(0, 0, normalized.Width, normalized.Height);
                var data = normalized.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try {
                    // Start values are past the opposite edges, so the first visible pixel sets
                    // all four; right < left afterwards means nothing was visible.
                    int left = normalized.Width, top = normalized.Height, right = -1, bottom = -1;
                    var row = new byte[normalized.Width * 4];
                    for (var y = 0; y < normalized.Height; y++) {
                        System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (var x = 0; x < normalized.Width; x++) {
                            if (row[x * 4 + 3] == 0) continue;
                            if (x < left) left = x;
                            if (x > right) right = x;
                            if (y < top) top = y;
                            if (y > bottom) bottom = y;
                        }
                    }
                    return right < left || bottom < top ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                } finally { normalized.UnlockBits(data); }
            }
        }
        /// <summary>
        /// Saturates instead of wrapping: 40000 gives 32767 and -40000 gives -32768.
        /// </summary>
        private static short ClampShort(int value) { return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value)); }

        /// <summary>
        /// The dialog supplies the source paths, output variant, password, output path and
        /// compression choice. The first pass opens every source, using the stored password or the
        /// suggested default and asking the user when opening fails. The second pass builds one
        /// composed image per number up to the largest source's count. Sources opened so far are
        /// disposed in finally on success, failure or cancel.
        /// </summary>
        private void ComposePakFiles() {
            using (var form = new ResourceComposeDialog()) {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                var sources = new List<Etmir2Pak>();
                try {
                    Cursor = Cursors.WaitCursor;
                    var maxCount = 0;
                    var sourcePaths = form.SourcePaths.ToList();
                    BeginOperation("资源合成", Math.Max(1, sourcePaths.Count));
                    var sourceDone = 0;
                    foreach (var path in sourcePaths) {
                        // The .jpk extension, matched case-insensitively, picks the JpkArchive
                        // reader; every other path opens as Etmir2Pak.
                        var isJpk = string.Equals(Path.GetExtension(path), ".jpk", StringComparison.OrdinalIgnoreCase);
                        var knownPassword = LookupPakPassword(path);
                        var password = string.IsNullOrEmpty(knownPassword) ? (isJpk ? JpkArchive.SuggestedPassword : Etmir2Pak.SuggestedPassword(path)) : knownPassword;
                        Etmir2Pak source;
                        try { source = isJpk ? JpkArchive.Open(path, password) : Etmir2Pak.Open(path, password); }
                        catch { using (var prompt = new PasswordDialog("请输入 " + Path.GetFileName(path) + " 的密码", password)) { if (prompt.ShowDialog(this) != DialogResult.OK) { EndOperation(); return; } source = isJpk ? JpkArchive.Open(path, prompt.Password) : Etmir2Pak.Open(path, prompt.Password); SavePakPasswordToLibrary(path, prompt.Password); } }
                        sources.Add(source);
                        // The output gets as many images as the longest source; shorter sources
                        // simply add nothing past their end.
                        maxCount = Math.Max(maxCount, source.Images.Count);
                        sourceDone++;
                        ReportOperation(sourceDone, Math.Max(1, sourcePaths.Count), "已读取 " + Path.GetFileName(path));
                    }
                    // Restarts progress for the composing phase, now counted in images instead of
                    // sources.
                    BeginOperation("资源合成", Math.Max(1, maxCount));
                    // The variant text picks the factory; any variant not listed falls through to
                    // Create with the dialog password.
                    using (var composed = form.Variant == "GEE/V8/翎风" ? Etmir2Pak.CreateGeePak3(8) : form.Variant == "LZ/LEG3.0" ? Etmir2Pak.CreateLzLeg30() : form.Variant == "KSF/361/APPLE" ? Etmir2Pak.CreateLegKsf() : form.Variant == "VVGAME" ? Etmir2Pak.CreateVvgame(form.Password, 8) : Etmir2Pak.Create(form.Password, 8)) {
                        composed.Password = form.Variant == "JalveLin" || form.Variant == "VVGAME" ? form.Password : "JalveLin";
                        for (var index = 0; index < maxCount; index++) {
                            var image = ComposePakImage(sources, index);
                            image.CompressOnSave = form.CompressImages;
                            composed.Images.Add(image);
                            ReportOperation(index + 1, Math.Max(1, maxCount), "正在合成编号 " + index);
                        }
                        ReportOperationSaving("正在保存合成补丁");
                        // Saved inside the using block, so the composed archive is disposed only
                        // after it is written.
                        composed.Save(form.OutputPath);
                    }
                    CompleteOperation("资源合成已经完成：" + form.OutputPath);
                } catch (Exception ex) {
                    BugLog.Write(ex, "资源合成");
                    EndOperation();
                    MessageBox.Show(this, ex.Message, "资源合成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                } finally {
                    foreach (var source in sources) source.Dispose();
                    Cursor = Cursors.Default;
                }
            }
        }
        /// <summary>
        /// The first pass takes the union of every source's image at this number in offset space,
        /// skipping shorter sources and images without a bitmap. The second pass draws them with
        /// SourceOver in source order, so later sources lie on top. Example: A at (-10,-20) sized
        /// 30x40 and B at (0,-5) sized 20x10 give a 30x40 result at offset (-10,-20), with B drawn
        /// at (10,15).
        /// </summary>
        private static PakImage ComposePakImage(IList<Etmir2Pak> sources, int index) {
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = int.MinValue;
            var maxY = int.MinValue;
            foreach (var source in sources) {
                if (index >= source.Images.Count) continue;
                var image = source.Images[index];
                var bitmap = image.GetBitmapForRead();
                if (bitmap == null) continue;
                minX = Math.Min(minX, image.OffsetX);
                minY = Math.Min(minY, image.OffsetY);
                maxX = Math.Max(maxX, image.OffsetX + bitmap.Width);
                maxY = Math.Max(maxY, image.OffsetY + bitmap.Height);
            }
            // No source had a bitmap at this number, so the slot stays empty.
            if (minX == int.MaxValue) return new PakImage();
            var width = maxX - minX;
            var height = maxY - minY;
            // Sizes outside the short range cannot be stored; the exception reaches
            // ComposePakFiles' catch and stops the whole composition.
            if (width <= 0 || height <= 0 || width > short.MaxValue || height > short.MaxValue) throw new InvalidDataException("合成后的第 " + index + " 张图片尺寸超出 PAK 限制。 ");
            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(result)) {
                graphics.Clear(Color.Transparent);
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                foreach (var source in sources) {
                    if (index >= source.Images.Count) continue;
                    var image = source.Images[index];
                    var bitmap = image.GetBitmapForRead();
                    if (bitmap != null) graphics.DrawImage(bitmap, image.OffsetX - minX, image.OffsetY - minY, bitmap.Width, bitmap.Height);
                }
            }
            return new PakImage { Bitmap = result, Width = (short)width, Height = (short)height, OffsetX = ClampShort(minX), OffsetY = ClampShort(minY) };
        }
        private enum IconKind { File, Folder, New, Import, Export, ImportMany, ExportMany, Coordinates, Compose, ResourceOptimize, Delete, Password, PasswordBatch, Format, Optimize, PatchOptimize, Flip, Jump, More, CloseFile, Exit }
        /// <summary>
        /// Whatever the dialog result, passwords of records whose path matches an entry
        /// case-insensitively are copied into `pakFiles`.
        /// </summary>
        private void ChangePassword() {
            using (var form = new PasswordManagerDialog(PakPasswordFile, null)) {
                form.ShowDialog(this);
                foreach (var entry in pakFiles) {
                    var match = form.Records.FirstOrDefault(item => string.Equals(item.FilePath, entry.Path, StringComparison.OrdinalIgnoreCase));
                    if (match != null) entry.Password = match.Password;
                }
                // Only these formats carry a password; if the active file's password now differs
                // from the open archive's, the archive takes it, is marked dirty and auto-saved.
                if (pak != null && (currentResourceFormat == "PAK" || currentResourceFormat == "PDB" || currentResourceFormat == "JPK" || currentResourceFormat == "ROM") && activePakIndex >= 0 && activePakIndex < pakFiles.Count) {
                    var newPassword = pakFiles[activePakIndex].Password;
                    if (newPassword != null && newPassword != pak.Password) {
                        pak.Password = newPassword;
                        changed = true;
                        AutoSaveCurrent("密码修改完成");
                    }
                }
            }
            pakFileList.Invalidate();
            SetStatus("密码管理内容已更新。 ");
        }
        /// <summary>
        /// ConfirmDiscard runs first because the open archive is closed before the dialog appears.
        /// Records cover only .pak/.pdb/.jpk/.rom entries, each taking its password from the entry,
        /// then the library, then the suggested default for its extension.
        /// </summary>
        private async void BatchChangePasswords() {
            if (!ConfirmDiscard()) return;
            var records = new List<PasswordRecord>();
            foreach (var entry in pakFiles) {
                var ext = Path.GetExtension(entry.Path);
                if (!string.Equals(ext, ".pak", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".pdb", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".jpk", StringComparison.OrdinalIgnoreCase) && !string.Equals(ext, ".rom", StringComparison.OrdinalIgnoreCase)) continue;
                records.Add(new PasswordRecord { FilePath = entry.Path, Password = entry.Password ?? LookupPakPassword(entry.Path) ?? (string.Equals(ext, ".pdb", StringComparison.OrdinalIgnoreCase) ? HgePdb.SuggestedPassword : string.Equals(ext, ".jpk", StringComparison.OrdinalIgnoreCase) ? JpkArchive.SuggestedPassword : string.Equals(ext, ".rom", StringComparison.OrdinalIgnoreCase) ? GohRom.SuggestedPassword : Etmir2Pak.SuggestedPassword(entry.Path)) });
            }
            if (pak != null) DisposeCurrentPak();
            using (var form = new BatchPasswordDialog(records, LookupPakPassword)) {
                form.ShowDialog(this);
                // Each changed record is saved to the library and copied into every entry with the
                // same full path, so relative and absolute spellings of one file both update.
                foreach (var record in form.ChangedRecords) { SavePakPasswordToLibrary(record.FilePath, record.Password); foreach (var entry in pakFiles) if (string.Equals(Path.GetFullPath(entry.Path), Path.GetFullPath(record.FilePath), StringComparison.OrdinalIgnoreCase)) entry.Password = record.Password; }
            }
            pakFileList.Invalidate();
            categoryPakFileList.Invalidate();
            await Task.FromResult(0);
            SetStatus("批量修改密码窗口已关闭。 ");
        }
        private void JumpToImage() {
            if (!RequirePak()) return;
            using (var form = new Form()) {
                DialogUi.Configure(form, "跳转到图片", 235, 90);
                // The number box is limited to valid indices and starts at the current selection,
                // or 0 when none.
                var number = DialogUi.Number(form, 0, 0, 0, Math.Max(0, SelectedIndex)); number.Minimum = 0; number.Maximum = Math.Max(0, pak.Images.Count - 1);
                DialogUi.LabelBefore(form, "图片编号:", 12, 17, number, 13, 18);
                DialogUi.Buttons(form, 40, 128, 51, "跳转");
                if (form.ShowDialog(this) == DialogResult.OK) SelectIndex((int)number.Value);
            }
        }

        /// <summary>
        /// Requires a selected image with a bitmap, then flips every selected image that has one;
        /// `done` counts only the flipped ones.
        /// </summary>
        private void FlipSelected(bool vertical) {
            if (!RequirePak() || SelectedIndex < 0 || pak.Images[SelectedIndex].Bitmap == null) return;
            var done = 0;
            BeginOperation(vertical ? "垂直翻转" : "水平翻转", Math.Max(1, thumbnails.SelectedIndices.Count));
            foreach (int index in thumbnails.SelectedIndices) {
                if (pak.Images[index].Bitmap == null) continue;
                var flipped = (Bitmap)pak.Images[index].Bitmap.Clone(); // Mono 下对画过的位图直接 RotateFlip 不生效，翻转副本再放回。
                flipped.RotateFlip(vertical ? RotateFlipType.RotateNoneFlipY : RotateFlipType.RotateNoneFlipX);
                pak.Images[index].Bitmap = flipped;
                done++;
                ReportOperation(done, Math.Max(1, thumbnails.SelectedIndices.Count), "正在翻转编号 " + index);
            }
            changed = true; thumbnails.Invalidate(); ShowSelection();
            if (done > 0) {
                ReportOperationSaving("正在自动保存补丁");
                if (!AutoSaveCurrent((vertical ? "垂直" : "水平") + "翻转完成")) { EndOperation(); return; }
            }
            CompleteOperation((vertical ? "垂直" : "水平") + "翻转已经完成，共 " + done + " 张图片。 ");
        }

        private void ApplyPreviewOptions() {
            // Alignment index 1 turns centering off; background index 1 is white, 2 gray, 3
            // checkerboard, anything else black.
            preview.CenterImage = alignmentMode.SelectedIndex != 1; preview.ScalePercent = (int)scaleValue.Value; preview.DisplayMode = transparencyMode.SelectedIndex; preview.OpacityPercent = (int)opacityValue.Value; preview.ShowReference = referenceImage.Checked; preview.ShowCheckerboard = backgroundMode.SelectedIndex == 3; preview.BackColor = backgroundMode.SelectedIndex == 1 ? Color.White : backgroundMode.SelectedIndex == 2 ? Color.Gray : Color.Black; ShowSelection();
        }
        /// <summary>
        /// Adds the step to every selected image with saturation, so 32767 + 1 stays 32767, then
        /// auto-saves.
        /// </summary>
        private void ChangeSelectedOffset(int dx, int dy) {
            if (!RequirePak() || SelectedIndex < 0) return;
            foreach (int index in thumbnails.SelectedIndices) { var image = pak.Images[index]; image.OffsetX = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, image.OffsetX + dx)); image.OffsetY = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, image.OffsetY + dy)); }
            changed = true; ShowSelection(); AutoSaveCurrent("坐标微调完成");
        }
        private void ApplyQuickCoordinates(bool relative) {
            if (!RequirePak() || SelectedIndex < 0) return;
            // Both values are read before the boxes are reset on the next line; relative mode adds
            // them to each offset, absolute mode replaces it.
            var dx = (int)quickX.Value; var dy = (int)quickY.Value;
            quickX.Value = quickY.Value = 1; quickX.Value = quickY.Value = 0; // Mono 下读过 Value 而文字未变的数字框会丢掉下一次键入，先移开再由 ShowSelection 显示偏移。
            foreach (int index in thumbnails.SelectedIndices) { var image = pak.Images[index]; image.OffsetX = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, relative ? image.OffsetX + dx : dx)); image.OffsetY = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, relative ? image.OffsetY + dy : dy)); }
            changed = true; ShowSelection(); SetStatus(relative ? "相对坐标已应用。 " : "绝对坐标已应用。 "); AutoSaveCurrent(relative ? "相对坐标应用完成" : "绝对坐标应用完成");
        }
        /// <summary>
        /// Steps through images with wrap-around; adding Count keeps the modulo non-negative, so
        /// delta -1 at index 0 of 10 gives 9. With no selection it starts at 0 whatever the delta.
        /// </summary>
        private void SelectRelative(int delta) {
            if (pak == null || pak.Images.Count == 0) return;
            var index = SelectedIndex < 0 ? 0 : (SelectedIndex + delta + pak.Images.Count) % pak.Images.Count;
            // Skipping empty images stops after Count tries, so an archive of only empty images
            // does not loop forever.
            if (skipEmpty.Checked) { var tries = 0; while (tries++ < pak.Images.Count && pak.Images[index].GetBitmapForRead() == null) index = (index + delta + pak.Images.Count) % pak.Images.Count; }
            SelectIndex(index);
        }
        private void OnPlayTimer(object sender, EventArgs e) {
            // The timer switches itself off once no archive is open or auto-play is unchecked.
            if (pak == null || !autoPlay.Checked) { playTimer.Enabled = false; return; }
            var indices = playbackSelection.Count > 0 ? playbackSelection : thumbnails.SelectedIndices;
            if (indices.Count > 1) {
                // If the current image is not in the list, IndexOf gives -1 and playback continues
                // from the list's first item.
                var position = indices.IndexOf(SelectedIndex);
                var next = indices[(position + 1 + indices.Count) % indices.Count];
                // The flag is raised only while the timer moves the selection and is cleared in
                // finally even if the change throws.
                advancingPlayback = true;
                try { thumbnails.ActivateIndex(next); }
                finally { advancingPlayback = false; }
            } else {
                advancingPlayback = true;
                try { SelectRelative(1); }
                finally { advancingPlayback = false; }
            }
        }
        /// <summary>
        /// Clears preview and size text and shows the welcome view when no archive is open.
        /// </summary>
        private void RefreshThumbnails() { thumbnails.SetImages(pak == null ? null : pak.Images); preview.Image = null; preview.ShowWelcome = pak == null; imageText.Text = string.Empty; UpdateQuickJumpStrip(); UpdateStatusDetails(-1); SetStatus(pak == null ? "就绪。" : "资源列表已更新。 "); }
        private void UpdateQuickJumpStrip() {
            var category = string.IsNullOrEmpty(currentPath) ? null : ClassifyPak(currentPath);
            // Steps of 600 for the Hum, Weapon, Hair and Horse categories, 360 for Mon and NPC;
            // any other category, or no open file, clears the strip.
            var segmentSize = category == "人物外观(Hum)" || category == "武器外观(Weapon)" || category == "头盔发型(Hair)" || category == "坐骑(Horse)" ? 600 : (category == "怪物(Mon)" || category == "NPC") ? 360 : 0;
            if (pak == null || segmentSize == 0) { quickJumpStrip.SetSegments(null, 1); return; }
            quickJumpStrip.SetSegments(pak.Images, segmentSize);
        }
        private void SelectIndex(int index) { thumbnails.SelectIndex(index); }
        private void ShowSelection() {
            var index = SelectedIndex;
            // Also pushes the offsets into the quick coordinate boxes; the preview applies them
            // only when the reference image is shown.
            preview.Image = pak != null && index >= 0 ? pak.Images[index].GetBitmapForRead() : null;
            if (pak != null && index >= 0) {
                var image = pak.Images[index];
                quickX.Value = image.OffsetX; quickY.Value = image.OffsetY;
                preview.PreviewOffsetX = referenceImage.Checked ? image.OffsetX : 0; preview.PreviewOffsetY = referenceImage.Checked ? image.OffsetY : 0;
                UpdateStatusDetails(index);
            } else {
                preview.PreviewOffsetX = 0; preview.PreviewOffsetY = 0; UpdateStatusDetails(-1);
            }
            preview.Invalidate();
        }
        /// <summary>
        /// An index below 0 or past the end shows zero size and offset; the format label comes from
        /// the resource format, with WZL split by two flags, otherwise the archive's Variant in
        /// brackets.
        /// </summary>
        private void UpdateStatusDetails(int index) {
            var total = pak == null ? 0 : pak.Images.Count;
            countText.Text = "编号：" + (index < 0 ? "0" : index.ToString()) + "/" + total;
            if (pak != null && index >= 0 && index < pak.Images.Count) {
                var image = pak.Images[index];
                imageText.Text = "尺寸：" + image.Width + ", " + image.Height;
                offsetText.Text = "偏移：" + image.OffsetX + ", " + image.OffsetY;
            } else {
                imageText.Text = "尺寸：0, 0";
                offsetText.Text = "偏移：0, 0";
            }
            formatText.Text = pak == null ? string.Empty : currentResourceFormat == "WIL" ? "[WIL/WIX]" : currentResourceFormat == "WZL" ? pak.IsShandaNewWzl ? "[WZL/WZX-盛大新三端]" : pak.IsShandaTrueColorWzl ? "[WZL/WZX-盛大新WZL]" : "[WZL/WZX]" : "[" + pak.Variant + "]";
            selectionText.Text = "选中";
            if (!string.IsNullOrEmpty(currentPath)) statusText.Text = currentPath;
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Exact equality means only plain Ctrl+S matches, not Ctrl+Shift+S; returning true
            // stops further handling of the key.
            if ((int)keyData == (int)Keys.Control + (int)Keys.S) { Save(false); return true; }
            if ((int)keyData == (int)Keys.Control + (int)Keys.O) { OpenPak(); return true; }
            if ((int)keyData == (int)Keys.Control + (int)Keys.N) { NewPak(); return true; }
            if (keyData == Keys.Delete && !(Control.FromHandle(msg.HWnd) is TextBoxBase)) { DeleteImage(); return true; } // 输入框里的 Delete 留给文字编辑
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Either refusal cancels the close; the archive is disposed only when closing goes ahead.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e) {
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            if (MessageBox.Show(this, "是否确认关闭 JalveLin 资源编辑器？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            DisposePak();
        }
    }
}

/*
 * Shared file plumbing for the resource formats. It finds the index next to a data file, reads and
 * writes the offset index with its 48-byte header, opens a data/index pair, attaches images,
 * encodes them, and saves by replacement. In Replace, callers write into temporary files. Replace
 * then checks them by reopening, commits, and rebinds the document through AttachAll using the
 * offsets the writer filled in.
 */
using System.Text;

namespace Jalvelin.Pak;

/// <summary>JPK、ROM、WIL、WZL 共用的零件：同名索引文件、WIX/WZX 偏移表、图片编码与覆盖保存。</summary>
internal static class ResourceFiles
{
    private const int IndexHeaderSize = 48;

    /// <summary>Delphi 短字符串标题：长度字节加 ASCII 文本，补零到 44 字节。</summary>
    internal static byte[] Title(string text)
    {
        var title = new byte[44];
        // The length byte takes the first of 44 bytes, leaving 43 for text. A longer text makes
        // GetBytes throw.
        title[0] = (byte)text.Length;
        Encoding.ASCII.GetBytes(text, 0, text.Length, title, 1);
        return title;
    }

    /// <summary>同名配对文件（扩展名不区分大小写）；不存在时为 null。</summary>
    internal static string? FindSibling(string path, string extension)
    {
        string candidate = Path.ChangeExtension(path, extension);
        // The exact name is tried first. Only if it is missing is the directory scanned for a name
        // that differs just in letter case.
        if (File.Exists(candidate)) return candidate;
        string name = Path.GetFileName(candidate), directory = Path.GetDirectoryName(candidate) ?? ".";
        return Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory).FirstOrDefault(file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>读取 WIX/WZX：44 字节标题、Int32 图片数、每张图一个 UInt32 偏移（0 = 空图），长度必须与图片数相符。</summary>
    internal static uint[] ReadIndex(string path, string extension, string name)
    {
        string indexName = extension.Substring(1).ToUpperInvariant();
        string index = FindSibling(path, extension)
            ?? throw new FileNotFoundException("未找到与 " + name + " 同名的 " + indexName + " 索引文件。 ", Path.ChangeExtension(path, extension));
        byte[] data = File.ReadAllBytes(index);
        int count = data.Length >= IndexHeaderSize ? BitConverter.ToInt32(data, 44) : -1;
        // 4L keeps the size check in 64 bits. For example, 10 images need exactly 48 + 40 = 88
        // bytes. A negative count or a file shorter than 48 bytes is rejected.
        if (count < 0 || data.Length != IndexHeaderSize + 4L * count)
            throw new InvalidDataException(indexName + " 索引已损坏：文件长度与图片数量不符。 ");
        var offsets = new uint[count];
        Buffer.BlockCopy(data, IndexHeaderSize, offsets, 0, count * 4);
        return offsets;
    }

    /// <summary>打开 WIL/WZL 这类配对文件：读索引与文件头（图片数在 44 处，须与索引一致），其余交给 read；失败时释放文件。</summary>
    internal static Etmir2Pak OpenPair(string path, string indexExtension, string name, int headerSize, Action<Etmir2Pak, ArchiveFileSource, byte[], uint[]> read)
    {
        // The index is read before the data file is opened, so a missing or broken index fails
        // with no file handle left to clean up.
        uint[] offsets = ReadIndex(path, indexExtension, name);
        var pak = new Etmir2Pak { Variant = name, Password = string.Empty };
        var source = new ArchiveFileSource(path);
        // Registered before any check, so pak.Dispose in the catch closes the file whatever fails.
        pak.AddOwnedResource(source);
        try
        {
            if (source.Length < headerSize) throw new InvalidDataException(name + " 文件头不完整。 ");
            byte[] header = source.Read(0, headerSize);
            if (BitConverter.ToInt32(header, 44) != offsets.Length)
                throw new InvalidDataException(name + " 与 " + indexExtension.Substring(1).ToUpperInvariant() + " 的图片数量不一致。 ");
            read(pak, source, header, offsets);
            pak.SetSavedSourcePath(path);
            return pak;
        }
        catch { pak.Dispose(); throw; }
    }

    /// <summary>按偏移表给每张图挂上记录（打开时先补齐图片；偏移 0 = 空图）。打开与保存后重新挂接共用。</summary>
    internal static void AttachAll(Etmir2Pak pak, ArchiveFileSource source, uint[] offsets, Action<PakImage, ArchiveFileSource, long, int> attach)
    {
        for (int i = 0; i < offsets.Length; i++)
        {
            // On open the list starts empty and gains one image per entry. After a save, the
            // existing images are reused in the same order.
            if (i == pak.Images.Count) pak.Images.Add(new PakImage());
            if (offsets[i] == 0) pak.Images[i].MarkSaved(0, 0);
            else attach(pak.Images[i], source, offsets[i], i);
        }
    }

    internal static void WriteIndex(string path, string title, uint[] offsets)
    {
        // CreateNew fails if the file already exists. Flush(true) pushes the index to disk before
        // Replace commits the pair.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using (var writer = new BinaryWriter(output, Encoding.ASCII, true))
        {
            writer.Write(Title(title));
            writer.Write(offsets.Length);
            foreach (uint offset in offsets) writer.Write(offset);
        }
        output.Flush(true);
    }

    /// <summary>下一条记录的 UInt32 偏移；超过 4 GiB 时拒绝。</summary>
    internal static uint NextOffset(Stream output, long recordLength, string name)
    {
        // The whole record must end at or below uint.MaxValue; e.g. position 4,294,967,000 plus a
        // 1,000-byte record throws.
        if (output.Position + recordLength > uint.MaxValue) throw new InvalidDataException(name + " 超过 UInt32（4 GiB）索引限制。 ");
        return (uint)output.Position;
    }

    internal static byte[] EncodeImage(PakImage image, int depth, int index, string name, out short width, out short height, out bool transparent)
    {
        // owned says whether this call received its own bitmap and must dispose it. The lock
        // serializes encoding with other code that locks the same bitmap.
        Bitmap? bitmap = image.LoadBitmapForTransientRead(out bool owned);
        if (bitmap == null) throw new InvalidDataException("第 " + index + " 张 " + name + " 图片无法解码，已停止保存以保护原文件。 ", image.BitmapLoadError);
        try { lock (bitmap) return Etmir2Pak.EncodeBitmap(bitmap, depth, false, out width, out height, out transparent); }
        finally { if (owned) bitmap.Dispose(); }
    }

    /// <summary>
    /// 写到同目录的临时文件（配对格式连同临时索引），重新打开校验后替换目标，再把文档改挂到新文件上；
    /// 目标可以就是正在打开的文件。write 填好 offsets，attach 按它给每张图重新设置懒加载与原样写回。
    /// </summary>
    internal static void Replace(Etmir2Pak pak, string path, string? indexPath, uint[] offsets, Action<FileStream, string> write, Func<string, Etmir2Pak> reopen, Action<PakImage, ArchiveFileSource, long, int> attach)
    {
        string temp = Etmir2Pak.CreateTemporarySibling(path, Path.GetExtension(path));
        string tempIndex = indexPath == null ? string.Empty : Path.ChangeExtension(temp, Path.GetExtension(indexPath));
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
            {
                // The old lazy loaders and passthrough readers still read the original source
                // here, so records can be copied from it while writing.
                write(output, tempIndex);
                output.Flush(true);
            }
            // Reopening reads back the temporary pair, whose index shares the temp base name. It
            // must yield the same image count before the target is touched.
            using (Etmir2Pak check = reopen(temp))
                if (check.Images.Count != pak.Images.Count) throw new InvalidDataException("保存后的文件校验失败：图片数量不一致。 ");
            if (indexPath == null) Etmir2Pak.CommitReplacement(temp, path);
            else Etmir2Pak.CommitReplacementPair(temp, path, tempIndex, indexPath);
        }
        catch
        {
            // On any failure the temporaries are deleted and the document stays attached to the
            // original file.
            Etmir2Pak.DeleteTemporary(temp);
            Etmir2Pak.DeleteTemporary(tempIndex);
            throw;
        }
        // Only after a successful commit are the old handles closed and every image rebound to the
        // new file at the offsets that write recorded.
        pak.ReleaseOwnedResourcesWithoutMaterializing();
        var source = new ArchiveFileSource(path);
        pak.AddOwnedResource(source);
        AttachAll(pak, source, offsets, attach);
        pak.SetSavedSourcePath(path);
    }
}

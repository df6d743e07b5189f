using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace Jalvelin.Pak;

// JalveLin 原生 PAK（GEE/V8/翎风、LZ/LEG3.0、VVGAME 共用，变体写在文件头）。所有整数小端。
// 文件头 36 字节：0 "JALVEPAK"，8 版本 u16 = 1，10 变体 u8，11 位深 u8，12 图片数 u32，16 索引位置 u32，
//   20 密码校验 16 字节 = SHA-256("JalveLin\0" + 密码 UTF-8) 的后 16 字节（前 16 字节为 AES 密钥）。
// 索引：每张图片一个 u32 记录偏移，0 为空位。
// 记录头 16 字节（明文）：0 类型 u8（3/5/6/7 = 8/16/24/32 位），1 透明 u8，2 宽 i16，4 高 i16，6 X i16，8 Y i16，
//   10 zlib 压缩 u8，11 nonce 方式 u8，12 存储长度 u32；随后为存储数据，以 AES-128-CTR 加密
//   （CryptCounter，nonce = 图片序号；nonce 方式为 0 的旧记录 nonce = 存储长度），内容为 EncodeBitmap 的 DIB 像素或其 zlib 流。
public sealed partial class Etmir2Pak
{
    /// <summary>
    /// Offsets and the index position are u32 in the file, so the whole PAK must stay under 4 GiB.
    /// </summary>
    private const int NativeHeaderSize = 36, RecordHeadSize = 16, MaxImages = 10000000;
    private static readonly byte[] NativeMarker = Encoding.ASCII.GetBytes("JALVEPAK");
    /// <summary>
    /// A variant's position in this array is the header byte 10 value. Reordering or inserting
    /// would relabel existing files.
    /// </summary>
    private static readonly string[] NativeVariants = { "JalveLin", "GEE/V8/翎风", "LZ/LEG3.0", "VVGAME" };
    // 由本文档从原生记录挂接的图片及其记录是否压缩：只有这些图片的透传载荷是原生格式。
    private readonly Dictionary<PakImage, bool> nativeRecords = new Dictionary<PakImage, bool>();

    public static Etmir2Pak Open(string path, string password)
    {
        byte[] prefix = ReadPrefix(path);
        if (LegPak4.IsMarker(prefix)) return LegPak4.Open(path, password, prefix);
        if (SecondaryGomPak.IsMarker(prefix)) return SecondaryGomPak.Open(path, password, prefix);
        if (!HasNativeMarker(prefix)) throw new InvalidDataException("无法识别的 PAK 文件格式：" + Path.GetFileName(path) + "。 ");
        // A null password is treated as an empty one here and in every other native path.
        return OpenNative(path, password ?? string.Empty);
    }

    public static bool ValidatePassword(string path, string password)
    {
        try
        {
            byte[] prefix = ReadPrefix(path);
            if (LegPak4.IsMarker(prefix)) return LegPak4.ValidatePassword(path, password);
            if (SecondaryGomPak.IsMarker(prefix)) return SecondaryGomPak.ValidatePassword(path, password);
            if (!HasNativeMarker(prefix)) return false;
            using (var source = new ArchiveFileSource(path)) ReadNativeHeader(source, password ?? string.Empty, out _, out _);
            return true;
        }
        catch { return false; }
    }

    public static string SuggestedPassword(string path)
    {
        try
        {
            byte[] prefix = ReadPrefix(path);
            if (LegPak4.IsMarker(prefix)) return LegPak4.SuggestedPassword(prefix);
        }
        catch { }
        return FixedPassword;
    }

    public static void ChangePassword(string path, string oldPassword, string newPassword)
    {
        if (SecondaryGomPak.IsMarker(ReadPrefix(path))) { SecondaryGomPak.ChangePassword(path, oldPassword, newPassword, path); return; }
        using (Etmir2Pak pak = Open(path, oldPassword))
        {
            pak.Password = newPassword ?? string.Empty;
            pak.Save(path);
        }
    }

    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException(nameof(path));
        if (Variant == "KSF/361/APPLE") LegPak4.Save(this, path);
        else if (Variant == "GOM") SecondaryGomPak.Save(this, path);
        else if (Array.IndexOf(NativeVariants, Variant) >= 0) SaveNative(Path.GetFullPath(path));
        else throw new InvalidOperationException("“" + Variant + "”资源不能保存为 PAK，请用它自己的格式保存。 ");
    }

    internal List<int> MaterializeImagesForFormatConversion()
    {
        var failed = new List<int>();
        for (int i = 0; i < Images.Count; i++)
        {
            PakImage image = Images[i];
            // Passthrough is dropped so every image is re-encoded. Images that cannot be decoded
            // become empty slots, and their indices are returned.
            image.SetPakPayloadPassthrough(null);
            if (image.IsEmpty || image.GetBitmapForRead() != null) continue;
            image.Dispose();
            Images[i] = new PakImage();
            failed.Add(i);
        }
        nativeRecords.Clear();
        ReleaseOwnedResourcesWithoutMaterializing();
        return failed;
    }

    internal long EstimateUncompressedSaveSize()
    {
        // Upper bound that assumes no record is compressed. It uses the materialized bitmap size
        // when one exists, otherwise the stored size.
        long total = NativeHeaderSize + 4L * Images.Count;
        foreach (PakImage image in Images)
        {
            if (image.IsEmpty) continue;
            Bitmap? bitmap = image.HasMaterializedBitmap ? image.GetBitmapForRead() : null;
            int width = bitmap?.Width ?? (image.Width > 0 ? image.Width : image.StorageWidth);
            int height = bitmap?.Height ?? (image.Height > 0 ? image.Height : image.StorageHeight);
            total += RecordHeadSize + (long)RowBytes(width, BitDepth) * height;
        }
        return total;
    }

    internal void SaveOptimizedGom(string destination, Func<PakImage, bool> optimize, Action<int> report, Func<bool>? cancel)
    {
        if (Variant != "JalveLin" && Variant != "GOM") throw new InvalidOperationException("只有 JalveLin 或 GOM 补丁可以优化保存。 ");
        int count = Images.Count, done = 0, reported = 0;
        var gate = new object();
        report(0);
        RunParallel(count, (i, loop) =>
        {
            if (cancel?.Invoke() == true) { loop.Stop(); return; }
            PakImage image = Images[i];
            if (optimize(image)) { image.Dispose(); Images[i] = new PakImage(); }
            // Progress runs 0–85 during optimization; Save covers the rest. Example: 100 of 200
            // done reports 42. The lock keeps reported values increasing.
            int value = Interlocked.Increment(ref done) * 85 / count;
            lock (gate) if (value > reported) { reported = value; report(value); }
        });
        if (cancel?.Invoke() == true) throw new OperationCanceledException();
        if (reported < 85) report(85);
        Save(destination);
    }

    private void SaveNative(string path)
    {
        string password = Password ?? string.Empty;
        byte[] key = DeriveKey(password, out byte[] token);
        int count = Images.Count;
        var offsets = new uint[count];
        string temp = CreateTemporarySibling(path, ".tmp");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
            {
                // The header is written as zeros and filled in last, so an interrupted write
                // leaves no valid marker.
                output.Write(new byte[NativeHeaderSize], 0, NativeHeaderSize);
                for (int start = 0; start < count;)
                {
                    // Records are built in parallel batches but written in index order. The batch
                    // size bounds how many encoded records are held at once.
                    int first = start, used = CpuWorkPolicy.GetEncodingBatchSize(Images, start, BitDepth / 8);
                    var records = new byte[used][];
                    RunParallel(used, (k, _) => records[k] = BuildRecord(Images[first + k], first + k, key));
                    for (int k = 0; k < used; k++)
                    {
                        // An empty image keeps offset 0. Offset 0 can mark an empty slot because
                        // real records start at byte 36 or later.
                        if (records[k] == null) continue;
                        if (output.Position + records[k].Length > uint.MaxValue) throw new InvalidDataException("JalveLin PAK 超过 UInt32（4 GiB）索引限制。 ");
                        offsets[first + k] = (uint)output.Position;
                        output.Write(records[k], 0, records[k].Length);
                    }
                    start += used;
                }
                if (output.Position + 4L * count > uint.MaxValue) throw new InvalidDataException("JalveLin PAK 超过 UInt32（4 GiB）索引限制。 ");
                var header = new byte[NativeHeaderSize];
                Buffer.BlockCopy(NativeMarker, 0, header, 0, NativeMarker.Length);
                header[8] = 1; header[10] = (byte)Array.IndexOf(NativeVariants, Variant); header[11] = (byte)BitDepth;
                BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), count);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)output.Position);
                Buffer.BlockCopy(token, 0, header, 20, 16);
                var index = new byte[4 * count];
                for (int i = 0; i < count; i++) BinaryPrimitives.WriteUInt32LittleEndian(index.AsSpan(i * 4), offsets[i]);
                output.Write(index, 0, index.Length);
                output.Position = 0;
                output.Write(header, 0, header.Length);
                output.Flush(true);
            }
            // The temporary file is reopened with the same password before it replaces the target.
            using (Etmir2Pak check = OpenNative(temp, password))
                if (check.Images.Count != count) throw new InvalidDataException("保存后的 JalveLin PAK 索引校验失败。 ");
            // Owned sources are released first: ChangePassword saves over the file this pak was
            // opened from.
            ReleaseOwnedResourcesWithoutMaterializing();
            CommitReplacement(temp, path);
        }
        catch
        {
            DeleteTemporary(temp);
            throw;
        }
        // Images now point at records in the new file at the new offsets, and passthrough comes
        // from there.
        foreach (PakImage image in Images) image.DetachLazyBitmapLoader();
        var source = new ArchiveFileSource(path);
        AddOwnedResource(source);
        nativeRecords.Clear();
        for (int i = 0; i < count; i++)
        {
            if (offsets[i] == 0) Images[i].MarkSaved(0, 0);
            else AttachRecord(Images[i], source, key, offsets[i], source.Read(offsets[i], RecordHeadSize), i);
        }
        SourcePath = path;
    }

    private byte[]? BuildRecord(PakImage image, int index, byte[] key)
    {
        byte type; bool transparent, compressed; short width, height; byte[]? stored;
        // Stored bytes are reused only for records attached by this document at the current bit
        // depth. A compressed record is re-encoded when compression is turned off for the image.
        if (nativeRecords.TryGetValue(image, out compressed) && image.CanUsePakPayloadPassthrough
            && PixelDepthFromType(image.RecordType, 0) == BitDepth && !(compressed && image.CompressOnSave == false))
        {
            stored = image.LoadPakPayloadPassthrough();
            if (stored == null) throw new InvalidDataException("第 " + index + " 张图片的原始数据读取失败。 ");
            type = image.RecordType; transparent = image.Transparent; width = image.StorageWidth; height = image.StorageHeight;
        }
        else
        {
            Bitmap? bitmap = image.LoadBitmapForTransientRead(out bool dispose);
            if (bitmap == null)
            {
                if (image.IsEmpty) return null;
                throw new InvalidDataException("第 " + index + " 张图片解码失败，已停止保存以保护原补丁。 ", image.BitmapLoadError);
            }
            // Records are built on several threads, and the same bitmap may be reached from more
            // than one of them.
            try { lock (bitmap) stored = EncodeBitmap(bitmap, BitDepth, false, out width, out height, out transparent); }
            finally { if (dispose) bitmap.Dispose(); }
            type = RecordType(BitDepth);
            compressed = false;
            if (image.CompressOnSave != false)
            {
                byte[] zipped = CompressZlib(stored);
                // zlib is kept only when it is smaller. An uncompressed record must be exactly
                // RowBytes × height, as OpenNative checks.
                if (zipped.Length < stored.Length) { stored = zipped; compressed = true; }
            }
        }
        var record = new byte[RecordHeadSize + stored.Length];
        // Byte 11 = 1 selects the image index as nonce for every record written here.
        record[0] = type; record[1] = transparent ? (byte)1 : (byte)0; record[10] = compressed ? (byte)1 : (byte)0; record[11] = 1;
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(2), width);
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(4), height);
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(6), image.OffsetX);
        BinaryPrimitives.WriteInt16LittleEndian(record.AsSpan(8), image.OffsetY);
        BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(12), stored.Length);
        Buffer.BlockCopy(CryptCounter(stored, key, index), 0, record, RecordHeadSize, stored.Length);
        return record;
    }

    private static Etmir2Pak OpenNative(string path, string password)
    {
        var source = new ArchiveFileSource(path);
        try
        {
            byte[] header = ReadNativeHeader(source, password, out int count, out long indexPosition);
            byte[] key = DeriveKey(password, out _);
            Etmir2Pak pak = Create(NativeVariants[header[10]], password, header[11]);
            pak.SourcePath = path;
            pak.AddOwnedResource(source);
            byte[] index = source.Read(indexPosition, count * 4);
            for (int i = 0; i < count; i++)
            {
                long offset = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i * 4));
                var image = new PakImage();
                pak.Images.Add(image);
                if (offset == 0) continue;
                // A head is read only when the record fits between the header and the index.
                // Otherwise the zeroed head fails the type check below.
                byte[] head = offset >= NativeHeaderSize && offset + RecordHeadSize <= indexPosition ? source.Read(offset, RecordHeadSize) : new byte[RecordHeadSize];
                short width = BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(2)), height = BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(4));
                uint stored = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(12));
                // The stored payload must end before the index.
                if (head[0] < 3 || head[0] > 7 || head[10] > 1 || width <= 0 || height <= 0 || stored > indexPosition - offset - RecordHeadSize
                    || head[10] == 0 && stored != (long)RowBytes(width, PixelDepthFromType(head[0], 16)) * height)
                    throw new InvalidDataException("JalveLin PAK 第 " + i + " 张图片记录无效。 ");
                image.SetDecodedCoordinates(BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(6)), BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(8)));
                pak.AttachRecord(image, source, key, offset, head, i);
            }
            return pak;
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    private void AttachRecord(PakImage image, ArchiveFileSource source, byte[] key, long offset, byte[] head, int index)
    {
        byte type = head[0];
        bool transparent = head[1] != 0, compressed = head[10] != 0;
        short width = BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(2)), height = BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(4));
        // Records with nonce mode 0 use their stored length as nonce, so they decrypt only with
        // that value.
        int stored = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(12)), depth = PixelDepthFromType(type, 16), nonce = head[11] == 1 ? index : stored;
        long at = offset + RecordHeadSize;
        image.Width = image.StorageWidth = width; image.Height = image.StorageHeight = height;
        image.RecordType = type; image.Transparent = transparent;
        image.SetLazyBitmapLoader(() =>
        {
            byte[] data = CryptCounter(source.Read(at, stored), key, nonce);
            // The decompressed size is fixed to RowBytes × height, and the product is checked for
            // overflow.
            if (compressed) data = GmZlib.Decompress(data, checked(RowBytes(width, depth) * height));
            return DecodePixels(data, 0, width, height, width, height, depth, transparent, type == 6);
        });
        image.SetPakPayloadPassthrough(() => CryptCounter(source.Read(at, stored), key, nonce));
        image.MarkSaved(offset, stored);
        nativeRecords[image] = compressed;
    }

    private static byte[] ReadNativeHeader(ArchiveFileSource source, string password, out int count, out long indexPosition)
    {
        if (source.Length < NativeHeaderSize) throw new InvalidDataException("文件太小，不是有效的 JalveLin PAK。 ");
        byte[] header = source.Read(0, NativeHeaderSize);
        if (!HasNativeMarker(header) || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8)) != 1 || header[10] >= NativeVariants.Length
            || header[11] != 8 && header[11] != 16 && header[11] != 24 && header[11] != 32)
            throw new InvalidDataException("不支持的 JalveLin PAK 文件头。 ");
        DeriveKey(password, out byte[] token);
        // The token is the second half of the hash and the key the first, so the check never
        // exposes the key.
        if (!header.Skip(20).Take(16).SequenceEqual(token)) throw new InvalidDataException("JalveLin PAK 密码不正确。 ");
        count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        indexPosition = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        // Computed in long, so a large count cannot wrap past the file length check.
        if (count < 0 || count > MaxImages || indexPosition < NativeHeaderSize || indexPosition + 4L * count > source.Length)
            throw new InvalidDataException("JalveLin PAK 的图片数量或索引位置无效。 ");
        return header;
    }

    private static byte[] DeriveKey(string password, out byte[] token)
    {
        byte[] hash;
        using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes("JalveLin\0" + password));
        token = hash.Skip(16).ToArray();
        return hash.Take(16).ToArray();
    }

    /// <summary>AES-CTR（计数块：Int32 nonce、Int32 块号，其余为 0）：加密与解密相同，就地改写并返回 data。</summary>
    internal static byte[] CryptCounter(byte[] data, byte[] key, int nonce)
    {
        // Rounds up to whole 16-byte blocks. Example: 20 bytes use two counter blocks and the
        // keystream tail is discarded.
        var counter = new byte[(data.Length + 15) & ~15];
        for (int block = 0; block * 16 < counter.Length; block++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(counter.AsSpan(block * 16), nonce);
            BinaryPrimitives.WriteInt32LittleEndian(counter.AsSpan(block * 16 + 4), block);
        }
        byte[] stream;
        using (Aes aes = Aes.Create())
        {
            // ECB over the counter blocks yields the CTR keystream. Padding must stay None, or the
            // keystream would be longer than the counter blocks.
            aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = key;
            using (ICryptoTransform transform = aes.CreateEncryptor()) stream = transform.TransformFinalBlock(counter, 0, counter.Length);
        }
        for (int i = 0; i < data.Length; i++) data[i] ^= stream[i];
        return data;
    }

    private static bool HasNativeMarker(byte[] prefix)
    {
        return prefix.Length >= NativeMarker.Length && prefix.Take(NativeMarker.Length).SequenceEqual(NativeMarker);
    }

    private static byte[] ReadPrefix(string path)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Reads at most 64 bytes. Shorter files yield a shorter array, which the marker checks
            // reject by length.
            var prefix = new byte[(int)Math.Min(64, stream.Length)];
            int read = 0, step;
            while (read < prefix.Length && (step = stream.Read(prefix, read, prefix.Length - read)) > 0) read += step;
            return read == prefix.Length ? prefix : prefix.Take(read).ToArray();
        }
    }

    private static void RunParallel(int count, Action<int, ParallelLoopState> body)
    {
        try { Parallel.For(0, count, CpuWorkPolicy.CreateOptions(count, true), body); }
        catch (AggregateException error) { ExceptionDispatchInfo.Capture(error.Flatten().InnerExceptions[0]).Throw(); }
    }
}

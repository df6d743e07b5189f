/*
 * Reads and writes a WZL data file together with its WZX offset index. Open lets
 * ResourceFiles.OpenPair check the pair, then attaches every record through Attach while
 * collecting record types. The document's kind and depth come from those types plus the header
 * marker. Save writes a temporary pair through ResourceFiles.Replace, which verifies it with Open
 * and reattaches images with Attach. The document's kind is then set to match the type written.
 */
namespace Jalvelin.Pak;

/// <summary>
/// 传奇 WZL/WZX。WZX 与 WIX 相同（44 字节标题、Int32 图片数、Int32 偏移表，0 = 空图）。WZL：64 字节文件头
/// （44 字节标题、Int32 图片数、Int32 种类标记、保留），每张图 16 字节头（类型、3 字节保留、宽、高、X、Y 各 Int16、
/// Int32 数据长度）后接 zlib 压缩的自下而上、行按 4 字节对齐的像素，值 0 为透明。
/// 类型 3 = 8 位 MirPalette 索引、5 = 16 位 RGB565 是公开的标准 WZL；盛大新三端与盛大新WZL没有公开布局，
/// 这里以类型 4（16 位 RGB565）与 7（32 位 BGRA）区分。种类标记写保存时用的类型，没有图片的文件也认得出种类与位深；
/// 标记不是 3/4/5/7 的（如外来文件）只按记录类型判断。
/// </summary>
public static class LegacyWzl
{
    private const int HeaderSize = 64, HeadSize = 16;
    private const string Title = "www.shandagames.com";

    public static Etmir2Pak Open(string path)
    {
        path = Path.GetFullPath(path);
        return ResourceFiles.OpenPair(path, ".wzx", "WZL", HeaderSize, (pak, source, header, offsets) =>
        {
            var types = new HashSet<byte>();
            ResourceFiles.AttachAll(pak, source, offsets, (image, file, offset, i) => types.Add(Attach(image, file, offset, i)));
            int marker = BitConverter.ToInt32(header, 48);
            // A known marker is added to the record types, so a file with no images still has a
            // kind. Otherwise the marker is inferred: only type-3 records give 3, and anything
            // else, including no records, gives 5.
            if (marker is 3 or 4 or 5 or 7) types.Add((byte)marker);
            else marker = types.Count == 1 && types.Contains(3) ? 3 : 5;
            // Types 3 and 5 count as one kind. For example, records {3,5} with marker 5 give kinds
            // {5}: standard, 16-bit. Records {4,5} throw.
            List<int> kinds = types.Select(type => type == 3 ? 5 : (int)type).Distinct().ToList();
            if (kinds.Count > 1) throw new InvalidDataException("WZL 中混有不同种类的图片记录，无法识别。 ");
            if (kinds.Contains(4)) pak.ConfigureShandaNewWzl(path);
            else if (kinds.Contains(7)) pak.ConfigureShandaTrueColorWzl(path);
            else
            {
                pak.ConfigureStandardWzl(path);
                // Depth follows the marker, so a standard file marked 3 opens as 8-bit even if
                // some records are type 5.
                pak.SetBitDepth(marker == 3 ? 8 : 16);
            }
        });
    }

    public static void Save(Etmir2Pak pak, string path)
    {
        if (pak == null) throw new ArgumentNullException(nameof(pak));
        path = Path.GetFullPath(path);
        string indexPath = ResourceFiles.FindSibling(path, ".wzx") ?? Path.ChangeExtension(path, ".wzx");
        // True colour takes precedence over the other WZL flag. Standard files use type 3 for
        // 8-bit and type 5 for any other depth.
        byte type = (byte)(pak.IsShandaTrueColorWzl ? 7 : pak.IsShandaNewWzl ? 4 : pak.BitDepth == 8 ? 3 : 5);
        bool standard = type is 3 or 5;
        int depth = Etmir2Pak.PixelDepthFromType(type, 16), count = pak.Images.Count;
        var offsets = new uint[count];
        ResourceFiles.Replace(pak, path, indexPath, offsets, (output, tempIndex) =>
        {
            using (var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true))
            {
                writer.Write(ResourceFiles.Title(Title));
                writer.Write(count);
                writer.Write((int)type);
                // The 44-byte title plus count and type (52 bytes) are zero-padded up to the
                // 64-byte header.
                writer.Write(new byte[HeaderSize - 52]);
                for (int i = 0; i < count; i++)
                {
                    PakImage image = pak.Images[i];
                    // Empty images write no record and keep offset 0, which reads back from the
                    // index as an empty image.
                    if (image.IsEmpty) continue;
                    byte stored = image.LegacyWzlRecordType;
                    short width = image.Width, height = image.Height;
                    // Compressed bytes are reused unchanged when the record already has the target
                    // type, or when both are standard (types 3 and 5 may mix). Otherwise the image
                    // is re-encoded at the target depth and stored with the target type.
                    byte[]? data = (stored == type || standard && stored is 3 or 5) && image.CanUsePakPayloadPassthrough ? image.LoadPakPayloadPassthrough() : null;
                    if (data == null)
                    {
                        data = Etmir2Pak.CompressZlib(ResourceFiles.EncodeImage(image, depth, i, "WZL", out width, out height, out _));
                        stored = type;
                    }
                    // The offset is taken before the record is written and must leave room for the
                    // 16-byte head plus the data.
                    offsets[i] = ResourceFiles.NextOffset(output, HeadSize + data.Length, "WZL");
                    writer.Write(stored); writer.Write(new byte[3]);
                    writer.Write(width); writer.Write(height); writer.Write(image.OffsetX); writer.Write(image.OffsetY);
                    writer.Write(data.Length); writer.Write(data);
                }
            }
            ResourceFiles.WriteIndex(tempIndex, Title, offsets);
        }, Open, (image, source, offset, i) => Attach(image, source, offset, i));
        if (type == 4) pak.ConfigureShandaNewWzl(path);
        else if (type == 7) pak.ConfigureShandaTrueColorWzl(path);
        else pak.ConfigureStandardWzl(path);
    }

    /// <summary>读取并校验一张图的头，挂上懒加载与原样写回（打开与保存后共用），返回记录类型。</summary>
    private static byte Attach(PakImage image, ArchiveFileSource source, long offset, int index)
    {
        byte[]? head = offset >= HeaderSize && offset <= source.Length - HeadSize ? source.Read(offset, HeadSize) : null;
        byte type = head == null ? (byte)0 : head[0];
        short width = head == null ? (short)0 : BitConverter.ToInt16(head, 4), height = head == null ? (short)0 : BitConverter.ToInt16(head, 6);
        int length = head == null ? 0 : BitConverter.ToInt32(head, 12);
        // A head outside the file yields type 0, so the type check also rejects bad offsets. The
        // length must fit between the head and the end of the file.
        if (type is not (3 or 4 or 5 or 7) || width <= 0 || height <= 0 || length <= 0 || length > source.Length - offset - HeadSize)
            throw new InvalidDataException("WZL 第 " + index + " 张图片记录已损坏或类型未知。 ");
        int depth = Etmir2Pak.PixelDepthFromType(type, 16), size = Etmir2Pak.RowBytes(width, depth) * height;
        image.Width = width; image.Height = height; image.LegacyWzlRecordType = type;
        image.SetDecodedCoordinates(BitConverter.ToInt16(head!, 8), BitConverter.ToInt16(head!, 10));
        image.SetPakPayloadPassthrough(() => source.Read(offset + HeadSize, length));
        image.SetLazyBitmapLoader(() => Etmir2Pak.DecodePixels(GmZlib.Decompress(source.Read(offset + HeadSize, length), size), 0, width, height, width, height, depth, true, false));
        // The record spans head plus data; e.g. offset 64 with length 1000 marks 1016 bytes
        // starting at 64.
        image.MarkSaved(offset, HeadSize + length);
        return type;
    }
}

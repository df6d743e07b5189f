/*
 * Reads and writes WIL image libraries together with their .wix offset index. Open lets
 * ResourceFiles.OpenPair supply the WIL header and the index offsets, turns the colour count into
 * a bit depth, keeps a palette only when it differs from MirPalette, and hands every offset to
 * Attach. Attach checks each 8-byte image head and registers lazy loaders that read from the
 * shared source later. Save writes a fresh header with MirPalette and each non-empty image, then
 * the index from the offsets it collected. ResourceFiles.Replace gets Open and an Attach callback,
 * so the saved images can be attached to the new file.
 */
namespace Jalvelin.Pak;

/// <summary>
/// 传奇 WIL/WIX（WEMADE 公开布局）。WIL：44 字节标题、Int32 图片数、Int32 颜色数（256 / 65536 / 16777216；
/// 32 位没有公开取值，写 Int32.MaxValue）、Int32 调色板字节数（1024；16 位以上也可为 0）、调色板（B、G、R、保留）；
/// 每张图 8 字节头（宽、高、X、Y 各 Int16）后接自下而上、行按 4 字节对齐的像素，索引 0 / 值 0 为透明。
/// WIX：44 字节标题、Int32 图片数、每张图一个 Int32 偏移（0 = 空图）。保存时总写 MirPalette。
/// </summary>
public static class LegacyWil
{
    private const int HeaderSize = 56, PaletteSize = 1024, HeadSize = 8;
    private const string Title = "ILIB v1.0-WEMADE Entertainment inc.", IndexTitle = "INDX v1.0-WEMADE Entertainment inc.";

    public static Etmir2Pak Open(string path)
    {
        path = Path.GetFullPath(path);
        return ResourceFiles.OpenPair(path, ".wix", "WIL", HeaderSize, (pak, source, header, offsets) =>
        {
            int colors = BitConverter.ToInt32(header, 48), paletteSize = BitConverter.ToInt32(header, 52);
            // Only the four listed colour counts give a depth; 65536, for example, gives 16, and
            // any other count gives 0, which the next check rejects.
            int depth = colors == 256 ? 8 : colors == 1 << 16 ? 16 : colors == 1 << 24 ? 24 : colors == int.MaxValue ? 32 : 0;
            // A 1024-byte palette is always accepted, and a 0-byte palette only above 8 bits. The
            // file must also hold the header plus the palette, so an 8-bit file with palette size
            // 0 is refused.
            if (depth == 0 || paletteSize != PaletteSize && (paletteSize != 0 || depth == 8) || source.Length < HeaderSize + paletteSize)
                throw new InvalidDataException("不支持的 WIL 文件头（颜色数 " + colors + "，调色板 " + paletteSize + " 字节）。 ");
            byte[]? palette = paletteSize == 0 ? null : source.Read(HeaderSize, paletteSize);
            // A palette equal to MirPalette becomes null so that Attach treats it as the default,
            // which is what lets 8-bit pixels pass through unchanged on save.
            if (palette != null && palette.SequenceEqual(Etmir2Pak.MirPalette)) palette = null;
            pak.SetBitDepth(depth);
            // Image data starts after the header and palette, so Attach refuses any offset that
            // points into either of them.
            ResourceFiles.AttachAll(pak, source, offsets, (image, file, offset, i) => Attach(image, file, offset, HeaderSize + paletteSize, depth, palette, i));
        });
    }

    public static void Save(Etmir2Pak pak, string path)
    {
        if (pak == null) throw new ArgumentNullException(nameof(pak));
        path = Path.GetFullPath(path);
        string indexPath = ResourceFiles.FindSibling(path, ".wix") ?? Path.ChangeExtension(path, ".wix");
        int depth = pak.BitDepth, count = pak.Images.Count;
        byte type = Etmir2Pak.RecordType(depth);
        // Stored bytes are reused only when the source is already WIL and the record type matches
        // the target depth.
        bool sameFormat = pak.Variant == "WIL";
        var offsets = new uint[count];
        ResourceFiles.Replace(pak, path, indexPath, offsets, (output, tempIndex) =>
        {
            using (var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true))
            {
                writer.Write(ResourceFiles.Title(Title));
                writer.Write(count);
                // The count matches Open's mapping: depth 16 gives 1 << 16 = 65536, and 32 bits
                // uses int.MaxValue.
                writer.Write(depth == 32 ? int.MaxValue : 1 << depth);
                writer.Write(PaletteSize);
                writer.Write(Etmir2Pak.MirPalette);
                for (int i = 0; i < count; i++)
                {
                    PakImage image = pak.Images[i];
                    // Empty images write nothing and keep offset 0, which marks an empty slot in
                    // the index.
                    if (image.IsEmpty) continue;
                    short width = image.Width, height = image.Height;
                    // Passed-through bytes are the stored pixels without the 8-byte head. The
                    // image's own width and height are written with them, and only re-encoding
                    // replaces those sizes.
                    byte[]? data = sameFormat && image.RecordType == type && image.CanUsePakPayloadPassthrough ? image.LoadPakPayloadPassthrough() : null;
                    data ??= ResourceFiles.EncodeImage(image, depth, i, "WIL", out width, out height, out _);
                    // The size passed here covers the 8-byte head plus the pixel data written
                    // right after it.
                    offsets[i] = ResourceFiles.NextOffset(output, HeadSize + data.Length, "WIL");
                    writer.Write(width); writer.Write(height); writer.Write(image.OffsetX); writer.Write(image.OffsetY);
                    writer.Write(data);
                }
            }
            // The index is written last because the offsets are known only once every image has
            // been placed.
            ResourceFiles.WriteIndex(tempIndex, IndexTitle, offsets);
        }, Open, (image, source, offset, i) => Attach(image, source, offset, HeaderSize + PaletteSize, depth, null, i));
        pak.Variant = "WIL";
    }

    /// <summary>读取并校验一张图的头，挂上懒加载；调色板为 null 表示 MirPalette，只有这时 8 位像素才能原样写回。</summary>
    private static void Attach(PakImage image, ArchiveFileSource source, long offset, long dataStart, int depth, byte[]? palette, int index)
    {
        // The head is read only when the offset lies past the header and palette and all 8 bytes
        // fit in the file; otherwise head stays null and the record counts as damaged.
        byte[]? head = offset >= dataStart && offset <= source.Length - HeadSize ? source.Read(offset, HeadSize) : null;
        short width = head == null ? (short)0 : BitConverter.ToInt16(head, 0), height = head == null ? (short)0 : BitConverter.ToInt16(head, 2);
        // The size is computed in long so a large width times height cannot overflow before the
        // bounds checks.
        long stored = (long)Etmir2Pak.RowBytes(width, depth) * height;
        if (head == null || width <= 0 || height <= 0 || stored > source.Length - offset - HeadSize || stored > int.MaxValue)
            throw new InvalidDataException("WIL 第 " + index + " 张图片记录已损坏。 ");
        int size = (int)stored;
        image.Width = width; image.Height = height; image.RecordType = Etmir2Pak.RecordType(depth);
        image.SetDecodedCoordinates(BitConverter.ToInt16(head, 4), BitConverter.ToInt16(head, 6));
        // 8-bit images with their own palette get no passthrough, because Save always writes
        // MirPalette and their raw indices would then show the wrong colours.
        image.SetPakPayloadPassthrough(depth != 8 || palette == null ? () => source.Read(offset + HeadSize, size) : null);
        // Each load reads the bytes again from the source; a null palette falls back to
        // MirPalette.
        image.SetLazyBitmapLoader(() => Decode(source.Read(offset + HeadSize, size), width, height, depth, palette ?? Etmir2Pak.MirPalette));
        image.MarkSaved(offset, HeadSize + size);
    }

    /// <summary>8 位像素按文件自带的调色板展开成 BGRA（索引 0 透明），其余位深直接解码。</summary>
    private static Bitmap Decode(byte[] data, int width, int height, int depth, byte[] palette)
    {
        if (depth != 8) return Etmir2Pak.DecodePixels(data, 0, width, height, width, height, depth, true, false);
        // Source rows use the padded stride, while the BGRA buffer is packed at width * 4 bytes
        // per row.
        int stride = Etmir2Pak.RowBytes(width, 8);
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int entry = data[y * stride + x], p = (y * width + x) * 4;
                // Index 0 leaves the pixel as all zero bytes, so it stays fully transparent.
                if (entry == 0) continue;
                // Only B, G and R are copied; entry 5, for example, reads palette bytes 20 to 22
                // and skips the reserved fourth byte, and alpha is then set opaque.
                Buffer.BlockCopy(palette, entry * 4, bgra, p, 3);
                bgra[p + 3] = 255;
            }
        return Etmir2Pak.DecodePixels(bgra, 0, width, height, width, height, 32, true, false);
    }
}

/*
 * Reads and writes a paired image archive: a .pdb data file holding one record per image, and a
 * .pdx index holding a header, an image count and one 32-bit record offset per image. Open checks
 * the signature and stored password in both headers, then builds an Etmir2Pak whose images read
 * their bytes on demand through one shared HgeDataSource handle and decode to 32-bit ARGB bitmaps
 * only when asked. Save writes both files under temporary names and reopens them as a check. It
 * then swaps the pair in behind backups and rebinds every image to the new file. A payload may be
 * raw pixels, GmZlib-compressed data, or compressed data whose first 128 bytes are DES-transformed
 * with a key taken from the password.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Security.Cryptography;

namespace Jalvelin.Pak
{
    public static class HgePdb
    {
        /// <summary>
        /// Both files start with this fixed header: a length-prefixed signature at byte 0, a
        /// length-prefixed hex password field at byte 31 and the image count as a 32-bit integer at
        /// byte 292.
        /// </summary>
        private const int HeaderSize = 296;
        /// <summary>
        /// Each PDB record begins with these 20 bytes, in order: type, packed width, packed height,
        /// offset X, offset Y, flags, payload length and auxiliary length; the payload follows
        /// directly.
        /// </summary>
        private const int RecordHeaderSize = 20;
        /// <summary>
        /// Format codes understood by DecodeBitmap; when Save re-encodes an image it only ever
        /// writes PdbFmtArgb1555, so other codes survive only through passthrough.
        /// </summary>
        private const ushort PdbFmt8Bit = 0;
        private const ushort PdbFmt16Bit = 1;
        private const ushort PdbFmtRgb565 = 2;
        private const ushort PdbFmtArgb1555 = 3;
        private const ushort PdbFmtArgb4444 = 4;
        private const ushort PdbFmtArgb8888 = 5;
        private const ushort PdbFmtRgb888 = 6;
        private const string Signature = "HGESOFT 1.0";
        /// <summary>
        /// Only Create falls back to this value when given null; Open, ValidatePassword and
        /// ChangePassword treat null as the empty password instead.
        /// </summary>
        public const string SuggestedPassword = "JalveLin";


        public static Etmir2Pak Create(string? password)
        { return Etmir2Pak.CreateHgePdb(password == null ? SuggestedPassword : password); }

        /// <summary>
        /// Returns true only when both files exist, both carry the signature and both password
        /// fields equal the given password, with null meaning empty. Any exception, such as an
        /// unparsable password field, becomes false.
        /// </summary>
        public static bool ValidatePassword(string pdbPath, string? password)
        {
            try
            {
                // GetPairPath tries the lowercase extension first, then the uppercase one.
                string pdxPath = GetPairPath(pdbPath, ".pdx");
                if (!File.Exists(pdbPath) || !File.Exists(pdxPath)) return false;
                byte[] pdb = ReadHeader(pdbPath), pdx = ReadHeader(pdxPath);
                return HasSignature(pdb) && HasSignature(pdx)
                    && string.Equals(ReadPassword(pdb), password ?? string.Empty, StringComparison.Ordinal)
                    && string.Equals(ReadPassword(pdx), password ?? string.Empty, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Open throws if the old password is wrong, so nothing is written then. A null new
        /// password becomes the empty string rather than being passed on, because Save would read
        /// null as "keep archive.Password".
        /// </summary>
        public static void ChangePassword(string pdbPath, string? oldPassword, string? newPassword)
        {
            using (var archive = Open(pdbPath, oldPassword))
            { Save(archive, pdbPath, newPassword ?? string.Empty); }
        }

        public static Etmir2Pak Open(string pdbPath, string? password)
        {
            if (string.IsNullOrEmpty(pdbPath)) throw new ArgumentNullException(nameof(pdbPath));
            pdbPath = Path.GetFullPath(pdbPath);
            string pdxPath = GetPairPath(pdbPath, ".pdx");
            if (!File.Exists(pdxPath)) throw new FileNotFoundException("未找到与 PDB 配对的 PDX 索引文件。", pdxPath);
            byte[] pdbHeader = ReadHeader(pdbPath);
            // The whole PDX is loaded because it holds the offset table; only the PDB header is
            // read here, and records are read later on demand.
            byte[] pdx = File.ReadAllBytes(pdxPath);
            if (pdbHeader.Length < HeaderSize || pdx.Length < HeaderSize)
                throw new InvalidDataException("文件太小，不是有效的 HGE PDB/PDX。 ");
            if (!HasSignature(pdbHeader) || !HasSignature(pdx))
                throw new InvalidDataException("文件头不是原生 HGESOFT 1.0 PDB/PDX。 ");
            string actualPassword = password ?? string.Empty;
            if (!string.Equals(ReadPassword(pdbHeader), actualPassword, StringComparison.Ordinal)
                || !string.Equals(ReadPassword(pdx), actualPassword, StringComparison.Ordinal))
                throw new InvalidDataException("HGE PDB 密码不正确。 ");

            // The long arithmetic keeps the bound check from overflowing; for example, a count of
            // 3 needs a PDX of at least 296 + 12 = 308 bytes.
            int count = ReadInt32(pdx, 292);
            if (count < 0 || count > 10000000 || HeaderSize + (long)count * 4L > pdx.Length)
                throw new InvalidDataException("HGE PDX 的图片数量或索引长度无效。 ");

            var archive = Etmir2Pak.CreateHgePdb(actualPassword);
            archive.ConfigureHgePdb(pdbPath);
            // One read handle serves every image in this archive. AddOwnedResource hands it to the
            // archive, so the catch below releases it by disposing the archive.
            var source = new HgeDataSource(pdbPath);
            try
            {
                archive.AddOwnedResource(source);
                for (int i = 0; i < count; i++)
                {
                    uint rawOffset = ReadUInt32(pdx, HeaderSize + i * 4);
                    // A zero offset marks an empty slot; an empty PakImage keeps list indexes
                    // aligned with the index file. A real record can never sit at 0, because the
                    // header occupies it.
                    if (rawOffset == 0) { archive.Images.Add(new PakImage()); continue; }
                    long offset = rawOffset;
                    // Checked against the PDB length captured when the source was opened.
                    if (offset + RecordHeaderSize > source.Length)
                        throw new InvalidDataException($"HGE PDX 第 {i} 项的记录偏移超出 PDB。 ");
                    byte[] head = source.Read(offset, RecordHeaderSize);
                    ushort type = ReadUInt16(head, 0), packedWidth = ReadUInt16(head, 2), packedHeight = ReadUInt16(head, 4);
                    short offsetX = ReadInt16(head, 6), offsetY = ReadInt16(head, 8);
                    ushort flags = ReadUInt16(head, 10);
                    uint length = ReadUInt32(head, 12), auxiliaryLength = ReadUInt32(head, 16);
                    // Lengths above int.MaxValue are rejected because HgeDataSource.Read takes an
                    // int count.
                    if (length > int.MaxValue || offset + RecordHeaderSize + length > source.Length)
                        throw new InvalidDataException($"HGE PDB 第 {i} 项的数据长度无效。 ");
                    // Dimensions are stored shifted left by 4 bits, the reverse of PackDimension;
                    // for example, packed 0x0640 gives 100. The raw packed values are still kept
                    // on the image so passthrough can write them back unchanged.
                    int width = packedWidth >> 4, height = packedHeight >> 4;

                    // The lambdas below capture these locals and the shared source, so each image
                    // reads its own byte range later, after Open has returned.
                    long stableOffset = offset;
                    uint stableLength = length;
                    ushort stableType = type;
                    uint stableAuxiliaryLength = auxiliaryLength;
                    string stablePassword = actualPassword;
                    // RecordType is a byte, so the type is capped at 255; the full value stays in
                    // HgeRecordType.
                    var image = new PakImage
                    {
                        Offset = offset, StoredSize = length, Width = checked((short)width), Height = checked((short)height),
                        RecordType = checked((byte)Math.Min((int)type, 255)), StorageWidth = checked((short)width), StorageHeight = checked((short)height),
                        HgeNativePayload = true, HgeRecordType = type, HgePackedWidth = packedWidth, HgePackedHeight = packedHeight,
                        HgeRecordFlags = flags, HgeAuxiliaryLength = auxiliaryLength
                    };
                    image.SetDecodedCoordinates(offsetX, offsetY);
                    // Passthrough yields the payload without its 20-byte header, so Save can copy
                    // it as is. The bitmap loader reads the same bytes and decodes them with the
                    // password this archive was opened with.
                    image.SetPakPayloadPassthrough(() => source.Read(stableOffset + RecordHeaderSize, checked((int)stableLength)));
                    image.SetLazyBitmapLoader(() => DecodeBitmap(stableType, source.Read(stableOffset + RecordHeaderSize, checked((int)stableLength)), stableAuxiliaryLength, width, height, stablePassword));
                    archive.Images.Add(image);
                }
                return archive;
            }
            catch { archive.Dispose(); throw; }
        }

        /// <summary>
        /// A null password keeps archive.Password, and the target is forced to a .pdb extension
        /// with a .pdx beside it.
        /// </summary>
        public static void Save(Etmir2Pak archive, string pdbPath, string? password)
        {
            if (archive == null) throw new ArgumentNullException(nameof(archive));
            if (string.IsNullOrEmpty(pdbPath)) throw new ArgumentNullException(nameof(pdbPath));
            pdbPath = Path.GetFullPath(Path.ChangeExtension(pdbPath, ".pdb"));
            string pdxPath = Path.ChangeExtension(pdbPath, ".pdx");
            string actualPassword = password ?? archive.Password;
            // Temporary files go in the target directory so the final moves are renames within
            // that directory. The process id plus a GUID keeps concurrent saves from colliding,
            // and FileMode.CreateNew below refuses to overwrite anything.
            string tempBase = Path.Combine(Path.GetDirectoryName(pdbPath) ?? string.Empty,
                "." + Path.GetFileNameWithoutExtension(pdbPath) + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N"));
            string tempPdb = tempBase + ".pdb", tempPdx = tempBase + ".pdx";
            // These parallel arrays record what was written at each index so images can be rebound
            // after the commit. Offsets stay 0 for empty images, which Open reads back as empty
            // slots.
            var offsets = new uint[archive.Images.Count]; var rawLengths = new int[archive.Images.Count];
            var rawTypes = new ushort[archive.Images.Count]; var rawWidths = new ushort[archive.Images.Count];
            var rawHeights = new ushort[archive.Images.Count]; var rawFlags = new ushort[archive.Images.Count];
            var rawAuxLengths = new uint[archive.Images.Count];
            try
            {
                using (var pdbStream = new FileStream(tempPdb, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
                using (var writer = new BinaryWriter(pdbStream, Encoding.ASCII, true))
                {
                    // The PDB header carries a count of 0; only the PDX header holds the real
                    // image count.
                    writer.Write(BuildHeader(actualPassword, 0));
                    // When there are no images or the first one is empty, a zeroed 20-byte block
                    // follows the header; no index entry points at it.
                    if (archive.Images.Count == 0 || archive.Images[0].IsEmpty) writer.Write(new byte[RecordHeaderSize]);
                    for (int i = 0; i < archive.Images.Count; i++)
                    {
                        PakImage image = archive.Images[i];
                        if (image.IsEmpty) continue;
                        byte[] payload; ushort type, packedWidth, packedHeight, flags; uint auxiliaryLength;
                        // Stored bytes are copied only if the password is unchanged. Their first
                        // 128 bytes may be DES-transformed under archive.Password, and under a
                        // different password they would no longer decode.
                        if (image.HgeNativePayload && image.CanUsePakPayloadPassthrough &&
                            string.Equals(archive.Password, actualPassword, StringComparison.Ordinal))
                        {
                            payload = image.LoadPakPayloadPassthrough(); type = image.HgeRecordType;
                            packedWidth = image.HgePackedWidth; packedHeight = image.HgePackedHeight;
                            flags = image.HgeRecordFlags; auxiliaryLength = image.HgeAuxiliaryLength;
                        }
                        else
                        {
                            bool disposeBitmap;
                            // disposeBitmap reports whether this caller owns the returned bitmap
                            // and must dispose it.
                            Bitmap? bitmap = image.LoadBitmapForTransientRead(out disposeBitmap);
                            if (bitmap == null)
                                throw new InvalidDataException($"第 {i} 张 HGE 图片无法解码，已停止保存以保护原图库。 ", image.BitmapLoadError);
                            try
                            {
                                // Re-encoded images always get flags 0 and an auxiliary length
                                // equal to the payload length. That non-zero value keeps
                                // DecodePayload from treating the payload as raw pixels on its
                                // first check.
                                payload = EncodeArgb1555(bitmap, actualPassword); type = PdbFmtArgb1555;
                                packedWidth = PackDimension(bitmap.Width, "宽度"); packedHeight = PackDimension(bitmap.Height, "高度");
                                flags = 0; auxiliaryLength = (uint)payload.Length;
                            }
                            finally { if (disposeBitmap) bitmap.Dispose(); }
                        }
                        if (payload == null || payload.Length == 0)
                            throw new InvalidDataException($"第 {i} 张 HGE 图片的数据为空。 ");
                        // Offsets are stored as uint in the PDX, so every record must start below
                        // 4 GiB.
                        if (pdbStream.Position > uint.MaxValue)
                            throw new InvalidDataException("HGE PDB 超过 UInt32（4 GiB）索引限制。 ");
                        offsets[i] = checked((uint)pdbStream.Position);
                        writer.Write(type); writer.Write(packedWidth); writer.Write(packedHeight);
                        // Offsets come from the image's current values rather than the original
                        // record, so edited coordinates are saved even when the payload is passed
                        // through.
                        writer.Write(image.OffsetX); writer.Write(image.OffsetY); writer.Write(flags);
                        writer.Write((uint)payload.Length); writer.Write(auxiliaryLength);
                        writer.Write(payload); rawLengths[i] = payload.Length;
                        rawTypes[i] = type; rawWidths[i] = packedWidth; rawHeights[i] = packedHeight;
                        rawFlags[i] = flags; rawAuxLengths[i] = auxiliaryLength;
                    }
                    // Flushing to disk before the PDX is written and the pair is committed means
                    // the check and the commit see complete data.
                    pdbStream.Flush(true);
                }
                using (var pdxStream = new FileStream(tempPdx, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.SequentialScan))
                using (var writer = new BinaryWriter(pdxStream, Encoding.ASCII, true))
                {
                    writer.Write(BuildHeader(actualPassword, archive.Images.Count));
                    for (int i = 0; i < offsets.Length; i++) writer.Write(offsets[i]);
                    pdxStream.Flush(true);
                }
                // Reopening the temporary pair re-runs every header, password, offset and length
                // check; Open finds tempPdx because it shares tempPdb's base name. No image is
                // decoded here.
                using (Etmir2Pak check = Open(tempPdb, actualPassword))
                { if (check.Images.Count != archive.Images.Count) throw new InvalidDataException("保存后的 HGE PDB/PDX 索引校验失败。 "); }
                // The originals are replaced only after the check passes; any earlier failure
                // leaves them untouched, and the catch deletes the temporary files.
                CommitPair(tempPdb, pdbPath, tempPdx, pdxPath);
                archive.Password = actualPassword; archive.ConfigureHgePdb(pdbPath);
                // Loaders bound to the previous file's handle are detached before the archive's
                // owned resources are released, so no image keeps reading from that handle.
                foreach (var image in archive.Images)
                {
                    image.DetachLazyBitmapLoader();
                }
                archive.ReleaseOwnedResourcesWithoutMaterializing();
                // A new source is opened only when at least one image is non-empty, and that
                // single handle is shared by all of them.
                HgeDataSource? source = null;
                for (int i = 0; i < archive.Images.Count; i++)
                {
                    PakImage image = archive.Images[i];
                    if (offsets[i] == 0) { image.MarkSaved(0, 0); continue; }
                    image.HgeNativePayload = true; image.HgeRecordType = rawTypes[i];
                    image.HgePackedWidth = rawWidths[i]; image.HgePackedHeight = rawHeights[i];
                    image.HgeRecordFlags = rawFlags[i]; image.HgeAuxiliaryLength = rawAuxLengths[i];
                    if (source == null) source = new HgeDataSource(pdbPath);
                    HgeDataSource stableSource = source; long stableOffset = offsets[i]; int stableLength = rawLengths[i];
                    ushort stableType = rawTypes[i]; uint stableAux = rawAuxLengths[i];
                    int width = rawWidths[i] >> 4, height = rawHeights[i] >> 4;
                    image.SetPakPayloadPassthrough(() => stableSource.Read(stableOffset + RecordHeaderSize, stableLength));
                    // The loader decodes with actualPassword, the password the new file was
                    // written with.
                    image.SetLazyBitmapLoader(() => DecodeBitmap(stableType, stableSource.Read(stableOffset + RecordHeaderSize, stableLength), stableAux, width, height, actualPassword));
                    image.MarkSaved(stableOffset, stableLength);
                }
                if (source != null) archive.AddOwnedResource(source);
            }
            catch { TryDelete(tempPdb); TryDelete(tempPdx); throw; }
        }

        /// <summary>
        /// The source rows are padded to a multiple of 4 bytes. For example, width 3 in a 2-byte
        /// format gives stride (6 + 3) &amp; ~3 = 8, so height 2 expects 16 bytes from
        /// DecodePayload.
        /// </summary>
        private static Bitmap DecodeBitmap(ushort type, byte[] payload, uint auxiliaryLength, int width, int height, string? password)
        {
            if (width <= 0 || height <= 0) throw new InvalidDataException("HGE 图片尺寸无效。 ");
            int bpp = type == PdbFmt8Bit ? 1 : type == PdbFmt16Bit || type == PdbFmtRgb565 || type == PdbFmtArgb1555 || type == PdbFmtArgb4444 ? 2 : type == PdbFmtArgb8888 ? 4 : type == PdbFmtRgb888 ? 3 : 0;
            if (bpp == 0) throw new NotSupportedException($"未知 HGE 图片格式编号：{type}。 ");
            int stride = checked(width * bpp + 3) & ~3, expected = checked(stride * height);
            byte[] pixels = DecodePayload(payload, auxiliaryLength, expected, password);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData output = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                int outStride = Math.Abs(output.Stride); byte[] row = new byte[checked(outStride * height)];
                for (int y = 0; y < height; y++)
                {
                    // A negative stride means a bottom-up bitmap, so source row y goes to output
                    // row height-1-y.
                    int outRow = output.Stride >= 0 ? y * outStride : (height - 1 - y) * outStride;
                    for (int x = 0; x < width; x++)
                    {
                        int src = y * stride + x * bpp, dst = outRow + x * 4;
                        if (type == PdbFmt8Bit)
                        {
                            // Each palette entry takes 4 bytes in Etmir2Pak.MirPalette; index 0 is
                            // transparent and every other index is opaque.
                            int index = pixels[src] * 4; row[dst] = Etmir2Pak.MirPalette[index]; row[dst + 1] = Etmir2Pak.MirPalette[index + 1];
                            row[dst + 2] = Etmir2Pak.MirPalette[index + 2]; row[dst + 3] = pixels[src] == 0 ? (byte)0 : (byte)255;
                        }
                        else if (type == PdbFmtArgb8888) { row[dst] = pixels[src]; row[dst + 1] = pixels[src + 1]; row[dst + 2] = pixels[src + 2]; row[dst + 3] = pixels[src + 3]; }
                        else if (type == PdbFmtRgb888) { row[dst] = pixels[src]; row[dst + 1] = pixels[src + 1]; row[dst + 2] = pixels[src + 2]; row[dst + 3] = 255; }
                        else
                        {
                            ushort value = (ushort)(pixels[src] | (pixels[src + 1] << 8));
                            // Multiplying by 17 maps a 4-bit channel 0..15 onto 0..255, since 15 ×
                            // 17 = 255.
                            if (type == PdbFmtArgb4444) { row[dst] = (byte)((value & 15) * 17); row[dst + 1] = (byte)(((value >> 4) & 15) * 17); row[dst + 2] = (byte)(((value >> 8) & 15) * 17); row[dst + 3] = (byte)(((value >> 12) & 15) * 17); }
                            else
                            {
                                bool green6 = type == PdbFmtRgb565;
                                // A 5-bit channel scales by 255/31, so 31 gives 255 and 16 gives
                                // 131. In RGB565 green has 6 bits and red starts at bit 11; the
                                // other two-byte formats use 5 bits each, with red at bit 10.
                                // ARGB1555 takes alpha from the top bit, while the remaining
                                // formats make only the value 0 transparent.
                                row[dst] = (byte)((value & 31) * 255 / 31); row[dst + 1] = (byte)(((value >> 5) & (green6 ? 63 : 31)) * 255 / (green6 ? 63 : 31));
                                row[dst + 2] = (byte)(((value >> (green6 ? 11 : 10)) & 31) * 255 / 31); row[dst + 3] = type == PdbFmtArgb1555 ? ((value & 0x8000) != 0 ? (byte)255 : (byte)0) : (value == 0 ? (byte)0 : (byte)255);
                            }
                        }
                    }
                }
                // The buffer holds the whole image and is copied in one call, which is valid
                // because outRow already accounts for the stride sign.
                Marshal.Copy(row, 0, output.Scan0, row.Length);
            }
            finally { bitmap.UnlockBits(output); }
            return bitmap;
        }

        /// <summary>
        /// Tries, in order: raw pixels when the auxiliary length is 0 and the size matches; plain
        /// decompression; for payloads of at least 128 bytes with a password, undoing the DES
        /// prefix and then decompressing or taking the result as raw; and finally raw pixels of the
        /// exact size.
        /// </summary>
        private static byte[] DecodePayload(byte[] payload, uint auxiliaryLength, int expected, string? password)
        {
            if (payload == null) throw new InvalidDataException("HGE 图片数据为空。 ");
            if (auxiliaryLength == 0 && payload.Length == expected) return (byte[])payload.Clone();
            if (TryDecompress(payload, expected, out byte[]? decoded)) return decoded!;
            if (payload.Length >= 128 && !string.IsNullOrEmpty(password))
            {
                byte[] transformed = TransformDesPrefix(payload, password!, false);
                if (TryDecompress(transformed, expected, out decoded)) return decoded!;
                if (transformed.Length == expected) return transformed;
            }
            if (payload.Length == expected) return (byte[])payload.Clone();
            throw new InvalidDataException("HGE 图片压缩数据无法解码或长度与像素格式不一致。 ");
        }

        /// <summary>
        /// Any exception, a null result or a length other than expected counts as failure, so
        /// DecodePayload can move on to its next attempt.
        /// </summary>
        private static bool TryDecompress(byte[] payload, int expected, out byte[]? decoded)
        {
            try { decoded = GmZlib.Decompress(payload, expected); return decoded != null && decoded.Length == expected; }
            catch { decoded = null; return false; }
        }

        /// <summary>
        /// The 4095 limit matches the 12 bits PackDimension leaves for each dimension.
        /// </summary>
        private static byte[] EncodeArgb1555(Bitmap source, string password)
        {
            if (source.Width <= 0 || source.Height <= 0) throw new InvalidDataException("HGE 图片尺寸无效。 ");
            if (source.Width > 4095 || source.Height > 4095) throw new InvalidDataException("HGE PDB 的单张图片宽高不能超过 4095。 ");
            var normalized = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(normalized))
            {
                // SourceCopy copies alpha into the normalized 32bpp copy instead of blending it,
                // so transparency survives.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            int stride = checked(source.Width * 2 + 3) & ~3; byte[] raw = new byte[checked(stride * source.Height)];
            BitmapData input = normalized.LockBits(new Rectangle(0, 0, normalized.Width, normalized.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int inStride = Math.Abs(input.Stride); byte[] row = new byte[checked(inStride * normalized.Height)];
                Marshal.Copy(input.Scan0, row, 0, row.Length);
                for (int y = 0; y < normalized.Height; y++)
                {
                    int sourceRow = input.Stride >= 0 ? y * inStride : (normalized.Height - 1 - y) * inStride;
                    for (int x = 0; x < normalized.Width; x++)
                    {
                        int p = sourceRow + x * 4; byte b = row[p], g = row[p + 1], r = row[p + 2]; byte a = row[p + 3];
                        // Alpha below 128 becomes 0, which clears every channel. Otherwise the top
                        // bit is set and each channel is rounded to 5 bits; for example, r = 200
                        // gives (6200 + 127) / 255 = 24, and 255 gives 31.
                        ushort value = a < 128 ? (ushort)0 : (ushort)(0x8000 | (((r * 31 + 127) / 255) << 10) | (((g * 31 + 127) / 255) << 5) | ((b * 31 + 127) / 255));
                        int offset = y * stride + x * 2; raw[offset]=(byte)value; raw[offset+1]=(byte)(value>>8);
                    }
                }
            }
            finally { normalized.UnlockBits(input); normalized.Dispose(); }
            byte[] compressed = GmZlib.Compress(raw, 7);
            // Only outputs of at least 128 bytes get the DES prefix, the same threshold
            // DecodePayload uses before it tries decryption.
            if (compressed.Length < 128 || string.IsNullOrEmpty(password)) return compressed;
            return TransformDesPrefix(compressed, password!, true);
        }

        /// <summary>
        /// Only the first 128 bytes, 16 DES blocks, are transformed, and the rest is copied
        /// unchanged; ECB without padding works because 128 is a multiple of 8. The key is the
        /// first 8 ANSI bytes of the password, zero-padded, so "abc" gives 61 62 63 00 00 00 00 00.
        /// Keys that DES rejects surface as InvalidDataException.
        /// </summary>
        private static byte[] TransformDesPrefix(byte[] source, string password, bool encrypt)
        {
            byte[] result = (byte[])source.Clone(); if (result.Length < 128 || string.IsNullOrEmpty(password)) return result;
            byte[] keyBytes = GetAnsiEncoding().GetBytes(password); byte[] key = new byte[8]; Buffer.BlockCopy(keyBytes, 0, key, 0, Math.Min(key.Length, keyBytes.Length));
            try
            {
                using (DES des = DES.Create())
                {
                    des.Mode = CipherMode.ECB; des.Padding = PaddingMode.None; des.Key = key;
                    using (ICryptoTransform transform = encrypt ? des.CreateEncryptor() : des.CreateDecryptor())
                    { Buffer.BlockCopy(transform.TransformFinalBlock(result, 0, 128), 0, result, 0, 128); }
                }
                return result;
            }
            catch (CryptographicException exception) { throw new InvalidDataException("HGE PDB 密码无法生成有效的 DES 密钥。 ", exception); }
        }

        /// <summary>
        /// Shifts the value into the high 12 bits; the largest allowed value gives 4095 &lt;&lt; 4
        /// = 65520, which still fits a ushort.
        /// </summary>
        private static ushort PackDimension(int value, string name)
        {
            if (value <= 0 || value > 4095) throw new InvalidDataException("HGE 图片" + name + "必须在 1 到 4095 之间。 ");
            return checked((ushort)(value << 4));
        }

        private static byte[] BuildHeader(string? password, int count)
        {
            var header = new byte[HeaderSize]; byte[] signature = Encoding.ASCII.GetBytes(Signature);
            header[0] = (byte)signature.Length; Buffer.BlockCopy(signature, 0, header, 1, signature.Length);
            byte[] bytes = GetAnsiEncoding().GetBytes(password ?? string.Empty);
            // The 127-byte limit gives at most 254 hex characters, ending at byte 286, before the
            // count at 292.
            if (bytes.Length > 127) throw new InvalidDataException("HGE PDB 密码的 ANSI 字节长度不能超过 127。 ");
            string hex = EncodePassword(bytes); byte[] ascii = Encoding.ASCII.GetBytes(hex);
            header[31] = (byte)ascii.Length; Buffer.BlockCopy(ascii, 0, header, 32, ascii.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, header, 292, 4);
            return header;
        }

        private static string ReadPassword(byte[] header)
        {
            // An odd length or a field running past the header is rejected. A pair that is not hex
            // makes byte.Parse throw FormatException, which Open passes on and ValidatePassword
            // turns into false.
            int length = header[31]; if ((length & 1) != 0 || 32 + length > HeaderSize) throw new InvalidDataException("HGE PDB 密码字段无效。 ");
            byte[] bytes = new byte[length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                string hex = Encoding.ASCII.GetString(header, 32 + i * 2, 2);
                // Each byte was XORed with 62 before being hex-encoded, so EncodePassword and this
                // loop invert each other.
                bytes[i] = (byte)(byte.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture) ^ 62);
            }
            return GetAnsiEncoding().GetString(bytes);
        }

        private static string EncodePassword(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) builder.Append(((byte)(bytes[i] ^ 62)).ToString("X2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Password bytes depend on the current culture's ANSI code page, with UTF-8 used if that
        /// page is unavailable, so a non-ASCII password may read back differently under another
        /// culture.
        /// </summary>
        private static Encoding GetAnsiEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
            catch { return Encoding.UTF8; }
        }

        private static byte[] ReadHeader(string path)
        {
            var header = new byte[HeaderSize];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            { int total = 0; while (total < header.Length) { int read = stream.Read(header, total, header.Length - total); if (read == 0) break; total += read; } if (total != header.Length) throw new InvalidDataException("HGE 文件头不完整。 "); }
            return header;
        }

        private static bool HasSignature(byte[] data)
        { return data != null && data.Length >= 12 && data[0] == Signature.Length && Encoding.ASCII.GetString(data, 1, Signature.Length) == Signature; }

        private static string GetPairPath(string path, string extension)
        {
            string primary = Path.ChangeExtension(path, extension.ToLowerInvariant());
            if (File.Exists(primary)) return primary;
            string uppercase = Path.ChangeExtension(path, extension.ToUpperInvariant());
            // When neither variant exists, the lowercase path is returned so the caller's
            // existence check fails and reports that name.
            return File.Exists(uppercase) ? uppercase : primary;
        }

        /// <summary>
        /// Existing files are first renamed to GUID-suffixed backups, then the temporary files are
        /// moved in and the backups deleted. On failure, any moved-in file is removed and the
        /// backups are moved back with overwrite.
        /// </summary>
        private static void CommitPair(string tempPdb, string pdbPath, string tempPdx, string pdxPath)
        {
            string suffix = "." + Guid.NewGuid().ToString("N") + ".bak";
            string backupPdb = pdbPath + suffix, backupPdx = pdxPath + suffix;
            bool movedPdb = File.Exists(pdbPath), movedPdx = File.Exists(pdxPath), stagedPdb = false, stagedPdx = false;
            try
            {
                if (movedPdb) File.Move(pdbPath, backupPdb);
                if (movedPdx) File.Move(pdxPath, backupPdx);
                File.Move(tempPdb, pdbPath); stagedPdb = true; File.Move(tempPdx, pdxPath); stagedPdx = true;
                TryDelete(backupPdb); TryDelete(backupPdx);
            }
            catch
            {
                if (stagedPdb) TryDelete(pdbPath);
                if (stagedPdx) TryDelete(pdxPath);
                if (File.Exists(backupPdb)) File.Move(backupPdb, pdbPath, true);
                if (File.Exists(backupPdx)) File.Move(backupPdx, pdxPath, true);
                throw;
            }
        }

        private static void TryDelete(string path)
        { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        private static short ReadInt16(byte[] d, int o) { return BitConverter.ToInt16(d, o); }
        private static ushort ReadUInt16(byte[] d, int o) { return BitConverter.ToUInt16(d, o); }
        private static int ReadInt32(byte[] d, int o) { return BitConverter.ToInt32(d, o); }
        private static uint ReadUInt32(byte[] d, int o) { return BitConverter.ToUInt32(d, o); }

        /// <summary>
        /// Length is fixed when the file is opened. The lock serializes each Position-then-Read
        /// sequence so images can load concurrently. The share flags, Delete included, let
        /// CommitPair rename the file while an older archive still holds this handle open.
        /// </summary>
        private sealed class HgeDataSource : IDisposable
        {
            private FileStream? handle;
            internal long Length { get; private set; }
            internal HgeDataSource(string path) { handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.RandomAccess); Length = handle.Length; }
            internal byte[] Read(long offset, int count)
            {
                if (offset < 0 || count < 0 || offset + count > Length) throw new EndOfStreamException();
                byte[] buffer = new byte[count]; int total = 0; FileStream? h = handle; if (h == null || !h.CanRead) throw new ObjectDisposedException("HGE PDB source");
                lock (h) { h.Position = offset; while (total < count) { int read = h.Read(buffer, total, count - total); if (read <= 0) throw new EndOfStreamException(); total += read; } }
                return buffer;
            }
            /// <summary>
            /// Clearing the handle first makes any later Read throw ObjectDisposedException, and
            /// calling Dispose again has no effect.
            /// </summary>
            public void Dispose() { FileStream? old = handle; handle = null; if (old != null) old.Dispose(); }
        }
    }
}

/*
 * Reads and writes pak archives that start with an eight-byte marker. Each archive has a 64-byte
 * file header, then image records made of a 23-byte header and a pixel payload, then an offset
 * table at the end of the file, stored either raw or compressed with GmZlib. Open checks the
 * password against the header, loads the offset table, and builds a PakImage per record whose
 * payload and bitmap are read on demand through delegates over one shared ArchiveFileSource. Save
 * writes a temporary file with the header filled in last, verifies it by reopening, replaces the
 * target and rebinds the images to the new file. Masking is a repeating-key XOR with the password
 * bytes, applied to the same byte ranges when reading and writing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalvelin.Pak
{
    /// <summary>
    /// Reader/writer for PACK4.0 legacy images.
    /// </summary>
    internal static class LegPak4
    {
        /// <summary>
        /// File header layout as used here: the marker in bytes 0..7, the password probe in 15..22,
        /// a mode byte at 23, the image count at 24, the compressed-index length at 44, a legacy
        /// count at 48 and, on save, a timestamp in 52..59.
        /// </summary>
        private const int FileHeaderSize = 64;
        /// <summary>
        /// Image header layout: packed width and height at 0 and 2, signed draw offsets at 4 and 6,
        /// the format byte at 12, the payload length at 13, a tag byte at 17 that must equal 31,
        /// and an RLE flag at 18.
        /// </summary>
        private const int ImageHeaderSize = 23;
        /// <summary>
        /// The only password accepted for files whose mode byte is 0, where nothing is masked.
        /// </summary>
        private const string LegacyPlainPassword = "gmgjx.com";
        private static readonly byte[] Marker = Encoding.ASCII.GetBytes("PACK4.0 ");
        /// <summary>
        /// Save stores this probe XOR-ed with the password at header bytes 15..22, and
        /// ValidatePassword recomputes it to check a candidate password without decoding any image.
        /// </summary>
        private static readonly byte[] PasswordProbe = Encoding.ASCII.GetBytes("361m2com");

        /// <summary>
        /// Compares only the first Marker.Length bytes, so a longer header buffer can be passed
        /// directly; null or short input returns false.
        /// </summary>
        internal static bool IsMarker(byte[] value)
        {
            if (value == null || value.Length < Marker.Length) return false;
            for (int index = 0; index < Marker.Length; index++) if (value[index] != Marker[index]) return false;
            return true;
        }

        internal static string SuggestedPassword(byte[] prefix)
        {
            return "JalveLin";
        }

        /// <summary>
        /// Reads just the 64-byte header and delegates to the byte overload. A missing or short
        /// file, or any I/O exception, yields false instead of throwing.
        /// </summary>
        internal static bool ValidatePassword(string path, string password)
        {
            try
            {
                byte[] header = new byte[FileHeaderSize];
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    if (!ReadExactly(stream, header)) return false;
                return ValidatePassword(header, password);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mode byte 0 means an unmasked file that accepts only LegacyPlainPassword and needs a
        /// non-negative legacy count. Mode 188 means a masked file whose probe must match. Any
        /// other mode byte, or an empty password for a masked file, fails.
        /// </summary>
        internal static bool ValidatePassword(byte[] header, string password)
        {
            if (!IsMarker(header) || header.Length < FileHeaderSize) return false;
            if (header[23] == 0) return string.Equals(password, LegacyPlainPassword, StringComparison.Ordinal) && ReadInt32(header, 48) >= 0;
            if (header[23] != 188 || string.IsNullOrEmpty(password)) return false;
            // The probe is cloned because Xor works in place and the static array must stay
            // unchanged for later calls.
            byte[] probe = (byte[])PasswordProbe.Clone();
            Xor(probe, password, probe.Length);
            // Example: with a 3-byte password, probe byte 4 is XOR-ed with key byte 1 (4 % 3), and
            // the result must equal header byte 19.
            for (int index = 0; index < probe.Length; index++) if (header[15 + index] != probe[index]) return false;
            return true;
        }

        internal static Etmir2Pak Open(string path, string password, byte[] raw)
        {
            return Open(path, password);
        }

        /// <summary>
        /// Every failure path disposes the source before throwing. Once the source is handed to the
        /// pak, failures dispose the pak instead, which then owns the source.
        /// </summary>
        internal static Etmir2Pak Open(string path, string password)
        {
            ArchiveFileSource source = new ArchiveFileSource(path);
            if (source.Length < FileHeaderSize) { source.Dispose(); throw new InvalidDataException("文件太小，不是有效的 KSF/361/APPLE PAK。 "); }
            byte[] header = source.Read(0, FileHeaderSize);
            if (!ValidatePassword(header, password)) { source.Dispose(); throw new InvalidDataException("KSF/361/APPLE PAK 密码不正确。 "); }
            // Only the masked mode needs XOR on the index, image headers and payloads. An unmasked
            // file is never passed to Xor, so the empty-password check there cannot trigger for
            // it.
            bool encrypted = header[23] == 188;
            int count = ReadInt32(header, 24);
            int zippedIndexLength = ReadInt32(header, 44);
            int legacyCount = ReadInt32(header, 48);
            // The count at offset 24 wins when positive; otherwise the legacy count at offset 48
            // is used.
            int imageCount = count > 0 ? count : legacyCount;
            if (imageCount < 0 || imageCount > 10000000) { source.Dispose(); throw new InvalidDataException("KSF/361/APPLE PAK 图像数量无效。 "); }
            // The offset table sits at the very end of the file. Example: a 1000-byte file with 10
            // images and no compressed index has a 40-byte table at offset 960.
            int tableBytes = zippedIndexLength > 0 ? zippedIndexLength : checked(imageCount * 4);
            long tableOffset = source.Length - tableBytes;
            // The table must not overlap the 64-byte header. checked() above throws
            // OverflowException for huge counts before this test.
            if (tableOffset < FileHeaderSize || tableBytes < 0) { source.Dispose(); throw new InvalidDataException("KSF/361/APPLE PAK 索引位置无效。 "); }
            long[] offsets = new long[imageCount];
            if (zippedIndexLength > 0)
            {
                byte[] compressed = source.Read(tableOffset, zippedIndexLength);
                // In masked mode the whole compressed index is XOR-ed, not just a prefix, matching
                // what Save writes.
                if (encrypted) Xor(compressed, password, compressed.Length);
                // The decompressed index has a 40-byte prefix followed by one uint32 offset per
                // image, hence (count + 10) * 4 bytes. The explicit length test below rejects
                // shorter output.
                byte[] index = GmZlib.Decompress(compressed, checked((imageCount + 10) * 4));
                if (index.Length < 40 + imageCount * 4) { source.Dispose(); throw new InvalidDataException("KSF/361/APPLE PAK 解压索引长度无效。 "); }
                for (int i = 0; i < imageCount; i++) offsets[i] = ReadUInt32(index, 40 + i * 4);
            }
            else
            {
                // Uncompressed tables are a plain array of uint32 offsets with no prefix.
                byte[] index = source.Read(tableOffset, checked(imageCount * 4));
                for (int i = 0; i < imageCount; i++) offsets[i] = ReadUInt32(index, i * 4);
            }
            Etmir2Pak pak = Etmir2Pak.CreateLegKsf();
            pak.Password = password;
            pak.ConfigureLegKsf(path);
            // The pak takes ownership of the source, so every lazy loader created below reads
            // through this single open file.
            pak.AddOwnedResource(source);
            for (int imageIndex = 0; imageIndex < imageCount; imageIndex++)
            {
                long offset = offsets[imageIndex];
                // Offset 0 marks an empty slot. It cannot be a real record because the file header
                // occupies bytes 0..63, and Save writes 0 for images it skips.
                if (offset == 0) { pak.Images.Add(new PakImage()); continue; }
                if (offset < FileHeaderSize || offset + ImageHeaderSize > tableOffset) { pak.Dispose(); throw new InvalidDataException("KSF/361/APPLE PAK 第 " + imageIndex + " 张图片偏移无效。 "); }
                byte[] imageHeader = source.Read(offset, ImageHeaderSize);
                // Only the first 16 header bytes are masked, so the tag byte at 17 and the RLE
                // flag at 18 are stored in clear.
                if (encrypted) Xor(imageHeader, password, 16);
                // The low four bits of each dimension word carry filler written by
                // BuildImageHeader, so shifting right by 4 recovers the size.
                int storageWidth = ReadUInt16(imageHeader, 0) >> 4;
                int storageHeight = ReadUInt16(imageHeader, 2) >> 4;
                short offsetX = ReadInt16(imageHeader, 4);
                short offsetY = ReadInt16(imageHeader, 6);
                byte format = imageHeader[12];
                int length = ReadInt32(imageHeader, 13);
                bool rle = imageHeader[18] != 0;
                // Each record must carry tag 31, have dimensions in 1..4096, and end before the
                // offset table begins.
                if (imageHeader[17] != 31 || storageWidth <= 0 || storageHeight <= 0 || storageWidth > 4096 || storageHeight > 4096 || length < 0 || offset + ImageHeaderSize + length > tableOffset)
                    { pak.Dispose(); throw new InvalidDataException("KSF/361/APPLE PAK 第 " + imageIndex + " 张图片记录无效。 "); }
                long stableOffset = offset + ImageHeaderSize;
                // These locals are declared inside the loop body, so each image's delegates
                // capture that image's own values rather than later iterations.
                int stableLength = length; int stableWidth = storageWidth; int stableHeight = storageHeight; byte stableFormat = format; bool stableRle = rle; bool stableEncrypted = encrypted;
                PakImage image = new PakImage { Offset = offset, StoredSize = ImageHeaderSize + length, Width = (short)storageWidth, Height = (short)storageHeight, StorageWidth = (short)storageWidth, StorageHeight = (short)storageHeight, RecordType = format, LegRleCompressed = rle };
                image.SetDecodedCoordinates(offsetX, offsetY);
                // The passthrough returns the stored payload with its mask removed, still RLE- or
                // raw-encoded, so Save can copy it back without decoding and re-encoding.
                image.SetPakPayloadPassthrough(delegate()
                {
                    byte[] copy = source.Read(stableOffset, stableLength);
                    // Only the first 128 payload bytes are masked, and only when the payload is at
                    // least 128 bytes long; shorter payloads are stored unmasked.
                    if (stableEncrypted && copy.Length >= 128) Xor(copy, password, 128);
                    return copy;
                });
                // Decoding is deferred until the bitmap is first requested; the payload is re-read
                // from the file on each call.
                image.SetLazyBitmapLoader(delegate()
                {
                    byte[] copy = source.Read(stableOffset, stableLength);
                    if (stableEncrypted && copy.Length >= 128) Xor(copy, password, 128);
                    return DecodeBitmap(copy, stableWidth, stableHeight, stableFormat, stableRle);
                });
                pak.Images.Add(image);
            }
            return pak;
        }

        /// <summary>
        /// A password is mandatory because BuildFileHeader always writes the masked mode. The
        /// target file is replaced only after the temporary copy passes both reopen checks.
        /// </summary>
        internal static void Save(Etmir2Pak pak, string path)
        {
            if (pak == null) throw new ArgumentNullException("pak");
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException("path");
            if (string.IsNullOrEmpty(pak.Password)) throw new InvalidOperationException("KSF/361/APPLE 原生格式必须使用文件密码。 ");
            path = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The process id and a GUID make the temp name unique, and FileMode.CreateNew below
            // fails instead of overwriting an existing file.
            string temp = path + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".tmp";
            uint[] offsets = new uint[pak.Images.Count];
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    // A zeroed header reserves the first 64 bytes. The real header needs the index
                    // length, so it is written last.
                    output.Write(new byte[FileHeaderSize], 0, FileHeaderSize);
                    for (int imageIndex = 0; imageIndex < pak.Images.Count; imageIndex++)
                    {
                        PakImage image = pak.Images[imageIndex];
                        bool hasImage = !image.IsEmpty;
                        byte[] payload; byte format; bool rle; int width; int height;
                        // Images still backed by a readable record are copied byte for byte,
                        // keeping their original format and RLE choice.
                        if (image.CanUsePakPayloadPassthrough)
                        {
                            payload = image.LoadPakPayloadPassthrough();
                            format = image.RecordType;
                            rle = image.LegRleCompressed;
                            width = image.StorageWidth > 0 ? image.StorageWidth : image.Width;
                            height = image.StorageHeight > 0 ? image.StorageHeight : image.Height;
                        }
                        else
                        {
                            bool dispose;
                            Bitmap source = image.LoadBitmapForTransientRead(out dispose);
                            if (source == null)
                            {
                                // An image that fails to load but is flagged empty is skipped and
                                // keeps offset 0. A non-empty image that fails aborts the save,
                                // and the catch below deletes the temp file.
                                if (!hasImage) continue;
                                throw new InvalidDataException("第 " + imageIndex + " 张 KSF/361/APPLE 图片解码失败，已停止保存以保护原补丁。 ", image.BitmapLoadError);
                            }
                            width = source.Width; height = source.Height;
                            format = 2; byte[] raw;
                            // The lock keeps other code that locks the same Bitmap from using it
                            // while it is converted.
                            try { lock (source) raw = EncodeArgb1555(source); }
                            finally { if (dispose) source.Dispose(); }
                            // RLE works on unpadded rows, while the raw fallback keeps 4-byte row
                            // padding. DecodeBitmap handles both by trying the unpadded length
                            // first.
                            byte[] rleData = CompressRle(RemoveRowPadding(raw, width, height, 2), 2);
                            // RLE is used unless CompressOnSave is false, and only when it
                            // actually produces fewer bytes than the padded raw data.
                            rle = image.CompressOnSave != false && rleData.Length < raw.Length; payload = rle ? rleData : raw;
                        }
                        // 4095 is the largest size that survives the shift by 4 in a 16-bit word:
                        // 4095 << 4 = 65520, while 4096 << 4 = 65536 overflows.
                        if (width <= 0 || height <= 0 || width > 4095 || height > 4095) throw new InvalidDataException("第 " + imageIndex + " 张图片尺寸超过 KSF/361/APPLE 的 4095 像素限制。 ");
                        // Offsets are stored as uint32, so the record must both start and end
                        // below 4 GiB.
                        if (output.Position > uint.MaxValue || output.Position + ImageHeaderSize + payload.Length > uint.MaxValue) throw new InvalidDataException("KSF/361/APPLE PAK 超过 UInt32（4 GiB）索引限制。 ");
                        offsets[imageIndex] = (uint)output.Position;
                        byte[] imageHeader = BuildImageHeader(width, height, image.OffsetX, image.OffsetY, format, payload.Length, rle, imageIndex);
                        Xor(imageHeader, pak.Password, 16);
                        output.Write(imageHeader, 0, imageHeader.Length);
                        // The payload is cloned first so that masking in place never alters the
                        // passthrough data or the caller's buffer.
                        byte[] body = (byte[])payload.Clone(); if (body.Length >= 128) Xor(body, pak.Password, 128);
                        output.Write(body, 0, body.Length);
                    }
                    // The index mirrors what Open expects: 40 zero bytes, then one offset per
                    // image; skipped images keep offset 0.
                    byte[] index = new byte[checked((pak.Images.Count + 10) * 4)];
                    for (int i = 0; i < offsets.Length; i++) WriteUInt32(index, 40 + i * 4, offsets[i]);
                    byte[] zippedIndex = GmZlib.Compress(index, 3);
                    // The whole compressed index is masked, matching the masked-mode branch in
                    // Open.
                    Xor(zippedIndex, pak.Password, zippedIndex.Length);
                    output.Write(zippedIndex, 0, zippedIndex.Length);
                    byte[] fileHeader = BuildFileHeader(pak.Images.Count, zippedIndex.Length, pak.Password);
                    // Flush(true) pushes the data through to disk before the file is closed and
                    // reopened for verification.
                    output.Position = 0; output.Write(fileHeader, 0, fileHeader.Length); output.Flush(true);
                }
                // Verification reopens the temp file through the normal path, so a header or index
                // that Open would reject stops the save before the target is touched.
                if (!ValidatePassword(temp, pak.Password)) throw new InvalidDataException("保存后的 KSF/361/APPLE 密码校验失败。 ");
                using (Etmir2Pak saved = Etmir2Pak.Open(temp, pak.Password)) { if (saved.Images.Count != pak.Images.Count) throw new InvalidDataException("保存后的 KSF/361/APPLE 索引校验失败。 "); }
                // The pak's current sources are released before the replacement so the target file
                // can be overwritten; the loaders still point at them until AttachSavedSource
                // rebinds them below.
                pak.ReleaseOwnedResourcesWithoutMaterializing();
                Etmir2Pak.CommitReplacement(temp, path);
                // Passes the offsets recorded during writing, so each image is rebound to its
                // record in the new file.
                AttachSavedSource(pak, path, pak.Password, offsets);
                pak.ConfigureLegKsf(path);
                pak.SetSavedSourcePath(path);
            }
            catch
            {
                // Failures while deleting the temp file are swallowed so the original exception is
                // the one rethrown.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                throw;
            }
        }

        private static byte[] BuildFileHeader(int count, int indexLength, string password)
        {
            byte[] header = new byte[FileHeaderSize];
            System.Buffer.BlockCopy(Marker, 0, header, 0, Marker.Length);
            byte[] probe = (byte[])PasswordProbe.Clone(); Xor(probe, password, probe.Length);
            System.Buffer.BlockCopy(probe, 0, header, 15, probe.Length);
            // The mode is always 188 (masked) and the legacy count is 0, so Open takes the count
            // from offset 24.
            header[23] = 188; WriteInt32(header, 24, count); WriteInt32(header, 44, indexLength); WriteInt32(header, 48, 0);
            // The current local time is stored as an 8-byte OLE Automation date.
            System.Buffer.BlockCopy(BitConverter.GetBytes(DateTime.Now.ToOADate()), 0, header, 52, 8);
            return header;
        }

        /// <summary>
        /// Re-reads each written image header from the saved file and points the image's metadata
        /// and loaders at it. Files written by Save are always masked, so XOR is applied
        /// unconditionally here.
        /// </summary>
        private static void AttachSavedSource(Etmir2Pak pak, string path, string password, uint[] offsets)
        {
            ArchiveFileSource source = new ArchiveFileSource(path);
            pak.AddOwnedResource(source);
            for (int i = 0; i < offsets.Length && i < pak.Images.Count; i++)
            {
                // Offset 0 means the image was skipped during Save and has no record to bind.
                if (offsets[i] == 0) continue;
                long offset = offsets[i];
                byte[] header = source.Read(offset, ImageHeaderSize);
                Xor(header, password, 16);
                int width = ReadUInt16(header, 0) >> 4;
                int height = ReadUInt16(header, 2) >> 4;
                int length = ReadInt32(header, 13);
                byte format = header[12];
                bool rle = header[18] != 0;
                long payloadOffset = offset + ImageHeaderSize;
                PakImage image = pak.Images[i];
                // Width and Height are left as they were; only storage-level fields change to
                // match the record on disk.
                image.Offset = offset; image.StoredSize = (long)ImageHeaderSize + length; image.StorageWidth = (short)width; image.StorageHeight = (short)height; image.RecordType = format; image.LegRleCompressed = rle;
                image.SetPakPayloadPassthrough(delegate()
                {
                    byte[] copy = source.Read(payloadOffset, length);
                    if (copy.Length >= 128) Xor(copy, password, 128);
                    return copy;
                });
                image.SetLazyBitmapLoader(delegate()
                {
                    byte[] copy = source.Read(payloadOffset, length);
                    if (copy.Length >= 128) Xor(copy, password, 128);
                    return DecodeBitmap(copy, width, height, format, rle);
                });
            }
        }

        /// <summary>
        /// The low nibble of each dimension word is filler derived from the image index. Example:
        /// index 17 and width 100 give 1600 | 1 = 1601, and 1601 &gt;&gt; 4 = 100 again; the height
        /// nibble is (17 * 7 + 3) &amp; 15 = 10.
        /// </summary>
        private static byte[] BuildImageHeader(int width, int height, short x, short y, byte format, int length, bool rle, int index)
        {
            byte[] header = new byte[ImageHeaderSize];
            WriteUInt16(header, 0, (ushort)((width << 4) | (index & 15)));
            WriteUInt16(header, 2, (ushort)((height << 4) | ((index * 7 + 3) & 15)));
            WriteInt16(header, 4, x); WriteInt16(header, 6, y); header[12] = format; WriteInt32(header, 13, length); header[17] = 31; header[18] = rle ? (byte)1 : (byte)0;
            return header;
        }

        /// <summary>
        /// Format 0 is 5-6-5, format 1 is 5-5-5 opaque, and format 2 is 5-5-5 with a one-bit alpha,
        /// all at 2 bytes per pixel. Higher formats are 4-byte BGRA, and format 3 is premultiplied.
        /// </summary>
        private static Bitmap DecodeBitmap(byte[] payload, int width, int height, byte format, bool rle)
        {
            int unit = format <= 2 ? 2 : 4;
            int bits = unit * 8;
            // Rows are padded to 4 bytes. Example: width 3 at 2 bytes per pixel gives rowBytes 6
            // but stride (48 + 31) / 32 * 4 = 8.
            int stride = checked((width * bits + 31) / 32 * 4);
            int rowBytes = checked(width * unit);
            int sourceRowBytes = stride;
            int required = checked(stride * height);
            byte[] raw;
            if (rle)
            {
                // RLE data is tried first as unpadded rows. If that fails with
                // InvalidDataException and padding exists, it is retried as padded rows; when
                // stride equals rowBytes the filter does not match and the exception propagates.
                try
                {
                    raw = DecompressRle(payload, unit, checked(rowBytes * height));
                    sourceRowBytes = rowBytes;
                    required = raw.Length;
                }
                catch (InvalidDataException) when (stride != rowBytes)
                {
                    raw = DecompressRle(payload, unit, required);
                    sourceRowBytes = stride;
                }
            }
            else raw = payload;
            // Unmasked raw payloads must hold at least stride * height bytes; extra trailing bytes
            // are ignored.
            if (raw.Length < required) throw new InvalidDataException("KSF/361/APPLE 图片像素长度不足。 ");
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Pixels are assembled in a managed buffer and copied to the locked bits in one
                // Marshal.Copy.
                byte[] decoded = new byte[Math.Abs(data.Stride) * height];
                for (int y = 0; y < height; y++)
                {
                    // Stored rows run bottom-up, so output row y reads stored row height - 1 - y.
                    int src = (height - 1 - y) * sourceRowBytes;
                    int dst = y * Math.Abs(data.Stride);
                    for (int x = 0; x < width; x++)
                    {
                        byte blue, green, red, alpha;
                        if (unit == 2)
                        {
                            ushort pixel = (ushort)(raw[src + x * 2] | raw[src + x * 2 + 1] << 8);
                            // Each channel is widened by Expand5 or Expand6 so that full intensity
                            // maps to 255.
                            if (format == 0) { red = Expand5(pixel >> 11); green = Expand6(pixel >> 5); blue = Expand5(pixel); alpha = 255; }
                            else { red = Expand5(pixel >> 10); green = Expand5(pixel >> 5); blue = Expand5(pixel); alpha = format == 2 ? ((pixel & 0x8000) != 0 ? (byte)255 : (byte)0) : (byte)255; }
                        }
                        else
                        {
                            int p = src + x * 4; blue = raw[p]; green = raw[p + 1]; red = raw[p + 2]; alpha = raw[p + 3];
                            // Unpremultiply divides by alpha, so it is only called when alpha is
                            // non-zero.
                            if (format == 3 && alpha != 0) { red = Unpremultiply(red, alpha); green = Unpremultiply(green, alpha); blue = Unpremultiply(blue, alpha); }
                        }
                        int target = dst + x * 4; decoded[target] = blue; decoded[target + 1] = green; decoded[target + 2] = red; decoded[target + 3] = alpha;
                    }
                }
                System.Runtime.InteropServices.Marshal.Copy(decoded, 0, data.Scan0, decoded.Length);
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }

        /// <summary>
        /// Produces padded, bottom-up 1-5-5-5 rows, the same layout DecodeBitmap reads for format 2
        /// without RLE.
        /// </summary>
        private static byte[] EncodeArgb1555(Bitmap source)
        {
            int width = source.Width, height = source.Height;
            int stride = checked((width * 16 + 31) / 32 * 4);
            byte[] output = new byte[checked(stride * height)];
            using (Bitmap normalized = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(normalized))
                {
                    // SourceCopy copies alpha as-is instead of blending onto the blank canvas, so
                    // transparent pixels stay transparent.
                    graphics.CompositingMode = CompositingMode.SourceCopy;
                    graphics.DrawImage(source, 0, 0, width, height);
                }
                BitmapData data = normalized.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int source32Stride = Math.Abs(data.Stride);
                    byte[] input = new byte[source32Stride * height];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, input, 0, input.Length);
                    for (int y = 0; y < height; y++)
                    {
                        int src = y * source32Stride, dst = (height - 1 - y) * stride;
                        for (int x = 0; x < width; x++)
                        {
                            int p = src + x * 4;
                            // Alpha below 16 becomes 0, dropping the color; otherwise the top bit
                            // is set and each channel keeps its high 5 bits. Example: B=255,
                            // G=128, R=0, A=200 gives 0x8000 | (16 << 5) | 31 = 0x821F.
                            ushort pixel = input[p + 3] < 16 ? (ushort)0 : (ushort)(0x8000 | ((input[p + 2] >> 3) << 10) | ((input[p + 1] >> 3) << 5) | (input[p] >> 3));
                            output[dst + x * 2] = (byte)pixel; output[dst + x * 2 + 1] = (byte)(pixel >> 8);
                        }
                    }
                }
                finally { normalized.UnlockBits(data); }
            }
            return output;
        }

        /// <summary>
        /// Strips the per-row padding that EncodeArgb1555 adds. When no padding exists, the input
        /// array itself is returned rather than a copy.
        /// </summary>
        private static byte[] RemoveRowPadding(byte[] source, int width, int height, int bytesPerPixel)
        {
            int rowBytes = checked(width * bytesPerPixel);
            int stride = checked((width * bytesPerPixel * 8 + 31) / 32 * 4);
            if (rowBytes == stride) return source;
            byte[] output = new byte[checked(rowBytes * height)];
            for (int y = 0; y < height; y++) System.Buffer.BlockCopy(source, y * stride, output, y * rowBytes, rowBytes);
            return output;
        }

        /// <summary>
        /// Each marker byte with the high bit set repeats the next unit (marker &amp; 127) + 1
        /// times; without the high bit, that many literal units follow. Example: units A A A B C
        /// encode as 0x82 A, 0x01 B C.
        /// </summary>
        private static byte[] CompressRle(byte[] source, int unit)
        {
            using (MemoryStream output = new MemoryStream(source.Length))
            {
                int units = source.Length / unit; int index = 0;
                while (index < units)
                {
                    // A run is capped at 128 units because the count must fit in 7 bits after
                    // subtracting one.
                    int run = 1;
                    while (run < 128 && index + run < units && UnitEquals(source, index, index + run, unit)) run++;
                    if (run >= 2)
                    {
                        output.WriteByte((byte)(128 | (run - 1))); output.Write(source, index * unit, unit); index += run; continue;
                    }
                    int start = index++;
                    // The literal segment grows until two equal units appear ahead, so a repeat
                    // run can start there, or until it reaches 128 units.
                    while (index < units && index - start < 128)
                    {
                        run = 1; while (run < 2 && index + run < units && UnitEquals(source, index, index + run, unit)) run++;
                        if (run >= 2) break; index++;
                    }
                    // Trailing bytes that do not fill a whole unit are not written.
                    int count = index - start; output.WriteByte((byte)(count - 1)); output.Write(source, start * unit, count * unit);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Decodes the CompressRle format into exactly expected bytes. Input left over after the
        /// output is full is ignored, while input that ends early causes the length-mismatch
        /// exception.
        /// </summary>
        private static byte[] DecompressRle(byte[] source, int unit, int expected)
        {
            byte[] output = new byte[expected]; int inIndex = 0, outIndex = 0;
            while (inIndex < source.Length && outIndex < expected)
            {
                byte marker = source[inIndex++]; int count = (marker & 127) + 1; int bytes = checked(count * unit);
                if ((marker & 128) != 0)
                {
                    // A repeat segment needs one full unit of input and must not write past the
                    // expected output length.
                    if (inIndex + unit > source.Length || outIndex + bytes > output.Length) throw new InvalidDataException("KSF/361/APPLE RLE 重复段越界。 ");
                    for (int i = 0; i < count; i++) System.Buffer.BlockCopy(source, inIndex, output, outIndex + i * unit, unit);
                    inIndex += unit;
                }
                else
                {
                    if (inIndex + bytes > source.Length || outIndex + bytes > output.Length) throw new InvalidDataException("KSF/361/APPLE RLE 原始段越界。 ");
                    System.Buffer.BlockCopy(source, inIndex, output, outIndex, bytes); inIndex += bytes;
                }
                outIndex += bytes;
            }
            if (outIndex != expected) throw new InvalidDataException("KSF/361/APPLE RLE 解压长度不匹配。 ");
            return output;
        }

        private static bool UnitEquals(byte[] data, int first, int second, int unit)
        {
            int firstIndex = first * unit; int secondIndex = second * unit;
            for (int i = 0; i < unit; i++) if (data[firstIndex + i] != data[secondIndex + i]) return false;
            return true;
        }
        /// <summary>
        /// Copying the top bits into the low bits maps 0..31 onto 0..255. Example: 31 gives 248 | 7
        /// = 255, and 16 gives 128 | 4 = 132.
        /// </summary>
        private static byte Expand5(int value) { value &= 31; return (byte)((value << 3) | (value >> 2)); }
        /// <summary>
        /// The same widening for 6 bits: 63 gives 252 | 3 = 255.
        /// </summary>
        private static byte Expand6(int value) { value &= 63; return (byte)((value << 2) | (value >> 4)); }
        /// <summary>
        /// Example: value 64 with alpha 128 gives 64 * 255 / 128 = 127. Values above alpha are
        /// capped at 255.
        /// </summary>
        private static byte Unpremultiply(byte value, byte alpha) { return (byte)Math.Min(255, value * 255 / alpha); }

        /// <summary>
        /// Masks the first length bytes in place with the password bytes repeated. Applying it
        /// twice restores the data, so the same routine both masks and unmasks. Data must hold at
        /// least length bytes.
        /// </summary>
        private static void Xor(byte[] data, string password, int length)
        {
            // The key bytes come from Encoding.Default, so the same password has to map to the
            // same bytes when reading and writing.
            byte[] key = Encoding.Default.GetBytes(password);
            if (key.Length == 0) throw new InvalidOperationException("KSF/361/APPLE 密码不能为空。 ");
            for (int i = 0; i < length; i++) data[i] ^= key[i % key.Length];
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested; returns false if the
        /// stream ends before the buffer is full.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0; while (offset < buffer.Length) { int count = stream.Read(buffer, offset, buffer.Length - offset); if (count <= 0) return false; offset += count; } return true;
        }
        /// <summary>
        /// These helpers read and write in host byte order via BitConverter.
        /// </summary>
        private static int ReadInt32(byte[] data, int offset) { return BitConverter.ToInt32(data, offset); }
        private static uint ReadUInt32(byte[] data, int offset) { return BitConverter.ToUInt32(data, offset); }
        private static ushort ReadUInt16(byte[] data, int offset) { return BitConverter.ToUInt16(data, offset); }
        private static short ReadInt16(byte[] data, int offset) { return BitConverter.ToInt16(data, offset); }
        private static void WriteInt32(byte[] data, int offset, int value) { System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 4); }
        private static void WriteUInt32(byte[] data, int offset, uint value) { System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 4); }
        private static void WriteUInt16(byte[] data, int offset, ushort value) { System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 2); }
        private static void WriteInt16(byte[] data, int offset, short value) { System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 2); }
    }
}

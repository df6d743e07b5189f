/*
 * Reads, writes and re-keys an image archive with a layered layout. It starts with a 13-byte
 * prefix (an 11-byte marker plus two variant bytes), followed by a 256-byte header encrypted with
 * a fixed key, then an index of 16-byte records encrypted with a password-derived key, then the
 * image records themselves. Each record may be zlib-compressed and may be encrypted after
 * zero-padding to 16 bytes. Open checks the prefix, header signature, password token and bounds
 * before building an Etmir2Pak whose images decode lazily from one shared SecondaryDataSource.
 * Save encodes images in parallel batches and writes them serially to a temporary sibling file,
 * then fills in the header and index, re-validates the file, commits it and re-points the images
 * at the new file. ChangePassword re-encrypts a temporary copy in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO.Compression;

namespace Jalvelin.Pak
{
    /// <summary>
    /// Every member is static, so all archive state lives in the Etmir2Pak and PakImage objects it
    /// fills or reads.
    /// </summary>
    internal static class SecondaryGomPak
    {
        /// <summary>
        /// The file's first bytes must equal this marker. The two bytes at positions 11 and 12
        /// after it are the variant bytes, which together with the marker make up the 13-byte
        /// HeaderOffset.
        /// </summary>
        private static readonly byte[] Marker = { 10, (byte)'G', (byte)'A', (byte)'M', (byte)'E', (byte)'O', (byte)'F', (byte)'M', (byte)'I', (byte)'R', (byte)'3' };
        /// <summary>
        /// A 16-byte known plaintext. The header stores it encrypted under the password key, so
        /// decrypting it with a candidate password and comparing shows whether that password is
        /// right without reading any image data.
        /// </summary>
        private static readonly byte[] ValidationPlain = { 10, 0, 0, 0, (byte)'G', (byte)'A', (byte)'M', (byte)'E', (byte)'O', (byte)'F', (byte)'M', (byte)'I', (byte)'R', (byte)'3', 0, 0 };
        /// <summary>
        /// Header decryption does not depend on the password, so the signature, count and index
        /// offset can be read before the password is checked.
        /// </summary>
        private static readonly byte[] HeaderKey = MakeAesKey("20130901");

        private const string FileIdentifier = "www.gameofmir.com";
        /// <summary>
        /// The header sits right after the 13-byte prefix, so no index or record may start before
        /// offset 269.
        /// </summary>
        private const int HeaderSize = 256;
        /// <summary>
        /// Each index record is laid out as flags (4 bytes), file offset (8 bytes) and logical size
        /// (4 bytes). Sixteen is also the AES key length and the value of the token length byte.
        /// </summary>
        private const int IndexRecordSize = 16;
        /// <summary>
        /// Each record begins with type, transparency, width, height, x and y, packed into 10
        /// bytes.
        /// </summary>
        private const int ImageHeaderSize = 10;
        private const int HeaderOffset = 13;
        /// <summary>
        /// The offsets on this line and the next two are positions inside the decrypted header. The
        /// token length byte sits at 217 and the 16 token bytes occupy 218 to 233.
        /// </summary>
        private const int CountOffset = 125;
        private const int IndexOffsetOffset = 169;
        private const int PasswordTokenOffset = 217;
        /// <summary>
        /// A valid record carries exactly one of the compressed or uncompressed flags, optionally
        /// combined with the encrypted flag.
        /// </summary>
        private const uint CompressedFlag = 0x100;
        private const uint UncompressedFlag = 0x200;
        private const uint EncryptedFlag = 0x10000;

        /// <summary>
        /// Only the first Marker.Length bytes are compared, so a longer buffer such as the 13-byte
        /// prefix can match. A null or shorter buffer never matches.
        /// </summary>
        internal static bool IsMarker(byte[] data)
        {
            if (data == null || data.Length < Marker.Length)
            {
                return false;
            }

            for (int i = 0; i < Marker.Length; i++)
            {
                if (data[i] != Marker[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the header and at most 64 index records. Any exception, including an oversized
        /// count thrown by ReadCount, turns into false, so callers get a yes or no answer instead
        /// of an error.
        /// </summary>
        internal static bool ValidatePassword(string path, string password)
        {
            try
            {
                using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Reading the whole 13-byte prefix leaves the stream positioned exactly at the
                    // start of the encrypted header.
                    byte[] marker = new byte[HeaderOffset];
                    if (!ReadExactly(source, marker) || !IsMarker(marker))
                    {
                        return false;
                    }

                    byte[] encryptedHeader = new byte[HeaderSize];
                    if (!ReadExactly(source, encryptedHeader))
                    {
                        return false;
                    }

                    byte[] header = Crypt(encryptedHeader, HeaderKey, false);
                    if (!HasNativeHeaderSignature(header))
                    {
                        return false;
                    }

                    // The token is checked before any password-keyed index data is decrypted.
                    if (!ValidateToken(header, password))
                    {
                        return false;
                    }

                    int count = ReadCount(header);
                    long indexOffset = ReadIndexOffset(header);
                    if (!ValidateBounds(source.Length, count, indexOffset))
                    {
                        return false;
                    }

                    // An empty archive whose token matches counts as valid, because there are no
                    // index records to sample.
                    if (count == 0)
                    {
                        return true;
                    }

                    // Sampling at most 64 records bounds the cost on large archives. Each sampled
                    // non-empty record must pass the same flag, offset and size checks that Open
                    // applies.
                    int check = Math.Min(count, 64);
                    byte[] encryptedIndex = new byte[check * IndexRecordSize];
                    source.Position = indexOffset;
                    if (!ReadExactly(source, encryptedIndex))
                    {
                        return false;
                    }

                    byte[] index = Crypt(encryptedIndex, MakeAesKey(password), false);
                    int nonEmpty = 0;
                    int valid = 0;
                    for (int i = 0; i < check; i++)
                    {
                        int offset = i * IndexRecordSize;
                        uint flags = BitConverter.ToUInt32(index, offset);
                        ulong recordOffset = BitConverter.ToUInt64(index, offset + 4);
                        uint size = BitConverter.ToUInt32(index, offset + 12);
                        // An all-zero record marks an empty slot and is neither counted nor
                        // checked.
                        if (flags == 0 && recordOffset == 0 && size == 0)
                        {
                            continue;
                        }

                        nonEmpty++;
                        // A record that fails these checks still counts toward nonEmpty but not
                        // toward valid, which makes the final result false.
                        if (!IsSupportedFlags(flags) || recordOffset < HeaderSize + HeaderOffset || recordOffset > long.MaxValue || size < ImageHeaderSize || size > int.MaxValue)
                        {
                            continue;
                        }

                        // An encrypted record takes up its size rounded up to a multiple of 16 on
                        // disk. For example, a logical size of 23 occupies 32 bytes.
                        long physicalSize = (flags & EncryptedFlag) != 0 ? RoundUp16((int)size) : size;
                        if ((long)recordOffset + physicalSize <= source.Length)
                        {
                            valid++;
                        }
                    }

                    // Succeeds only when every sampled non-empty record fits entirely inside the
                    // file.
                    return nonEmpty == 0 || valid == nonEmpty;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static Etmir2Pak Open(string path, string password, byte[] raw) { return Open(path, password); }

        /// <summary>
        /// Every failure path disposes the source, or the result once the result owns the source,
        /// before throwing. One PakImage is created per index record, including empty slots, so
        /// each image's list position equals its index position.
        /// </summary>
        internal static Etmir2Pak Open(string path, string password)
        {
            SecondaryDataSource source = new SecondaryDataSource(path);
            // Math.Min keeps the read inside a short file. IsMarker then rejects any read shorter
            // than the marker.
            byte[] marker = source.Read(0, (int)Math.Min(source.Length, HeaderOffset));
            if (!IsMarker(marker))
            {
                source.Dispose();
                throw new InvalidDataException("不是有效的 GOM 二次加密 PAK。 ");
            }
            if (source.Length < HeaderOffset + HeaderSize)
            {
                source.Dispose();
                throw new InvalidDataException("GOM 二次加密 PAK 头部不完整。 ");
            }

            byte[] encrypted = source.Read(HeaderOffset, HeaderSize);
            byte[] header = Crypt(encrypted, HeaderKey, false);
            if (!HasNativeHeaderSignature(header))
            {
                source.Dispose();
                throw new InvalidDataException("GOM 二次加密 PAK 安全头无效。 ");
            }
            if (!ValidateToken(header, password))
            {
                source.Dispose();
                throw new InvalidDataException("GOM 二次加密 PAK 密码不正确。 ");
            }

            int count = ReadCount(header);
            long indexOffset = ReadIndexOffset(header);
            if (!ValidateBounds(source.Length, count, indexOffset))
            {
                source.Dispose();
                throw new InvalidDataException("GOM 二次加密 PAK 的图像数量或索引偏移无效。 ");
            }

            // The count is at most 10,000,000 here, so the index is at most 160,000,000 bytes. The
            // checked multiplication still guards the int size.
            byte[] encryptedIndex = source.Read(indexOffset, checked(count * IndexRecordSize));
            byte[] index = Crypt(encryptedIndex, MakeAesKey(password), false);
            Etmir2Pak result = new Etmir2Pak();
            // The prefix's two variant bytes and the decrypted header are passed on along with the
            // path and password. Save later reads SecondaryGomVariant and
            // SecondaryGomHeaderTemplate from the pak.
            result.ConfigureSecondaryGom(path, password, header, new byte[] { marker[11], marker[12] });
            // From this point the result owns the source, so later failures dispose the result
            // instead of the source.
            result.AddOwnedResource(source);
            
            int loadedRecords = 0;
            for (int i = 0; i < count; i++)
            {
                long capturedOffset;
                int capturedSize;
                uint capturedFlags;
                int depth;
                int width;
                int height;
                bool transparent;
                byte type;

                int offset = i * IndexRecordSize;
                uint flags = BitConverter.ToUInt32(index, offset);
                ulong recordOffset = BitConverter.ToUInt64(index, offset + 4);
                uint size = BitConverter.ToUInt32(index, offset + 12);
                PakImage image = new PakImage();
                // The flags are stored even for empty slots. Save reads them back, and a value of
                // 0 there means the record is encrypted on save.
                image.SecondaryGomFlags = flags;
                // The image is added before the record is checked, which keeps list positions
                // aligned with index positions.
                result.Images.Add(image);

                if (flags == 0 && recordOffset == 0 && size == 0)
                {
                    continue;
                }
                if (!IsSupportedFlags(flags))
                {
                    result.Dispose();
                    throw new InvalidDataException("第 " + i + " 个二次加密索引项无效。 ");
                }
                if (recordOffset > long.MaxValue || size > int.MaxValue || size < ImageHeaderSize)
                {
                    result.Dispose();
                    throw new InvalidDataException("第 " + i + " 个二次加密索引项无效。 ");
                }

                long recordOffset64 = (long)recordOffset;
                int logicalSize = (int)size;
                int physicalSize = (flags & EncryptedFlag) != 0 ? RoundUp16(logicalSize) : logicalSize;
                // A record must start at or after offset 269, past the prefix and header, and its
                // padded length must end inside the file.
                if (recordOffset64 < HeaderSize + HeaderOffset || recordOffset64 + physicalSize > source.Length)
                {
                    result.Dispose();
                    throw new InvalidDataException("第 " + i + " 个二次加密索引越过文件边界。 ");
                }

                // The whole record is read here only to parse its 10-byte header. Pixel data is
                // read again later by the lazy loader.
                byte[] record = LoadLogicalRecord(source, recordOffset64, logicalSize, flags, password);
                if (record.Length < ImageHeaderSize)
                {
                    result.Dispose();
                    throw new InvalidDataException("第 " + i + " 张图片记录过短。 ");
                }

                type = record[0];
                width = BitConverter.ToInt16(record, 2);
                height = BitConverter.ToInt16(record, 4);
                // Accepts only types 3 through 7 with width and height each between 1 and 8192.
                if (type < 3 || type > 7 || width <= 0 || height <= 0 || width > 8192 || height > 8192)
                {
                    result.Dispose();
                    throw new InvalidDataException("第 " + i + " 张图片信息无效。 ");
                }

                image.Offset = recordOffset64;
                image.StoredSize = logicalSize;
                image.RecordType = type;
                image.Transparent = record[1] != 0;
                // Storage and display dimensions start out equal. AttachSavedSource prefers the
                // storage values when they are positive.
                image.StorageWidth = (short)width;
                image.StorageHeight = (short)height;
                image.Width = (short)width;
                image.Height = (short)height;
                // The x and y offsets come from record bytes 6 and 8.
                image.SetDecodedCoordinates(BitConverter.ToInt16(record, 6), BitConverter.ToInt16(record, 8));

                // These locals are declared inside the loop body, so each delegate captures its
                // own record's values rather than those of the final iteration.
                capturedOffset = recordOffset64;
                capturedSize = logicalSize;
                capturedFlags = flags;
                depth = Etmir2Pak.PixelDepthFromType(type, 24);
                transparent = image.Transparent;

                // The loader re-reads and decodes the record each time it runs, going through the
                // shared source whose lock serializes file access.
                image.SetLazyBitmapLoader(delegate {
                    byte[] freshRecord = LoadLogicalRecord(source, capturedOffset, capturedSize, capturedFlags, password);
                    int imageDataLength = freshRecord.Length - ImageHeaderSize;
                    byte[] imageDataBlock = new byte[imageDataLength];
                    Buffer.BlockCopy(freshRecord, ImageHeaderSize, imageDataBlock, 0, imageDataLength);
                    // The raw row size is padded to a multiple of 4. For example, width 10 at
                    // depth 24 gives 30 bytes padded to 32, so expected is 32 times the height. A
                    // block shorter than that is passed with flag 1, otherwise with flag 0. Type 6
                    // passes true as the last argument.
                    int bytesPerPixel = Math.Max(1, depth / 8);
                    int strideBytes = width * bytesPerPixel;
                    int paddedStride = (strideBytes + 3) & ~3;
                    int expected = paddedStride * height;
                    byte unpackedFlag = (byte)(imageDataBlock.Length < expected ? 1 : 0);
                    return Etmir2Pak.DecodePixels(imageDataBlock, unpackedFlag, width, height, width, height, depth, transparent, type == 6);
                });
                
                loadedRecords++;
            }

            if (count > 0 && loadedRecords == 0 && HasAnyIndexData(index))
            {
                result.Dispose();
                throw new InvalidDataException("GOM 二次加密 PAK 没有可读取的图片记录。 ");
            }

            return result;
        }

        /// <summary>
        /// Records start right after the index, at 269 plus 16 times count, because the prefix, a
        /// zero header and a zero index are written first as placeholders. The target path is
        /// replaced only after the temporary file passes both ValidatePassword and Open.
        /// </summary>
        internal static void Save(Etmir2Pak pak, string path)
        {
            path = Path.GetFullPath(path);
            // A null password becomes empty, which MakeAesKey turns into an all-zero key.
            string password = pak.Password ?? string.Empty;
            byte[] passwordKey = MakeAesKey(password);
            int count = pak.Images.Count;
            // The index always starts at 269, immediately after the header.
            long indexOffsetLong = HeaderOffset + HeaderSize;
            // The header stores the index offset as a 32-bit value and it is cast to int later.
            // With 1000 images, the records begin at 269 + 16000 = 16269.
            if (indexOffsetLong + count * (long)IndexRecordSize > int.MaxValue)
            {
                throw new InvalidDataException("GOM 二次加密 PAK 索引区过大。 ");
            }
            byte[] indexData = new byte[count * IndexRecordSize];
            string temp = Etmir2Pak.CreateTemporarySibling(path, Path.GetExtension(path));
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1048576, FileOptions.SequentialScan))
                {
                    output.Write(Marker, 0, Marker.Length);
                    byte[] variant = pak.SecondaryGomVariant;
                    // A missing variant byte is written as 0.
                    output.WriteByte(variant != null && variant.Length > 0 ? variant[0] : (byte)0);
                    output.WriteByte(variant != null && variant.Length > 1 ? variant[1] : (byte)0);
                    byte[] firstZero = new byte[HeaderSize];
                    output.Write(firstZero, 0, HeaderSize);
                    // The header and index placeholders are overwritten after all records have
                    // been written.
                    WriteZeros(output, indexData.Length);

                    int batchStart = 0;
                    while (batchStart < count)
                    {
                        // Each batch's encoded records sit in activeBatch until they are written,
                        // so the batch size limits how much encoded data is held at once.
                        int used = CpuWorkPolicy.GetEncodingBatchSize(pak.Images, batchStart, 4);
                        EncodedRecord[] activeBatch = new EncodedRecord[used];

                        // Each worker writes only to its own activeBatch slot. Empty images leave
                        // their slot null.
                        Parallel.For(0, used, CpuWorkPolicy.CreateOptions(used, true), delegate(int batchIndex) {
                            int imageIndex = batchStart + batchIndex;
                            PakImage image = pak.Images[imageIndex];
                            if (image.IsEmpty)
                            {
                                return;
                            }

                            bool disposeBitmap;
                            // disposeBitmap reports whether this call owns the returned bitmap and
                            // must dispose it.
                            Bitmap bitmap = image.LoadBitmapForTransientRead(out disposeBitmap);
                            if (bitmap == null)
                            {
                                // A decode failure aborts the whole save before the target file is
                                // touched.
                                throw new InvalidDataException("第 " + imageIndex + " 张图片解码失败，已停止保存以保护原补丁。 ", image.BitmapLoadError);
                            }

                            // The depth comes from the stored record type when that type is in 3
                            // through 7; otherwise 24 is used.
                            int depth = image.RecordType >= 3 && image.RecordType <= 7 ?
                                Etmir2Pak.PixelDepthFromType(image.RecordType, 24) : 24;
                            byte[] encoded;
                            short bitmapWidth;
                            short bitmapHeight;
                            bool transparent;
                            // Encoding as opaque is requested only for types 3 through 6 that are
                            // not marked transparent.
                            bool opaque = image.RecordType >= 3 && image.RecordType <= 6 && !image.Transparent;
                            try
                            {
                                // The lock stops two workers from using the same Bitmap instance
                                // at the same time.
                                lock (bitmap) encoded = Etmir2Pak.EncodeBitmap(bitmap, depth, opaque, out bitmapWidth, out bitmapHeight, out transparent);
                            }
                            finally
                            {
                                if (disposeBitmap)
                                {
                                    bitmap.Dispose();
                                }
                            }

                            // A valid existing type is kept. Otherwise depth 32 maps to 7, 16 to
                            // 5, 8 to 3, and anything else to 6. Since depth is 24 in that branch,
                            // the result is type 6.
                            byte type = image.RecordType >= 3 && image.RecordType <= 7 ?
                                image.RecordType : (depth == 32 ? (byte)7 : (depth == 16 ? (byte)5 : (depth == 8 ? (byte)3 : (byte)6)));
                            // Builds the record as the 10-byte header Open parses, followed by the
                            // encoded pixels.
                            byte[] record = new byte[ImageHeaderSize + encoded.Length];
                            record[0] = type;
                            record[1] = (byte)(transparent ? 1 : 0);
                            BitConverter.GetBytes(bitmapWidth).CopyTo(record, 2);
                            BitConverter.GetBytes(bitmapHeight).CopyTo(record, 4);
                            BitConverter.GetBytes(image.OffsetX).CopyTo(record, 6);
                            BitConverter.GetBytes(image.OffsetY).CopyTo(record, 8);
                            Buffer.BlockCopy(encoded, 0, record, ImageHeaderSize, encoded.Length);

                            byte[] stored = record;
                            uint flags = UncompressedFlag;
                            // Compression is attempted unless CompressOnSave is false. The zlib
                            // output is kept only when it is strictly smaller; otherwise the
                            // record is stored raw with UncompressedFlag.
                            if (image.CompressOnSave != false)
                            {
                                byte[] compressed = Etmir2Pak.CompressZlib(record);
                                if (compressed.Length < record.Length)
                                {
                                    stored = compressed;
                                    flags = CompressedFlag;
                                }
                            }

                            // Records loaded as encrypted stay encrypted, and images with no
                            // recorded flags (0) get encrypted. Records loaded as plain stay
                            // plain.
                            bool encrypt = image.SecondaryGomFlags == 0 || (image.SecondaryGomFlags & EncryptedFlag) != 0;
                            // CryptPadded zero-fills up to a multiple of 16. LogicalSize keeps the
                            // unpadded length so the reader can trim the padding, for example 23
                            // bytes stored as 32.
                            byte[] physical = encrypt ? CryptPadded(stored, passwordKey) : stored;
                            if (encrypt)
                            {
                                flags |= EncryptedFlag;
                            }

                            activeBatch[batchIndex] = new EncodedRecord
                            {
                                Flags = flags,
                                LogicalSize = stored.Length,
                                Physical = physical
                            };
                        });

                        // Records are already encoded (parallel). The write below is serial and
                        // order-preserving (image 0..N): offsets are deterministic, never
                        // written from worker threads.
                        for (int z=0;z<used;z++) {
                            int index = batchStart+z;
                            EncodedRecord activeRecord = activeBatch[z];
                            // A null slot is an empty image. Its index record stays all zero,
                            // which Open reads back as an empty slot.
                            if (activeRecord == null) {
                                continue;
                            }

                            // Ensures that adding this record's length to the current position
                            // cannot overflow long.
                            if (output.Position < 0 || output.Position > long.MaxValue - activeRecord.Physical.Length)
                            {
                                throw new InvalidDataException("GOM 二次加密 PAK 文件位置溢出。 ");
                            }

                            // Each record's offset is the stream position at the moment of
                            // writing, so offsets increase in image order.
                            WriteIndexRecord(indexData, index, activeRecord.Flags, (ulong)output.Position, (uint)activeRecord.LogicalSize);
                            output.Write(activeRecord.Physical, 0, activeRecord.Physical.Length);
                        }

                        batchStart += used;
                    }

                    // The header is rebuilt from the loaded template with the new count, index
                    // offset and password token.
                    byte[] outputData = BuildHeader(pak.SecondaryGomHeaderTemplate, count, (int)indexOffsetLong, passwordKey);
                    byte[] outputIndex = Crypt(indexData, passwordKey, true);
                    // Seeks back to overwrite the zero placeholders written at the start.
                    output.Position = HeaderOffset;
                    output.Write(Crypt(outputData, HeaderKey, true), 0, outputData.Length);
                    output.Position = indexOffsetLong;
                    output.Write(outputIndex, 0, outputIndex.Length);
                    // Flush(true) pushes the data to disk before the file is reopened for
                    // validation.
                    output.Flush(true);
                }

                if (!ValidatePassword(temp, password))
                {
                    throw new InvalidDataException("保存后的 GOM 二次加密 PAK 密码或索引校验失败。 ");
                }
                // Decodes non-empty images in order and stops after the first one that succeeds.
                // If that image yields no bitmap, the save aborts.
                using (Etmir2Pak validation = Open(temp, password))
                {
                    for (int z = 0; z < validation.Images.Count; z++)
                    {
                        if (!validation.Images[z].IsEmpty)
                        {
                            if (validation.Images[z].Bitmap != null)
                            {
                                break;
                            }
                            throw new InvalidDataException("保存后的第 " + z + " 张二次加密图片无法解码。 ");
                        }
                    }
                }
                // The pak's existing owned sources are released before the committed file replaces
                // path. AttachSavedSource then points the images at the new file using the
                // plaintext index that was just written.
                pak.ReleaseOwnedResourcesWithoutMaterializing();
                Etmir2Pak.CommitReplacement(temp, path);
                AttachSavedSource(pak, path, password, indexData);
                // Reproduces the header that was just written and stores it, together with the new
                // path and password, as the pak's configuration.
                pak.ConfigureSecondaryGom(path, password, BuildHeader(pak.SecondaryGomHeaderTemplate, count, (int)indexOffsetLong, passwordKey), pak.SecondaryGomVariant);
            }
            catch
            {
                // The temporary file is deleted on any failure, and the exception is rethrown
                // unchanged.
                Etmir2Pak.DeleteTemporary(temp);
                throw;
            }
        }

        /// <summary>
        /// Works on a copy of the source placed next to the destination, which also allows the
        /// source and destination to be the same file. Only encrypted records, the token and the
        /// index are rewritten. ECB re-encryption keeps every length unchanged, so all offsets stay
        /// valid.
        /// </summary>
        internal static void ChangePassword(string sourcePath, string oldPassword, string newPassword, string destinationPath)
        {
            if (!ValidatePassword(sourcePath, oldPassword))
            {
                throw new InvalidDataException("GOM 二次加密 PAK 原密码不正确。 ");
            }

            sourcePath = Path.GetFullPath(sourcePath);
            destinationPath = Path.GetFullPath(destinationPath);
            string temp = Etmir2Pak.CreateTemporarySibling(destinationPath, Path.GetExtension(destinationPath));
            try
            {
                File.Copy(sourcePath, temp, true);
                byte[] oldKey = SecondaryGomPak.MakeAesKey(oldPassword);
                byte[] newKey = SecondaryGomPak.MakeAesKey(newPassword);
                
                using (FileStream f = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    byte[] headerEncrypted = new byte[HeaderSize];
                    f.Position = HeaderOffset;
                    if (!ReadExactly(f, headerEncrypted))
                    {
                        throw new InvalidDataException("GOM 二次加密 PAK 安全头不完整。 ");
                    }

                    byte[] header = Crypt(headerEncrypted, HeaderKey, false);
                    int count = ReadCount(header);
                    long indexOffset = ReadIndexOffset(header);
                    if (!ValidateBounds(f.Length, count, indexOffset))
                    {
                        throw new InvalidDataException("GOM 二次加密 PAK 索引无效。 ");
                    }

                    // Unlike Open, this allocation is not inside checked, but ValidateBounds has
                    // already limited count to 10,000,000.
                    byte[] indexEncrypted = new byte[count * IndexRecordSize];
                    f.Position = indexOffset;
                    if (!ReadExactly(f, indexEncrypted))
                    {
                        throw new InvalidDataException("GOM 二次加密 PAK 索引不完整。 ");
                    }

                    byte[] index = Crypt(indexEncrypted, oldKey, false);
                    for (int i = 0; i < count; i++)
                    {
                        int offset = i * IndexRecordSize;
                        uint flags = BitConverter.ToUInt32(index, offset);
                        // Unencrypted records are identical under any password, so they are left
                        // untouched.
                        if ((flags & EncryptedFlag) == 0)
                        {
                            continue;
                        }

                        ulong recordOffset = BitConverter.ToUInt64(index, offset + 4);
                        uint size = BitConverter.ToUInt32(index, offset + 12);
                        if (recordOffset > long.MaxValue || size > int.MaxValue)
                        {
                            throw new InvalidDataException("GOM 二次加密 PAK 索引超过支持范围。 ");
                        }

                        // The padded length is read because encrypted records are stored in whole
                        // 16-byte blocks.
                        byte[] physical = new byte[RoundUp16((int)size)];
                        f.Position = (long)recordOffset;
                        if (!ReadExactly(f, physical))
                        {
                            throw new InvalidDataException("GOM 二次加密图片记录不完整。 ");
                        }

                        // Decrypts with the old key and encrypts with the new key. The length does
                        // not change, so the bytes are written back in place.
                        byte[] recode = Crypt(Crypt(physical, oldKey, false), newKey, true);
                        f.Position = (long)recordOffset;
                        f.Write(recode, 0, recode.Length);
                    }

                    // Writes the same token layout that BuildHeader produces: a length byte of 16
                    // followed by ValidationPlain encrypted under the new key.
                    header[PasswordTokenOffset] = IndexRecordSize;
                    byte[] encryptedToken = Crypt(ValidationPlain, newKey, true);
                    Buffer.BlockCopy(encryptedToken, 0, header, PasswordTokenOffset + 1, encryptedToken.Length);
                    f.Position = HeaderOffset;
                    byte[] header2 = Crypt(header, HeaderKey, true);
                    f.Write(header2, 0, header2.Length);

                    f.Position = indexOffset;
                    // The plaintext index is unchanged; only the key used to encrypt it differs.
                    byte[] indexReencrypted = Crypt(index, newKey, true);
                    f.Write(indexReencrypted, 0, indexReencrypted.Length);
                    f.Flush(true);
                }
                // The new password is confirmed on the temporary file before the destination is
                // replaced.
                if (!ValidatePassword(temp, newPassword))
                {
                    throw new InvalidDataException("GOM 二次加密 PAK 新密码校验失败。 ");
                }
                Etmir2Pak.CommitReplacement(temp, destinationPath);
            }
            catch
            {
                Etmir2Pak.DeleteTemporary(temp);
                throw;
            }
        }

        /// <summary>
        /// Decrypts first and then decompresses, the reverse of Save's order. Decryption trims the
        /// output to logicalSize, which drops the zero padding.
        /// </summary>
        private static byte[] LoadLogicalRecord(SecondaryDataSource source, long offset, int logicalSize, uint flags, string password)
        {
            int physicalSize = (flags & EncryptedFlag) != 0 ? RoundUp16(logicalSize) : logicalSize;
            byte[] physical = source.Read(offset, physicalSize);
            byte[] compressed;
            if ((flags & EncryptedFlag) != 0)
            {
                byte[] decrypted = Crypt(physical, MakeAesKey(password), false);
                compressed = new byte[logicalSize];
                Buffer.BlockCopy(decrypted, 0, compressed, 0, logicalSize);
            }
            else
            {
                compressed = physical;
            }

            if ((flags & CompressedFlag) != 0)
            {
                return DecompressZlib(compressed);
            }
            // A record whose flags set neither compression bit is rejected.
            if ((flags & UncompressedFlag) == 0)
            {
                throw new InvalidDataException("未知的 GOM 二次加密图片压缩标志。 ");
            }
            return compressed;
        }

        private static void AttachSavedSource(Etmir2Pak pak, string path, string password, byte[] plainIndex)
        {
            SecondaryDataSource source = new SecondaryDataSource(path);
            pak.AddOwnedResource(source);
            for (int i = 0; i < pak.Images.Count; i++)
            {
                int offset = i * IndexRecordSize;
                uint flags = BitConverter.ToUInt32(plainIndex, offset);
                ulong recordOffset = BitConverter.ToUInt64(plainIndex, offset + 4);
                uint size = BitConverter.ToUInt32(plainIndex, offset + 12);
                if (recordOffset == 0 || size < ImageHeaderSize || recordOffset > long.MaxValue || size > int.MaxValue)
                {
                    continue;
                }

                long offset64 = (long)recordOffset;
                int logicalSize = (int)size;
                PakImage image = pak.Images[i];
                image.Offset = offset64;
                image.StoredSize = logicalSize;
                image.SecondaryGomFlags = flags;
                int width = image.StorageWidth > 0 ? image.StorageWidth : image.Width;
                int height = image.StorageHeight > 0 ? image.StorageHeight : image.Height;
                byte type = image.RecordType;
                bool transparent = image.Transparent;
                int depth = Etmir2Pak.PixelDepthFromType(type, 24);
                image.SetLazyBitmapLoader(delegate {
                    byte[] freshRecord = LoadLogicalRecord(source, offset64, logicalSize, flags, password);
                    byte[] imagedata = new byte[freshRecord.Length - ImageHeaderSize];
                    Buffer.BlockCopy(freshRecord, ImageHeaderSize, imagedata, 0, imagedata.Length);
                    int bytesPerPixel = Math.Max(1, depth / 8);
                    int strideBytes = width * bytesPerPixel;
                    int paddedStride = (strideBytes + 3) & ~3;
                    int expected = paddedStride * height;
                    return Etmir2Pak.DecodePixels(imagedata, (byte)(imagedata.Length < expected ? 1 : 0), width, height, width, height, depth, transparent, type == 6);
                });
            }
        }

        /// <summary>
        /// Skips the 2-byte zlib header and the 4-byte Adler-32 trailer so that DeflateStream
        /// receives raw deflate data. Six bytes is the minimum that can hold that header and
        /// trailer.
        /// </summary>
        private static byte[] DecompressZlib(byte[] source)
        {
            if (source == null || source.Length < 6)
            {
                throw new InvalidDataException("GOM 二次加密图片的 zlib 数据过短。 ");
            }
            using (MemoryStream input = new MemoryStream(source, 2, source.Length - 6, false))
            using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                inflate.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Template bytes are kept except for the identifier, count, index offset and token. A null
        /// template, or one whose length is not 256, starts from zeros instead.
        /// </summary>
        private static byte[] BuildHeader(byte[] template, int count, int indexOffset, byte[] passwordKey)
        {
            byte[] header = template != null && template.Length == HeaderSize ? (byte[])template.Clone() : new byte[HeaderSize];
            header[0] = (byte)FileIdentifier.Length;
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(FileIdentifier), 0, header, 1, FileIdentifier.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, header, CountOffset, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(indexOffset), 0, header, IndexOffsetOffset, 4);
            header[PasswordTokenOffset] = IndexRecordSize;
            byte[] token = Crypt(ValidationPlain, passwordKey, true);
            Buffer.BlockCopy(token, 0, header, PasswordTokenOffset + 1, token.Length);
            return header;
        }

        /// <summary>
        /// Checks for the identifier's length byte at position 0 followed by its ASCII text at
        /// position 1.
        /// </summary>
        private static bool HasNativeHeaderSignature(byte[] header)
        {
            return header != null && header.Length == HeaderSize &&
                header[0] == (byte)FileIdentifier.Length &&
                Encoding.ASCII.GetString(header, 1, FileIdentifier.Length) == FileIdentifier;
        }

        private static bool ValidateToken(byte[] header, string password)
        {
            // The header must be long enough for the length byte plus 16 token bytes, which is
            // 234, and the length byte must be 16.
            if (header == null || header.Length < PasswordTokenOffset + 17 || header[PasswordTokenOffset] != IndexRecordSize)
            {
                return false;
            }

            byte[] encryptedToken = new byte[IndexRecordSize];
            Buffer.BlockCopy(header, PasswordTokenOffset + 1, encryptedToken, 0, IndexRecordSize);
            byte[] plainToken = Crypt(encryptedToken, MakeAesKey(password), false);
            for (int i = 0; i < ValidationPlain.Length; i++)
            {
                if (plainToken[i] != ValidationPlain[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The count must be between 0 and 10,000,000, and the index must start at 269 or later and
        /// fit inside the file. For example, a count of 2 at offset 269 needs a file of at least
        /// 301 bytes.
        /// </summary>
        private static bool ValidateBounds(long length, int count, long indexOffset)
        {
            return count >= 0 && count <= 10000000 &&
                indexOffset >= HeaderSize + HeaderOffset &&
                indexOffset + ((long)count * IndexRecordSize) <= length;
        }

        /// <summary>
        /// Throws instead of returning false. ValidatePassword catches the exception, while Open
        /// and ChangePassword let it propagate.
        /// </summary>
        private static int ReadCount(byte[] header)
        {
            uint count = BitConverter.ToUInt32(header, CountOffset);
            if (count > 10000000)
            {
                throw new InvalidDataException("GOM 二次加密 PAK 图像数量无效。 ");
            }
            return (int)count;
        }

        /// <summary>
        /// The offset is read as an unsigned 32-bit value, so an index must start below 4 GiB.
        /// </summary>
        private static long ReadIndexOffset(byte[] header)
        {
            return BitConverter.ToUInt32(header, IndexOffsetOffset);
        }

        /// <summary>
        /// For example, 0x10100 and 0x200 are supported. 0x300 (both compression bits) and 0x1 (an
        /// unknown bit) are rejected.
        /// </summary>
        private static bool IsSupportedFlags(uint flags)
        {
            uint compression = flags & (CompressedFlag | UncompressedFlag);
            return (compression == CompressedFlag || compression == UncompressedFlag) &&
                (flags & ~(CompressedFlag | UncompressedFlag | EncryptedFlag)) == 0;
        }

        /// <summary>
        /// True when any byte of the decrypted index is non-zero.
        /// </summary>
        private static bool HasAnyIndexData(byte[] index)
        {
            for (int i = 0; i < index.Length; i++)
            {
                if (index[i] != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For example, 23 becomes 38 &amp; ~15 = 32, and 32 stays 32. checked throws
        /// OverflowException for values within 15 of int.MaxValue.
        /// </summary>
        private static int RoundUp16(int value)
        {
            return checked(value + 15) & ~15;
        }

        /// <summary>
        /// The password's ASCII bytes are truncated to 16 or zero-padded up to 16. Passwords that
        /// agree in their first 16 characters give the same key, and Encoding.ASCII turns non-ASCII
        /// characters into '?'.
        /// </summary>
        private static byte[] MakeAesKey(string password)
        {
            byte[] key = new byte[IndexRecordSize];
            byte[] source = Encoding.ASCII.GetBytes(password == null ? string.Empty : password);
            Buffer.BlockCopy(source, 0, key, 0, Math.Min(key.Length, source.Length));
            return key;
        }

        /// <summary>
        /// AES-128 in ECB mode with no padding encrypts each 16-byte block independently without an
        /// IV. Input whose length is not a multiple of 16 is rejected.
        /// </summary>
        private static byte[] Crypt(byte[] data, byte[] key, bool encrypt)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if ((data.Length & 15) != 0)
            {
                throw new ArgumentException("AES ECB 数据长度必须是 16 的倍数。", "data");
            }

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.KeySize = 128;
                aes.BlockSize = 128;
                aes.Key = key;
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Zero-fills the input to the next multiple of 16 and then encrypts it.
        /// </summary>
        private static byte[] CryptPadded(byte[] logical, byte[] key)
        {
            byte[] padded = new byte[RoundUp16(logical.Length)];
            Buffer.BlockCopy(logical, 0, padded, 0, logical.Length);
            return Crypt(padded, key, true);
        }

        /// <summary>
        /// Uses the same BitConverter byte order as the reads in Open, ValidatePassword and
        /// AttachSavedSource.
        /// </summary>
        private static void WriteIndexRecord(byte[] index, int imageIndex, uint flags, ulong offset, uint logicalSize)
        {
            int p = imageIndex * IndexRecordSize;
            Buffer.BlockCopy(BitConverter.GetBytes(flags), 0, index, p, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, index, p + 4, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(logicalSize), 0, index, p + 12, 4);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. Returns false if the
        /// stream ends first.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Writes the zeros in chunks of at most 64 KiB, so large index placeholders never need one
        /// big buffer.
        /// </summary>
        private static void WriteZeros(Stream stream, int count)
        {
            byte[] zero = new byte[65536];
            while (count > 0)
            {
                int length = Math.Min(zero.Length, count);
                stream.Write(zero, 0, length);
                count -= length;
            }
        }

        /// <summary>
        /// Wraps one random-access FileStream that is shared by every lazy loader of an archive.
        /// The gate lock makes each seek-and-read pair atomic, so concurrent callers cannot read
        /// from each other's positions.
        /// </summary>
        private sealed class SecondaryDataSource : IDisposable
        {
            private readonly FileStream stream;
            private readonly object gate = new object();

            internal long Length { get { return stream.Length; } }

            internal SecondaryDataSource(string path)
            {
                // The sharing flags let other handles write to or delete the file while this
                // stream stays open.
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1048576, FileOptions.RandomAccess);
            }

            internal byte[] Read(long offset, int count)
            {
                // The check is written as offset > Length - count so that adding offset and count
                // cannot overflow. For example, reading 16 bytes at offset 10 from a 20-byte file
                // fails.
                if (offset < 0 || count < 0 || offset > Length - count)
                {
                    throw new EndOfStreamException("二次加密 PAK 数据越界。 ");
                }

                byte[] result = new byte[count];
                lock (gate)
                {
                    stream.Position = offset;
                    int read;
                    int total = 0;
                    while (total < count)
                    {
                        read = stream.Read(result, total, count - total);
                        if (read <= 0)
                        {
                            throw new EndOfStreamException("二次加密 PAK 数据不完整。 ");
                        }
                        total += read;
                    }
                }
                return result;
            }

            public void Dispose()
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// Carries one encoded image from a parallel worker to the serial writer. Physical holds
        /// the bytes as stored on disk, and LogicalSize holds the length before padding.
        /// </summary>
        private sealed class EncodedRecord
        {
            internal uint Flags;
            internal int LogicalSize;
            internal byte[] Physical;
        }
    }
}

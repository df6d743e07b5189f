/*
 * Reads, checks and writes a password-protected image archive whose name, variant, magic and depth
 * are set per instance. ReadKey checks the magic, derives a key from the stored salt with PBKDF2
 * (falling back to the older SHA-256 derivation) and checks it against the stored token. Open then
 * reads the offset table and Attach decrypts each 14-byte record head with AES-CTR, using the
 * image index as nonce, and installs lazy loaders. Save picks a new salt and key, writes the
 * encrypted records after space reserved for the header, then seeks back to write the header and
 * offsets. Both passthrough and loading decrypt records, so ChangePassword can open with one key
 * and save with another.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jalvelin.Pak;

/// <summary>
/// JPK 与 GOH ROM 没有公开布局，两者共用这一最简设计，只有标识与位深不同。
/// 文件头 60 字节：8 字节 ASCII 标识、Int32 图片数、16 字节随机盐、32 字节密码校验值 SHA-256(密钥 ‖ 标识)，
/// 密钥 = PBKDF2-HMAC-SHA256(UTF-8 密码, 盐, 100000 次)（旧文件为 SHA-256(盐 ‖ UTF-8 密码)，仍可读取）；随后每张图一个 UInt32 记录偏移（0 = 空图）。
/// 每条记录整体以 AES-256-CTR 加密（Etmir2Pak.CryptCounter，nonce = 图片序号），明文为 14 字节记录头
/// （类型 5 = 16 位 RGB565 / 6 = 24 位 BGR、标志 1 = 透明 2 = zlib、宽、高、X、Y 各 Int16、Int32 数据长度）加像素数据。
/// 密码错误时既读不到记录头也读不到像素。
/// </summary>
internal sealed class PasswordArchive
{
    private const int HeaderSize = 60, HeadSize = 14, KeyIterations = 100000;
    private readonly string name, variant;
    private readonly byte[] magic;
    private readonly int depth;
    /// <summary>
    /// Record type byte for this depth; Attach refuses any record whose first decrypted byte
    /// differs.
    /// </summary>
    private readonly byte type;

    internal PasswordArchive(string name, string variant, string magic, int depth)
    {
        this.name = name; this.variant = variant; this.magic = Encoding.ASCII.GetBytes(magic); this.depth = depth;
        type = Etmir2Pak.RecordType(depth);
    }

    internal Etmir2Pak Create(string password)
    {
        // A null password is stored as empty, which is also what DeriveKey uses for null.
        var pak = new Etmir2Pak { Variant = variant, Password = password ?? string.Empty };
        pak.SetBitDepth(depth);
        return pak;
    }

    /// <summary>
    /// Any failure, such as a missing file, wrong magic or mismatched token, yields false. Only the
    /// header is checked, not the records.
    /// </summary>
    internal bool ValidatePassword(string path, string password)
    {
        try
        {
            using var source = new ArchiveFileSource(path);
            ReadKey(source, password, out _);
            return true;
        }
        catch { return false; }
    }

    internal void ChangePassword(string path, string oldPassword, string newPassword)
    {
        using Etmir2Pak pak = Open(path, oldPassword);
        // Passthrough returns plaintext decrypted with the old key, and Save encrypts it again
        // under a new salt and key derived from the new password.
        Save(pak, path, newPassword);
    }

    internal Etmir2Pak Open(string path, string password)
    {
        path = Path.GetFullPath(path);
        Etmir2Pak pak = Create(password);
        var source = new ArchiveFileSource(path);
        // The source is owned by the pak before anything can fail, so disposing the pak in the
        // catch also closes the file.
        pak.AddOwnedResource(source);
        try
        {
            byte[] key = ReadKey(source, password, out int count);
            // The offset table must fit after the 60-byte header; three images, for example, need
            // at least 72 bytes. 4L keeps a large count from overflowing.
            if (count < 0 || HeaderSize + 4L * count > source.Length) throw new InvalidDataException(name + " 索引已损坏。 ");
            var offsets = new uint[count];
            Buffer.BlockCopy(source.Read(HeaderSize, count * 4), 0, offsets, 0, count * 4);
            ResourceFiles.AttachAll(pak, source, offsets, (image, file, offset, i) => Attach(image, file, key, i, offset));
            pak.SetSavedSourcePath(path);
            return pak;
        }
        catch { pak.Dispose(); throw; }
    }

    internal void Save(Etmir2Pak pak, string path, string password)
    {
        if (pak == null) throw new ArgumentNullException(nameof(pak));
        path = Path.GetFullPath(path);
        password ??= string.Empty;
        var salt = new byte[16];
        // Every save uses a new random salt, so the key and token change even when the password
        // stays the same.
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        byte[] key = DeriveKey(salt, password);
        int count = pak.Images.Count;
        var offsets = new uint[count];
        ResourceFiles.Replace(pak, path, null, offsets, (output, _) =>
        {
            // Records are written first, after room left for the header and the offset table,
            // because the offsets are known only afterwards.
            output.Position = HeaderSize + 4L * count;
            for (int i = 0; i < count; i++)
            {
                byte[]? record = EncodeRecord(pak, pak.Images[i], i);
                if (record == null) continue;
                offsets[i] = ResourceFiles.NextOffset(output, record.Length, name);
                // The nonce is the image index i, the same index Attach uses to decrypt.
                output.Write(Etmir2Pak.CryptCounter(record, key, i), 0, record.Length);
            }
            // Layout: magic from 0, count at 8, salt at 12 to 27, token at 28 to 59, offsets from
            // 60. Bytes past a magic shorter than 8 stay zero.
            var header = new byte[HeaderSize + 4 * count];
            magic.CopyTo(header, 0);
            BitConverter.GetBytes(count).CopyTo(header, 8);
            salt.CopyTo(header, 12);
            Token(key).CopyTo(header, 28);
            Buffer.BlockCopy(offsets, 0, header, HeaderSize, 4 * count);
            output.Position = 0;
            output.Write(header, 0, header.Length);
        }, temp => Open(temp, password), (image, source, offset, i) => Attach(image, source, key, i, offset));
        pak.Variant = variant;
        pak.Password = password;
        // The variant, password and depth are updated only after Replace returns without throwing.
        pak.SetBitDepth(depth);
    }

    /// <summary>明文记录；未改动且同格式的图片原样取回（只更新坐标），否则按本格式位深重新编码。</summary>
    private byte[]? EncodeRecord(Etmir2Pak pak, PakImage image, int index)
    {
        if (image.IsEmpty) return null;
        // Passthrough yields the whole decrypted record, head included, but only when the pak
        // already has this variant.
        byte[]? record = pak.Variant == variant && image.CanUsePakPayloadPassthrough ? image.LoadPakPayloadPassthrough() : null;
        // Re-encoding also happens when CompressOnSave is explicitly false but the stored record
        // has the zlib flag, so that stored data ends up raw.
        if (record == null || image.CompressOnSave == false && (record[1] & 2) != 0)
        {
            byte[] data = ResourceFiles.EncodeImage(image, depth, index, name, out short width, out short height, out bool transparent);
            byte flags = (byte)(transparent ? 1 : 0);
            // Null or true tries zlib and keeps it only when smaller: 100 raw bytes packed to 60
            // set flag 2, while 120 packed bytes keep the raw 100.
            if (image.CompressOnSave != false)
            {
                byte[] packed = Etmir2Pak.CompressZlib(data);
                if (packed.Length < data.Length) { data = packed; flags |= 2; }
            }
            record = new byte[HeadSize + data.Length];
            record[0] = type; record[1] = flags;
            BitConverter.GetBytes(width).CopyTo(record, 2);
            BitConverter.GetBytes(height).CopyTo(record, 4);
            // The length goes at byte 10; bytes 6 to 9 are the coordinates filled below for both
            // paths.
            BitConverter.GetBytes(data.Length).CopyTo(record, 10);
            data.CopyTo(record, HeadSize);
        }
        // Coordinates are always rewritten, so an offset edit takes effect even on a
        // passed-through record.
        BitConverter.GetBytes(image.OffsetX).CopyTo(record, 6);
        BitConverter.GetBytes(image.OffsetY).CopyTo(record, 8);
        return record;
    }

    /// <summary>读取并校验一条记录头，给图片挂上懒加载与原样写回（打开与保存后共用）。</summary>
    private void Attach(PakImage image, ArchiveFileSource source, byte[] key, int index, long offset)
    {
        // CTR lets the first 14 bytes be decrypted alone with the same index nonce. An offset
        // inside the header, or too close to the end, gives a null head.
        byte[]? head = offset >= HeaderSize && offset <= source.Length - HeadSize ? Etmir2Pak.CryptCounter(source.Read(offset, HeadSize), key, index) : null;
        short width = head == null ? (short)0 : BitConverter.ToInt16(head, 2), height = head == null ? (short)0 : BitConverter.ToInt16(head, 4);
        // Only flag bits 1 and 2 are allowed. The length is read unsigned, so a negative value
        // counts as huge and fails the fit check.
        if (head == null || head[0] != type || (head[1] & ~3) != 0 || width <= 0 || height <= 0 || BitConverter.ToUInt32(head, 10) > source.Length - offset - HeadSize)
            throw new InvalidDataException(name + " 第 " + index + " 张图片记录已损坏。 ");
        int length = HeadSize + BitConverter.ToInt32(head, 10);
        bool transparent = (head[1] & 1) != 0, compressed = (head[1] & 2) != 0;
        // Each call reads and decrypts the whole record again; passthrough and the bitmap loader
        // share it.
        byte[] Record() => Etmir2Pak.CryptCounter(source.Read(offset, length), key, index);
        image.Width = width; image.Height = height; image.Transparent = transparent;
        image.SetDecodedCoordinates(BitConverter.ToInt16(head, 6), BitConverter.ToInt16(head, 8));
        image.SetPakPayloadPassthrough(Record);
        image.SetLazyBitmapLoader(() =>
        {
            byte[] record = Record(), data = new byte[length - HeadSize];
            Buffer.BlockCopy(record, HeadSize, data, 0, data.Length);
            // zlib data is inflated to the expected size of RowBytes times height.
            if (compressed) data = GmZlib.Decompress(data, Etmir2Pak.RowBytes(width, depth) * height);
            return Etmir2Pak.DecodePixels(data, 0, width, height, width, height, depth, transparent, false);
        });
        image.MarkSaved(offset, length);
    }

    private byte[] ReadKey(ArchiveFileSource source, string password, out int count)
    {
        // A file shorter than the header is compared as zero bytes, so it fails the magic check.
        byte[] header = source.Length >= HeaderSize ? source.Read(0, HeaderSize) : new byte[HeaderSize];
        if (!header.Take(magic.Length).SequenceEqual(magic)) throw new InvalidDataException("不是可识别的 " + name + " 文件。 ");
        byte[] salt = header.Skip(12).Take(16).ToArray(), key = DeriveKey(salt, password);
        // If PBKDF2 does not match, the legacy derivation is tried. When the legacy key matches it
        // is returned, and a later Save writes the PBKDF2 form.
        if (!Token(key).SequenceEqual(header.Skip(28).Take(32))) key = DeriveLegacyKey(salt, password);
        if (!Token(key).SequenceEqual(header.Skip(28).Take(32))) throw new InvalidDataException(name + " 密码不正确。 ");
        // The image count is read only after the password has been verified.
        count = BitConverter.ToInt32(header, 8);
        return key;
    }

    private static byte[] DeriveKey(byte[] salt, string password)
    {
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, KeyIterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    private static byte[] DeriveLegacyKey(byte[] salt, string password)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(salt.Concat(Encoding.UTF8.GetBytes(password ?? string.Empty)).ToArray());
    }

    /// <summary>
    /// The token is SHA-256 of the key followed by the magic, so a password can be checked without
    /// decrypting any record.
    /// </summary>
    private byte[] Token(byte[] key)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(key.Concat(magic).ToArray());
    }
}

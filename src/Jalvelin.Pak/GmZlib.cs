/*
 * Wraps DeflateStream in the zlib container. Compress adds the two-byte header and the big-endian
 * Adler-32 trailer. Decompress checks the header, inflates to an exact length given by the caller,
 * and verifies the checksum.
 */
using System.IO.Compression;

namespace Jalvelin.Pak;

/// <summary>zlib 流（RFC 1950）：2 字节头、deflate 数据、大端 Adler-32 校验。</summary>
internal static class GmZlib
{
    internal static byte[] Compress(byte[] data, int level)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        using var output = new MemoryStream(data.Length / 2 + 64);
        output.WriteByte(0x78);
        // This FLG byte is paired with CMF 0x78 so the 16-bit header is a multiple of 31; e.g.
        // 0x789C = 30876 = 31 × 996. Levels 2 to 6 still compress with Optimal.
        output.WriteByte(level <= 1 ? (byte)0x01 : level >= 7 ? (byte)0xDA : (byte)0x9C);
        // The deflate stream must be disposed before the trailer is written, so its final block
        // gets flushed. leaveOpen keeps output usable afterwards.
        using (var deflate = new DeflateStream(output, level <= 1 ? CompressionLevel.Fastest : CompressionLevel.Optimal, true))
            deflate.Write(data, 0, data.Length);
        uint adler = Adler32(data, data.Length);
        output.WriteByte((byte)(adler >> 24)); output.WriteByte((byte)(adler >> 16));
        output.WriteByte((byte)(adler >> 8)); output.WriteByte((byte)adler);
        return output.ToArray();
    }

    internal static byte[] Decompress(byte[] data, int expectedLength)
    {
        // Requires at least header plus trailer (6 bytes), compression method 8, and a header
        // value divisible by 31.
        if (data == null || data.Length < 6 || (data[0] & 0x0F) != 8 || ((data[0] << 8) | data[1]) % 31 != 0)
            throw new InvalidDataException("zlib 数据头无效。 ");
        if (expectedLength < 0) throw new InvalidDataException("zlib 解压长度无效。 ");
        byte[] result = new byte[expectedLength];
        int total = 0;
        using (var input = new MemoryStream(data, 2, data.Length - 2, false))
        using (var inflate = new DeflateStream(input, CompressionMode.Decompress))
        {
            while (total < expectedLength)
            {
                int read = inflate.Read(result, total, expectedLength - total);
                if (read <= 0) break;
                total += read;
            }
            // Exactly expectedLength bytes must come out, and no further byte may follow. A short
            // stream and an overlong stream both throw.
            if (total != expectedLength || inflate.ReadByte() >= 0)
                throw new InvalidDataException("zlib 解压长度与预期不一致。 ");
        }
        int tail = data.Length - 4;
        uint stored = (uint)(data[tail] << 24 | data[tail + 1] << 16 | data[tail + 2] << 8 | data[tail + 3]);
        if (stored != Adler32(result, total)) throw new InvalidDataException("zlib Adler-32 校验失败。 ");
        return result;
    }

    private static uint Adler32(byte[] data, int length)
    {
        uint a = 1, b = 0;
        for (int i = 0; i < length; i++)
        {
            // Reduces after every byte; e.g. the single byte 0x61 gives a = 98, b = 98, so the
            // result is 0x00620062.
            a = (a + data[i]) % 65521;
            b = (b + a) % 65521;
        }
        return (b << 16) | a;
    }
}

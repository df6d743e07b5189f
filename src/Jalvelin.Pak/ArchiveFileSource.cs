/*
 * Opens an archive file read-only for random access and returns exact byte ranges from it. One
 * lock guards the shared stream position, so concurrent callers cannot interleave their seeks and
 * reads.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Jalvelin.Pak;

internal sealed class ArchiveFileSource : IDisposable
{
    private readonly FileStream stream;
    private readonly object gate = new object();
    internal long Length => stream.Length;
    internal ArchiveFileSource(string path)
    {
        stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.RandomAccess);
    }
    internal byte[] Read(long offset, int count)
    {
        // Comparing against Length - count avoids overflowing offset + count; for example, Length
        // 100, offset 98 and count 4 fails because 98 > 96.
        if (offset < 0 || count < 0 || offset > Length - count)
            throw new EndOfStreamException("补丁数据偏移越过文件边界。 ");
        var buffer = new byte[count];
        lock (gate)
        {
            stream.Position = offset;
            // Stream.Read may return fewer bytes than asked, so this loops; a return of zero means
            // the file ended early.
            for (int copied = 0; copied < count;)
            {
                int step = stream.Read(buffer, copied, count - copied);
                if (step <= 0) throw new EndOfStreamException("补丁数据不完整。 ");
                copied += step;
            }
        }
        return buffer;
    }
    internal uint ReadUInt32(long offset)
    {
        // Byte order is whatever BitConverter uses on the running machine.
        return BitConverter.ToUInt32(Read(offset, 4), 0);
    }
    public void Dispose()
    {
        stream.Dispose();
    }
}

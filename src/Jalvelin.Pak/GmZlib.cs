namespace Jalvelin.Pak;

internal static class GmZlib
{
    internal static byte[] Compress(byte[] data, int level) { throw new NotImplementedException(); }
    internal static byte[] Decompress(byte[] data, int expectedLength) { throw new NotImplementedException(); }
}

/*
 * DecodePixels turns stored pixel rows into a 32-bit ARGB Bitmap. EncodeBitmap goes the other way,
 * reading the image through ReadArgb and mapping 8-bit output through NearestPaletteIndex with a
 * shared color cache. CreateTemporarySibling, CommitReplacement and CommitReplacementPair form the
 * save path. New data is written to a temporary file beside the target, the originals are moved
 * aside as backups and the new files moved in, and the backups are restored if a move fails.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Jalvelin.Pak;

// 像素编解码、调色板与安全替换文件：所有格式共用。
// 像素行与 DIB 相同：自下而上，行按 4 字节对齐（unpacked 标志为 1 时不对齐）；
// 8 位为 MirPalette 索引，16 位为 RGB565，24 位为 BGR，32 位为 BGRA；透明图片以 0 值（纯黑 / 索引 0）为透明键。
public sealed partial class Etmir2Pak
{
    /// <summary>256 色调色板，每项 B、G、R、保留；索引 0 为黑色透明键。</summary>
    internal static readonly byte[] MirPalette = BuildPalette();
    /// <summary>
    /// Caches the nearest palette index for each RGB value seen during 8-bit encoding; it is shared
    /// across calls, so each access holds its lock.
    /// </summary>
    private static readonly Dictionary<int, byte> PaletteLookup = new Dictionary<int, byte>();

    private static byte[] BuildPalette()
    {
        // Index 0 stays all zero. Indices 1 to 216 form a 6x6x6 color cube in steps of 51, so
        // index 1 is also black and index 216 is white; the last 39 entries are greys from 8 to
        // 236 in steps of 6.
        var palette = new byte[1024];
        int index = 1;
        for (int r = 0; r < 6; r++)
            for (int g = 0; g < 6; g++)
                for (int b = 0; b < 6; b++, index++)
                {
                    palette[index * 4] = (byte)(b * 51); palette[index * 4 + 1] = (byte)(g * 51); palette[index * 4 + 2] = (byte)(r * 51);
                }
        for (int grey = 0; index < 256; index++, grey++)
        {
            byte value = (byte)(8 + grey * 6);
            palette[index * 4] = value; palette[index * 4 + 1] = value; palette[index * 4 + 2] = value;
        }
        return palette;
    }

    /// <summary>
    /// Unknown types give the caller's fallback, and types 4 and 5 both read as 16 bits, so
    /// RecordType writes a type-4 image back as 5; RecordType also maps any depth other than 8, 16
    /// or 24 to 7.
    /// </summary>
    internal static int PixelDepthFromType(int type, int fallback)
    {
        return type == 3 ? 8 : type == 4 || type == 5 ? 16 : type == 6 ? 24 : type == 7 ? 32 : fallback;
    }

    /// <summary>PixelDepthFromType 的反向：8/16/24/32 位写作记录类型 3/5/6/7。</summary>
    internal static byte RecordType(int depth) { return (byte)(depth == 8 ? 3 : depth == 16 ? 5 : depth == 24 ? 6 : 7); }

    /// <summary>一行像素按 4 字节对齐后的字节数。</summary>
    internal static int RowBytes(int width, int depth) { return (width * (depth / 8) + 3) & ~3; }

    internal static byte[] CompressZlib(byte[] data) { return GmZlib.Compress(data, 6); }

    internal static Bitmap DecodePixels(byte[] data, byte unpacked, int width, int height, int storageWidth, int storageHeight, int depth, bool transparent, bool rgb24)
    {
        // rgb24 overrides the given depth. Storage may exceed the image: extra columns on the
        // right are skipped, and because rows are bottom-up, the image uses the last height rows
        // of the buffer.
        if (rgb24) depth = 24;
        int bytes = depth / 8;
        if (width <= 0 || height <= 0 || storageWidth < width || storageHeight < height || bytes < 1 || bytes > 4 || depth % 8 != 0)
            throw new InvalidDataException("图片尺寸或像素位数无效。 ");
        // Unpacked rows have no padding: storage width 5 at 16 bits gives a stride of 10 unpacked
        // and 12 packed.
        int stride = unpacked != 0 ? storageWidth * bytes : (storageWidth * bytes + 3) & ~3;
        // The product is computed as long, so a huge stride times height cannot overflow and slip
        // past the check.
        if (data == null || data.Length < (long)stride * storageHeight) throw new InvalidDataException("图片像素数据长度不足。 ");
        var pixels = new int[width * height];
        for (int y = 0; y < height; y++)
        {
            int row = (storageHeight - 1 - y) * stride;
            for (int x = 0; x < width; x++)
            {
                // 8-bit values are palette indices read as B, G, R; 16-bit values are RGB565;
                // 24-bit values are opaque unless zero and keyed; 32-bit data keeps its stored
                // alpha with no key.
                int p = row + x * bytes, color;
                if (bytes == 1)
                {
                    int i = data[p] * 4;
                    color = data[p] == 0 && transparent ? 0 : unchecked((int)0xFF000000) | MirPalette[i + 2] << 16 | MirPalette[i + 1] << 8 | MirPalette[i];
                }
                else if (bytes == 2)
                {
                    int v = data[p] | data[p + 1] << 8;
                    // RGB565 channels scale to 0-255 with rounding, so red 31 gives 255 and 16
                    // gives 132.
                    color = v == 0 && transparent ? 0 : unchecked((int)0xFF000000) | Expand(v >> 11, 31) << 16 | Expand((v >> 5) & 63, 63) << 8 | Expand(v & 31, 31);
                }
                else if (bytes == 3)
                {
                    color = data[p] | data[p + 1] << 8 | data[p + 2] << 16;
                    if (color != 0 || !transparent) color |= unchecked((int)0xFF000000);
                }
                else color = data[p] | data[p + 1] << 8 | data[p + 2] << 16 | data[p + 3] << 24;
                pixels[y * width + x] = color;
            }
        }
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Copied row by row because the bitmap's stride can differ from width times 4.
        try { for (int y = 0; y < height; y++) Marshal.Copy(pixels, y * width, IntPtr.Add(locked.Scan0, y * locked.Stride), width); }
        finally { bitmap.UnlockBits(locked); }
        return bitmap;
    }

    internal static byte[] EncodeBitmap(Bitmap bitmap, int depth, bool opaque, out short width, out short height, out bool transparent)
    {
        if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
        if (bitmap.Width <= 0 || bitmap.Height <= 0 || bitmap.Width > short.MaxValue || bitmap.Height > short.MaxValue)
            throw new InvalidDataException("图片尺寸超出支持范围。 ");
        int bytes = depth == 8 ? 1 : depth == 16 ? 2 : depth == 24 ? 3 : depth == 32 ? 4 : throw new InvalidDataException("不支持的像素位数：" + depth + "。 ");
        width = (short)bitmap.Width; height = (short)bitmap.Height;
        // Rows are always padded here: width 3 at 24 bits is 9 bytes, padded to 12.
        int w = width, h = height, stride = RowBytes(w, depth);
        int[] pixels = ReadArgb(bitmap);
        bool keyed = false;
        // Keying applies only when opaque is false and some pixel has alpha below 128; such pixels
        // then become the zero key.
        if (!opaque) foreach (int color in pixels) if ((uint)color >> 24 < 128) { keyed = true; break; }
        transparent = keyed;
        var output = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            int row = (h - 1 - y) * stride;
            for (int x = 0; x < w; x++)
            {
                int color = pixels[y * w + x], p = row + x * bytes;
                bool clear = keyed && (uint)color >> 24 < 128;
                // 32-bit output stores BGRA unchanged, alpha included, so it needs no key
                // handling.
                if (bytes == 4) { output[p] = (byte)color; output[p + 1] = (byte)(color >> 8); output[p + 2] = (byte)(color >> 16); output[p + 3] = (byte)(color >>> 24); continue; }
                // Skipping leaves the zero-filled buffer at 0, which is the transparent key.
                if (clear) continue;
                // NearestPaletteIndex never returns 0, so opaque pixels cannot become the key.
                if (bytes == 1) output[p] = NearestPaletteIndex(color);
                else if (bytes == 2)
                {
                    // Takes the top 5, 6 and 5 bits of red, green and blue, so opaque pure red
                    // gives 0xF800; when keyed, an opaque black that would pack to 0 becomes 1 so
                    // it stays visible.
                    int v = ((color >> 19) & 31) << 11 | ((color >> 10) & 63) << 5 | ((color >> 3) & 31);
                    if (v == 0 && keyed) v = 1;
                    output[p] = (byte)v; output[p + 1] = (byte)(v >> 8);
                }
                else
                {
                    output[p] = (byte)color; output[p + 1] = (byte)(color >> 8); output[p + 2] = (byte)(color >> 16);
                    // For 24 bits, keyed opaque black gets blue 1 so it does not match the key.
                    if ((color & 0xFFFFFF) == 0 && keyed) output[p] = 1;
                }
            }
        }
        return output;
    }

    private static int[] ReadArgb(Bitmap bitmap)
    {
        Bitmap argb = bitmap;
        // Other formats are redrawn onto a 32-bit ARGB copy; SourceCopy writes the source alpha as
        // is instead of blending it over the empty target. Only that copy is disposed, never the
        // caller's bitmap.
        if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
        {
            argb = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(argb))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
        }
        try
        {
            var pixels = new int[argb.Width * argb.Height];
            BitmapData locked = argb.LockBits(new Rectangle(0, 0, argb.Width, argb.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { for (int y = 0; y < argb.Height; y++) Marshal.Copy(IntPtr.Add(locked.Scan0, y * locked.Stride), pixels, y * argb.Width, argb.Width); }
            finally { argb.UnlockBits(locked); }
            return pixels;
        }
        finally { if (!ReferenceEquals(argb, bitmap)) argb.Dispose(); }
    }

    private static byte NearestPaletteIndex(int color)
    {
        color &= 0xFFFFFF;
        lock (PaletteLookup)
        {
            if (PaletteLookup.TryGetValue(color, out byte cached)) return cached;
            int r = (color >> 16) & 255, g = (color >> 8) & 255, b = color & 255, best = 1, bestDistance = int.MaxValue;
            // Searches indices 1 to 255 by squared RGB distance and stops at an exact match; ties
            // keep the lower index, so black maps to 1 rather than to the key 0.
            for (int i = 1; i < 256 && bestDistance > 0; i++)
            {
                int dr = MirPalette[i * 4 + 2] - r, dg = MirPalette[i * 4 + 1] - g, db = MirPalette[i * 4] - b;
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            PaletteLookup[color] = (byte)best;
            return (byte)best;
        }
    }

    /// <summary>
    /// Scales 0..maximum to 0..255, rounding to nearest.
    /// </summary>
    private static int Expand(int value, int maximum) { return (value * 255 + maximum / 2) / maximum; }

    internal static string CreateTemporarySibling(string path, string extension)
    {
        path = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        Directory.CreateDirectory(directory);
        // The dot-prefixed name carries the process ID and a fresh GUID, so concurrent saves do
        // not collide; staying in the target directory keeps the later move on one volume.
        return Path.Combine(directory, "." + Path.GetFileNameWithoutExtension(path) + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>
    /// Moves any existing file to a unique backup name, then moves the temporary file into place;
    /// if either move fails, the backup is moved back over the path and the exception is rethrown.
    /// The backup is deleted only after success, best effort.
    /// </summary>
    internal static void CommitReplacement(string temporaryPath, string path)
    {
        string backup = path + "." + Guid.NewGuid().ToString("N") + ".bak";
        bool moved = File.Exists(path);
        try
        {
            if (moved) File.Move(path, backup);
            File.Move(temporaryPath, path);
        }
        catch
        {
            if (moved && File.Exists(backup)) File.Move(backup, path, true);
            throw;
        }
        DeleteTemporary(backup);
    }

    internal static void CommitReplacementPair(string temporaryPath, string path, string temporaryPairPath, string pairPath)
    {
        string suffix = "." + Guid.NewGuid().ToString("N") + ".bak";
        // Both originals share one backup suffix. The staged flags record which new files are
        // already in place, so a failure deletes those and then moves both backups back before
        // rethrowing.
        bool moved = File.Exists(path), movedPair = File.Exists(pairPath), staged = false, stagedPair = false;
        try
        {
            if (moved) File.Move(path, path + suffix);
            if (movedPair) File.Move(pairPath, pairPath + suffix);
            File.Move(temporaryPath, path); staged = true;
            File.Move(temporaryPairPath, pairPath); stagedPair = true;
        }
        catch
        {
            if (staged) DeleteTemporary(path);
            if (stagedPair) DeleteTemporary(pairPath);
            if (File.Exists(path + suffix)) File.Move(path + suffix, path, true);
            if (File.Exists(pairPath + suffix)) File.Move(pairPath + suffix, pairPath, true);
            throw;
        }
        DeleteTemporary(path + suffix); DeleteTemporary(pairPath + suffix);
    }

    internal static void DeleteTemporary(string path)
    {
        // Best effort: an empty path is ignored and any exception is swallowed.
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }
}

/*
 * Gives tests a unique temporary folder, created when the instance is built and deleted on
 * Dispose. It also provides helpers to draw a test pattern and to flatten a bitmap into comparable
 * ARGB values.
 */
using System.Drawing.Imaging;

namespace Jalvelin.Editor.Tests;

/// <summary>测试用的图片与临时目录。</summary>
internal sealed class TestFiles : IDisposable
{
    // 只用 0/255 分量的颜色：调色板、RGB565、ARGB1555 都能原样保存；索引 0 为透明。
    private static readonly int[] Colors = { 0, unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00), unchecked((int)0xFF0000FF),
        unchecked((int)0xFFFFFFFF), unchecked((int)0xFFFFFF00), unchecked((int)0xFF00FFFF), unchecked((int)0xFFFF00FF) };

    public string Directory { get; } = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalvelin-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name) => Path.Combine(Directory, name);

    public static Bitmap Pattern(int width, int height, int seed)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) bitmap.SetPixel(x, y, Color.FromArgb(Colors[(x / 3 + y + seed) % Colors.Length]));
        return bitmap;
    }

    public static int[] Pixels(Bitmap bitmap)
    {
        var pixels = new int[bitmap.Width * bitmap.Height];
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                Color color = bitmap.GetPixel(x, y);
                // Every pixel with alpha 0 becomes 0, so transparent pixels compare equal whatever
                // RGB a format leaves in them. Values are stored row by row.
                pixels[y * bitmap.Width + x] = color.A == 0 ? 0 : color.ToArgb();
            }
        return pixels;
    }

    public void Dispose()
    {
        // Errors while deleting are swallowed so that cleanup cannot fail a test.
        try { System.IO.Directory.Delete(Directory, true); } catch { }
    }
}

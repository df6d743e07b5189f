/*
 * Tests MainForm's private static helpers through reflection, along with QuickJumpStrip and
 * ThumbnailGrid. Call finds a method by name and rethrows its real exception, and out values come
 * back through the args array the caller passed. Each test builds its own input, such as temp
 * paths, a hand-built BMP or small bitmaps, and checks results, pixels or bytes. Files are created
 * through TestFiles, which the tests dispose.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Jalvelin.Pak;

namespace Jalvelin.Editor.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Starts go up in steps of size while below count: 1201 with 600 gives 0, 600, 1200; 600 gives
    /// only 0; 0 gives none.
    /// </summary>
    [Theory]
    [InlineData(0, 600, new int[0])]
    [InlineData(600, 600, new[] { 0 })]
    [InlineData(1201, 600, new[] { 0, 600, 1200 })]
    [InlineData(720, 360, new[] { 0, 360 })]
    public void QuickJumpSegmentsStartEverySegmentSizeBelowCount(int count, int size, int[] expected)
        => Assert.Equal(expected, QuickJumpStrip.SegmentStarts(count, size));

    /// <summary>按窗体的调用方式反射调用 MainForm 的私有静态方法；args 中的 out 参数调用后写回。</summary>
    private static object? Call(string name, params object?[] args)
    {
        MethodInfo method = typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        // The inner exception is rethrown with its original stack, so tests see its real type
        // instead of TargetInvocationException. The trailing throw is never reached and only gives
        // the catch block a valid exit.
        try { return method.Invoke(null, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException!).Throw(); throw; }
    }

    /// <summary>
    /// A name pattern wins over the folder: Human/Mon3.pak is a monster, Human/abc.pak falls back
    /// to its folder, and abc.pak with neither gives null.
    /// </summary>
    [Theory]
    [InlineData("SmTiles.pak", "小号地砖(SmTiles)")]
    [InlineData("Tiles5.pak", "大号地砖(Tiles)")]
    [InlineData("MagIcon.pak", "技能图标(MagIcon)")]
    [InlineData("Magic10.pak", "技能(Magic)")]
    [InlineData("Mon-12.pak", "怪物(Mon)")]
    [InlineData("cbo_weapon2.pak", "武器外观(Weapon)")]
    [InlineData("Hum 3.pak", "人物外观(Hum)")]
    [InlineData("Prguse2.pak", "界面(UI)")]
    [InlineData("Human/abc.pak", "人物外观(Hum)")]
    [InlineData("Human/Mon3.pak", "怪物(Mon)")]
    [InlineData("Monster/x/abc.pak", "怪物(Mon)")]
    [InlineData("abc.pak", null)]
    public void ClassifyPakUsesNameBeforeFolder(string relativePath, string? expected)
    {
        // Only the path is classified; the file is never created.
        string path = Path.Combine(Path.GetTempPath(), "jalvelin-classify", relativePath);
        Assert.Equal(expected, Call("ClassifyPak", path));
    }

    /// <summary>
    /// Comma, semicolon and whitespace all separate values, surrounding whitespace is trimmed, and
    /// a third value ("9") is ignored. One value, an empty string, or 40000 (beyond short) fails.
    /// </summary>
    [Theory]
    [InlineData("10,-20", true, 10, -20)]
    [InlineData("  5;6\r\n", true, 5, 6)]
    [InlineData("7\t8 9", true, 7, 8)]
    [InlineData("3", false, 0, 0)]
    [InlineData("40000,1", false, 0, 0)]
    [InlineData("", false, 0, 0)]
    public void TryParseCoordinatesReadsTwoShorts(string text, bool ok, short x, short y)
    {
        // The out parameters are written back into args[1] and args[2] by Invoke.
        object?[] args = { text, null, null };
        Assert.Equal(ok, Call("TryParseCoordinates", args));
        if (ok) Assert.Equal((x, y), ((short)args[1]!, (short)args[2]!));
    }

    /// <summary>
    /// Only trailing digits of the file name without extension count, so 12a fails, and the
    /// Placements folder in the path does not matter.
    /// </summary>
    [Theory]
    [InlineData("000012.png", true, 12)]
    [InlineData("Placements/000003.txt", true, 3)]
    [InlineData("img_045.bmp", true, 45)]
    [InlineData("12a.png", false, 0)]
    [InlineData("cover.png", false, 0)]
    public void TryFileIndexTakesTrailingDigits(string name, bool ok, int index)
    {
        object?[] args = { Path.Combine(Path.GetTempPath(), name), null };
        Assert.Equal(ok, Call("TryFileIndex", args));
        if (ok) Assert.Equal(index, args[1]);
    }

    [Theory]
    [InlineData(".bmp", unchecked((int)0xFFFFFFFF), true)]   // GM 空位占位图：58 字节 1x1 32 位白色 BMP
    [InlineData(".bmp", unchecked((int)0xFFFF0000), false)]  // 同样大小但不是白色：真图片
    [InlineData(".png", unchecked((int)0xFFFFFFFF), false)]  // 白色 1x1 PNG：真图片
    public void LoadPakImageTurnsOnlyTheGmPlaceholderIntoAnEmptySlot(string extension, int argb, bool empty)
    {
        using var files = new TestFiles();
        string path = files.File("0" + extension);
        if (extension == ".bmp")
        {
            // 58 bytes are a 14-byte file header, a 40-byte info header and one 4-byte pixel.
            // Pixel data starts at 54, with width and height 1, one plane, 32 bits and a 4-byte
            // image size.
            var bmp = new byte[58];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), 58);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), 1);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), 1);
            BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
            BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 32);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(34), 4);
            // Little-endian 0xFFFF0000 gives bytes 00 00 FF FF, a red opaque pixel, while
            // 0xFFFFFFFF gives white.
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(54), argb); // B, G, R, A
            File.WriteAllBytes(path, bmp);
        }
        else
        {
            using var png = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            png.SetPixel(0, 0, Color.FromArgb(argb));
            png.Save(path, ImageFormat.Png);
        }

        // The given offsets are kept even when the image turns into an empty slot.
        using var image = (PakImage)Call("LoadPakImage", path, (short)-3, (short)4)!;
        Assert.Equal(empty, image.IsEmpty);
        Assert.Equal((-3, 4), ((int)image.OffsetX, (int)image.OffsetY));
        if (!empty)
        {
            Assert.Equal((1, 1), ((int)image.Width, (int)image.Height));
            // Only RGB is compared, with the alpha byte masked off.
            Assert.Equal(argb & 0xFFFFFF, image.GetBitmapForRead()!.GetPixel(0, 0).ToArgb() & 0xFFFFFF);
        }
    }

    /// <summary>
    /// The resource name without extension is appended unless the root already ends with it,
    /// ignoring case and a trailing separator; an empty name gives a fixed fallback folder name.
    /// </summary>
    [Theory]
    [InlineData("out", "data/hum.pak", "out/hum")]
    [InlineData("out/Hum/", "data/hum.pak", "out/Hum")]
    [InlineData("out", "data/.pak", "out/资源文件")]
    public void GetResourceExportFolderAddsTheResourceNameOnce(string root, string resource, string expected)
    {
        string baseDir = Path.Combine(Path.GetTempPath(), "jalvelin-export");
        string Full(string relative) => Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar));
        Assert.Equal(Full(expected), Call("GetResourceExportFolder", Full(root), Full(resource)));
    }

    [Fact]
    public void GetCommonRootFolderKeepsADriveRootAsTheCommonFolder()
    {
        // PakFileEntry is a private nested type, so the list and its Path fields are built through
        // reflection.
        Type entryType = typeof(MainForm).GetNestedType("PakFileEntry", BindingFlags.NonPublic)!;
        object? Common(params string[] paths)
        {
            var entries = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(entryType))!;
            foreach (string path in paths)
            {
                object entry = Activator.CreateInstance(entryType)!;
                entryType.GetField("Path")!.SetValue(entry, path);
                entries.Add(entry);
            }
            return Call("GetCommonRootFolder", entries);
        }
        string baseDir = Path.Combine(Path.GetTempPath(), "jalvelin-common"), root = Path.GetPathRoot(baseDir)!;
        Assert.Equal(baseDir, Common(Path.Combine(baseDir, "a", "x.pak"), Path.Combine(baseDir, "b", "y.pak")));
        // Paths that share only the drive root must return that root rather than nothing.
        Assert.Equal(root, Common(Path.Combine(root, "jalvelin-a", "x.pak"), Path.Combine(root, "jalvelin-b", "y.pak")));
    }

    [Fact]
    public void ThumbnailClickRightOfTheLastColumnHitsNothing()
    {
        using var grid = new ThumbnailGrid { Size = new Size(81 * 3 + 40, 300) }; // 3 列，右侧留 40 像素空白
        grid.SetImages(Enumerable.Range(0, 10).Select(_ => new PakImage()).ToList());
        int HitTest(int x, int y) => (int)typeof(ThumbnailGrid).GetMethod("HitTest", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid, new object[] { new Point(x, y) })!;
        // Cells are 81 pixels wide, so (86, 86) is column 1, row 1, and 1 * 3 + 1 = 4. x = 248
        // lies past the third column, which ends at 243.
        Assert.Equal(4, HitTest(81 + 5, 81 + 5));
        Assert.Equal(-1, HitTest(81 * 3 + 5, 5));
    }

    [Theory]
    [InlineData("PNG", false)] // 透明处为 (0,0,0,0)、无不透明黑：GM 黑色透明键 PNG
    [InlineData("PNG", true)]  // 有不透明黑：普通 32 位 PNG
    [InlineData("BMP", false)]
    [InlineData("TGA", false)]
    public void SaveBitmapWritesTheRequestedFormat(string format, bool opaqueBlack)
    {
        using var files = new TestFiles();
        string path = files.File("image." + format.ToLowerInvariant());
        using Bitmap source = TestFiles.Pattern(7, 4, 5);
        if (opaqueBlack) source.SetPixel(6, 3, Color.Black);
        Call("SaveBitmap", source, path, format);

        if (format == "TGA")
        {
            byte[] tga = File.ReadAllBytes(path);
            // 18 header bytes plus 7 * 4 pixels at 4 bytes each is 130.
            Assert.Equal(18 + 7 * 4 * 4, tga.Length);
            // Image type 2, width 7, height 4, 32 bits per pixel, and descriptor 0x28, which is 8
            // alpha bits plus the top-left origin bit.
            Assert.Equal(new byte[] { 2, 7, 0, 4, 0, 32, 0x28 }, new[] { tga[2], tga[12], tga[13], tga[14], tga[15], tga[16], tga[17] });
            Color second = source.GetPixel(1, 0); // 自上而下、BGRA
            Assert.Equal(new[] { second.B, second.G, second.R, second.A }, tga.Skip(18 + 4).Take(4).ToArray());
            return;
        }
        // Byte 25 follows the 8-byte signature, the IHDR length and type, width, height and bit
        // depth; 2 is RGB and 6 is RGBA.
        if (format == "PNG") Assert.Equal(opaqueBlack ? 6 : 2, File.ReadAllBytes(path)[25]); // IHDR 颜色类型
        using var read = new Bitmap(path);
        int[] expected = TestFiles.Pixels(source), actual = TestFiles.Pixels(read);
        if (format == "BMP") // BMP 不保留 Alpha：只比较颜色
        {
            expected = expected.Select(p => p & 0xFFFFFF).ToArray();
            actual = actual.Select(p => p & 0xFFFFFF).ToArray();
        }
        else if (!opaqueBlack) // 黑色透明键 PNG：纯黑即透明（libgdiplus 读 RGB PNG 时不套用 tRNS）
            actual = actual.Select(p => p == unchecked((int)0xFF000000) ? 0 : p).ToArray();
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("RemoveOuterBlackPixels", true)] // 仅外边缘
    [InlineData("RemoveBlackPixels", false)]     // 全部去除
    public void RemoveBlackKeepsAnInnerBlackDotOnlyForTheOuterEdge(string method, bool dotKept)
    {
        // A black frame surrounds a red 3x3 block with a near-black (5, 5, 5) centre. The full
        // removal clears the centre, so it counts as black, while the outer-edge removal keeps it
        // because red surrounds it.
        using var bitmap = new Bitmap(5, 5, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Black);
        for (int y = 1; y < 4; y++)
            for (int x = 1; x < 4; x++) bitmap.SetPixel(x, y, x == 2 && y == 2 ? Color.FromArgb(5, 5, 5) : Color.Red);
        Call(method, bitmap);

        Assert.Equal(0, bitmap.GetPixel(0, 0).A);
        Assert.Equal(0, bitmap.GetPixel(4, 2).A);
        Assert.Equal(255, bitmap.GetPixel(1, 2).A);
        Assert.Equal(dotKept ? 255 : 0, bitmap.GetPixel(2, 2).A);
    }

    [Fact]
    public void ComposePakImageStacksLaterSourcesOverEarlierOnesAtTheirOffsets()
    {
        static Bitmap Fill(Color color)
        {
            var bitmap = new Bitmap(2, 2, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
            return bitmap;
        }
        using var body = Etmir2Pak.Create("JalveLin", 16);
        using var weapon = Etmir2Pak.Create("JalveLin", 16);
        body.Images.Add(new PakImage { Bitmap = Fill(Color.Red), Width = 2, Height = 2, OffsetX = -1, OffsetY = -1 });
        body.Images.Add(new PakImage());
        weapon.Images.Add(new PakImage { Bitmap = Fill(Color.Blue), Width = 2, Height = 2, OffsetX = 0, OffsetY = 0 });
        var sources = new List<Etmir2Pak> { body, weapon };

        using var composed = (PakImage)Call("ComposePakImage", sources, 0)!;
        // Red covers -1..0 and blue covers 0..1 on each axis, so the union is 3 by 3 starting at
        // (-1, -1).
        Assert.Equal((3, 3, -1, -1), ((int)composed.Width, (int)composed.Height, (int)composed.OffsetX, (int)composed.OffsetY));
        Bitmap result = composed.GetBitmapForRead()!;
        // Result (0, 0) is position (-1, -1), which only red covers; (1, 1) is (0, 0), where the
        // later blue covers red; (2, 0) is (1, -1), which neither covers, so it stays transparent.
        Assert.Equal(Color.Red.ToArgb(), result.GetPixel(0, 0).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(1, 1).ToArgb());
        Assert.Equal(0, result.GetPixel(2, 0).A);
        using var emptySlot = (PakImage)Call("ComposePakImage", sources, 1)!;
        // Slot 1 is empty in body and absent from weapon, so the composed result is an empty slot.
        Assert.True(emptySlot.IsEmpty);
    }
}

/*
 * Drives the static helpers behind the password manager, batch convert and batch patch optimize
 * dialogs as the program calls them, reaching non-public members by reflection where needed.
 * Create, Save and Open map a kind name to the library call for PAK, WZL, HGE PDB, JPK and ROM.
 * SaveSample writes three images with an empty middle slot. AssertImage compares pixels through
 * TestFiles.Pixels and checks offsets. Each test works in its own TestFiles folder, which is
 * removed when disposed.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor.Tests;

/// <summary>密码管理、批量格式转换与批量优化补丁：按程序调用的方式走各对话框的内部静态代码。</summary>
public class ToolDialogTests
{
    private const string Password = "pw-tools", NewPassword = "新密码"; // HGE PDB 以系统 ANSI 代码页存密码，Mono 下中文会丢失

    /// <summary>
    /// PAK and the encrypted kinds are created with Password. WZL is given an empty one because it
    /// has none.
    /// </summary>
    private static Etmir2Pak Create(string kind) => kind switch
    {
        "PAK" => Etmir2Pak.Create(Password, 16),
        "WZL" => Etmir2Pak.Create(string.Empty, 16),
        "PDB" => HgePdb.Create(Password),
        "JPK" => JpkArchive.Create(Password),
        _ => GohRom.Create(Password),
    };

    private static void Save(string kind, Etmir2Pak pak, string path)
    {
        if (kind == "WZL") LegacyWzl.Save(pak, path);
        else if (kind == "PDB") HgePdb.Save(pak, path, Password);
        else if (kind == "JPK") JpkArchive.Save(pak, path, Password);
        else if (kind == "ROM") GohRom.Save(pak, path);
        else pak.Save(path);
    }

    /// <summary>
    /// WIL appears here only as a conversion target, so it is opened but never created.
    /// </summary>
    private static Etmir2Pak Open(string kind, string path, string password = Password) => kind switch
    {
        "WIL" => LegacyWil.Open(path),
        "WZL" => LegacyWzl.Open(path),
        "PDB" => HgePdb.Open(path, password),
        "JPK" => JpkArchive.Open(path, password),
        "ROM" => GohRom.Open(path, password),
        _ => Etmir2Pak.Open(path, password),
    };

    /// <summary>三张图（第 2 张为空位）存成 kind 格式。</summary>
    private static void SaveSample(string kind, string path)
    {
        using Etmir2Pak pak = Create(kind);
        pak.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(37, 21, 0), OffsetX = -7, OffsetY = 9 });
        pak.Images.Add(new PakImage());
        pak.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(5, 3, 2), OffsetX = 300, OffsetY = -2 });
        Save(kind, pak, path);
    }

    /// <summary>
    /// GetBitmapForRead supplies the decoded image. Both sides pass through Pixels, so transparent
    /// pixels compare by alpha alone.
    /// </summary>
    private static void AssertImage(PakImage image, Bitmap expected, int x, int y)
    {
        using (expected) Assert.Equal(TestFiles.Pixels(expected), TestFiles.Pixels(image.GetBitmapForRead()!));
        Assert.Equal((x, y), (image.OffsetX, image.OffsetY));
    }

    [Fact]
    public void VerifyPasswordRecordsMarksWrongPasswordAndMissingFileOnly()
    {
        using var files = new TestFiles();
        string pak = files.File("a.pak"), jpk = files.File("b.jpk");
        SaveSample("PAK", pak);
        SaveSample("JPK", jpk);
        // The first record carries an earlier error that a successful check must clear. The third
        // points at a good file with a wrong password, and the fourth at a file that was never
        // written.
        var records = new List<PasswordRecord>
        {
            new() { FilePath = pak, Password = Password, Error = "上次的错误" },
            new() { FilePath = jpk, Password = Password },
            new() { FilePath = pak, Password = "wrong" },
            new() { FilePath = files.File("missing.pak"), Password = Password },
        };
        PasswordManagerDialog.VerifyPasswordRecords(records);
        Assert.Null(records[0].Error);
        Assert.Null(records[1].Error);
        Assert.Contains("密码不正确", records[2].Error);
        Assert.Equal("文件不存在", records[3].Error);
    }

    [Theory]
    [InlineData("PAK", "WIL", "WIL", 16, true)]
    [InlineData("WZL", "PAK", "GEE/V8/翎风", 32, true)]
    [InlineData("PAK", "JPK", "996/XUW", 24, true)]
    [InlineData("PAK", "ROM", "GOH", 16, false)]
    public void ConvertOneWritesTargetWithSamePixelsAndOffsets(string from, string target, string variant, int depth, bool compress)
    {
        using var files = new TestFiles();
        string source = files.File("a." + from.ToLowerInvariant()), destination = files.File("b." + target.ToLowerInvariant());
        SaveSample(from, source);
        // The source opens with Password, and the target is written with NewPassword, the given
        // variant, depth and compression. A whole source must leave no image skipped.
        var result = BatchConvertDialog.ConvertOne(source, destination, Password, target, NewPassword, variant, depth, compress);
        Assert.Empty(result.SkippedImageIndices);
        using Etmir2Pak opened = Open(target, destination, target == "PAK" ? "JalveLin" : NewPassword); // 旧式 PAK 的密码固定为 JalveLin
        // A PAK target reports the variant passed in, such as GEE/V8/翎风. Other targets report
        // their own kind name.
        Assert.Equal(target == "PAK" ? variant : target, opened.Variant);
        Assert.Equal(depth, opened.BitDepth);
        Assert.Equal(3, opened.Images.Count);
        Assert.True(opened.Images[1].IsEmpty);
        AssertImage(opened.Images[0], TestFiles.Pattern(37, 21, 0), -7, 9);
        AssertImage(opened.Images[2], TestFiles.Pattern(5, 3, 2), 300, -2);
        // Without compression the file must exceed the raw pixel bytes. At 37 × 2 = 74 and 5 × 2 =
        // 10, rounded up to multiples of four, rows take 76 and 12 bytes, times 21 and 3 rows.
        if (!compress) Assert.True(new FileInfo(destination).Length > (76 * 21 + 12 * 3), "不压缩时应存下全部 16 位像素");
    }

    [Fact]
    public void ConvertOneReportsDamagedImageAsSkippedAndKeepsItsIndex()
    {
        using var files = new TestFiles();
        string source = files.File("a.pak"), destination = files.File("b.wzl");
        SaveSample("PAK", source);
        byte[] bytes = File.ReadAllBytes(source); // 索引位置在文件头 16 处，记录数据在 16 字节记录头之后
        // Reads the index position at offset 16, then the first image's record offset at the start
        // of that index. Bytes 16 to 19 of that record are then inverted.
        uint record = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16))));
        for (int i = 16; i < 20; i++) bytes[record + i] ^= 0xFF;
        File.WriteAllBytes(source, bytes);
        var result = BatchConvertDialog.ConvertOne(source, destination, Password, "WZL", NewPassword, "盛大新三端", 32, true);
        // The damaged first image is counted and listed as skipped. The output keeps it as an
        // empty slot at index 0, so later images stay at their positions.
        Assert.Equal(1, result.SkippedImageCount);
        Assert.Equal(new[] { 0 }, result.SkippedImageIndices);
        using Etmir2Pak opened = LegacyWzl.Open(destination);
        Assert.True(opened.IsShandaNewWzl);
        Assert.True(opened.Images[0].IsEmpty && opened.Images[1].IsEmpty);
        AssertImage(opened.Images[2], TestFiles.Pattern(5, 3, 2), 300, -2);
    }

    [Theory]
    [InlineData("PAK")]
    [InlineData("WZL")]
    [InlineData("PDB")]
    [InlineData("JPK")]
    [InlineData("ROM")]
    public void OptimizeFileCropsTransparentBordersAndCopiesWhatDoesNotShrink(string kind)
    {
        using var files = new TestFiles();
        string extension = "." + kind.ToLowerInvariant(), source = files.File("a" + extension), optimized = files.File("b" + extension), again = files.File("c" + extension);
        string? password = kind == "WZL" ? null : Password; // WZL 没有密码，程序也传 null
        using (Etmir2Pak pak = Create(kind))
        {
            var framed = new Bitmap(16, 12, PixelFormat.Format32bppArgb); // 9×8 图案四周留 2/3/5/1 像素透明边
            using (Bitmap inner = TestFiles.Pattern(9, 8, 1))
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 9; x++) framed.SetPixel(x + 2, y + 3, inner.GetPixel(x, y));
            pak.Images.Add(new PakImage { Bitmap = framed, OffsetX = -7, OffsetY = 9 });
            // A fully transparent 6 × 4 image has nothing left after cropping and must come back
            // as an empty slot.
            pak.Images.Add(new PakImage { Bitmap = new Bitmap(6, 4, PixelFormat.Format32bppArgb), OffsetX = 1, OffsetY = 1 });
            pak.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(5, 3, 2), OffsetX = 300, OffsetY = -2 });
            Save(kind, pak, source);
        }
        if (password != null)
        {
            // Without a password, encrypted kinds must fail with a message naming 密码 and leave no
            // output file behind.
            Assert.Contains("密码", Assert.Throws<InvalidDataException>(() => BatchPatchOptimizeDialog.OptimizeFile(source, optimized, null, _ => { })).Message);
            Assert.False(File.Exists(optimized));
        }
        var reports = new List<int>();
        // Progress values are collected in reports and must end at 100. The last argument is a
        // callback that always returns false.
        BatchPatchOptimizeDialog.OptimizeFile(source, optimized, password, reports.Add, () => false);
        Assert.Equal(100, reports.Last());
        using (Etmir2Pak opened = Open(kind, optimized))
        {
            Assert.Equal(3, opened.Images.Count);
            // Cropping 2 columns on the left and 3 rows on top moves the offset from (-7, 9) to
            // (-5, 12). The 5 × 3 image has no transparent border and stays as it was.
            AssertImage(opened.Images[0], TestFiles.Pattern(9, 8, 1), -5, 12);
            Assert.True(opened.Images[1].IsEmpty);
            AssertImage(opened.Images[2], TestFiles.Pattern(5, 3, 2), 300, -2);
        }
        BatchPatchOptimizeDialog.OptimizeFile(optimized, again, password, _ => { });
        // Optimizing an already optimized file finds nothing to shrink, so the output must match
        // byte for byte. The same holds for the WZX or PDX index that WZL and PDB keep beside
        // their data.
        Assert.Equal(File.ReadAllBytes(optimized), File.ReadAllBytes(again));
        string? index = kind == "WZL" ? ".wzx" : kind == "PDB" ? ".pdx" : null;
        if (index != null) Assert.Equal(File.ReadAllBytes(Path.ChangeExtension(optimized, index)), File.ReadAllBytes(Path.ChangeExtension(again, index)));
    }

    [Fact]
    public void PasswordFileEntryByFileNameMatchesThePatchInAnotherFolder()
    {
        using var files = new TestFiles();
        string list = files.File("pak密码.txt");
        File.WriteAllLines(list, new[] { "b.pak=按名", "sub/c.pak=相对" });
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        // LoadPasswordFile and TryFindPassword are non-public, so they are invoked by reflection.
        // Find returns the out argument on a match and null otherwise.
        object passwords = typeof(BatchPatchOptimizeDialog).GetMethod("LoadPasswordFile", flags)!.Invoke(null, new object[] { list })!;
        string? Find(string path)
        {
            object?[] args = { passwords, path, null };
            return (bool)typeof(BatchPatchOptimizeDialog).GetMethod("TryFindPassword", flags)!.Invoke(null, args)! ? (string?)args[2] : null;
        }
        // A bare file name matches a patch in any folder. An entry with a subfolder matches only
        // that path under the list's folder, not a same-named file elsewhere.
        Assert.Equal("按名", Find(Path.Combine(files.Directory, "other", "b.pak")));
        Assert.Equal("相对", Find(Path.Combine(files.Directory, "sub", "c.pak")));
        Assert.Null(Find(Path.Combine(files.Directory, "other", "c.pak")));
    }

    [Fact]
    public void BuildOutputDestinationNeverOverwritesTheSource()
    {
        using var files = new TestFiles();
        string source = files.File("a.pak"), nested = Path.Combine(files.Directory, "sub", "b.pdb");
        File.WriteAllBytes(source, new byte[1]);
        // With no root, output beside the source gets the 优化 suffix, and _1 is added once that
        // name is taken.
        Assert.Equal(files.File("a_优化.pak"), BatchPatchOptimizeDialog.BuildOutputDestination(files.Directory, source, null));
        File.WriteAllBytes(files.File("a_优化.pak"), new byte[1]);
        Assert.Equal(files.File("a_优化_1.pak"), BatchPatchOptimizeDialog.BuildOutputDestination(files.Directory, source, null));
        string output = files.File("out");
        // With a root, the source's path below it is rebuilt under the output folder, and the
        // missing subfolder is created.
        Assert.Equal(Path.Combine(output, "sub", "b.pdb"), BatchPatchOptimizeDialog.BuildOutputDestination(output, nested, files.Directory));
        Assert.True(Directory.Exists(Path.Combine(output, "sub")));
        File.WriteAllBytes(Path.Combine(output, "sub", "b.pdx"), new byte[1]); // PDB 的 PDX 已存在也算占用
        Assert.Equal(Path.Combine(output, "sub", "b_1.pdb"), BatchPatchOptimizeDialog.BuildOutputDestination(output, nested, files.Directory));
        // A source outside the root is placed directly in the output folder.
        Assert.Equal(Path.Combine(output, "a.pak"), BatchPatchOptimizeDialog.BuildOutputDestination(output, source, Path.Combine(files.Directory, "sub")));
    }

    [Fact]
    public void SaveFailureListWritesDistinctPathsAndRemovesTheListWhenNothingFailed()
    {
        using var files = new TestFiles();
        string a = files.File("a.pak"), b = files.File("子目录/b.pak");
        // The blank entry is dropped, and the path written with "." counts as a duplicate of a.
        // Only two lines are written, in first-seen order.
        string list = BatchPatchOptimizeDialog.SaveFailureList(files.File("out"), new[] { a, " ", b, Path.Combine(files.Directory, ".", "a.pak") });
        Assert.Equal(Path.Combine(files.File("out"), BatchPatchOptimizeDialog.FailureListFileName), list);
        Assert.Equal(new[] { a, b }, File.ReadAllLines(list));
        // With no failures the same path is returned, but the earlier list is deleted and the
        // output folder is left empty. A blank output folder is rejected.
        Assert.Equal(list, BatchPatchOptimizeDialog.SaveFailureList(files.File("out"), Array.Empty<string>()));
        Assert.False(File.Exists(list));
        Assert.Empty(Directory.GetFiles(files.File("out")));
        Assert.Throws<ArgumentException>(() => BatchPatchOptimizeDialog.SaveFailureList(" ", new[] { a }));
    }

    [Fact]
    public void ProgressCellOfARowAtZeroPercentPaints()
    {
        // The test passes as long as drawing does not throw.
        using var dialog = new BatchPatchOptimizeDialog(null);
        using var canvas = new Bitmap(150, 24);
        using var graphics = Graphics.FromImage(canvas);
        var item = new ListViewItem(new[] { "a.pak", "待校验", "等待", "" });
        var cell = new DrawListViewSubItemEventArgs(graphics, new Rectangle(0, 0, 135, 22), item, item.SubItems[3], 0, 3, null, 0);
        // DrawSubItem is non-public and is invoked with a null sender for column 3 of a row whose
        // progress text is empty.
        typeof(BatchPatchOptimizeDialog).GetMethod("DrawSubItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(dialog, new object?[] { null, cell }); // 0% 时进度条没有可填充的宽度
    }
}

/*
 * Round-trip and byte-level tests for the archive formats. NewDocument maps a kind string to its
 * factory, and SaveDocument sends GOM and HGE PDB to their own savers and everything else to
 * Etmir2Pak.Save. SaveSample writes three images with an empty middle slot, and AssertSample
 * checks pixels and offsets after reopening. Several tests then patch a saved JalveLin file
 * directly, at offsets they read from the file itself.
 */
using System.Buffers.Binary;
using Jalvelin.Pak;

namespace Jalvelin.Editor.Tests;

public class PakFormatTests
{
    private const string Password = "pw-1234";

    /// <summary>
    /// Several factories ignore depth, and GOM is a plain document given only a password.
    /// </summary>
    private static Etmir2Pak NewDocument(string kind, int depth) => kind switch
    {
        "JalveLin" => Etmir2Pak.Create(Password, depth),
        "GEE/V8/翎风" => Etmir2Pak.CreateGeePak3(depth),
        "LZ/LEG3.0" => Etmir2Pak.CreateLzLeg30(),
        "VVGAME" => Etmir2Pak.CreateVvgame(Password, depth),
        "KSF/361/APPLE" => Etmir2Pak.CreateLegKsf(),
        "GOM" => new Etmir2Pak { Password = Password },
        _ => HgePdb.Create(Password),
    };

    private static void SaveDocument(Etmir2Pak pak, string kind, string path)
    {
        if (kind == "GOM") SecondaryGomPak.Save(pak, path);
        else if (kind == "HGE PDB") HgePdb.Save(pak, path, pak.Password);
        else pak.Save(path);
    }

    /// <summary>存一个三张图片（第 2 张为空位）的文档，返回所用密码。</summary>
    private static string SaveSample(string kind, int depth, string path, string? password = null, bool? compress = null)
    {
        using var pak = NewDocument(kind, depth);
        if (password != null) pak.Password = password;
        // The negative and three-digit offsets check that signed 16-bit coordinates survive the
        // round trip.
        pak.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(37, 21, 0), OffsetX = -7, OffsetY = 9, CompressOnSave = compress });
        pak.Images.Add(new PakImage());
        pak.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(5, 3, 2), OffsetX = 300, OffsetY = -2, CompressOnSave = compress });
        SaveDocument(pak, kind, path);
        // The document's own password is returned because some factories do not take the test
        // password.
        return pak.Password;
    }

    private static void AssertSample(Etmir2Pak pak)
    {
        Assert.Equal(3, pak.Images.Count);
        Assert.True(pak.Images[1].IsEmpty);
        AssertImage(pak.Images[0], TestFiles.Pattern(37, 21, 0), -7, 9);
        AssertImage(pak.Images[2], TestFiles.Pattern(5, 3, 2), 300, -2);
    }

    private static void AssertImage(PakImage image, Bitmap expected, short x, short y)
    {
        // The expected bitmap is disposed after the comparison.
        using (expected) Assert.Equal(TestFiles.Pixels(expected), TestFiles.Pixels(image.GetBitmapForRead()!));
        Assert.Equal(x, image.OffsetX);
        Assert.Equal(y, image.OffsetY);
    }

    [Theory]
    [InlineData("JalveLin", 8)]
    [InlineData("JalveLin", 16)]
    [InlineData("JalveLin", 24)]
    [InlineData("JalveLin", 32)]
    [InlineData("GEE/V8/翎风", 32)]
    [InlineData("LZ/LEG3.0", 16)]
    [InlineData("VVGAME", 24)]
    [InlineData("KSF/361/APPLE", 16)]
    [InlineData("GOM", 24)]
    [InlineData("HGE PDB", 16)]
    public void SavedDocumentOpensWithSamePixelsAndOffsets(string kind, int depth)
    {
        using var files = new TestFiles();
        string path = files.File(kind == "HGE PDB" ? "a.pdb" : "a.pak");
        string password = SaveSample(kind, depth, path);
        using var opened = kind == "HGE PDB" ? HgePdb.Open(path, password) : Etmir2Pak.Open(path, password);
        Assert.Equal(kind, opened.Variant);
        // GOM and HGE PDB are not created with the requested depth, so their depth is not
        // compared.
        if (kind != "GOM" && kind != "HGE PDB") Assert.Equal(depth, opened.BitDepth);
        AssertSample(opened);
    }

    [Theory]
    [InlineData("JalveLin")]
    [InlineData("KSF/361/APPLE")]
    [InlineData("GOM")]
    public void WrongPasswordIsRefusedAndChangePasswordSwitchesIt(string kind)
    {
        using var files = new TestFiles();
        string path = files.File("a.pak");
        SaveSample(kind, 16, path, "old");
        // The error message must mention the password, not just fail.
        Assert.Contains("密码", Assert.Throws<InvalidDataException>(() => Etmir2Pak.Open(path, "wrong")).Message);
        Assert.False(Etmir2Pak.ValidatePassword(path, "wrong"));
        Assert.True(Etmir2Pak.ValidatePassword(path, "old"));
        // The password is changed in place in the same file.
        Etmir2Pak.ChangePassword(path, "old", "new");
        Assert.False(Etmir2Pak.ValidatePassword(path, "old"));
        Assert.Contains("密码", Assert.Throws<InvalidDataException>(() => Etmir2Pak.Open(path, "old")).Message);
        using var opened = Etmir2Pak.Open(path, "new");
        AssertSample(opened);
    }

    [Fact]
    public void UnknownFilesAndForeignDocumentsAreRefused()
    {
        using var files = new TestFiles();
        string path = files.File("a.pak"), target = files.File("b.pak");
        File.WriteAllBytes(path, new byte[100]);
        Assert.Throws<InvalidDataException>(() => Etmir2Pak.Open(path, Password));
        Assert.False(Etmir2Pak.ValidatePassword(path, Password));
        // Saving a document of this kind must throw without creating the target file.
        using var wzl = Etmir2Pak.CreateShandaNewWzl();
        Assert.Throws<InvalidOperationException>(() => wzl.Save(target));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void OffsetEditSavedOverOpenFileKeepsEveryPayloadByte()
    {
        using var files = new TestFiles();
        string path = files.File("a.pak");
        SaveSample("JalveLin", 16, path, compress: false); // 重新编码会压缩，所以只有透传能保留原字节
        byte[] before = File.ReadAllBytes(path);
        using (var pak = Etmir2Pak.Open(path, Password))
        {
            pak.Images[2].OffsetX = 301;
            // The file being saved over is the one the pak is still reading from; the check on
            // image 0 afterwards shows it now reads from the new file.
            pak.Save(path);
            AssertImage(pak.Images[0], TestFiles.Pattern(37, 21, 0), -7, 9);
        }
        byte[] after = File.ReadAllBytes(path);
        Assert.Equal(before.Length, after.Length);
        // Exactly one byte may differ, which 300 (0x012C) to 301 (0x012D) allows.
        Assert.Single(Enumerable.Range(0, before.Length), i => before[i] != after[i]);
        using var opened = Etmir2Pak.Open(path, Password);
        AssertImage(opened.Images[2], TestFiles.Pattern(5, 3, 2), 301, -2);
    }

    [Fact]
    public void EqualSizedRecordsGetDifferentKeystreamsAndOldLengthNonceRecordsStillOpen()
    {
        using var files = new TestFiles();
        string path = files.File("a.pak");
        using (var pak = Etmir2Pak.Create(Password, 16))
        {
            // Two identical, uncompressed images give records of equal length.
            for (int i = 0; i < 2; i++) pak.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(8, 4, 0), CompressOnSave = false });
            pak.Save(path);
        }
        byte[] bytes = File.ReadAllBytes(path);
        int index = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16));
        int Record(int i) => (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index + 4 * i));
        // The index position is read from byte 16 of the file. A record keeps its payload length
        // at +12 and the payload from +16.
        byte[] Payload(int i) => bytes.Skip(Record(i) + 16).Take(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(Record(i) + 12))).ToArray();
        Assert.NotEqual(Payload(0), Payload(1)); // 同样的像素、同样的长度

        // 旧文件：记录头第 11 字节为 0，nonce 为存储长度
        byte[] key;
        using (var sha = System.Security.Cryptography.SHA256.Create()) key = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("JalveLin\0" + Password)).Take(16).ToArray();
        // CTR undoes itself: decrypting with nonce 1 and encrypting again with the payload length
        // as nonce rebuilds the old record form.
        byte[] old = Etmir2Pak.CryptCounter(Etmir2Pak.CryptCounter(Payload(1), key, 1), key, Payload(1).Length);
        old.CopyTo(bytes, Record(1) + 16);
        bytes[Record(1) + 11] = 0;
        File.WriteAllBytes(path, bytes);
        using var opened = Etmir2Pak.Open(path, Password);
        AssertImage(opened.Images[1], TestFiles.Pattern(8, 4, 0), 0, 0);
    }

    [Fact]
    public void CompressOnSaveFalseStoresRawPixelsOfTheEstimatedSize()
    {
        using var files = new TestFiles();
        string packed = files.File("z.pak"), raw = files.File("r.pak");
        SaveSample("JalveLin", 32, packed, compress: true);
        SaveSample("JalveLin", 32, raw, compress: false);
        using (var estimate = Etmir2Pak.Create(Password, 32))
        {
            estimate.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(37, 21, 0) });
            estimate.Images.Add(new PakImage());
            estimate.Images.Add(new PakImage { Bitmap = TestFiles.Pattern(5, 3, 2) });
            // The uncompressed file's length must equal the estimate for the same images with
            // default compression.
            Assert.Equal(new FileInfo(raw).Length, estimate.EstimateUncompressedSaveSize());
        }
        Assert.True(new FileInfo(packed).Length < new FileInfo(raw).Length);
        foreach (string path in new[] { packed, raw })
            using (var opened = Etmir2Pak.Open(path, Password)) AssertSample(opened);
    }

    [Fact]
    public void MaterializeReportsDamagedRecordAndFreesTheSourceFile()
    {
        using var files = new TestFiles();
        string path = files.File("a.pak"), copy = files.File("b.pak");
        SaveSample("JalveLin", 16, path);
        byte[] bytes = File.ReadAllBytes(path);
        uint index = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16));
        uint record = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan((int)index));
        // Four bytes at the start of record 0's payload are flipped, damaging only that image.
        for (int i = 16; i < 20; i++) bytes[record + i] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        using var pak = Etmir2Pak.Open(path, Password);
        // Only damaged image 0 is reported, and its slot becomes empty.
        Assert.Equal(new[] { 0 }, pak.MaterializeImagesForFormatConversion());
        Assert.True(pak.Images[0].IsEmpty);
        // The file is deleted before saving, so the save cannot rely on reading it.
        File.Delete(path);
        pak.Save(copy);
        using var opened = Etmir2Pak.Open(copy, Password);
        Assert.True(opened.Images[0].IsEmpty && opened.Images[1].IsEmpty);
        AssertImage(opened.Images[2], TestFiles.Pattern(5, 3, 2), 300, -2);
    }

    [Fact]
    public void SaveOptimizedGomStopsOnCancelAndStoresEmptiedImagesAsEmptySlots()
    {
        using var files = new TestFiles();
        string path = files.File("a.pak"), target = files.File("b.pak");
        SaveSample("JalveLin", 16, path);
        using var pak = Etmir2Pak.Open(path, Password);
        // A cancel callback that returns true must abort the save before it leaves a target file.
        Assert.Throws<OperationCanceledException>(() => pak.SaveOptimizedGom(target, _ => false, _ => { }, () => true));
        Assert.False(File.Exists(target));
        PakImage emptied = pak.Images[2];
        var reports = new List<int>();
        pak.SaveOptimizedGom(target, image => image == emptied, reports.Add, () => false);
        // The last progress value reported must be 85.
        Assert.Equal(85, reports.Last());
        using var opened = Etmir2Pak.Open(target, Password);
        Assert.True(opened.Images[2].IsEmpty);
        AssertImage(opened.Images[0], TestFiles.Pattern(37, 21, 0), -7, 9);
    }

    [Fact]
    public void GmPngWriterOutputReadsBackWithSamePixels()
    {
        using var files = new TestFiles();
        using var bitmap = TestFiles.Pattern(9, 4, 0);
        Assert.True(GmPngWriter.TrySave(bitmap, files.File("a.png")));
        using var read = new Bitmap(files.File("a.png"));
        // 黑色是 tRNS 透明键（TrySave 拒绝不透明黑）；Mono 的 libgdiplus 不应用真彩色 PNG 的 tRNS，读出的是不透明黑。
        Assert.Equal(TestFiles.Pixels(bitmap), TestFiles.Pixels(read).Select(pixel => (pixel & 0xFFFFFF) == 0 ? 0 : pixel));
    }
}

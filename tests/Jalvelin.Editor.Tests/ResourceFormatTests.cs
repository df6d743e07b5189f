/*
 * Round-trips sample images through every resource format the editor writes: JPK and ROM archives
 * with a password, WIL and WZL data with a separate index, and the two Shanda WZL variants.
 * Create, Save and Open route each kind name to the matching library call. SaveSample stores three
 * images with an empty middle slot, and AssertImages checks them pixel by pixel and by offset
 * after reopening. Other tests cover password checking and changing, a key that is not a single
 * SHA-256, and refusal of damaged or missing indexes. Each instance owns a temporary folder that
 * Dispose removes.
 */
using System.Drawing.Imaging;
using Jalvelin.Pak;

namespace Jalvelin.Editor.Tests;

public class ResourceFormatTests : IDisposable
{
    private const string Password = "旧密码pw";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "jalvelin-formats-" + Guid.NewGuid().ToString("N"));

    public ResourceFormatTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    public static TheoryData<string> Kinds => new() { "JPK", "ROM", "WIL8", "WIL16", "WIL24", "WIL32", "WZL", "WZL8", "WZL新三端", "WZL真彩" };

    [Theory, MemberData(nameof(Kinds))]
    public void ImagesSurviveSavingOpeningAndSavingOverTheOpenedFile(string kind)
    {
        // The extension is the kind's first three letters, so "WZL新三端" saves as empty.wzl. The
        // first save writes a pak with no images, which must reopen empty but with the right kind.
        string path = SaveSample(kind), empty = Path.Combine(folder, "empty." + kind.Substring(0, 3).ToLowerInvariant());
        using (Etmir2Pak pak = Create(kind)) Save(kind, pak, empty);
        using (Etmir2Pak opened = Open(kind, empty)) { Assert.Empty(opened.Images); AssertKind(kind, opened); }
        using (Etmir2Pak opened = Open(kind, path))
        {
            AssertKind(kind, opened);
            // Only an offset changes here. The later AssertImages expects 301 for the third image
            // while every pixel stays as sampled.
            opened.Images[2].OffsetX = 301;
            Save(kind, opened, path); // pixels untouched: written back as stored
        }
        using (Etmir2Pak opened = Open(kind, path))
        {
            // AssertImages reads each Bitmap, which is why the following Save has decoded pixels
            // to encode rather than stored bytes to copy.
            AssertImages(kind, opened, 301);
            Save(kind, opened, path); // pixels read: encoded again
            AssertImages(kind, opened, 301);
        }
        // A final open confirms that the re-encoded file reads back the same.
        using (Etmir2Pak opened = Open(kind, path)) AssertImages(kind, opened, 301);
    }

    [Theory, InlineData("JPK"), InlineData("ROM")]
    public void PasswordIsRequiredAndCanBeChanged(string kind)
    {
        string path = SaveSample(kind);
        // A wrong password must throw with 密码 in the message instead of yielding images.
        Assert.Contains("密码", Assert.Throws<InvalidDataException>(() => Open(kind, path, "错误")).Message);
        // Each archive format refuses the other's file even when given the right password.
        Assert.Throws<InvalidDataException>(() => kind == "JPK" ? GohRom.Open(path, Password) : JpkArchive.Open(path, Password));
        Assert.True(Validate(kind, path, Password));
        Assert.False(Validate(kind, path, "错误"));
        // A missing file makes ValidatePassword return false rather than throw.
        Assert.False(Validate(kind, path + ".none", Password));
        if (kind == "JPK") JpkArchive.ChangePassword(path, Password, "新密码");
        else GohRom.ChangePassword(path, Password, "新密码");
        // After the change the old password no longer validates, and the images open unchanged
        // under the new one.
        Assert.False(Validate(kind, path, Password));
        using Etmir2Pak opened = Open(kind, path, "新密码");
        AssertImages(kind, opened, 300);
    }

    [Fact]
    public void KeyIsNotASingleHashAndOldSingleHashFilesStillOpen()
    {
        // The empty JPK is saved only to obtain a real header.
        string path = Path.Combine(folder, "a.jpk"), old = Path.Combine(folder, "old.jpk");
        using (Etmir2Pak pak = JpkArchive.Create(Password)) JpkArchive.Save(pak, path, Password);
        byte[] header = File.ReadAllBytes(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] key = sha.ComputeHash(header.Skip(12).Take(16).Concat(System.Text.Encoding.UTF8.GetBytes(Password)).ToArray()); // 旧式：一次 SHA-256(盐 ‖ 密码)
        // The token is SHA-256 of the single-hash key followed by the first 8 header bytes. The
        // file's 32 bytes at offset 28 must differ from it, showing that the stored key is derived
        // some other way.
        byte[] token = sha.ComputeHash(key.Concat(header.Take(8)).ToArray());
        Assert.NotEqual(token, header.Skip(28).Take(32).ToArray());
        // Writing the single-hash token into a copy makes an old-style file, which must still
        // accept the right password and refuse a wrong one.
        token.CopyTo(header, 28);
        File.WriteAllBytes(old, header);
        Assert.True(JpkArchive.ValidatePassword(old, Password));
        Assert.False(JpkArchive.ValidatePassword(old, "错误"));
    }

    [Theory, InlineData("WIL8"), InlineData("WZL"), InlineData("JPK"), InlineData("ROM")]
    public void DamagedOrMissingIndexIsRefused(string kind)
    {
        string path = SaveSample(kind);
        if (kind is "JPK" or "ROM")
        {
            // Overwrites four bytes at offset 68 (60 + 4 × 2) of the archive, after which opening
            // must fail with InvalidDataException.
            using (var file = new FileStream(path, FileMode.Open)) { file.Position = 60 + 4 * 2; file.Write(new byte[] { 0xF0, 0xFF, 0xFF, 0x7F }, 0, 4); }
            Assert.Throws<InvalidDataException>(() => Open(kind, path));
            return;
        }
        // WIL data keeps its index in a .wix file beside it and WZL in a .wzx. An index cut to 50
        // bytes must be reported as bad data, and a deleted one as a missing file.
        string index = Path.ChangeExtension(path, kind.StartsWith("WIL") ? ".wix" : ".wzx");
        File.WriteAllBytes(index, File.ReadAllBytes(index).Take(50).ToArray());
        Assert.Throws<InvalidDataException>(() => Open(kind, path));
        File.Delete(index);
        Assert.Throws<FileNotFoundException>(() => Open(kind, path));
    }

    /// <summary>
    /// This is the bit depth each kind is created with and must reopen with. ROM, WZL and WZL新三端
    /// fall to the 16-bit default.
    /// </summary>
    private static int Depth(string kind) => kind switch
    {
        "JPK" => 24, "WIL8" or "WZL8" => 8, "WIL24" => 24, "WIL32" or "WZL真彩" => 32, _ => 16,
    };

    /// <summary>
    /// Plain WIL and WZL kinds share Etmir2Pak.Create with an empty password and the kind's depth.
    /// The two Shanda WZL variants have their own factories.
    /// </summary>
    private static Etmir2Pak Create(string kind) => kind switch
    {
        "JPK" => JpkArchive.Create(Password),
        "ROM" => GohRom.Create(Password),
        "WZL新三端" => Etmir2Pak.CreateShandaNewWzl(),
        "WZL真彩" => Etmir2Pak.CreateShandaTrueColorWzl(),
        _ => Etmir2Pak.Create(string.Empty, Depth(kind)),
    };

    private static void Save(string kind, Etmir2Pak pak, string path)
    {
        if (kind == "JPK") JpkArchive.Save(pak, path, Password);
        else if (kind == "ROM") GohRom.Save(pak, path);
        else if (kind.StartsWith("WIL")) LegacyWil.Save(pak, path);
        else LegacyWzl.Save(pak, path);
    }

    private static Etmir2Pak Open(string kind, string path, string password = Password) =>
        kind == "JPK" ? JpkArchive.Open(path, password) : kind == "ROM" ? GohRom.Open(path, password)
        : kind.StartsWith("WIL") ? LegacyWil.Open(path) : LegacyWzl.Open(path);

    private static bool Validate(string kind, string path, string password) =>
        kind == "JPK" ? JpkArchive.ValidatePassword(path, password) : GohRom.ValidatePassword(path, password);

    /// <summary>
    /// The empty slot at index 1 checks that every format keeps gaps in place. The offsets include
    /// negatives and a value above 255.
    /// </summary>
    private string SaveSample(string kind)
    {
        string path = Path.Combine(folder, "sample." + kind.Substring(0, 3).ToLowerInvariant());
        using Etmir2Pak pak = Create(kind);
        pak.Images.Add(new PakImage { Bitmap = Sample(kind, 5, 3, 0), OffsetX = -7, OffsetY = 12 });
        pak.Images.Add(new PakImage());
        pak.Images.Add(new PakImage { Bitmap = Sample(kind, 4, 6, 1), OffsetX = 300, OffsetY = -2 });
        Save(kind, pak, path);
        return path;
    }

    /// <summary>每种位深都能原样保存的颜色：8 位取自 MirPalette，16 位在 RGB565 中精确，32 位带半透明。</summary>
    private static Bitmap Sample(string kind, int width, int height, int seed)
    {
        // The palette is read as four bytes per entry with blue first, so entry i gives red at
        // i*4+2, green at i*4+1 and blue at i*4.
        byte[] palette = Etmir2Pak.MirPalette;
        Color[] colours = Depth(kind) switch
        {
            8 => new[] { 20, 100, 180, 230 }.Select(i => Color.FromArgb(palette[i * 4 + 2], palette[i * 4 + 1], palette[i * 4])).ToArray(),
            16 => new[] { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255), Color.FromArgb(132, 130, 132) },
            24 => new[] { Color.FromArgb(200, 10, 20), Color.FromArgb(1, 2, 3), Color.FromArgb(90, 180, 45) },
            _ => new[] { Color.FromArgb(200, 10, 20), Color.FromArgb(1, 2, 3), Color.FromArgb(128, 90, 180, 45) },
        };
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        // Pixel (0,0) is always transparent. Other pixels cycle through the colours by (x + 2y +
        // seed) mod count, so with four colours and seed 0, pixel (1,0) gets the second colour.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, x == 0 && y == 0 ? Color.Transparent : colours[(x + 2 * y + seed) % colours.Length]);
        return bitmap;
    }

    private static void AssertKind(string kind, Etmir2Pak pak)
    {
        // Variant is the kind's first three letters, so both Shanda kinds report "WZL" and are
        // told apart only by the two flags.
        Assert.Equal(kind.Substring(0, 3), pak.Variant);
        Assert.Equal(Depth(kind), pak.BitDepth);
        Assert.Equal(kind == "WZL新三端", pak.IsShandaNewWzl);
        Assert.Equal(kind == "WZL真彩", pak.IsShandaTrueColorWzl);
    }

    private static void AssertImages(string kind, Etmir2Pak pak, short secondX)
    {
        Assert.Equal(3, pak.Images.Count);
        Assert.True(pak.Images[1].IsEmpty);
        AssertImage(Sample(kind, 5, 3, 0), -7, 12, pak.Images[0]);
        AssertImage(Sample(kind, 4, 6, 1), secondX, -2, pak.Images[2]);
    }

    private static void AssertImage(Bitmap expected, short x, short y, PakImage image)
    {
        using (expected)
        {
            Assert.Equal((x, y), (image.OffsetX, image.OffsetY));
            Bitmap actual = image.Bitmap!;
            Assert.Equal(expected.Size, actual.Size);
            for (int py = 0; py < expected.Height; py++)
                for (int px = 0; px < expected.Width; px++)
                {
                    Color want = expected.GetPixel(px, py), got = actual.GetPixel(px, py);
                    // Fully transparent pixels only need alpha 0, since their colour need not be
                    // kept. Every other pixel must match in all four channels.
                    if (want.A == 0) Assert.Equal(0, got.A);
                    else Assert.Equal(want.ToArgb(), got.ToArgb());
                }
        }
    }
}

/*
 * Tests PasswordTextFile, which keeps one path=password record per line. A record must survive
 * formatting, writing and reading, raw GBK text must read back with its Chinese intact, and blank
 * or malformed lines must be refused. Normalizing must leave one record per file. The constructor
 * makes a fresh temporary folder for each test, and Dispose deletes it with its contents.
 */
using System.Text;

namespace Jalvelin.Editor.Tests;

public class PasswordTextFileTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "pwtxt-" + Guid.NewGuid().ToString("N"));

    public PasswordTextFileTests() => Directory.CreateDirectory(folder);
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void RecordSurvivesWriteAndRead()
    {
        // The password holds '=', '|', '#', ';' and a leading space, while the path has no '='.
        // Parsing must therefore split at the first '=' and keep everything after it untouched.
        string pakPath = @"D:\热血 传奇\Data\补丁 01.pak", password = " p=a|ss 密码#;";
        string file = Path.Combine(folder, "pak密码.txt");
        PasswordTextFile.WriteAllLines(file, new[] { PasswordTextFile.FormatRecord(pakPath, password) });
        string[] lines = PasswordTextFile.ReadAllLines(file);
        Assert.Single(lines);
        Assert.True(PasswordTextFile.TryParseRecord(lines[0], out string path, out string read));
        Assert.Equal(pakPath, path);
        Assert.Equal(password, read);
    }

    [Fact]
    public void GbkFileIsReadWithChineseIntact()
    {
        // Code page 936 (GBK) is only available in .NET after this provider is registered. The
        // text is written as raw GBK bytes with no byte-order mark.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string file = Path.Combine(folder, "ansi.txt");
        File.WriteAllBytes(file, Encoding.GetEncoding(936).GetBytes("D:\\传奇 客户端\\Data\\怪物.pak=密码一\r\nD:\\传奇\\Data\\装备.pak=abc\r\n"));
        string[] lines = PasswordTextFile.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.True(PasswordTextFile.TryParseRecord(lines[0], out string path, out string password));
        Assert.Equal(@"D:\传奇 客户端\Data\怪物.pak", path);
        Assert.Equal("密码一", password);
        Assert.True(PasswordTextFile.TryParseRecord(lines[1], out path, out password));
        Assert.Equal(@"D:\传奇\Data\装备.pak", path);
    }

    /// <summary>
    /// A path that is only whitespace is refused just like an empty one.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(@"D:\Data\no separator.pak")]
    [InlineData("=password without path")]
    [InlineData("   =password")]
    public void BlankOrMalformedLineIsRefused(string line) => Assert.False(PasswordTextFile.TryParseRecord(line, out _, out _));

    [Fact]
    public void NormalizeKeepsLastRecordPerFile()
    {
        // Blank and garbage lines are dropped. Paths match case-insensitively, so the later A.PAK
        // value wins but keeps a.pak's first position, ahead of b.pak.
        var lines = new[] { @"D:\Data\a.pak=old", "", @"D:\Data\b.pak=bee", "garbage", @"d:\data\A.PAK=new" };
        Assert.Equal(new[] { @"d:\data\A.PAK=new", @"D:\Data\b.pak=bee" }, PasswordTextFile.NormalizeRecords(lines));
    }
}

/*
 * Every call is forwarded to one shared PasswordArchive layout with fixed 16-bit settings.
 */
namespace Jalvelin.Pak;

/// <summary>GOH ROM：16 位 RGB565，密码取 pak.Password，按每张图的 CompressOnSave 决定是否压缩；布局见 PasswordArchive。</summary>
public static class GohRom
{
    public const string SuggestedPassword = "JalveLin";
    private static readonly PasswordArchive Layout = new PasswordArchive("GOH ROM", "ROM", "GOH-ROM1", 16);

    /// <summary>
    /// A null password falls back to SuggestedPassword.
    /// </summary>
    public static Etmir2Pak Create(string password) { return Layout.Create(password ?? SuggestedPassword); }
    public static Etmir2Pak Open(string path, string password) { return Layout.Open(path, password); }
    /// <summary>
    /// Always saves with the document's own Password, unlike JpkArchive.Save, which accepts an
    /// explicit password.
    /// </summary>
    public static void Save(Etmir2Pak pak, string path) { Layout.Save(pak, path, pak.Password); }
    public static bool ValidatePassword(string path, string password) { return Layout.ValidatePassword(path, password); }
    public static void ChangePassword(string path, string oldPassword, string newPassword) { Layout.ChangePassword(path, oldPassword, newPassword); }
}

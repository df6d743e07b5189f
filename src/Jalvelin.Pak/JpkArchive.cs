/*
 * Thin front end that forwards create, open, save and password operations to one shared
 * PasswordArchive layout configured for 24 bits.
 */
namespace Jalvelin.Pak;

/// <summary>996/XUW JPK：24 位，带密码；布局见 PasswordArchive。</summary>
public static class JpkArchive
{
    /// <summary>打开 JPK 时先试的密码（也是各对话框的默认值）。</summary>
    public const string SuggestedPassword = "JalveLin";
    public const string NewArchivePassword = "JalveLin";
    private static readonly PasswordArchive Layout = new PasswordArchive("JPK", "JPK", "JPK-XUW1", 24);

    public static Etmir2Pak Create(string password) { return Layout.Create(password ?? NewArchivePassword); }
    public static Etmir2Pak Open(string path, string password) { return Layout.Open(path, password); }
    /// <summary>
    /// A null password falls back to the document's own Password. A non-null one is passed to the
    /// layout unchanged.
    /// </summary>
    public static void Save(Etmir2Pak pak, string path, string password) { Layout.Save(pak, path, password ?? pak.Password); }
    public static bool ValidatePassword(string path, string password) { return Layout.ValidatePassword(path, password); }
    public static void ChangePassword(string path, string oldPassword, string newPassword) { Layout.ChangePassword(path, oldPassword, newPassword); }
}

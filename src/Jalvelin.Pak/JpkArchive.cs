namespace Jalvelin.Pak;

public static class JpkArchive
{
    public const string SuggestedPassword = "JalveLin";
    public const string NewArchivePassword = "JalveLin";
    public static Etmir2Pak Create(string password) { throw new NotImplementedException(); }
    public static Etmir2Pak Open(string path, string password) { throw new NotImplementedException(); }
    public static void Save(Etmir2Pak pak, string path, string password) { throw new NotImplementedException(); }
    public static bool ValidatePassword(string path, string password) { throw new NotImplementedException(); }
    public static void ChangePassword(string path, string oldPassword, string newPassword) { throw new NotImplementedException(); }
}

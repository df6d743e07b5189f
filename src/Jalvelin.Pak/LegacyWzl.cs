namespace Jalvelin.Pak;

public static class LegacyWzl
{
    public static Etmir2Pak Open(string path) { throw new NotImplementedException(); }
    public static void Save(Etmir2Pak pak, string path) { throw new NotImplementedException(); }
}

namespace Jalvelin.Pak;

public sealed class Etmir2Pak : IDisposable
{
    public List<PakImage> Images { get; } = new List<PakImage>();
    public string Password { get; set; } = string.Empty;
    public string Variant { get; private set; } = "JalveLin";
    public bool IsShandaNewWzl { get; private set; }
    public bool IsShandaTrueColorWzl { get; private set; }
    internal byte[]? SecondaryGomHeaderTemplate { get; private set; }
    internal byte[]? SecondaryGomVariant { get; private set; }
    internal static readonly byte[] MirPalette = new byte[1024];

    public static Etmir2Pak Create(string password, int bitDepth) { throw new NotImplementedException(); }
    public static Etmir2Pak CreateGeePak3(int bitDepth) { throw new NotImplementedException(); }
    public static Etmir2Pak CreateLzLeg30() { throw new NotImplementedException(); }
    public static Etmir2Pak CreateLegKsf() { throw new NotImplementedException(); }
    public static Etmir2Pak CreateVvgame(string password, int bitDepth) { throw new NotImplementedException(); }
    public static Etmir2Pak CreateShandaNewWzl() { throw new NotImplementedException(); }
    public static Etmir2Pak CreateShandaTrueColorWzl() { throw new NotImplementedException(); }
    public static Etmir2Pak CreateHgePdb(string password) { throw new NotImplementedException(); }
    public static Etmir2Pak Open(string path, string password) { throw new NotImplementedException(); }
    public static bool ValidatePassword(string path, string password) { throw new NotImplementedException(); }
    public static string SuggestedPassword(string path) { throw new NotImplementedException(); }
    public static void ChangePassword(string path, string oldPassword, string newPassword) { throw new NotImplementedException(); }
    public void Save(string path) { throw new NotImplementedException(); }
    public void Dispose() { }

    internal void AddOwnedResource(IDisposable resource) { throw new NotImplementedException(); }
    internal void ReleaseOwnedResourcesWithoutMaterializing() { throw new NotImplementedException(); }
    internal void ConfigureLegKsf(string path) { throw new NotImplementedException(); }
    internal void ConfigureHgePdb(string path) { throw new NotImplementedException(); }
    internal void ConfigureSecondaryGom(string path, string password, byte[] header, byte[]? variant) { throw new NotImplementedException(); }
    internal void SetSavedSourcePath(string path) { throw new NotImplementedException(); }
    internal static int PixelDepthFromType(int type, int fallback) { throw new NotImplementedException(); }
    internal static Bitmap DecodePixels(byte[] data, byte unpacked, int width, int height, int storageWidth, int storageHeight, int depth, bool transparent, bool rgb24) { throw new NotImplementedException(); }
    internal static byte[] EncodeBitmap(Bitmap bitmap, int depth, bool opaque, out short width, out short height, out bool transparent) { throw new NotImplementedException(); }
    internal static byte[] CompressZlib(byte[] data) { throw new NotImplementedException(); }
    internal static string CreateTemporarySibling(string path, string extension) { throw new NotImplementedException(); }
    internal static void CommitReplacement(string temporaryPath, string path) { throw new NotImplementedException(); }
    internal static void CommitReplacementPair(string temporaryPath, string path, string temporaryPairPath, string pairPath) { throw new NotImplementedException(); }
    internal static void DeleteTemporary(string path) { throw new NotImplementedException(); }
    internal void SetBitDepth(int bitDepth) { throw new NotImplementedException(); }
    internal void ConfigureStandardWzl(string path) { throw new NotImplementedException(); }
    internal void ConfigureShandaNewWzl(string path) { throw new NotImplementedException(); }
    internal void ConfigureShandaTrueColorWzl(string path) { throw new NotImplementedException(); }
    internal List<int> MaterializeImagesForFormatConversion() { throw new NotImplementedException(); }
    internal long EstimateUncompressedSaveSize() { throw new NotImplementedException(); }
    internal void SaveOptimizedGom(string destination, Func<PakImage, bool> optimize, Action<int> report, Func<bool>? cancel) { throw new NotImplementedException(); }
}

/*
 * Holds one opened or newly created resource document: its image list, password, variant label,
 * bit depth and the disposables it keeps open. The public factories and the internal Configure
 * methods, which format openers and savers call, set the variant, flags, depth and source path.
 * SetBitDepth is the only path that validates the depth. Disposing disposes every image first and
 * then the owned resources.
 */
namespace Jalvelin.Pak;

/// <summary>所有资源格式打开后共用的文档：图片列表、密码、变体与位深。</summary>
public sealed partial class Etmir2Pak : IDisposable
{
    private const string FixedPassword = "JalveLin";
    /// <summary>
    /// Disposables such as open source files, closed together on Dispose or when the document is
    /// rebound to a saved file. Access is guarded by locking the list itself.
    /// </summary>
    private readonly List<IDisposable> ownedResources = new List<IDisposable>();

    public List<PakImage> Images { get; } = new List<PakImage>();
    public string Password { get; set; } = FixedPassword;
    public string Variant { get; internal set; } = "JalveLin";
    /// <summary>
    /// Both WZL flags are set only by their factories and by ConfigureWzl. LegacyWzl.Save picks
    /// record type 7 over 4 if both are set.
    /// </summary>
    public bool IsShandaNewWzl { get; private set; }
    public bool IsShandaTrueColorWzl { get; private set; }
    /// <summary>
    /// Starts at 16. SetBitDepth changes it, except ConfigureLegKsf and the true-colour WZL path,
    /// which assign fixed values directly.
    /// </summary>
    internal int BitDepth { get; private set; } = 16;
    internal string? SourcePath { get; private set; }
    internal byte[]? SecondaryGomHeaderTemplate { get; private set; }
    internal byte[]? SecondaryGomVariant { get; private set; }

    public static Etmir2Pak Create(string password, int bitDepth) { return Create("JalveLin", password, bitDepth); }
    public static Etmir2Pak CreateGeePak3(int bitDepth) { return Create("GEE/V8/翎风", FixedPassword, bitDepth); }
    public static Etmir2Pak CreateLzLeg30() { return Create("LZ/LEG3.0", FixedPassword, 16); }
    public static Etmir2Pak CreateLegKsf() { return Create("KSF/361/APPLE", FixedPassword, 16); }
    public static Etmir2Pak CreateVvgame(string password, int bitDepth) { return Create("VVGAME", password, bitDepth); }
    public static Etmir2Pak CreateShandaNewWzl() { var pak = Create("WZL", string.Empty, 16); pak.IsShandaNewWzl = true; return pak; }
    public static Etmir2Pak CreateShandaTrueColorWzl() { var pak = Create("WZL", string.Empty, 32); pak.IsShandaTrueColorWzl = true; return pak; }
    public static Etmir2Pak CreateHgePdb(string password) { return Create("HGE PDB", password, 16); }

    /// <summary>
    /// A null password becomes an empty string, so Password is never null after creation. An
    /// invalid depth throws before the document is returned.
    /// </summary>
    private static Etmir2Pak Create(string variant, string password, int bitDepth)
    {
        var pak = new Etmir2Pak { Variant = variant, Password = password ?? string.Empty };
        pak.SetBitDepth(bitDepth);
        return pak;
    }

    internal void SetBitDepth(int bitDepth)
    {
        if (bitDepth != 8 && bitDepth != 16 && bitDepth != 24 && bitDepth != 32)
            throw new ArgumentOutOfRangeException(nameof(bitDepth), "位深只能是 8、16、24 或 32。");
        BitDepth = bitDepth;
    }

    internal void ConfigureLegKsf(string path) { Variant = "KSF/361/APPLE"; BitDepth = 16; SourcePath = path; }
    internal void ConfigureHgePdb(string path) { Variant = "HGE PDB"; SourcePath = path; }
    internal void ConfigureSecondaryGom(string path, string password, byte[] header, byte[]? variant)
    {
        Variant = "GOM"; Password = password; SecondaryGomHeaderTemplate = header; SecondaryGomVariant = variant; SourcePath = path;
    }
    internal void ConfigureStandardWzl(string path) { ConfigureWzl(path, false, false); }
    internal void ConfigureShandaNewWzl(string path) { ConfigureWzl(path, true, false); }
    internal void ConfigureShandaTrueColorWzl(string path) { ConfigureWzl(path, false, true); }
    /// <summary>
    /// Depth changes only for true colour. Other WZL kinds keep their current depth, which
    /// LegacyWzl.Open then sets for the standard kind.
    /// </summary>
    private void ConfigureWzl(string path, bool shandaNew, bool trueColor)
    {
        Variant = "WZL"; IsShandaNewWzl = shandaNew; IsShandaTrueColorWzl = trueColor; SourcePath = path;
        if (trueColor) BitDepth = 32;
    }
    internal void SetSavedSourcePath(string path) { SourcePath = path; }

    internal void AddOwnedResource(IDisposable resource)
    {
        if (resource == null) throw new ArgumentNullException(nameof(resource));
        lock (ownedResources) ownedResources.Add(resource);
    }

    /// <summary>关闭占用的源文件而不加载图片；之后由保存方重新挂接新文件。</summary>
    internal void ReleaseOwnedResourcesWithoutMaterializing()
    {
        IDisposable[] resources;
        // Takes a snapshot and clears the list under the lock, then disposes outside it. A slow or
        // throwing Dispose never holds the lock, and later calls find nothing left to dispose.
        lock (ownedResources) { resources = ownedResources.ToArray(); ownedResources.Clear(); }
        foreach (IDisposable resource in resources) resource.Dispose();
    }

    public void Dispose()
    {
        foreach (PakImage image in Images) image.Dispose();
        ReleaseOwnedResourcesWithoutMaterializing();
    }
}

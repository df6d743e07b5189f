/*
 * Represents one archive image entry: its stored location, format fields and coordinates, plus
 * pixels that may be held, loaded on demand by a delegate, or spooled to a temporary PNG until
 * needed. Two flags track edits: modified covers coordinates and pixels, while payloadModified
 * covers pixels only. While the pixels stay untouched, a payload loader can hand back the stored
 * encoded bytes for reuse; any pixel change turns that path off. bitmapLock guards the shared
 * state; the cached bitmap loads run their delegate inside it, and the other delegate calls run
 * outside.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Jalvelin.Pak;

public sealed class PakImage : IDisposable
{
    private Bitmap? bitmap;
    /// <summary>
    /// Cleared after one attempt, so a failing loader is not retried by the caching getters.
    /// </summary>
    private Func<Bitmap?>? bitmapLoader;
    private Func<bool>? pakPayloadPreparation;
    private Func<byte[]?>? pakPayloadLoader;
    /// <summary>
    /// Temporary PNG from SetDeferredBitmap; it is deleted when the pixels are replaced, released
    /// or disposed.
    /// </summary>
    private string? deferredBitmapPath;
    /// <summary>
    /// Set once a load has been tried, successful or not, so later reads return the cached result,
    /// possibly null.
    /// </summary>
    private bool bitmapLoadAttempted;
    private Exception? bitmapLoadError;
    private bool modified;
    private bool payloadModified;
    private short offsetX;
    private short offsetY;
    private bool coordinatesExplicitlySet;
    // JalveLin 会把输入端已知格式保存在内存中，让只改坐标时逐字节产出同一压缩载荷。
    internal long Offset;
    internal long StoredSize;
    internal byte RecordType;
    internal bool Transparent;
    internal short StorageWidth;
    internal short StorageHeight;
    internal bool LegRleCompressed;
    internal bool HxmNativePayload;
    internal bool HgeNativePayload;
    internal ushort HgeRecordType;
    internal ushort HgePackedWidth;
    internal ushort HgePackedHeight;
    internal ushort HgeRecordFlags;
    internal uint HgeAuxiliaryLength;
    internal uint SecondaryGomFlags;
    internal byte LegacyWzlRecordType;
    public bool? CompressOnSave { get; set; }
    public short Width { get; internal set; }
    public short Height { get; internal set; }
    public short OffsetX
    {
        get { return offsetX; }
        set
        {
            // Assigning the same value leaves modified unset but still stops SetDecodedCoordinates
            // from overwriting the coordinates.
            if (offsetX != value) modified = true;
            offsetX = value;
            coordinatesExplicitlySet = true;
        }
    }
    public short OffsetY
    {
        get { return offsetY; }
        set
        {
            if (offsetY != value) modified = true;
            offsetY = value;
            coordinatesExplicitlySet = true;
        }
    }
    public Bitmap? Bitmap
    {
        get
        {
            // This check runs outside the lock as a fast path and is repeated inside before any
            // load.
            if (bitmap != null || bitmapLoadAttempted || bitmapLoader == null)
            {
                // Handing out the bitmap through this property counts as a pixel edit, which
                // disables payload passthrough; GetBitmapForRead is the path that reads without
                // marking.
                if (bitmap != null)
                {
                    modified = true;
                    payloadModified = true;
                }
                return bitmap;
            }
            lock (bitmapLock)
            {
                if (bitmap != null || bitmapLoadAttempted || bitmapLoader == null) return bitmap;
                bitmapLoadAttempted = true;
                try
                {
                    // A throwing loader leaves the bitmap null and keeps the exception for
                    // BitmapLoadError.
                    bitmap = bitmapLoader();
                    bitmapLoadError = null;
                }
                catch (Exception ex)
                {
                    bitmap = null;
                    bitmapLoadError = ex;
                }
                bitmapLoader = null;
                if (bitmap != null)
                {
                    modified = true;
                    payloadModified = true;
                }
                return bitmap;
            }
        }
        set
        {
            lock (bitmapLock)
            {
                DeleteDeferredBitmap();
                // The image owns its bitmap, so the old one is disposed unless the same instance
                // is assigned again.
                if (bitmap != null && !ReferenceEquals(bitmap, value)) bitmap.Dispose();
                bitmap = value;
                bitmapLoader = null;
                bitmapLoadAttempted = true;
                bitmapLoadError = null;
                modified = true;
                payloadModified = true;
            }
        }
    }
    internal void SetDeferredBitmap(Bitmap value)
    {
        if (value == null) throw new ArgumentNullException("value");
        string dir = Path.Combine(Path.GetTempPath(), "JalveLin-bitmap-spool");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
        try
        {
            value.Save(path, ImageFormat.Png);
            // Ownership passes to the image: the caller's bitmap is disposed once saved, then
            // nulled so the catch block cannot dispose it twice.
            value.Dispose();
            value = null;
            lock (bitmapLock)
            {
                if (bitmap != null) bitmap.Dispose();
                DeleteDeferredBitmap();
                bitmap = null;
                deferredBitmapPath = path;
                string stablePath = path;
                bitmapLoader = delegate()
                {
                    // GDI+ keeps a file locked while a bitmap loaded from it lives, so the pixels
                    // are copied into a new Bitmap and the file-backed one is disposed.
                    using (Bitmap staged = new Bitmap(stablePath))
                    {
                        return new Bitmap(staged);
                    }
                };
                bitmapLoadAttempted = false;
                bitmapLoadError = null;
                modified = true;
                payloadModified = true;
            }
        }
        catch
        {
            if (value != null) value.Dispose();
            // On failure the partial file is removed and the exception is rethrown.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            throw;
        }
    }
    internal Bitmap? GetBitmapForRead()
    {
        // Performs the same cached load as the Bitmap getter but leaves the edit flags alone, so
        // displaying an image does not count as an edit.
        if (bitmap != null || bitmapLoadAttempted || bitmapLoader == null) return bitmap;
        lock (bitmapLock)
        {
            if (bitmap != null || bitmapLoadAttempted || bitmapLoader == null) return bitmap;
            bitmapLoadAttempted = true;
            try
            {
                bitmap = bitmapLoader();
                bitmapLoadError = null;
            }
            catch (Exception ex)
            {
                bitmap = null;
                bitmapLoadError = ex;
            }
            bitmapLoader = null;
            return bitmap;
        }
    }
    /// <summary>
    /// A held bitmap is returned with owned false; otherwise the loader runs without caching, and
    /// owned true means the caller must dispose the result. The load is never recorded as
    /// attempted, so each call reloads.
    /// </summary>
    internal Bitmap? LoadBitmapForTransientRead(out bool owned)
    {
        Func<Bitmap?>? loader;
        lock (bitmapLock)
        {
            if (bitmap != null)
            {
                owned = false;
                return bitmap;
            }
            loader = bitmapLoader;
            if (loader == null)
            {
                owned = false;
                return null;
            }
        }
        // The loader runs outside the lock, so a slow decode does not block other users of this
        // image.
        try
        {
            Bitmap? loaded = loader();
            owned = loaded != null;
            return loaded;
        }
        catch (Exception ex)
        {
            lock (bitmapLock) bitmapLoadError = ex;
            owned = false;
            return null;
        }
    }
    public bool IsEmpty
    {
        // Empty means no pixels are held or pending and there is no stored location.
        get { return bitmap == null && bitmapLoader == null && (Offset <= 0 || StoredSize <= 0); }
    }
    internal void SetLazyBitmapLoader(Func<Bitmap?> loader)
    {
        lock (bitmapLock)
        {
            DeleteDeferredBitmap();
            bitmapLoader = loader;
            bitmapLoadAttempted = false;
            bitmapLoadError = null;
            // A new loader marks the image unmodified; a bitmap already held still takes
            // precedence in the getters.
            modified = false;
            payloadModified = false;
        }
    }
    internal void SetPakPayloadPreparation(Func<bool>? preparation)
    {
        lock (bitmapLock) pakPayloadPreparation = preparation;
    }
    internal void SetPakPayloadPassthrough(Func<byte[]?>? loader)
    {
        lock (bitmapLock)
        {
            pakPayloadLoader = loader;
            pakPayloadPreparation = null;
        }
    }
    internal bool TryPreparePakPayloadPassthrough()
    {
        Func<bool>? preparation;
        lock (bitmapLock)
        {
            if (payloadModified) return false;
            if (pakPayloadLoader != null) return true;
            preparation = pakPayloadPreparation;
        }
        if (preparation == null) return false;
        // Preparation is one-shot and is cleared whatever it returns; it succeeds only if a
        // payload loader exists afterwards and no pixel edit happened meanwhile.
        bool prepared = preparation();
        lock (bitmapLock)
        {
            pakPayloadPreparation = null;
            return prepared && pakPayloadLoader != null && !payloadModified;
        }
    }
    internal bool CanUsePakPayloadPassthrough
    {
        get
        {
            lock (bitmapLock) return !payloadModified && pakPayloadLoader != null;
        }
    }
    internal byte[]? LoadPakPayloadPassthrough()
    {
        Func<byte[]?>? loader;
        // After a pixel edit this returns null, so the stored encoded bytes are not reused.
        lock (bitmapLock) loader = payloadModified ? null : pakPayloadLoader;
        return loader == null ? null : loader();
    }
    internal bool IsModified
    {
        get { lock (bitmapLock) return modified; }
    }
    internal bool IsPixelPayloadModified
    {
        get { lock (bitmapLock) return payloadModified; }
    }
    internal bool HasMaterializedBitmap
    {
        get { lock (bitmapLock) return bitmap != null; }
    }
    internal void DetachLazyBitmapLoader()
    {
        lock (bitmapLock)
        {
            bitmapLoader = null;
            // With the loader removed, getters return only a bitmap already held, and null
            // otherwise.
            bitmapLoadAttempted = bitmap != null;
            bitmapLoadError = null;
        }
    }
    /// <summary>
    /// Records the newly written location and clears both edit flags; a payload loader installed
    /// earlier stays in place.
    /// </summary>
    internal void MarkSaved(long offset, long storedSize)
    {
        lock (bitmapLock)
        {
            Offset = offset;
            StoredSize = storedSize;
            modified = false;
            payloadModified = false;
        }
    }
    internal void ReleaseMaterializedBitmapAfterStreamingEncode()
    {
        lock (bitmapLock)
        {
            if (bitmap != null) bitmap.Dispose();
            bitmap = null;
            bitmapLoader = null;
            DeleteDeferredBitmap();
            // Marked as attempted so later reads return null instead of reloading; the edit flags
            // are left as they are.
            bitmapLoadAttempted = true;
            bitmapLoadError = null;
        }
    }
    internal Exception? BitmapLoadError
    {
        get { lock (bitmapLock) return bitmapLoadError; }
    }
    internal void SetDecodedCoordinates(short x, short y)
    {
        // Decoded values never override coordinates set through OffsetX or OffsetY, and they do
        // not set the modified flag.
        if (coordinatesExplicitlySet) return;
        offsetX = x;
        offsetY = y;
    }
    public void Dispose()
    {
        lock (bitmapLock)
        {
            if (bitmap != null) bitmap.Dispose();
            bitmap = null;
            bitmapLoader = null;
            DeleteDeferredBitmap();
            pakPayloadPreparation = null;
            pakPayloadLoader = null;
            bitmapLoadAttempted = true;
            bitmapLoadError = null;
        }
    }
    /// <summary>
    /// Every caller here holds bitmapLock; deletion errors are ignored, so a file that is in use
    /// may be left behind.
    /// </summary>
    private void DeleteDeferredBitmap()
    {
        string? path = deferredBitmapPath;
        deferredBitmapPath = null;
        if (string.IsNullOrEmpty(path)) return;
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
    /// <summary>
    /// Guards the bitmap, the loaders, the spool path and the edit flags.
    /// </summary>
    private readonly object bitmapLock = new object();
}

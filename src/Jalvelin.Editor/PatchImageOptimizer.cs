/*
 * Trims a PakImage down to the smallest rectangle that holds any non-transparent pixel. Optimize
 * loads the bitmap and gets the visible box from FindVisibleBounds. A fully transparent item is
 * disposed, an already tight one is left alone, and otherwise the bitmap is swapped for a cropped
 * copy and the offsets move by the crop origin. The source bitmap is disposed only when the load
 * sets disposeSource.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Jalvelin.Pak;

namespace Jalvelin.Editor;

internal static class PatchImageOptimizer
{
    /// <summary>
    /// Returns true when the item changed; becameEmpty is set only when the item was disposed for
    /// having no visible pixel.
    /// </summary>
    public static bool Optimize(PakImage item, out bool becameEmpty)
    {
        becameEmpty = false;
        var disposeSource = false;
        var image = item?.LoadBitmapForTransientRead(out disposeSource);
        if (image is null)
            return false;
        var bounds = FindVisibleBounds(image);
        if (bounds.IsEmpty)
        {
            if (disposeSource)
                image.Dispose();
            item!.Dispose();
            becameEmpty = true;
            return true;
        }
        // The bounds cover the whole image, so there is nothing to trim and no change is reported.
        if (bounds == new Rectangle(Point.Empty, image.Size))
        {
            if (disposeSource)
                image.Dispose();
            return false;
        }
        var cropped = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppPArgb);
        try
        {
            using (var graphics = Graphics.FromImage(cropped))
            {
                // SourceCopy writes alpha exactly instead of blending it over the new bitmap's
                // transparent pixels.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.DrawImage(image, new Rectangle(Point.Empty, cropped.Size), bounds, GraphicsUnit.Pixel);
            }
            if (disposeSource)
            {
                image.Dispose();
                image = null;
            }
            item!.SetDeferredBitmap(cropped);
            // Ownership passes to the item here, so the finally block must not dispose cropped;
            // image is nulled above for the same reason.
            cropped = null;
            item.Width = (short)bounds.Width;
            item.Height = (short)bounds.Height;
            // For example, OffsetX 10 with a crop starting at x = 3 becomes 13, so the visible
            // pixels keep their position.
            item.OffsetX = ClampShort(item.OffsetX + bounds.X);
            item.OffsetY = ClampShort(item.OffsetY + bounds.Y);
            return true;
        }
        finally
        {
            if (cropped is not null)
                cropped.Dispose();
            if (disposeSource && image is not null)
                image.Dispose();
        }
    }

    private static Rectangle FindVisibleBounds(Bitmap source)
    {
        // Redrawing into premultiplied 32-bit ARGB gives every source format four bytes per pixel,
        // with alpha at byte 3.
        using var analysis = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(analysis))
        {
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        }
        var full = new Rectangle(Point.Empty, analysis.Size);
        var data = analysis.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            int minX = analysis.Width, minY = analysis.Height, maxX = -1, maxY = -1;
            var pixelBytes = new byte[analysis.Width * 4];
            for (var y = 0; y < analysis.Height; y++)
            {
                // Rows are addressed through Stride because a row in memory can be longer than
                // Width * 4.
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixelBytes, 0, pixelBytes.Length);
                for (var x = 0; x < analysis.Width; x++)
                {
                    if (pixelBytes[x * 4 + 3] == 0)
                        continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    // Rows are scanned top to bottom, so the latest visible row is the lowest one.
                    maxY = y;
                }
            }
            // maxX stays -1 when no pixel is visible; visible columns 2 to 5 give an exclusive
            // right edge of 6 and a width of 4.
            return maxX < minX ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
        }
        finally
        {
            analysis.UnlockBits(data);
        }
    }

    /// <summary>
    /// Saturates instead of wrapping, so 40000 becomes 32767.
    /// </summary>
    private static short ClampShort(int value) => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
}

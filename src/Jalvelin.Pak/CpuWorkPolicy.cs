/*
 * Sets how many image jobs run in parallel from the processor count, the process bitness and
 * whether jobs are memory-heavy. It also sizes encoding batches so that, once a minimum count is
 * reached, the estimated memory of the images in flight stays within a fixed budget.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalvelin.Pak;

internal static class CpuWorkPolicy
{
    public static int GetDegree(int workItemCount, bool memoryIntensive)
    {
        if (workItemCount <= 1) return 1;

        int processors = Math.Max(1, Environment.ProcessorCount);
        if (memoryIntensive)
        {
            // Concurrent jobs each materialize bitmaps or encoded blocks. A 32-bit
            // process gets fewer jobs to keep peak managed memory below its ceiling.
            processors = Math.Min(
                processors, IntPtr.Size == 4 ? 4 : 12);
        }
        else if (IntPtr.Size == 4)
        {
            processors = Math.Min(processors, 8);
        }
        // Example: 16 processors in a 64-bit process, memory-intensive, gives 12; with only 5
        // items it gives 5.
        return Math.Max(1, Math.Min(workItemCount, processors));
    }

    public static ParallelOptions CreateOptions(int workItemCount, bool memoryIntensive)
    {
        return new ParallelOptions
        {
            MaxDegreeOfParallelism = GetDegree(workItemCount, memoryIntensive)
        };
    }

    public static int GetEncodingBatchSize(
        IList<PakImage> images, int startIndex, int bytesPerPixel)
    {
        if (images == null || startIndex < 0 || startIndex >= images.Count) return 0;
        int available = images.Count - startIndex;
        int workers = GetDegree(available, true);
        int target = Math.Min(
            available,
            IntPtr.Size == 4 ? Math.Max(2, workers) : Math.Max(8, workers * 8));
        int maximum = Math.Min(
            available,
            IntPtr.Size == 4 ? 64 : 1024);
        // Bound true encoder residency independently of directory size.
        long budget = IntPtr.Size == 4 ? 16L * 1024L * 1024L : 128L * 1024L * 1024L;
        long estimated = 0;
        int count = 0;
        for (; count < maximum; count++)
        {
            var image = images[startIndex + count];
            // Unknown dimensions fall back to the storage size, then to 256.
            int width = image.Width > 0
                ? image.Width : image.StorageWidth > 0 ? image.StorageWidth : 256;
            int height = image.Height > 0
                ? image.Height : image.StorageHeight > 0 ? image.StorageHeight : 256;
            // Each image is estimated at twice its pixel bytes plus 256, never below 4096.
            long frame = Math.Max(4096L
                , (long)width * height * Math.Max(1, bytesPerPixel) * 2L + 256L);
            // Images up to target are always taken; after that, the batch stops before the first
            // image that would exceed the budget. Example, 64-bit with 8 workers: target is 64,
            // and 1024x1024 images at 4 bytes per pixel need about 8 MiB each, so the batch stops
            // at 64; 100 images of 100x100 at 2 bytes stay under budget, so all 100 are taken.
            if (count >= target && estimated + frame > budget) break;
            estimated += frame;
        }
        return Math.Max(1, count);
    }
}

/*
 * Finds a smaller image inside a larger one, and measures how much two same-sized images differ,
 * using raw pixel bytes copied out of locked bitmaps. FindTemplate turns both bitmaps into gray
 * arrays of one byte per pixel with ToGray. It then scans candidate offsets coarsely with Score
 * and rescores the best seeds at full resolution. CompareRegion works on the colour bytes instead:
 * it counts pixels where any channel exceeds a tolerance, and can also paint a diff bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GuiTestStudio.Services;

/// <summary>In-process grayscale template matching so visual cues can surface within a single poll.</summary>
public static class ImageMatcher
{
    public static (byte[] Gray, int Width, int Height) ToGray(Bitmap bmp)
    {
        Rectangle rect = new(0, 0, bmp.Width, bmp.Height);
        using Bitmap? conv = bmp.PixelFormat == PixelFormat.Format24bppRgb ? null : bmp.Clone(rect, PixelFormat.Format24bppRgb);
        Bitmap b = conv ?? bmp;
        BitmapData data = b.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            int stride = data.Stride;
            // Rows are padded to stride bytes, so source offsets use stride while the gray array
            // is packed at width bytes per row.
            byte[] src = new byte[stride * b.Height];
            Marshal.Copy(data.Scan0, src, 0, src.Length);
            byte[] gray = new byte[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
            {
                int row = y * stride;
                int grayRow = y * b.Width;
                for (int x = 0; x < b.Width; x++)
                {
                    int p = row + x * 3;
                    int blue = src[p], green = src[p + 1], red = src[p + 2];
                    // The weights sum to 256, so the shift divides by 256 and keeps the result in
                    // 0..255; white (255,255,255) gives 255*256>>8 = 255.
                    gray[grayRow + x] = (byte)((blue * 29 + green * 150 + red * 77) >> 8);
                }
            }
            return (gray, b.Width, b.Height);
        }
        finally { b.UnlockBits(data); }
    }

    public static MatchResult FindTemplate(Bitmap haystack, Bitmap template, double minScore, Rectangle? searchArea = null)
    {
        var (hay, hw, hh) = ToGray(haystack);
        var (tpl, tw, th) = ToGray(template);
        if (tw > hw || th > hh) return new MatchResult(false, 0, 0, 0);
        // low-texture templates match everywhere
        if (StdDev(tpl) < 6) return new MatchResult(false, 0, 0, 0);

        int x0 = 0, y0 = 0, x1 = hw - tw, y1 = hh - th;
        if (searchArea is { } area)
        {
            x0 = Math.Max(0, area.Left); y0 = Math.Max(0, area.Top);
            // Subtracting tw and th from the area's right and bottom edges keeps the whole
            // template inside the area, not just its top-left corner.
            x1 = Math.Min(hw - tw, area.Right - tw); y1 = Math.Min(hh - th, area.Bottom - th);
            if (x1 < x0 || y1 < y0) return new MatchResult(false, 0, 0, 0);
        }

        // coarse pass (sampled template pixels) then refine — keeps it cheap
        var seed = new List<(int X, int Y, double S)>();
        const int coarseStep = 3, sample = 2;
        for (int y = y0; y <= y1; y += coarseStep)
            for (int x = x0; x <= x1; x += coarseStep)
            {
                // The coarse scan visits every third offset and samples every second template
                // pixel in each direction, roughly 1/36 of the full work. An earlyExit of 0.45
                // sets worstAllowed to 140, so a candidate whose running mean error exceeds 140
                // scores 0.
                double s = Score(hay, hw, tpl, tw, th, x, y, sample, 0.45);
                // The 0.12 slack admits seeds whose sampled score is slightly below the threshold,
                // because the full-resolution score at a nearby offset can be higher.
                if (s >= minScore - 0.12) seed.Add((x, y, s));
            }
        if (seed.Count == 0) return new MatchResult(false, 0, 0, 0);

        double best = 0; int bestX = 0, bestY = 0;
        // Only the eight highest seeds are refined, each over a 7x7 window clamped to the search
        // bounds. That window covers the gaps left by the coarse step of 3.
        foreach (var c in seed.OrderByDescending(c => c.S).Take(8))
            for (int y = Math.Max(y0, c.Y - coarseStep); y <= Math.Min(y1, c.Y + coarseStep); y++)
                for (int x = Math.Max(x0, c.X - coarseStep); x <= Math.Min(x1, c.X + coarseStep); x++)
                {
                    // Passing best as earlyExit drops a candidate once its partial mean error
                    // exceeds what best allows; with best at 0.9 the limit is 25. While best is
                    // still 0, no early exit happens.
                    double s = Score(hay, hw, tpl, tw, th, x, y, 1, best);
                    if (s > best) { best = s; bestX = x; bestY = y; }
                }

        // The best position and score are returned even on failure, so callers can see how close
        // the nearest candidate came.
        return best >= minScore
            ? new MatchResult(true, bestX, bestY, best)
            : new MatchResult(false, bestX, bestY, best);
    }

    private static double StdDev(byte[] data)
    {
        double mean = 0; foreach (byte b in data) mean += b; mean /= data.Length;
        double variance = 0; foreach (byte b in data) variance += (b - mean) * (b - mean);
        return Math.Sqrt(variance / data.Length);
    }

    /// <summary>MAD-based match score in [0,1]; aborts early once the partial score can no longer beat <paramref name="earlyExit"/>.</summary>
    private static double Score(byte[] hay, int hw, byte[] tpl, int tw, int th, int ox, int oy, int sample, double earlyExit)
    {
        long sumAbs = 0; int n = 0;
        long worstAllowed = (long)((1 - earlyExit) * 255); // abandon if mean error exceeds this early
        for (int ty = 0; ty < th; ty += sample)
        {
            int hayRow = (oy + ty) * hw + ox;
            int tplRow = ty * tw;
            for (int tx = 0; tx < tw; tx += sample)
            {
                sumAbs += Math.Abs(hay[hayRow + tx] - tpl[tplRow + tx]);
                n++;
            }
            // This check runs after each row once more than 64 samples exist, and the integer
            // division truncates the running mean.
            if (earlyExit > 0 && n > 64 && (sumAbs / n) > worstAllowed) return 0;
        }
        // The score is 1 minus the mean absolute difference divided by 255; a mean error of 51
        // gives 0.8.
        return n == 0 ? 0 : 1 - (double)sumAbs / n / 255.0;
    }

    /// <summary>
    /// Percentage of pixels differing more than <paramref name="channelTolerance"/> per RGB channel.
    /// When <paramref name="createDiffImage"/> is true a highlighted difference bitmap is returned,
    /// otherwise (fast polling path) that work is skipped entirely.
    /// </summary>
    public static CompareResult CompareRegion(Bitmap expected, Bitmap actual, int channelTolerance = 24, bool createDiffImage = true)
    {
        if (expected.Width != actual.Width || expected.Height != actual.Height)
            return new CompareResult(100.0, createDiffImage ? new Bitmap(actual) : null);

        int w = expected.Width, h = expected.Height;
        Rectangle rect = new(0, 0, w, h);
        using Bitmap a = expected.Clone(rect, PixelFormat.Format24bppRgb);
        using Bitmap b = actual.Clone(rect, PixelFormat.Format24bppRgb);
        BitmapData da = a.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        BitmapData db = b.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        byte[] pa, pb;
        int stride;
        try
        {
            // One stride indexes both arrays, since both clones have the same width and the 24bpp
            // format.
            stride = da.Stride;
            pa = new byte[stride * h]; pb = new byte[stride * h];
            Marshal.Copy(da.Scan0, pa, 0, pa.Length); Marshal.Copy(db.Scan0, pb, 0, pb.Length);
        }
        finally { a.UnlockBits(da); b.UnlockBits(db); }

        long differing = 0;
        bool[]? diffMask = createDiffImage ? new bool[w * h] : null;
        for (int y = 0; y < h; y++)
        {
            int row = y * stride;
            for (int x = 0; x < w; x++)
            {
                int p = row + x * 3;
                // A single channel beyond tolerance marks the pixel. With tolerance 24, a
                // difference of 25 counts and 24 does not.
                bool diff = Math.Abs(pa[p] - pb[p]) > channelTolerance ||
                            Math.Abs(pa[p + 1] - pb[p + 1]) > channelTolerance ||
                            Math.Abs(pa[p + 2] - pb[p + 2]) > channelTolerance;
                if (diff)
                {
                    differing++;
                    if (diffMask != null) diffMask[y * w + x] = true;
                }
            }
        }
        double pct = 100.0 * differing / (w * h);

        Bitmap? diffImage = null;
        if (createDiffImage && diffMask != null)
        {
            diffImage = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            BitmapData dd = diffImage.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] outPixels = new byte[dd.Stride * h];
                for (int y = 0; y < h; y++)
                {
                    // Source offsets use the compare stride, while output offsets use the new
                    // bitmap's own stride.
                    int row = y * stride, outRow = y * dd.Stride;
                    for (int x = 0; x < w; x++)
                    {
                        int p = row + x * 3, o = outRow + x * 3;
                        // Differing pixels get the bytes 40,40,230 in blue, green, red order,
                        // which is a strong red. Other pixels show actual at half brightness.
                        if (diffMask[y * w + x]) { outPixels[o] = 40; outPixels[o + 1] = 40; outPixels[o + 2] = 230; }
                        else { outPixels[o] = (byte)(pb[p] / 2); outPixels[o + 1] = (byte)(pb[p + 1] / 2); outPixels[o + 2] = (byte)(pb[p + 2] / 2); }
                    }
                }
                Marshal.Copy(outPixels, 0, dd.Scan0, outPixels.Length);
            }
            finally { diffImage.UnlockBits(dd); }
        }

        return new CompareResult(pct, diffImage);
    }
}

using System.Drawing;
using GuiTestStudio.Services;
using Xunit;

namespace GuiTestStudio.Tests;

public class ImageMatcherTests
{
    /// <summary>Noise in 4x4 blocks with a fixed seed: textured, yet close offsets still score near.</summary>
    private static Bitmap Textured(int w, int h)
    {
        var rnd = new Random(7);
        var bmp = new Bitmap(w, h);
        var blocks = new Color[w / 4 + 1, h / 4 + 1];
        for (int bx = 0; bx < blocks.GetLength(0); bx++)
            for (int by = 0; by < blocks.GetLength(1); by++)
                blocks[bx, by] = Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256));
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                bmp.SetPixel(x, y, blocks[x / 4, y / 4]);
        return bmp;
    }

    [Fact]
    public void FindTemplate_FindsCutOutTemplate_NotFlatOne_NotOutsideSearchArea()
    {
        using Bitmap hay = Textured(200, 150);
        using Bitmap tpl = hay.Clone(new Rectangle(50, 31, 40, 30), hay.PixelFormat);

        var m = ImageMatcher.FindTemplate(hay, tpl, 0.9);
        Assert.True(m.Found);
        Assert.Equal((50, 31), (m.X, m.Y));

        Assert.False(ImageMatcher.FindTemplate(hay, tpl, 0.9, new Rectangle(110, 0, 90, 150)).Found);

        using (var g = Graphics.FromImage(hay)) g.FillRectangle(Brushes.Gray, 120, 80, 40, 40);
        using Bitmap flat = hay.Clone(new Rectangle(125, 85, 20, 20), hay.PixelFormat);
        Assert.False(ImageMatcher.FindTemplate(hay, flat, 0.5).Found);
    }

    [Fact]
    public void CompareRegion_EqualBlockAndSizeDifferences()
    {
        using Bitmap a = Textured(100, 50);
        using Bitmap same = new(a);
        Assert.Equal(0, ImageMatcher.CompareRegion(a, same).DiffPercent);

        using Bitmap white = new(100, 50), painted = new(100, 50);
        foreach (Bitmap b in new[] { white, painted })
            using (var g = Graphics.FromImage(b)) g.Clear(Color.White);
        using (var g = Graphics.FromImage(painted)) g.FillRectangle(Brushes.Black, 0, 0, 10, 10);
        var cmp = ImageMatcher.CompareRegion(white, painted);
        Assert.Equal(2.0, cmp.DiffPercent, 6);
        Assert.NotNull(cmp.DiffImage);
        Assert.Equal(Color.FromArgb(230, 40, 40).ToArgb(), cmp.DiffImage.GetPixel(5, 5).ToArgb());
        Assert.NotEqual(cmp.DiffImage.GetPixel(50, 30).ToArgb(), cmp.DiffImage.GetPixel(5, 5).ToArgb());

        using Bitmap smaller = new(99, 50);
        Assert.Equal(100.0, ImageMatcher.CompareRegion(white, smaller).DiffPercent);
    }
}

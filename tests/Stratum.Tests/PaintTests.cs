/*
 * Checks that Paint's noises tile with period Paint.N. Each of V, Fbm, Streak and Cells must give
 * the same result at a point and at that point moved by N in x, in y, or in both. The sample
 * spacings are not whole numbers, so points land inside lattice cells rather than only on their
 * corners.
 */
using Stratum.Game;
using Xunit;

namespace Stratum.Tests
{
    public class PaintTests
    {
        // A point one tile further right or down gives the same value, so the tile's edges meet seamlessly.
        [Fact]
        public void NoisesRepeatAcrossTheTileEdge()
        {
            var p = new Paint(1234);
            foreach (var (dx, dy) in new[] { (Paint.N, 0), (0, Paint.N), (Paint.N, Paint.N) })
                for (float y = 0.25f; y < Paint.N; y += 6.5f)
                    for (float x = 0.5f; x < Paint.N; x += 5.25f)
                    {
                        Assert.Equal(p.V(x, y, 5), p.V(x + dx, y + dy, 5), 1e-5f);
                        Assert.Equal(p.Fbm(x, y, 3, 4), p.Fbm(x + dx, y + dy, 3, 4), 1e-5f);
                        Assert.Equal(p.Streak(x, y, 2, 7, 3), p.Streak(x + dx, y + dy, 2, 7, 3), 1e-5f);
                        // Cells gives two distances and a cell id. The distances may differ by
                        // rounding, but the id must be identical across the edge.
                        p.Cells(x, y, 6, out float f1, out float f2, out int id);
                        p.Cells(x + dx, y + dy, 6, out float g1, out float g2, out int jd);
                        Assert.Equal(f1, g1, 1e-4f);
                        Assert.Equal(f2, g2, 1e-4f);
                        Assert.Equal(id, jd);
                    }
        }
    }
}

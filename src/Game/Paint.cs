/*
 * Holds a 64-pixel square colour buffer and a matching height buffer for one block texture, plus
 * hash-based noise generators for painting into them. Each generator turns a pixel position into a
 * lattice coordinate and wraps that coordinate before hashing, so samples one period apart are
 * identical and the painted result tiles. Callers sample V, Fbm, Streak, Cells or Hash to choose
 * colours and heights, write them with Set or Blend, and then derive a normal map from the heights
 * with Normals.
 */
using UnityEngine;

namespace Stratum.Game
{
    /// <summary>
    /// A 64x64 RGBA canvas plus height field for painting a block texture. All the
    /// noise helpers wrap at integer periods, so anything painted with them tiles
    /// seamlessly across the tile edges.
    /// </summary>
    public sealed class Paint
    {
        public const int N = 64;

        /// <summary>
        /// Both buffers are row-major and indexed through I; C starts fully transparent and H
        /// starts at zero.
        /// </summary>
        public readonly Color[] C = new Color[N * N];
        public readonly float[] H = new float[N * N];

        readonly int _seed;

        public Paint(int seed)
        {
            _seed = seed;
            for (int i = 0; i < C.Length; i++) C[i] = Color.clear;
        }

        /// <summary>
        /// Wraps any x and y, negatives included, into the tile: I(-1, 0) is 63 and I(64, 2) is
        /// 128.
        /// </summary>
        public static int I(int x, int y) => (x & (N - 1)) + (y & (N - 1)) * N;

        // ------------------------------------------------------------------
        // Noise with enforced integer periodicity: every sample lives on an
        // integer lattice whose hash wraps at p, so x = p is x = 0 bit-for-bit
        // at every octave.
        // ------------------------------------------------------------------

        float Lattice(int x, int y, int p, int oct)
        {
            // The double modulo keeps negative coordinates in [0, p), so p must be positive; the
            // low 16 bits of the mixed hash are then scaled to [0, 1].
            x = ((x % p) + p) % p;
            y = ((y % p) + p) % p;
            int a = x * 374761393 + y * 668265263 + _seed * int.MaxValue + oct * 1274126177;
            int b = (a ^ (int)((uint)a >> 13)) * 1274126177;
            return ((b ^ (int)((uint)b >> 16)) & 0xffff) / 65535f;
        }

        /// <summary>Value noise with integer-periodic cells.</summary>
        public float V(float x, float y, int cells, int oct = 0)
        {
            // Pixels map onto cells lattice units, e.g. x = 48 with cells = 4 gives px = 3; a
            // corner at cx + 1 = 4 wraps back to column 0 inside Lattice.
            float px = x / N * cells;
            float py = y / N * cells;
            int cx = Mathf.FloorToInt(px);
            int cy = Mathf.FloorToInt(py);
            float fx = px - cx;
            float fy = py - cy;
            // Smoothstep fade gives the bilinear blend zero slope at each lattice point, which
            // hides the cell grid.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);

            float a = Lattice(cx, cy, cells, oct);
            float b = Lattice(cx + 1, cy, cells, oct);
            float c = Lattice(cx, cy + 1, cells, oct);
            float d = Lattice(cx + 1, cy + 1, cells, oct);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        public float Fbm(float x, float y, int cells, int octaves, float gain = 0.5f)
        {
            float sum = 0f, amp = 1f, norm = 0f;
            for (int k = 0; k < octaves; k++)
            {
                // Doubling cells each octave keeps every period a whole divisor of the tile, and k
                // gives each layer its own hash input. Dividing by norm keeps the result in [0,
                // 1]; octaves must be at least 1 or norm stays 0.
                sum += V(x, y, cells << k, k) * amp;
                norm += amp;
                amp *= gain;
            }
            return sum / norm;
        }

        /// <summary>
        /// Anisotropic fractal noise: cx cells across, cy cells along. Each axis
        /// wraps at its own period, so the streaking still tiles.
        /// </summary>
        public float Streak(float x, float y, int cx, int cy, int octaves)
        {
            float sum = 0f, amp = 1f, norm = 0f;
            for (int k = 0; k < octaves; k++)
            {
                // Same scheme as Fbm, but each axis keeps its own cell count, both doubled per
                // octave, and the gain is fixed at 0.5.
                float px = x / N * (cx << k);
                float py = y / N * (cy << k);
                int ix = Mathf.FloorToInt(px);
                int iy = Mathf.FloorToInt(py);
                float fx = px - ix;
                float fy = py - iy;
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);

                int pxp = cx << k;
                int pyp = cy << k;
                float d00 = L2(ix, iy, pxp, pyp, k);
                float d01 = L2(ix + 1, iy, pxp, pyp, k);
                float d10 = L2(ix, iy + 1, pxp, pyp, k);
                float d11 = L2(ix + 1, iy + 1, pxp, pyp, k);
                sum += Mathf.Lerp(Mathf.Lerp(d00, d01, fx), Mathf.Lerp(d10, d11, fx), fy) * amp;
                norm += amp;
                amp *= 0.5f;
            }
            return sum / norm;
        }

        float L2(int x, int y, int px, int py, int oct)
        {
            // Wraps each axis by its own period first; Lattice then gets a period of 2^20, so it
            // does not fold these scaled coordinates again, and oct + 11 gives a different hash
            // input from V at the same octave.
            x = ((x % px) + px) % px;
            y = ((y % py) + py) % py;
            return Lattice(x * 7 + 3, y * 13 + 5, 1_048_576, oct + 11);
        }

        /// <summary>
        /// Cell-centre voronoi of the tile: per-pixel F1/F2 distances and the owning
        /// cell id, with wrapped cell coordinates so the pattern is contiguous
        /// across tile edges.
        /// </summary>
        public void Cells(float x, float y, int cells, out float f1, out float f2, out int id)
        {
            // Cell size in pixels, e.g. 8 cells gives 8-pixel cells; the 3x3 loop checks the
            // pixel's cell and its eight neighbours.
            float cell = (float)N / cells;
            int cx = Mathf.FloorToInt(x / cell);
            int cy = Mathf.FloorToInt(y / cell);
            f1 = f2 = 1e9f;
            id = 0;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int gx = cx + i, gy = cy + j;
                    int wx = ((gx % cells) + cells) % cells;
                    int wy = ((gy % cells) + cells) % cells;
                    // The hash uses the wrapped cell but the position uses the unwrapped gx and
                    // gy, so a neighbour across the tile edge gives the same jittered point
                    // shifted by a whole tile. Each point lies between 0.15 and 0.85 of its cell.
                    float px = (gx + 0.15f + 0.7f * Lattice(wx, wy, cells, 51)) * cell;
                    float py = (gy + 0.15f + 0.7f * Lattice(wx, wy, cells, 52)) * cell;
                    float d = Mathf.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                    // A new nearest distance pushes the old nearest down to f2; id is the wrapped
                    // cell index, in [0, cells * cells).
                    if (d < f1) { f2 = f1; f1 = d; id = wx + wy * cells; }
                    else if (d < f2) f2 = d;
                }
        }

        /// <summary>
        /// Per-id value in [0, 1]; k picks a further value for the same id.
        /// </summary>
        public float Hash(int id, int k) => Lattice(id, k, 1_048_576, 77);

        public static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        // ------------------------------------------------------------------
        public void Set(int x, int y, Color c, float h)
        {
            int i = I(x, y);
            C[i] = c;
            H[i] = h;
        }

        public void Blend(int x, int y, Color c, float a, float h)
        {
            int i = I(x, y);
            // Colour moves toward c by a, but the target alpha is the larger of the two, so a
            // blend does not lower opacity; height moves toward h by the same a.
            C[i] = Color.Lerp(C[i], new Color(c.r, c.g, c.b, Mathf.Max(C[i].a, c.a)), a);
            H[i] = Mathf.Lerp(H[i], h, a);
        }

        public Color[] Normals(float strength)
        {
            var n = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = (H[I(x + 1, y)] - H[I(x - 1, y)]) * strength;
                    float dy = (H[I(x, y + 1)] - H[I(x, y - 1)]) * strength;
                    var v = new Vector3(-dx, -dy, 1f).normalized;
                    n[I(x, y)] = new Color((v.x + 1f) * 0.5f, (v.y + 1f) * 0.5f, (v.z + 1f) * 0.5f, 1f);
                }
            return n;
        }
    }
}

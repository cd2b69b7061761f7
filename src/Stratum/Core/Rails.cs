using System;

namespace Stratum.Core
{
    /// <summary>Track pieces. Sides 0-3 are +z, +x, -z, -x; a slope's raised side is one block up.</summary>
    public static class Rails
    {
        public static readonly int[] DX = { 0, 1, 0, -1 }, DZ = { 1, 0, -1, 0 };

        public static bool Is(byte id) => id >= Blocks.Rail && id < Blocks.BoosterRail + 2;
        public static bool Booster(byte id) => id >= Blocks.BoosterRail && id < Blocks.BoosterRail + 2;
        static bool Corner(byte id) => id >= Blocks.RailCorner && id < Blocks.RailSlope;
        static bool Slope(byte id) => id >= Blocks.RailSlope && id < Blocks.BoosterRail;

        /// <summary>The two sides the track leaves by, and the raised one (-1 when flat).</summary>
        public static (int a, int b, int raised) Ends(byte rail)
        {
            int f = Blocks.Get(rail).Facing;
            return Corner(rail) ? (f, (f + 1) & 3, -1) : (f, (f + 2) & 3, Slope(rail) ? f : -1);
        }

        public static bool Joins(byte rail, int side) { var (a, b, _) = Ends(rail); return a == side || b == side; }

        /// <summary>Blocks of track through the cell: a quarter circle round a corner, the diagonal of a slope.</summary>
        public static float Length(byte rail) => Corner(rail) ? MathF.PI / 4 : Slope(rail) ? MathF.Sqrt(2) : 1;

        /// <summary>The cell-local point a fraction t of the way from side from to the other end.</summary>
        public static (float x, float y, float z) Along(byte rail, int from, float t)
        {
            var (a, b, raised) = Ends(rail);
            int to = from == a ? b : a;
            float fx = 0.5f + 0.5f * DX[from], fz = 0.5f + 0.5f * DZ[from], tx = 0.5f + 0.5f * DX[to], tz = 0.5f + 0.5f * DZ[to];
            if (!Corner(rail)) return (fx + (tx - fx) * t, raised < 0 ? 0 : raised == to ? t : 1 - t, fz + (tz - fz) * t);
            float cx = fx + tx - 0.5f, cz = fz + tz - 0.5f;      // the cell corner the track turns about
            float c = MathF.Cos(t * MathF.PI / 2), s = MathF.Sin(t * MathF.PI / 2);
            return (cx + (fx - cx) * c + (tx - cx) * s, 0, cz + (fz - cz) * c + (tz - cz) * s);
        }
    }
}

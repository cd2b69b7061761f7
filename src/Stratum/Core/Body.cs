using System;

namespace Stratum.Core
{
    public readonly struct Box
    {
        public readonly float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public Box(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        { MinX = minX; MinY = minY; MinZ = minZ; MaxX = maxX; MaxY = maxY; MaxZ = maxZ; }
    }

    /// <summary>Upright boxes against the solid cells of a world getter. Touching is not overlapping:
    /// faces within Eps of a cell don't count, so a body resting on a floor or a wall is not stuck in it.</summary>
    public static class Body
    {
        const float Eps = 1e-4f;

        static bool Solid(Func<int, int, int, byte> get, int x, int y, int z) => Blocks.Get(get(x, y, z)).Solid;
        static int Lo(float v) => (int)MathF.Floor(v + Eps);            // first cell a box from v overlaps
        static int Hi(float v) => (int)MathF.Ceiling(v - Eps) - 1;      // last cell a box to v overlaps

        public static bool Blocked(Func<int, int, int, byte> get, float x, float y, float z, float halfW, float height) =>
            Blocked(get, x - halfW, y, z - halfW, x + halfW, y + height, z + halfW);

        public static bool Blocked(Func<int, int, int, byte> get, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            for (int x = Lo(x0); x <= Hi(x1); x++)
                for (int y = Lo(y0); y <= Hi(y1); y++)
                    for (int z = Lo(z0); z <= Hi(z1); z++)
                        if (Solid(get, x, y, z)) return true;
            return false;
        }

        /// <summary>How far the box (feet at y) really moves along axis (0 x, 1 y, 2 z) of the d it wants.</summary>
        public static float Sweep(Func<int, int, int, byte> get, float x, float y, float z, float halfW, float height, int axis, float d)
        {
            float[] lo = { x - halfW, y, z - halfW }, hi = { x + halfW, y + height, z + halfW };
            int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3, step = d > 0 ? 1 : -1;
            // the layers of cells the leading face passes into, nearest first
            int from = d > 0 ? Hi(hi[axis]) + 1 : Lo(lo[axis]) - 1, to = d > 0 ? Hi(hi[axis] + d) : Lo(lo[axis] + d);
            var c = new int[3];
            for (int i = from; (to - i) * step >= 0; i += step)
            {
                c[axis] = i;
                for (c[a1] = Lo(lo[a1]); c[a1] <= Hi(hi[a1]); c[a1]++)
                    for (c[a2] = Lo(lo[a2]); c[a2] <= Hi(hi[a2]); c[a2]++)
                        if (Solid(get, c[0], c[1], c[2])) return d > 0 ? MathF.Max(0, i - hi[axis]) : MathF.Min(0, i + 1 - lo[axis]);
            }
            return d;
        }

        /// <summary>Distance along the ray to the box (0 from inside), or -1 for a miss.</summary>
        public static float RayBox(Box b, float ox, float oy, float oz, float dx, float dy, float dz)
        {
            float near = 0, far = float.MaxValue;
            return Slab(ox, dx, b.MinX, b.MaxX, ref near, ref far) && Slab(oy, dy, b.MinY, b.MaxY, ref near, ref far)
                && Slab(oz, dz, b.MinZ, b.MaxZ, ref near, ref far) ? near : -1;
        }

        static bool Slab(float o, float d, float lo, float hi, ref float near, ref float far)
        {
            if (MathF.Abs(d) < 1e-8f) return o >= lo && o <= hi;
            float t0 = (lo - o) / d, t1 = (hi - o) / d;
            near = MathF.Max(near, MathF.Min(t0, t1)); far = MathF.Min(far, MathF.Max(t0, t1));
            return near <= far;
        }
    }
}

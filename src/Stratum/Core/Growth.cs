using System;

namespace Stratum.Core
{
    /// <summary>What grows by itself: wheat in four stages on farmland (faster when the farmland is wet,
    /// that is within four blocks of water), saplings into trees, sugar cane up to three high.
    /// Tick is one random tick of a growing cell, given about once a second.</summary>
    public sealed class Growth
    {
        readonly Func<int, int, int, byte> _get;
        readonly Action<int, int, int, byte> _set;
        readonly Random _r;

        public Growth(Func<int, int, int, byte> get, Action<int, int, int, byte> set, int seed) { _get = get; _set = set; _r = new Random(seed); }

        /// <summary>The blocks that take random ticks.</summary>
        public static bool Grows(byte id) => id >= Blocks.Farmland && id < Blocks.Wheat + 3 || id >= Blocks.OakSapling && id <= Blocks.SugarCane;

        public void Tick(int x, int y, int z)
        {
            byte b = _get(x, y, z);
            if (b == Blocks.Farmland || b == Blocks.WetFarmland)
            {
                byte want = Wet(x, y, z) ? Blocks.WetFarmland : Blocks.Farmland;
                if (want != b) _set(x, y, z, want);
            }
            else if (b >= Blocks.Wheat && b < Blocks.Wheat + 3)
            {
                byte under = _get(x, y - 1, z);
                // Per tick, wheat grows 1 in 40 on wet farmland and 1 in 100 on dry; on any other
                // block it never grows.
                if ((under == Blocks.WetFarmland && _r.Next(40) == 0) || (under == Blocks.Farmland && _r.Next(100) == 0)) _set(x, y, z, (byte)(b + 1));
            }
            else if (b >= Blocks.OakSapling && b <= Blocks.SpruceSapling) { if (_r.Next(150) == 0) Tree(x, y, z, b); }
            else if (b == Blocks.SugarCane && _r.Next(60) == 0) Cane(x, y, z, 1);
        }

        /// <summary>Bone meal: wheat two stages on, a sapling straight into a tree, sugar cane to its full height,
        /// grass and flowers sprung up round a grass block.</summary>
        public void BoneMeal(int x, int y, int z)
        {
            byte b = _get(x, y, z);
            // Capped at ripe: a stage-2 crop goes to stage 3, not past it.
            if (b >= Blocks.Wheat && b < Blocks.Wheat + 3) _set(x, y, z, (byte)Math.Min(Blocks.Wheat + 3, b + 2));
            else if (b >= Blocks.OakSapling && b <= Blocks.SpruceSapling) Tree(x, y, z, b);
            else if (b == Blocks.SugarCane) Cane(x, y, z, 3);
            else if (b == Blocks.Grass)
                for (int i = 0; i < 12; i++)
                {
                    // Next(-3, 4) gives -3 to 3, a 7 × 7 square around the block.
                    int px = x + _r.Next(-3, 4), pz = z + _r.Next(-3, 4);
                    if (_get(px, y, pz) == Blocks.Grass && _get(px, y + 1, pz) == Blocks.Air)
                        _set(px, y + 1, pz, _r.Next(5) == 0 ? (byte)(Blocks.RedFlower + _r.Next(3)) : Blocks.TallGrass);
                }
        }

        bool Wet(int x, int y, int z)
        {
            for (int dx = -4; dx <= 4; dx++)
                for (int dz = -4; dz <= 4; dz++)
                    if (Blocks.IsWater(_get(x + dx, y, z + dz)) || Blocks.IsWater(_get(x + dx, y + 1, z + dz))) return true;
            return false;
        }

        // Only air, leaves and plants give way to a growing tree.
        void Tree(int x, int y, int z, byte sapling)
        {
            _set(x, y, z, Blocks.Air);
            // The kind is 0, 1 or 2, in sapling id order.
            WorldGen.Tree(sapling - Blocks.OakSapling, x, y, z, (uint)_r.Next(), (px, py, pz, id) =>
            {
                byte was = _get(px, py, pz); var d = Blocks.Get(was);
                // Nothing is placed at or above the world's height.
                if (py < WorldGen.Height && (was == Blocks.Air || d.Sway || d.Shape != Shape.Cube && d.Fluid == FluidKind.None && !d.Solid)) _set(px, py, pz, id);
            });
        }

        // Cane grows from its top while it stands by water, up to three high.
        void Cane(int x, int y, int z, int grow)
        {
            int y0 = y, top = y;
            while (_get(x, y0 - 1, z) == Blocks.SugarCane) y0--;
            while (_get(x, top + 1, z) == Blocks.SugarCane) top++;
            bool water = false;
            // Water is looked for around the block under the lowest cane, not beside the cane that
            // grows.
            for (int i = 0; i < 4; i++) water |= Blocks.IsWater(_get(x + Rails.DX[i], y0 - 1, z + Rails.DZ[i]));
            // top - y0 < 2 stops growth at three blocks, y0 to y0 + 2, and only into air.
            for (; water && grow > 0 && top - y0 < 2 && _get(x, top + 1, z) == Blocks.Air; grow--) _set(x, ++top, z, Blocks.SugarCane);
        }
    }
}

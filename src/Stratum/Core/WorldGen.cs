using System;
using System.Collections.Generic;

namespace Stratum.Core
{
    /// <summary>The world a seed grows: biomes, terrain, caves, ores, trees and villages, column by column.</summary>
    public sealed class WorldGen
    {
        public const int Height = 256, Sea = 62;
        public static readonly string[] BiomeNames = { "Ocean", "Beach", "Plains", "Forest", "Birch Forest", "Swamp", "Desert", "Mountains", "Taiga", "Tundra", "Glacier" };

        public readonly int Seed;
        public readonly Villages Villages;

        public WorldGen(int seed) { Seed = seed; Villages = new Villages(this); }

        /// <summary>Index of a block in a column's array (x and z 0-15 within the column).</summary>
        public static int At(int x, int y, int z) => (x << 4 | z) << 8 | y;

        public Biome BiomeAt(int x, int z) => Biome.Plains;

        /// <summary>Fills a 16x16x256 column (indexed by At) of chunk cx,cz.</summary>
        public void Column(int cx, int cz, byte[] blocks) { }

        /// <summary>A dry spot near the origin to stand on: the feet's block.</summary>
        public (int x, int y, int z) Spawn() => (0, 100, 0);
    }

    /// <summary>Where the villages of a world stand: at most one per region, found by its seed.</summary>
    public sealed class Villages
    {
        readonly WorldGen _gen;
        public Villages(WorldGen gen) { _gen = gen; }

        public (int x, int z)? Near(int x, int z, int radius) => null;
    }
}

/*
 * Grows a block world from one integer seed. Land turns several layers of smoothed hash noise into
 * a ground height and a biome for every x,z. Column builds a 16x16x256 chunk in a fixed order:
 * rock, water and caves, then ore veins, then ground plants, then any nearby village with forced
 * writes, then trees that may only fill air or plant-like cells. Trees and villages whose centres
 * lie in other chunks are redrawn from their own seeds, and each chunk keeps only the cells inside
 * it, so neighbouring chunks join up. Spawn searches outward from the origin by generating whole
 * columns, and Villages calls back into Land to place and draw villages.
 */
using System;
using System.Collections.Generic;

namespace Stratum.Core
{
    /// <summary>The world a seed grows: biomes, terrain, caves, ores, trees and villages, column by column.
    /// Everything is a pure function of the seed and the place, so columns can be made on any thread, in any order.</summary>
    public sealed class WorldGen
    {
        /// <summary>
        /// Size is 16*16*256 = 65536 bytes, the array length Column expects.
        /// </summary>
        public const int Height = 256, Sea = 62, Size = 16 * 16 * Height;
        public static readonly string[] BiomeNames = { "Ocean", "Beach", "Plains", "Forest", "Birch Forest", "Swamp", "Desert", "Mountains", "Taiga", "Tundra", "Glacier" };

        public readonly int Seed;
        public readonly Villages Villages;

        /// <summary>
        /// Villages keeps this generator and calls its Land and Hash, so both see the same seed.
        /// </summary>
        public WorldGen(int seed) { Seed = seed; Villages = new Villages(this); }

        /// <summary>Index of a block in a column's array (x and z 0-15 within the column).</summary>
        public static int At(int x, int y, int z) => (x << 4 | z) << 8 | y;

        // ---- noise: hashed lattice values, smoothly blended
        static uint Mix(uint h) { h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15; h *= 0x846ca68b; return h ^ h >> 16; }
        /// <summary>
        /// Each coordinate is folded in after a full Mix, so nearby inputs give unrelated outputs.
        /// The salt is scaled by 0x9E3779B1 and XORed into the seed, which gives every feature its
        /// own independent stream. uint arithmetic wraps and negative coordinates are reinterpreted
        /// as large uints.
        /// </summary>
        internal uint Hash(int salt, int x, int y, int z) => Mix(Mix(Mix(Mix((uint)Seed ^ (uint)salt * 0x9E3779B1) ^ (uint)x) ^ (uint)y) ^ (uint)z);
        /// <summary>
        /// Scales the 32-bit hash into the range 0 to 1, so a hash of 2^31 gives 0.5.
        /// </summary>
        internal float Rand(int salt, int x, int y, int z) => Hash(salt, x, y, z) / 4294967296f;
        /// <summary>
        /// A signed value from -1 up to just under 1: a hash of 0 gives -1 and a hash of 2^31 gives
        /// 0.
        /// </summary>
        float Val(int salt, int x, int y, int z) => Hash(salt, x, y, z) / 2147483648f - 1f;
        /// <summary>
        /// Smoothstep, with zero slope at 0 and 1 so neighbouring lattice cells meet without
        /// creases. For example, t=0.25 gives 0.15625.
        /// </summary>
        static float S(float t) => t * t * (3 - 2 * t);
        static float L(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// 2D value noise: bilinear blend of the four lattice values around x,z, with the lattice y
        /// fixed at 0.
        /// </summary>
        float Noise(int salt, float x, float z)
        {
            // MathF.Floor rather than a cast, so negatives fall into the lower cell. For x=-0.5
            // this gives x0=-1 and a fraction of 0.5, while a cast would give x0=0 and a fraction
            // of -0.5.
            int x0 = (int)MathF.Floor(x), z0 = (int)MathF.Floor(z);
            float fx = S(x - x0), fz = S(z - z0);
            return L(L(Val(salt, x0, 0, z0), Val(salt, x0 + 1, 0, z0), fx), L(Val(salt, x0, 0, z0 + 1), Val(salt, x0 + 1, 0, z0 + 1), fx), fz);
        }

        /// <summary>
        /// The trilinear version of the same idea, used for caves and rock kinds.
        /// </summary>
        float Noise(int salt, float x, float y, float z)
        {
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), z0 = (int)MathF.Floor(z);
            float fx = S(x - x0), fy = S(y - y0), fz = S(z - z0);
            float Row(int y1, int z1) => L(Val(salt, x0, y1, z1), Val(salt, x0 + 1, y1, z1), fx);
            return L(L(Row(y0, z0), Row(y0 + 1, z0), fy), L(Row(y0, z0 + 1), Row(y0 + 1, z0 + 1), fy), fz);
        }

        /// <summary>
        /// Sums octaves, each at 2.03 times the frequency and half the amplitude of the one before.
        /// Offsetting the salt by 101 per octave keeps octaves from repeating each other. Dividing
        /// by the total weight (1.75 for three octaves) keeps the result within -1..1.
        /// </summary>
        float Fbm(int salt, float x, float z, int octaves)
        {
            float sum = 0, amp = 1, norm = 0;
            for (int o = 0; o < octaves; o++, x *= 2.03f, z *= 2.03f, amp *= 0.5f) { sum += Noise(salt + o * 101, x, z) * amp; norm += amp; }
            return sum / norm;
        }

        // ---- the land: one height and one biome per column
        public (int h, Biome b) Land(int x, int z)
        {
            // Continents vary over about 700 blocks, and the +0.12 tilts the world toward land.
            // Hills vary over about 90 blocks.
            float cont = Fbm(1, x / 700f, z / 700f, 3) + 0.12f, hills = Fbm(2, x / 90f, z / 90f, 3);
            // Mountains only rise where that noise passes 0.2.
            float mnt = MathF.Max(0, Fbm(3, x / 320f, z / 320f, 3) - 0.2f);
            float t = Fbm(4, x / 900f, z / 900f, 2), wet = Fbm(5, x / 600f, z / 600f, 2);
            // Example: cont=0.5, hills=0.5 and mnt=0.3 give 64 + 20 + 5.6 + 27 = 116.6. Hills grow
            // with how far inland the point is, and mnt enters squared so peaks rise steeply.
            float h = Sea + 2 + cont * 40 + hills * 8 * (0.4f + MathF.Max(0, cont) * 2) + mnt * mnt * 300;
            // The first match wins. Ocean goes by height alone; the cold bands beat Mountains, so
            // t=-0.3 with high mnt gives Tundra. Desert is tested before Beach, so low hot dry
            // land stays desert.
            Biome b = h < Sea - 1 ? Biome.Ocean
                : t < -0.36f ? Biome.Glacier : t < -0.27f ? Biome.Tundra
                : mnt > 0.25f ? Biome.Mountains : t < -0.16f ? Biome.Taiga
                : t > 0.2f && wet < 0.0f ? Biome.Desert
                : h < Sea + 3 ? Biome.Beach
                : wet > 0.2f && h < Sea + 12 ? Biome.Swamp
                : wet > 0.0f ? (Fbm(6, x / 200f, z / 200f, 2) > 0.1f ? Biome.BirchForest : Biome.Forest) : Biome.Plains;
            // The biome was chosen on the unflattened height. For example, h=72 becomes 64.5 and
            // is then truncated to 64.
            if (b == Biome.Swamp) h = Sea + (h - Sea) * 0.25f;   // swamps lie flat, in and out of the water
            // Capped at Height-40 = 216, which leaves room above for trees and houses.
            return ((int)MathF.Min(h, Height - 40), b);
        }

        public Biome BiomeAt(int x, int z) => Land(x, z).b;

        /// <summary>
        /// Decides sea ice and where icelore veins may start.
        /// </summary>
        internal static bool Cold(Biome b) => b == Biome.Glacier || b == Biome.Tundra || b == Biome.Taiga;

        // ---- one column
        // id, veins per column, lowest and highest y, blocks per vein; in the crimson layer for the last two
        static readonly (byte id, int n, int y0, int y1, int size)[] Ores =
        {
            (Blocks.CoalOre, 14, 5, 128, 9), (Blocks.CopperOre, 9, 5, 96, 7), (Blocks.IronOre, 8, 5, 64, 6), (Blocks.GoldOre, 2, 5, 32, 6),
            (Blocks.DiamondOre, 1, 18, 30, 5), (Blocks.MaxiteOre, 4, 18, 36, 6), (Blocks.IceloreOre, 2, 18, 48, 5),
            (Blocks.EmberOre, 6, 1, 24, 5), (Blocks.Sunstone, 3, 1, 24, 5),
        };
        const int Crimson = 18;   // the crimson layer lies below about this height

        /// <summary>Fills a 16x16x256 column (indexed by At) of chunk cx,cz.</summary>
        public void Column(int cx, int cz, byte[] blocks)
        {
            // Cells the loops below never write (everything above max(h, Sea)) must start at zero,
            // and Spawn passes the same buffer again and again.
            Array.Clear(blocks);
            int ox = cx << 4, oz = cz << 4, top = 0;
            var land = new (int h, Biome b)[256];
            // land is indexed x<<4|z, the same order as At uses for its upper bits. top limits how
            // far up the cave grid must reach.
            for (int i = 0; i < 256; i++) { land[i] = Land(ox + (i >> 4), oz + (i & 15)); top = Math.Max(top, land[i].h); }

            // caves and rock kinds vary slowly: sampled every 4 blocks and blended between
            int ny = top / 4 + 3;
            // A coarse grid at every 4th block, holding three channels: two for cave tunnels and
            // one for rock kind and crimson pockets. Five samples per side cover both edges, 0 and
            // 16.
            var g = new float[5, ny, 5, 3];
            for (int x = 0; x < 5; x++) for (int y = 0; y < ny; y++) for (int z = 0; z < 5; z++)
            {
                // Horizontal scale 24 and vertical scale 16. Channel 2 runs at lower frequency, so
                // its bands are larger and flatter.
                float wx = (ox + x * 4) / 24f, wy = y * 4 / 16f, wz = (oz + z * 4) / 24f;
                g[x, y, z, 0] = Noise(10, wx, wy, wz); g[x, y, z, 1] = Noise(11, wx, wy, wz); g[x, y, z, 2] = Noise(12, wx * 0.8f, wy * 0.6f, wz * 0.8f);
            }
            // The cave grid is blended across x and z once per column here, and G then blends it
            // along y.
            var gy = new float[ny, 3];     // one column of it, blended across x and z
            // Example: y=10 reads layers 2 and 3 with weight 0.5. Since y never passes top,
            // (y>>2)+1 stays below ny.
            float G(int y, int c) => L(gy[y >> 2, c], gy[(y >> 2) + 1, c], (y & 3) / 4f);

            for (int x = 0; x < 16; x++) for (int z = 0; z < 16; z++)
            {
                var (h, b) = land[x << 4 | z];
                int wx = ox + x, wz = oz + z, col = At(x, 0, z);
                // x>>2 picks the grid cell, and x&3 gives the position inside it in quarters.
                float fx = (x & 3) / 4f, fz = (z & 3) / 4f;
                for (int j = 0; j < ny; j++) for (int c = 0; c < 3; c++)
                    gy[j, c] = L(L(g[x >> 2, j, z >> 2, c], g[(x >> 2) + 1, j, z >> 2, c], fx), L(g[x >> 2, j, (z >> 2) + 1, c], g[(x >> 2) + 1, j, (z >> 2) + 1, c], fx), fz);
                // The crimson floor varies about 3 blocks either side of 18, because the noise
                // times 4 is truncated toward zero.
                int floor = Crimson + (int)(Noise(13, wx / 24f, wz / 24f) * 4);
                // depth is how many blocks of filler lie under the surface block, 3 or 4 before
                // biome additions.
                byte topB, fill; int depth = 3 + (int)(Rand(14, wx, 0, wz) * 2);
                float r = Rand(15, wx, 1, wz);
                // Seabed: about 15% clay, 20% gravel and 65% sand.
                if (h < Sea) { topB = fill = r < 0.15f ? Blocks.Clay : r < 0.35f ? Blocks.Gravel : Blocks.Sand; }
                else switch (b)
                {
                    case Biome.Beach: case Biome.Desert: topB = fill = Blocks.Sand; depth += 2; break;
                    case Biome.Swamp: topB = r < 0.3f ? Blocks.Mud : Blocks.Grass; fill = Blocks.Mud; break;
                    case Biome.Tundra: topB = Blocks.SnowyGrass; fill = Blocks.Dirt; break;
                    case Biome.Glacier: topB = Blocks.Snow; fill = Blocks.Ice; depth += 3; break;
                    case Biome.Mountains: topB = h > 150 ? Blocks.Snow : h > 110 ? (r < 0.2f ? Blocks.Gravel : Blocks.Stone) : Blocks.Grass; fill = h > 110 ? Blocks.Stone : Blocks.Dirt; break;
                    default: topB = Blocks.Grass; fill = Blocks.Dirt; break;
                }
                // Low columns keep their top six blocks (h-5 to h) uncarved. For example, h=60
                // keeps y 55 to 60 solid.
                bool sealedTop = h < Sea + 2;     // no caves opening under water
                // The loop runs to sea level even when the ground is lower, so water fills the
                // gap.
                for (int y = 0; y <= Math.Max(h, Sea); y++)
                {
                    // Checked in order: water or ice above ground, then bedrock (always at y=0,
                    // and at y=1, 2, 3 with chance 75%, 50%, 25%), then crimson stone or ash, then
                    // the surface, then filler, then rock kinds.
                    byte id;
                    if (y > h) id = y == Sea && Cold(b) ? Blocks.Ice : Blocks.Water;
                    else if (y == 0 || y < 4 && Rand(16, wx, y, wz) < (4 - y) / 4f) id = Blocks.Bedrock;
                    else if (y < floor) id = G(y, 2) > 0.3f ? Blocks.Ash : Blocks.CrimsonStone;
                    else if (y == h) id = topB;
                    else if (y > h - depth) id = fill;
                    else
                    {
                        float k = G(y, 2);
                        // Basalt only below y 34. Deserts get a limestone band six blocks deep
                        // under their sand.
                        id = y < 34 && k < -0.1f ? Blocks.Basalt : k > 0.3f ? Blocks.Granite : k < -0.3f ? Blocks.Limestone
                            : b == Biome.Desert && y > h - depth - 6 ? Blocks.Limestone : Blocks.Stone;
                    }
                    // Bedrock, water and the sealed top are never carved.
                    if (id != Blocks.Bedrock && y <= h && !(sealedTop && y > h - 6))
                    {
                        float a = G(y, 0), c = G(y, 1);
                        // A tunnel lies where both channels are near zero together. The threshold
                        // radius is about 0.077, widening to about 0.095 below y 40.
                        bool cave = a * a + c * c < 0.006f + (y < 40 ? 0.003f : 0);
                        // The crimson layer also opens pockets where channel 2 drops below -0.2.
                        // Any opening at y 7 or lower fills with lava.
                        if (cave || y < floor && G(y, 2) < -0.2f) id = y <= 7 ? Blocks.Lava : Blocks.Air;
                    }
                    blocks[col + y] = id;
                }
            }

            // Seeded from the chunk's hash, so each chunk draws the same veins every time.
            var rnd = new Random((int)Hash(20, cx, 0, cz));
            foreach (var (id, n, y0, y1, size) in Ores)
            {
                bool deep = id == Blocks.EmberOre || id == Blocks.Sunstone;
                for (int v = 0; v < n; v++)
                {
                    // Random.Next excludes its upper bound, so a vein starts below y1.
                    int x = rnd.Next(16), y = rnd.Next(y0, y1), z = rnd.Next(16);
                    // Icelore veins only start in columns with a cold biome.
                    if (id == Blocks.IceloreOre && !Cold(land[x << 4 | z].b)) continue;
                    // Each vein is a random walk of size steps. Steps outside this chunk, or at
                    // y=0, write nothing, but the walk goes on.
                    for (int s = 0; s < size; s++)
                    {
                        if (x >= 0 && x < 16 && z >= 0 && z < 16 && y > 0)
                        {
                            byte was = blocks[At(x, y, z)];
                            // Deep ores replace only crimson stone. Others replace block ids from
                            // Stone through Limestone.
                            if (deep ? was == Blocks.CrimsonStone : was >= Blocks.Stone && was <= Blocks.Limestone) blocks[At(x, y, z)] = id;
                        }
                        switch (rnd.Next(6)) { case 0: x++; break; case 1: x--; break; case 2: y++; break; case 3: y--; break; case 4: z++; break; default: z--; break; }
                    }
                }
            }

            // trees and plants take only air, leaves and plants; houses take whatever stands there
            void Put(int wx, int y, int wz, byte id) => Write(wx, y, wz, id, false);
            // Takes world coordinates and writes only cells inside this chunk, with y from 1 to
            // 255. Without force it replaces only air, swaying blocks, or shaped blocks that are
            // not fluid, so water and full cubes survive.
            void Write(int wx, int y, int wz, byte id, bool force)
            {
                int x = wx - ox, z = wz - oz;
                if (x < 0 || x > 15 || z < 0 || z > 15 || y < 1 || y >= Height) return;
                var d = Blocks.Get(blocks[At(x, y, z)]);
                if (force || blocks[At(x, y, z)] == Blocks.Air || d.Sway || d.Shape != Shape.Cube && d.Fluid == FluidKind.None) blocks[At(x, y, z)] = id;
            }

            // plants on the ground, cacti and cane
            for (int x = 0; x < 16; x++) for (int z = 0; z < 16; z++)
            {
                var (h, b) = land[x << 4 | z];
                int wx = ox + x, wz = oz + z;
                byte ground = blocks[At(x, h, z)], over = blocks[At(x, h + 1, z)];
                // Only dry columns whose top has air above it get plants.
                if (over != Blocks.Air || h < Sea) continue;
                float r = Rand(21, wx, h, wz);
                if (ground == Blocks.Grass || ground == Blocks.Mud)
                {
                    // Example for plains: r below 0.028 gives a fern, below 0.14 tall grass, and
                    // below 0.155 one of three flower ids counting up from RedFlower.
                    float grass = b == Biome.Plains ? 0.14f : b == Biome.Swamp ? 0.1f : b == Biome.Mountains ? 0.03f : 0.07f;
                    if (r < grass) Put(wx, h + 1, wz, b == Biome.Taiga || r < grass * 0.2f ? Blocks.Fern : Blocks.TallGrass);
                    else if (r < grass + 0.015f && b != Biome.Taiga) Put(wx, h + 1, wz, (byte)(Blocks.RedFlower + (int)(Rand(22, wx, 0, wz) * 3)));
                }
                if (ground == Blocks.Sand && b == Biome.Desert)
                {
                    // 0.6% dead bushes. Cacti of 1 to 3 blocks take the next 0.4%, but not in the
                    // first or last row of the chunk.
                    if (r < 0.006f) Put(wx, h + 1, wz, Blocks.DeadBush);
                    else if (r < 0.01f && x % 15 != 0 && z % 15 != 0) for (int k = 0; k <= (int)(Rand(23, wx, 0, wz) * 3); k++) Put(wx, h + 1 + k, wz, Blocks.Cactus);
                }
                // Sugar cane, 1 to 3 blocks tall, grows on sea-level ground beside a column below
                // sea level, in 7% of such spots.
                if (h == Sea && r > 0.93f && ground != Blocks.Snow && (Land(wx + 1, wz).h < Sea || Land(wx - 1, wz).h < Sea || Land(wx, wz + 1).h < Sea || Land(wx, wz - 1).h < Sea))
                    for (int k = 0; k <= (int)(Rand(24, wx, 0, wz) * 3); k++) Put(wx, h + 1 + k, wz, Blocks.SugarCane);
            }

            // villages and trees reach across columns: each column draws its own part of them, and knows every village
            // within 40 of a tree it draws part of, as the tree's own column does
            var villages = new List<(int x, int z)>();
            // Villages sit one per 256-block region. Example: for ox=0, rx runs from -80>>8 = -1
            // to 96>>8 = 0. A centre is kept within 52 of the chunk centre, since a tree drawn
            // here can be 11 from that centre and trees avoid villages within 40.
            for (int rx = (ox - 80) >> 8; rx <= (ox + 96) >> 8; rx++)
                for (int rz = (oz - 80) >> 8; rz <= (oz + 96) >> 8; rz++)
                    if (Villages.In(rx, rz) is { } v && Math.Abs(v.x - ox - 8) < 52 && Math.Abs(v.z - oz - 8) < 52) villages.Add(v);
            // Villages are drawn with force, before trees, so houses overwrite terrain and plants.
            foreach (var v in villages) Villages.Draw(v.x, v.z, (x, y, z, id) => Write(x, y, z, id, true));

            // One candidate tree per 6x6 cell, placed randomly inside its cell. The loops cover
            // every cell whose tree could land within 3 blocks of this chunk, far enough for a
            // canopy of radius 2.
            for (int gx = (ox - 3) / 6 - 1; gx <= (ox + 19) / 6; gx++)
                for (int gz = (oz - 3) / 6 - 1; gz <= (oz + 19) / 6; gz++)
                {
                    int tx = gx * 6 + (int)(Rand(25, gx, 0, gz) * 6), tz = gz * 6 + (int)(Rand(26, gx, 0, gz) * 6);
                    if (tx < ox - 3 || tx > ox + 18 || tz < oz - 3 || tz > oz + 18) continue;
                    var (h, b) = Land(tx, tz);
                    float dense = b switch { Biome.Forest => 0.8f, Biome.BirchForest => 0.8f, Biome.Taiga => 0.75f, Biome.Swamp => 0.3f, Biome.Tundra => 0.06f, Biome.Plains => 0.05f, Biome.Mountains => h < 120 ? 0.2f : 0, _ => 0 };
                    // No trees on the shore or below it, in failed density rolls, or within 40 of
                    // a village centre.
                    if (h <= Sea || Rand(27, gx, 0, gz) >= dense || villages.Exists(v => Math.Abs(v.x - tx) < 40 && Math.Abs(v.z - tz) < 40)) continue;
                    int kind = b == Biome.Taiga || b == Biome.Tundra || b == Biome.Mountains ? 2 : b == Biome.BirchForest || b == Biome.Forest && Rand(28, gx, 0, gz) < 0.2f ? 1 : 0;
                    int bx = tx - ox, bz = tz - oz;
                    // If the base is in this chunk, the ground block must still be solid after
                    // carving. If not, Cave recomputes whether the neighbour's carving opened it.
                    // Below Sea+2 the neighbour sealed its top, so that case is not checked.
                    if (bx >= 0 && bx < 16 && bz >= 0 && bz < 16 ? !Blocks.Get(blocks[At(bx, h, bz)]).Solid : h >= Sea + 2 && Cave(tx, h, tz)) continue;
                    // Seeded by position, so every chunk the tree spans draws the same tree. Put
                    // keeps it out of solid ground.
                    Tree(kind, tx, h + 1, tz, Hash(29, tx, h, tz), Put);
                }
        }

        /// <summary>Whether the caves open x,y,z, from the same samples and blending as Column carves them with.</summary>
        bool Cave(int x, int y, int z)
        {
            // x&~3 is the grid point Column samples at, because ox is a multiple of 16. This must
            // follow Column's scales and salts exactly.
            float S(int c, int j, int dx, int dz) => Noise(10 + c, ((x & ~3) + dx) / 24f, j * 4 / 16f, ((z & ~3) + dz) / 24f);
            float Gy(int c, int j) => L(L(S(c, j, 0, 0), S(c, j, 4, 0), (x & 3) / 4f), L(S(c, j, 0, 4), S(c, j, 4, 4), (x & 3) / 4f), (z & 3) / 4f);
            float G(int c) => L(Gy(c, y >> 2), Gy(c, (y >> 2) + 1), (y & 3) / 4f);
            float a = G(0), b = G(1);
            // Same threshold as Column's cave test.
            return a * a + b * b < 0.006f + (y < 40 ? 0.003f : 0);
        }

        /// <summary>Draws a tree (0 oak, 1 birch, 2 spruce) standing at x,y,z; put decides what may be replaced.</summary>
        public static void Tree(int kind, int x, int y, int z, uint r, Action<int, int, int, byte> put)
        {
            // The leaves id is the log's id plus one.
            byte log = kind == 0 ? Blocks.OakLog : kind == 1 ? Blocks.BirchLog : Blocks.SpruceLog, leaves = (byte)(log + 1);
            // Trunk height: oak 4-6, birch 5-7, spruce 6-8.
            int h = (kind == 2 ? 6 : kind == 1 ? 5 : 4) + (int)(r % 3);
            for (int dy = kind == 2 ? 2 : h - 3; dy <= h + 1; dy++)
            {
                // Broadleaf: radius 2 below the top, 1 at h and h+1. Spruce with h=6: dy 7 is a
                // single leaf, dy 5-6 have radius 1, then 2, 1, 2 going down to dy 2.
                int rad = kind != 2 ? (dy >= h ? 1 : 2) : dy > h ? 0 : dy >= h - 1 || (h - dy & 1) == 1 ? 1 : 2;
                for (int dx = -rad; dx <= rad; dx++)
                    for (int dz = -rad; dz <= rad; dz++)
                    {
                        bool corner = Math.Abs(dx) == rad && Math.Abs(dz) == rad && rad > 0;
                        // Spruce and top layers always drop their corners. Other corners are kept
                        // or dropped by a bit of r.
                        if (corner && (kind == 2 || dy == h + 1 || (r >> ((dx + dz + dy) & 15) & 1) == 0)) continue;
                        put(x + dx, y + dy, z + dz, leaves);
                    }
            }
            // The trunk goes last, so if put lets logs replace leaves, it runs up through the
            // lower leaf layers.
            for (int dy = 0; dy < h; dy++) put(x, y + dy, z, log);
        }

        /// <summary>A dry spot to stand on near the origin: the block the feet are in.</summary>
        public (int x, int y, int z) Spawn()
        {
            var col = new byte[Size];
            // Rings every 24 blocks out to 4096, eight directions 45 degrees apart. At r=0 all
            // eight are the origin.
            for (int r = 0; r < 4096; r += 24)
                for (int a = 0; a < 8; a++)
                {
                    int x = (int)(r * MathF.Cos(a * MathF.PI / 4)), z = (int)(r * MathF.Sin(a * MathF.PI / 4));
                    var (h, b) = Land(x, z);
                    // Land is far cheaper than Column, so poor columns are rejected first.
                    if (h <= Sea || b == Biome.Mountains || b == Biome.Ocean) continue;
                    // x>>4 and x&15 give the chunk and local cell for negative x as well.
                    Column(x >> 4, z >> 4, col);
                    int y = Height - 2;
                    while (y > 0 && col[At(x & 15, y, z & 15)] == Blocks.Air) y--;
                    var d = Blocks.Get(col[At(x & 15, y, z & 15)]);
                    // Needs a solid full cube that is not a plant, with air above for the feet.
                    if (d.Solid && d.Shape == Shape.Cube && d.Sound != Sound.Plant && col[At(x & 15, y + 1, z & 15)] == Blocks.Air) return (x, y + 1, z);
                }
            // If no ring qualifies, falls back to the origin, one above its noise height.
            return (0, Land(0, 0).h + 1, 0);
        }
    }

    /// <summary>Where the villages of a world stand: at most one in each 256-block region, found from the seed.</summary>
    public sealed class Villages
    {
        readonly WorldGen _gen;
        public Villages(WorldGen gen) { _gen = gen; }

        /// <summary>The village of region rx,rz, if it has one.</summary>
        public (int x, int z)? In(int rx, int rz)
        {
            // About 60% of regions get a candidate.
            if (_gen.Rand(40, rx, 0, rz) > 0.6f) return null;
            // Centres fall 48 to 207 blocks into the region, at least 48 from its edges.
            int x = (rx << 8) + 48 + (int)(_gen.Rand(41, rx, 0, rz) * 160), z = (rz << 8) + 48 + (int)(_gen.Rand(42, rx, 0, rz) * 160);
            var (h, b) = _gen.Land(x, z);
            // Only kept on dry land in plains, desert, forest or taiga.
            return h > WorldGen.Sea + 1 && (b == Biome.Plains || b == Biome.Desert || b == Biome.Forest || b == Biome.Taiga) ? (x, z) : null;
        }

        /// <summary>The nearest village centre within radius of x,z, or null.</summary>
        public (int x, int z)? Near(int x, int z, int radius)
        {
            (int x, int z)? best = null; long bd = (long)radius * radius;
            // Squared distances are in long so large radii don't overflow.
            for (int rx = (x - radius) >> 8; rx <= (x + radius) >> 8; rx++)
                for (int rz = (z - radius) >> 8; rz <= (z + radius) >> 8; rz++)
                    if (In(rx, rz) is { } v && (long)(v.x - x) * (v.x - x) + (long)(v.z - z) * (v.z - z) is var d && d <= bd) { bd = d; best = v; }
            return best;
        }

        /// <summary>A village's houses round a wheat field with water in its middle.</summary>
        internal void Draw(int vx, int vz, Action<int, int, int, byte> put)
        {
            // Uses Land's height directly, so caves and trees don't move the village.
            int ground(int x, int z) => _gen.Land(x, z).h;   // the land as the noise has it, before caves
            var (_, biome) = _gen.Land(vx, vz);
            byte wall = (byte)(biome == Biome.Desert ? Blocks.Bricks + 1 : biome == Biome.Taiga ? Blocks.OakPlanks + 2 : Blocks.OakPlanks);
            int fy = ground(vx, vz);
            // A 7x7 field: a log rim, water in the centre and farmland elsewhere. Five blocks
            // above it are cleared, then wheat with a growth offset of 0-3 is put on each inner
            // cell except the centre.
            for (int dx = -3; dx <= 3; dx++)
                for (int dz = -3; dz <= 3; dz++)
                {
                    bool rim = Math.Abs(dx) == 3 || Math.Abs(dz) == 3;
                    put(vx + dx, fy, vz + dz, rim ? Blocks.OakLog : dx == 0 && dz == 0 ? Blocks.Water : Blocks.WetFarmland);
                    for (int y = fy + 1; y < fy + 6; y++) put(vx + dx, y, vz + dz, Blocks.Air);
                    if (!rim && (dx != 0 || dz != 0)) put(vx + dx, fy + 1, vz + dz, (byte)(Blocks.Wheat + _gen.Hash(43, vx + dx, 0, vz + dz) % 4));
                }
            // 3 to 5 houses.
            int n = 3 + (int)(_gen.Hash(44, vx, 0, vz) % 3);
            for (int i = 0; i < n; i++)
            {
                // Evenly spaced angles, each jittered by up to half a step. Example: n=4, i=1 and
                // a random value of 0.5 give 1.25 quarter turns, about 112 degrees.
                float a = (i + _gen.Rand(45, vx, i, vz) * 0.5f) * MathF.PI * 2 / n;
                int hx = vx + (int)(MathF.Cos(a) * 13), hz = vz + (int)(MathF.Sin(a) * 13), hy = ground(hx, hz);
                // the door looks toward the field: the side of the house nearest it, numbered as Rails numbers sides
                int side = Math.Abs(vx - hx) > Math.Abs(vz - hz) ? (vx > hx ? 1 : 3) : (vz > hz ? 0 : 2);
                // Each house is 5x5. For a house west of the centre (vx>hx), the door side is 1
                // (+x).
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        int x = hx + dx, z = hz + dz;
                        bool edge = Math.Abs(dx) == 2 || Math.Abs(dz) == 2, corner = Math.Abs(dx) == 2 && Math.Abs(dz) == 2;
                        // A cobble foundation four deep, from hy-3 to hy.
                        for (int y = hy - 3; y <= hy; y++) put(x, y, z, Blocks.Cobble);
                        // Walls from hy+1 to hy+3, with log corners and glass at hy+2 in each
                        // wall's middle. The roof is at hy+4, with air up to hy+8.
                        for (int y = hy + 1; y <= hy + 8; y++)
                            put(x, y, z, y == hy + 4 ? wall : y > hy + 4 || !edge ? Blocks.Air
                                : corner ? Blocks.OakLog : y == hy + 2 && (dx == 0 || dz == 0) ? Blocks.Glass : wall);
                    }
                // The door cell sits on the wall, two blocks from the centre on the chosen side.
                int ddx = 2 * Rails.DX[side], ddz = 2 * Rails.DZ[side];
                // a door's front looks toward -z turned by its facing; this one looks out of the house
                int facing = (side + 2) & 3;
                put(hx + ddx, hy + 1, hz + ddz, (byte)(Blocks.Door + facing));
                put(hx + ddx, hy + 2, hz + ddz, (byte)(Blocks.DoorTop + facing));
                // One block in from the centre away from the door, and one to the side. Example:
                // for side 1, with the door at hx+2, the torch goes at hx-1, hz+1.
                put(hx - ddx / 2 + (ddz != 0 ? 1 : 0), hy + 1, hz - ddz / 2 + (ddx != 0 ? 1 : 0), Blocks.Torch);
            }
        }
    }
}

/*
 * Paints each block surface into an albedo layer and a normal layer of two GPU texture arrays,
 * computing every pixel from code instead of loading image files. Build walks the layer indices in
 * order, gives each one a fresh Paint seeded from its index, and lets Draw pick a painting routine
 * for that Tex value. Draw also returns the height scale used to turn the painted heights into
 * normals. The painting routines share Paint's colour array C and height array H and often run in
 * sequence on the same layer, so later steps overwrite or blend over earlier ones. After the loop
 * Build keeps each layer's colours and a mean opaque colour for CPU-side lookups, then uploads
 * both arrays.
 */
using Stratum.Core;
using UnityEngine;
using Tex = Stratum.Core.Tex;

namespace Stratum.Game
{
    /// <summary>
    /// Every block face drawn in code at startup, nothing kept on disk.
    /// </summary>
    public static class BlockTextures
    {
        /// <summary>
        /// Number of texture array slices; Build casts each index 0..114 to Tex, so every Tex value
        /// that needs art must fall below this bound, and any index without a case in Draw gets the
        /// default magenta rock.
        /// </summary>
        const int Layers = 115;

        /// <summary>
        /// Colour layers, created with the sRGB flag (linear = false); stays null until Build runs,
        /// and Build uses that null as its only-once guard.
        /// </summary>
        public static Texture2DArray Albedo;
        /// <summary>
        /// Normal layers, created with linear = true so the encoded vectors are not gamma-corrected
        /// on sampling.
        /// </summary>
        public static Texture2DArray Normal;
        /// <summary>
        /// Per-layer mean colour of the pixels with alpha above 0.5, filled by Build; stays all
        /// default colours until Build has run.
        /// </summary>
        public static Color[] Average = new Color[Layers];

        /// <summary>
        /// Holds each layer's Paint colour array after drawing, so pixel colours stay readable on
        /// the CPU after Apply releases the textures' CPU data.
        /// </summary>
        static Color[][] _pixels = new Color[Layers][];

        /// <summary>CPU copy of a layer, taken while the painter still has it in hand.</summary>
        public static Color[] Pixels(Tex t) => _pixels[(int)t];

        /// <summary>
        /// Must run before Albedo, Normal, Average or Pixels are read; calling it again is a no-op
        /// because of the null check below.
        /// </summary>
        public static void Build()
        {
            if (Albedo != null) return;
            int n = Layers;
            // The mipChain argument is true so Apply can build mip levels, which trilinear
            // filtering and anisotropy sample from.
            Albedo = new Texture2DArray(Paint.N, Paint.N, n, TextureFormat.RGBA32, true, false)
            {
                filterMode = FilterMode.Trilinear, anisoLevel = 8, wrapMode = TextureWrapMode.Repeat,
                name = "BlockAlbedo",
            };
            Normal = new Texture2DArray(Paint.N, Paint.N, n, TextureFormat.RGBA32, true, true)
            {
                filterMode = FilterMode.Trilinear, anisoLevel = 8, wrapMode = TextureWrapMode.Repeat,
                name = "BlockNormal",
            };

            for (int i = 0; i < n; i++)
            {
                // Seeds are spaced 31 apart per layer (layer 2 gets 1062), so each layer's noise
                // is fixed from run to run yet differs from its neighbours.
                var p = new Paint(1000 + i * 31);
                // Draw paints into p and returns the height scale; it must run before the pixels
                // and normals are read from p.
                float scale = Draw((Tex)i, p);
                Albedo.SetPixels(p.C, i);
                // Normals turns the height array H into normal colours, with the scale from Draw
                // setting how strong the relief looks.
                Normal.SetPixels(p.Normals(scale), i);
                _pixels[i] = p.C;

                // Pixels with alpha at or below 0.5 count as cut-out or masked and are left out;
                // for a Trapdoor, for example, the four holes do not pull the mean toward black.
                Color sum = Color.clear;
                int cnt = 0;
                foreach (var c in p.C) if (c.a > 0.5f) { sum += c; cnt++; }
                // A layer with no pixel above half alpha gets grey instead of dividing by zero.
                Average[i] = cnt > 0 ? sum / cnt : Color.gray;
            }
            // Both arguments true: mipmaps are rebuilt from the uploaded level 0 and the CPU copy
            // is released, which is why Pixels serves colours from _pixels instead.
            Albedo.Apply(true, true);
            Normal.Apply(true, true);
        }

        /// <summary>
        /// Splits a packed 0xRRGGBB integer into three 0..1 channels with alpha 1; for example
        /// 0x85868A gives r = 133/255 ≈ 0.52.
        /// </summary>
        static Color Hex(int rgb) => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

        /// <summary>Returns the normal-map height scale for this block surface.</summary>
        static float Draw(Tex t, Paint p)
        {
            // Each case paints the layer through one or more surface routines and returns its
            // normal height scale; order matters where a case calls two routines, since the second
            // one draws over the first.
            switch (t)
            {
                // natural stone family ---------------------------------------------------
                case Tex.Stone: Rock(p, Hex(0x85868A), Hex(0x6C6D72), 0.18f, true); return 2.5f;
                // Seven wavy strata bands in two dark blue-grey tones.
                case Tex.Granite: Layered(p, Hex(0x50555F), Hex(0x3B3F48), 7); return 3f;
                // Large Voronoi-like cells, each with its own brightness, give the basalt a
                // faceted, columnar look.
                case Tex.Basalt: Columns(p, Hex(0x34343A), Hex(0x24242A)); return 3f;
                case Tex.Limestone: Rock(p, Hex(0x9FA4B0), Hex(0x8C909C), 0.45f, false); return 4f;

                // Dirt is also the base of GrassSide and SnowSide, which paint a fringe over its
                // top rows.
                case Tex.Dirt: Dirt(p); return 2.5f;
                case Tex.GrassTop: GrassTop(p); return 2f;
                // With tintMask true, Fringe sets alpha to 0 below the fringe, so alpha marks only
                // the grass-coloured part of this face.
                case Tex.GrassSide: Dirt(p); Fringe(p, new Color(0.86f, 0.92f, 0.80f), true); return 2.5f;
                case Tex.Sand: Sand(p, Hex(0xDACB9A), Hex(0xC2AE7C)); return 1.5f;
                case Tex.Gravel: Pebbles(p, 7, Hex(0x8A8580), Hex(0x5A5550), Hex(0x3A3633)); return 4f;
                case Tex.Clay: Layered(p, Hex(0xD8C48E), Hex(0xBFA671), 5); return 2f;
                // Sand gives the base colour; Cracks then darkens thin lines in some cells and
                // lowers their height.
                case Tex.Mud: Sand(p, Hex(0xDAC795), Hex(0xCBB683)); Cracks(p, 6, 0.6f, Hex(0xB09868)); return 1.5f;
                case Tex.Snow: Snow(p); return 1f;
                // Unlike GrassSide, tintMask is false here, so the dirt below the snow keeps full
                // alpha.
                case Tex.SnowSide: Dirt(p); Fringe(p, Hex(0xF2F6FB), false); return 2f;
                case Tex.Ice: Ice(p); return 1f;
                case Tex.Water: Water(p); return 1f;

                case Tex.Obsidian: Rock(p, Hex(0x4A4A4E), Hex(0x1C1C20), 0.08f, false); return 1f;
                case Tex.OakLog: Bark(p, Hex(0x6A5034), Hex(0x3E2D1C), 7); return 4f;
                case Tex.OakTop: Rings(p, Hex(0xB08A58), Hex(0x8A6A40), Hex(0x5A4128)); return 2f;
                // Foliage alpha is cut out wherever a second noise drops below 0.30, leaving
                // see-through holes.
                case Tex.OakLeaves: Leaves(p, new Color(0.8f, 0.92f, 0.74f), 0.30f, 5); return 3f;
                case Tex.BirchLog: Birch(p); return 2f;
                case Tex.BirchTop: Rings(p, Hex(0xD8C49A), Hex(0xC0AA7C), Hex(0xE8E4DA)); return 2f;
                case Tex.BirchLeaves: Leaves(p, Hex(0x86A84C), 0.28f, 6); return 3f;
                case Tex.SpruceLog: Plates(p, Hex(0x5A3A26), Hex(0x2E1D12)); return 4f;
                case Tex.SpruceTop: Rings(p, Hex(0xA87850), Hex(0x8A5C38), Hex(0x4A2E1C)); return 2f;
                case Tex.SpruceLeaves: Needles(p); return 3f;
                case Tex.CactusSide: Cactus(p, false); return 3f;
                case Tex.CactusTop: Cactus(p, true); return 2f;

                case Tex.PlanksOak: Planks(p, Hex(0xB08A56), 4); return 2.5f;
                case Tex.PlanksBirch: Planks(p, Hex(0xD9C393), 4); return 2.5f;
                case Tex.PlanksSpruce: Planks(p, Hex(0x8A5E3A), 4); return 2.5f;
                // Cobblestone and Mossy share one routine; the flag only adds the moss overlay.
                case Tex.Cobblestone: Cobble(p, false); return 5f;
                case Tex.Mossy: Cobble(p, true); return 5f;
                // Arguments are rows, bricks per row, brick colour, mortar colour and mortar width
                // in pixels; four rows of two gives large stone blocks.
                case Tex.Bricks: Bricks(p, 4, 2, Hex(0x8C8D92), Hex(0x5A5B60), 2); return 5f;
                case Tex.LimeBricks: Bricks(p, 8, 4, Hex(0xA0523C), Hex(0xC8BFAE), 1); return 4f;
                case Tex.BlackBricks: Bricks(p, 2, 2, Hex(0x4C515C), Hex(0x2A2D33), 2); return 4f;
                // The lowest scale in the table, since only the thin frame carries height.
                case Tex.Glass: Glass(p); return 0.5f;

                // ore deposits sit inside the stone family -------------------------------
                case Tex.CoalOre: Ore(p, Hex(0x1E1E22), Hex(0x3A3A40), false); return 4f;
                case Tex.CopperOre: Ore(p, Hex(0xD07A46), Hex(0x4F9A82), false); return 4f;
                case Tex.IronOre: Ore(p, Hex(0xD8B49A), Hex(0x9A7462), false); return 4f;
                case Tex.GoldOre: Ore(p, Hex(0xF4D046), Hex(0xC49A22), false); return 4f;
                // The only ore with glow set, which makes its rock pixels transparent and leaves
                // only the vein blots opaque.
                case Tex.DiamondOre: Ore(p, Hex(0xFFC25A), Hex(0xFF8A2A), true); return 4f;
                case Tex.Sunstone: Sunstone(p); return 3f;

                case Tex.Torch: Torch(p); return 1f;

                case Tex.TallGrass: Blades(p, new Color(0.84f, 0.94f, 0.78f), 38, 0.95f); return 1f;
                case Tex.Fern: Fern(p); return 1f;
                case Tex.FlowerRed: Flower(p, Hex(0xD8302A), Hex(0x2A1A10), 5); return 1f;
                case Tex.FlowerYellow: Flower(p, Hex(0xF2C830), Hex(0xD08A10), 4); return 1f;
                case Tex.FlowerBlue: Flower(p, Hex(0x4A72E0), Hex(0x24305A), 7); return 1f;
                case Tex.DeadBush: Twigs(p); return 1f;

                case Tex.CraftTop: BenchTop(p); return 3f;
                case Tex.CraftSide: BenchSide(p); return 3f;
                // Frame runs after Rock so the border blends over the already painted stone.
                case Tex.FurnaceFront: Rock(p, Hex(0x7C7D82), Hex(0x5C5D62), 0.12f, false); Frame(p, Hex(0x4A4B50), 3); return 3f;
                case Tex.FurnaceSide: Rock(p, Hex(0x87888C), Hex(0x6A6B70), 0.08f, false); Frame(p, Hex(0x4A4B50), 3); return 3f;
                case Tex.FurnaceAlight: Furnace(p); return 4f;
                case Tex.Anvil: Metal(p, Hex(0xD08050), Hex(0x8A4A2A)); return 3f;
                case Tex.AnvilSide: Metal(p, Hex(0xD4D6DA), Hex(0x8A8C92)); return 3f;
                case Tex.Cauldron: Metal(p, Hex(0xF6D460), Hex(0xB88A20)); return 3f;

                case Tex.ChestSide: Chest(p, false); return 3f;
                case Tex.ChestFront: Chest(p, true); return 3f;
                case Tex.ChestTop: ChestTop(p); return 3f;
                case Tex.BedTop: BedTop(p, true); return 2f;
                case Tex.BedHeadTop: BedTop(p, false); return 2f;
                case Tex.BedSide: BedSide(p); return 2f;
                // A plank base with a darker blended border.
                case Tex.Hide: Planks(p, Hex(0x9A7448), 4); Frame(p, Hex(0x5A4128), 3); return 2.5f;

                case Tex.WoolWhite: Wool(p, Hex(0xE8E6E0)); return 2f;
                case Tex.WoolRed: Wool(p, Hex(0xB0302C)); return 2f;
                case Tex.WoolGreen: Wool(p, Hex(0x4F7A2E)); return 2f;
                case Tex.WoolBrown: Wool(p, Hex(0x7A5636)); return 2f;
                case Tex.WoolBlue: Wool(p, Hex(0x34509E)); return 2f;
                case Tex.WoolYellow: Wool(p, Hex(0xE8C03A)); return 2f;
                case Tex.WoolPurple: Wool(p, Hex(0x6A3A8C)); return 2f;
                case Tex.WoolBlack: Wool(p, Hex(0x2A2A30)); return 2f;

                case Tex.Lava: Lava(p); return 1.5f;
                // The Coal layer is painted by the Obsidian routine, a dark purple faceted
                // surface.
                case Tex.Coal: Obsidian(p); return 2.5f;
                case Tex.DoorLower: Door(p, false); return 2.5f;
                case Tex.DoorUpper: Door(p, true); return 2.5f;
                case Tex.Trapdoor: Trapdoor(p); return 2.5f;
                case Tex.Ladder: Ladder(p); return 2f;
                case Tex.IronBars: Bars(p); return 2f;
                case Tex.EnchantTop: EnchantTop(p); return 3f;

                // Same clump layout as the other ores, only the two vein colours differ.
                case Tex.MaxiteOre: Ore(p, Hex(0xFF3A2A), Hex(0x9A1208), false); return 4f;
                case Tex.CrimsonStone: Rock(p, Hex(0x7A2E26), Hex(0x4E1A16), 0.25f, true); return 3f;
                case Tex.Sand2: Sand(p, Hex(0x5A4E48), Hex(0x3E3430)); return 1.5f;
                case Tex.CrimsonBricks: Bricks(p, 4, 2, Hex(0x4A1C1A), Hex(0x221010), 2); return 5f;
                case Tex.EmberOre: EmberOreTex(p); return 4f;
                // Low height scale so the swirl reads as colour rather than relief.
                case Tex.Portal: PortalTex(p); return 0.5f;
                case Tex.RedDust: Dust(p, Hex(0x6A0E0A), Hex(0x3A0604)); return 0.5f;
                case Tex.RedDustGlow: Dust(p, Hex(0xFF3A1A), Hex(0xB81208)); return 0.5f;
                case Tex.Lever: LeverTex(p); return 2f;
                case Tex.RedTorchOn: RedTorchTex(p, true); return 1f;
                case Tex.RedTorchOff: RedTorchTex(p, false); return 1f;
                case Tex.LampOff: Lamp(p, false); return 3f;
                case Tex.LampOn: Lamp(p, true); return 3f;
                case Tex.RepeaterOff: RepeaterTex(p, false); return 2f;
                case Tex.RepeaterOn: RepeaterTex(p, true); return 2f;
                case Tex.Rail: RailTex(p, false, false); return 1.5f;
                case Tex.RailCorner: RailTex(p, true, false); return 1.5f;
                case Tex.RailBooster: RailTex(p, false, true); return 1.5f;
                case Tex.IceloreOre: Ore(p, Hex(0x3CC47A), Hex(0x1E8A4E), false); return 4f;
                case Tex.TitaniumBlock: Metal(p, Hex(0x4AD08A), Hex(0x1A7A46)); return 3f;
                case Tex.Enchanter: EnchantSide(p); return 3f;
                case Tex.ForgeSide: Metal(p, Hex(0x4A4C52), Hex(0x2C2D32)); return 3f;
                case Tex.ForgeTop: Metal(p, Hex(0x3E4046), Hex(0x24252A)); Frame(p, Hex(0x1E1F23), 2); return 3f;

                case Tex.FarmlandDry: Farmland(p, false); return 2.5f;
                case Tex.FarmlandWet: Farmland(p, true); return 2.5f;
                case Tex.CropWheat0: Wheat(p, 0); return 1f;
                case Tex.CropWheat1: Wheat(p, 1); return 1f;
                case Tex.CropWheat2: Wheat(p, 2); return 1f;
                case Tex.CropWheat3: Wheat(p, 3); return 1f;
                case Tex.SaplingOak: Sapling(p, Hex(0x4F8A2E), Hex(0x6A4A2A), false); return 1f;
                case Tex.SaplingBirch: Sapling(p, Hex(0x7AA84A), Hex(0xD8D4C8), false); return 1f;
                case Tex.SaplingSpruce: Sapling(p, Hex(0x2F5A36), Hex(0x5A3E24), true); return 1f;
                case Tex.SugarCane: Cane(p); return 1f;
                case Tex.HayTop: Hay(p, true); return 2f;
                case Tex.HaySide: Hay(p, false); return 2f;
                // Any Tex value without a case is painted as a flat magenta-and-black rock so the
                // missing art stands out in the world.
                default: Rock(p, Color.magenta, Color.black, 0f, false); return 1f;
            }
        }

        // SURFACE FAMILIES ---------------------------------------------------

        static void Rock(Paint p, Color a, Color b, float speck, bool cracks)
        {
            // Every routine below fills the whole tile row by row with the same pair of loops
            // before any overlay runs.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Fine four-octave noise sets the grain, and the coarser patch noise at a shifted
                // origin adds broad light and dark areas.
                float n = p.Fbm(x, y, 4, 4);
                float patch = p.Fbm(x + 17, y + 31, 2, 2);
                float speckN = p.V(x, y, 32, 9);
                // The blend factor is n * 1.3 - 0.15 plus a ±0.2 patch term, clamped; for n = 0.5
                // and patch = 0.5 it gives 0.5, halfway between the dark and light colours.
                Color c = Color.Lerp(b, a, Mathf.Clamp01(n * 1.3f - 0.15f + (patch - 0.5f) * 0.4f));
                // With speck 0.18, cells above 0.82 darken to 78% and cells below 0.09 brighten by
                // 12%; a larger speck widens both bands.
                if (speckN > 1f - speck) c = Paint.Mul(c, 0.78f);
                else if (speckN < speck * 0.5f) c = Paint.Mul(c, 1.12f);
                c.a = 1f;
                // The grain noise itself becomes the height, so darker patches also sit lower in
                // the normal map.
                p.Set(x, y, c, n);
            }
            // Crack colour is the dark rock colour darkened further to 75%.
            if (cracks) Cracks(p, 5, 0.7f, Paint.Mul(b, 0.75f));
        }

        static void Cracks(Paint p, int cells, float width, Color col)
        {
            // Draws over whatever is already in the tile and writes C and H directly, so it must
            // come after a base routine.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Sample coordinates are warped by up to six pixels with noise so the crack
                // network bends instead of following straight cell edges.
                p.Cells(x + p.V(x, y, 8, 3) * 6f, y + p.V(x + 9, y, 8, 4) * 6f, cells, out float d1, out float d2, out int c);
                // Cells whose hash is above 0.55 are skipped, so only part of the network shows
                // and cracks break off.
                if (p.Hash(c, 3) > 0.55f) continue;
                // d2 - d1 is small next to a border between two cells, so small edge values mark
                // the crack line itself.
                float edge = d2 - d1;
                if (edge >= width) continue;
                int i = Paint.I(x, y);
                // Blend strength falls linearly from 0.7 on the line to 0 at width; with width 0.7
                // and edge 0.35 it is 0.35.
                p.C[i] = Color.Lerp(p.C[i], col, 0.7f * (1f - edge / width));
                // Lowering the height carves the crack into the normal map.
                p.H[i] -= 0.3f;
            }
        }

        /// <summary>Horizontal strata with a wavy edge; one colour above, one below.</summary>
        static void Layered(Paint p, Color a, Color b, int bands)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Adds up to ten pixels of vertical offset so band edges wobble.
                float wave = p.Fbm(x, y, 2, 2) * 10f;
                // An integer band count puts whole sine periods across the tile height, so rows 0
                // and N meet seamlessly when tiled vertically.
                float s = Mathf.Sin((y + wave) / Paint.N * Mathf.PI * 2f * bands) * 0.5f + 0.5f;
                float body = p.Fbm(x, y, 8, 3);
                Color c = Color.Lerp(b, a, s * 0.6f + body * 0.4f);
                c.a = 1f;
                // The same 60/40 mix of band and body noise drives both colour and height.
                p.Set(x, y, c, s * 0.6f + body * 0.4f);
            }
        }

        static void Columns(Paint p, Color a, Color b)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Three cells across the tile give a few large columns.
                p.Cells(x, y, 3, out float d1, out float d2, out int c);
                // Brightness rises over the first four units away from a cell border, leaving dark
                // seams between columns.
                float edge = Mathf.Clamp01((d2 - d1) / 4f);
                float body = p.Fbm(x, y, 8, 3);
                // Each cell is scaled by 0.9 to 1.1 from its hash, so neighbouring columns differ
                // in shade.
                Color col = Color.Lerp(b, a, edge * 0.6f + body * 0.4f) * (0.9f + p.Hash(c, 1) * 0.2f);
                col.a = 1f;
                p.Set(x, y, col, edge * 0.8f + body * 0.2f);
            }
        }

        static void Dirt(Paint p)
        {
            Color hi = Hex(0x7A5A3C), lo = Hex(0x553C26);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 4);
                // Nine cells give small clods; only the nearest distance d and the cell id are
                // used.
                p.Cells(x, y, 9, out float d, out _, out int c);
                Color col = Color.Lerp(lo, hi, n);
                float bump = n;
                // Pixels within 2.2 of a cell's point in cells whose hash is below 0.4 become
                // pebbles, pale or dark by a second hash, and are raised.
                if (d < 2.2f && p.Hash(c, 2) < 0.4f)
                {
                    col = Color.Lerp(col, p.Hash(c, 5) < 0.5f ? Hex(0x8E7E6A) : Hex(0x3A2A1C), 0.7f);
                    bump += 0.4f;
                }
                col.a = 1f;
                p.Set(x, y, col, bump);
            }
        }

        static void GrassTop(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 3);
                // Two single-octave noises at different scales make the blotches that set both
                // shading and height.
                float blotch = p.V(x, y, 32, 5) * 0.6f + p.V(x, y, 64, 6) * 0.4f;
                // v spans roughly 0.525 to 1.125 before the tint; for n = 0.5 and blotch = 0.5 it
                // is 0.825.
                float v = 0.7f + n * 0.25f + (blotch - 0.5f) * 0.35f;
                // Channels are a pale, low-saturation green scaled by v, alpha 1.
                Color c = new Color(0.92f * v, 0.98f * v, 0.88f * v, 1f);
                p.Set(x, y, c, blotch);
            }
        }

        /// <summary>Grass over the top rows that breaks into uneven tongues down the side.
        /// The whole fringe is one colour so the mesh can paint it with vertex grass.</summary>
        static void Fringe(Paint p, Color col, bool tintMask)
        {
            // Works one column at a time because the fringe depth varies per column.
            for (int x = 0; x < Paint.N; x++)
            {
                // Reach is 9 pixels plus two noise terms of up to 6 each, sampled on row 0 only so
                // it depends on x alone.
                float reach = 9f + p.V(x, 0, 16, 7) * 6f + p.V(x, 0, 64, 8) * 6f;
                // Walks from the top row downward; depth counts rows below the top edge, so row
                // N-1 has depth 0.
                for (int y = Paint.N - 1; y >= 0; y--)
                {
                    int i = Paint.I(x, y);
                    float depth = (Paint.N - 1) - y;
                    // Inside the fringe the pixel takes the fringe colour scaled by 0.72 to 1.02
                    // and a raised height, replacing the base entirely.
                    if (depth < reach)
                    {
                        float v = 0.72f + p.Fbm(x, y, 8, 3) * 0.3f;
                        Color c = Paint.Mul(col, v); c.a = 1f;
                        p.C[i] = c; p.H[i] = 0.6f + v * 0.3f;
                    }
                    else if (depth < reach + 1.5f)
                    {
                        // A 1.5-row band just below the fringe is darkened to 70% as a shadow
                        // line.
                        p.C[i] = Paint.Mul(p.C[i], 0.7f);
                        // With tintMask set, the shadow band and everything below it get alpha 0,
                        // so only fringe pixels stay opaque and Build's Average for the layer
                        // averages just the fringe.
                        if (tintMask) p.C[i].a = 0f;
                    }
                    else if (tintMask) p.C[i].a = 0f;
                }
            }
        }

        static void Sand(Paint p, Color a, Color b)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 3);
                // Per-pixel grain at a high frequency gives the sandy speckle.
                float grain = p.V(x, y, 64, 4);
                // Three ripple periods across x, each bent by up to 20 pixels of noise so the
                // ripples wave.
                float ripple = Mathf.Sin((x + p.Fbm(x, y, 2, 2) * 20f) / Paint.N * Mathf.PI * 2f * 3f) * 0.5f + 0.5f;
                Color c = Color.Lerp(b, a, n * 0.6f + ripple * 0.25f + grain * 0.25f);
                c.a = 1f;
                // Height ignores the broad noise n and uses only ripple and grain, keeping the
                // relief in the ripples.
                p.Set(x, y, c, ripple * 0.5f + grain * 0.3f);
            }
        }

        static void Pebbles(Paint p, int cells, Color light, Color mid, Color gap)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Cell count sets pebble size; Gravel passes 7.
                p.Cells(x, y, cells, out float d1, out float d2, out int c);
                // Distance from a border over three units, clamped, becomes both the gap blend and
                // the height.
                float edge = Mathf.Clamp01((d2 - d1) / 3f);
                // Each pebble picks a tone between mid and light from its own hash, then a fine
                // noise scales it by 0.85 to 1.15.
                Color stone = Color.Lerp(mid, light, p.Hash(c, 1)) * (0.85f + p.Fbm(x, y, 16, 2) * 0.3f);
                // SmoothStep rounds the pebble shoulders so they fade into the gap colour instead
                // of switching hard.
                float t = Mathf.SmoothStep(0f, 1f, edge);
                Color col = Color.Lerp(gap, stone, t);
                col.a = 1f;
                p.Set(x, y, col, edge);
            }
        }

        static void Snow(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 4);
                float sparkle = p.V(x, y, 64, 3);
                Color c = Color.Lerp(Hex(0xD6E0EE), Hex(0xF8FBFF), n);
                // Roughly the top 7% of the sparkle noise is pushed to pure white.
                if (sparkle > 0.93f) c = Color.white;
                c.a = 1f;
                p.Set(x, y, c, n);
            }
        }

        static void Ice(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 2, 3);
                Color c = Color.Lerp(Hex(0x8FB4DC), Hex(0xC8DEF4), n);
                c.a = 1f;
                // Height is scaled down to 30% so the ice stays smooth apart from its cracks.
                p.Set(x, y, c, n * 0.3f);
            }
            // Pale cracks drawn after the fill, so they brighten the ice and cut into its height.
            Cracks(p, 4, 0.6f, Hex(0xEEF6FF));
        }

        static void Water(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 3);
                Color c = Color.Lerp(Hex(0x2A5A8A), Hex(0x3A7AB0), n);
                c.a = 1f;
                p.Set(x, y, c, n);
            }
        }

        // WOODEN FAMILIES ---------------------------------------------------

        static void Bark(Paint p, Color a, Color b, int ridges)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Streak gives the long fibres; ridges sets how many run across the tile.
                float streak = p.Streak(x, y, ridges, 2, 3);
                float n = p.Fbm(x, y, 8, 2);
                // Distance of the streak value from 0.5, doubled and eased by the 0.7 power; a
                // streak at 0.5 gives deep = 0, the lightest, highest part of a ridge.
                float deep = Mathf.Pow(Mathf.Abs(streak - 0.5f) * 2f, 0.7f);
                // Light bark fades toward the dark colour as deep grows, with noise adding a ±0.15
                // variation.
                Color c = Color.Lerp(b, a, 1f - deep * 0.8f + (n - 0.5f) * 0.3f);
                c.a = 1f;
                p.Set(x, y, c, 1f - deep);
            }
        }

        static void Rings(Paint p, Color light, Color dark, Color bark)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Coordinates are measured from the tile centre at 31.5, so rings are centred
                // between the middle pixels.
                float fx = x - 31.5f, fy = y - 31.5f;
                // Noise adds up to three pixels to the radius, which makes the rings wobble.
                float r = Mathf.Sqrt(fx * fx + fy * fy) + p.Fbm(x, y, 4, 2) * 3f;
                // Uses the larger of the two axis distances, so the bark rim is a square border
                // about three pixels wide rather than a circle.
                bool rim = Mathf.Max(Mathf.Abs(fx), Mathf.Abs(fy)) > 28f;
                Color c; float h;
                if (rim)
                {
                    c = bark * (0.8f + p.Fbm(x, y, 16, 2) * 0.4f);
                    h = 0.8f;
                }
                else
                {
                    // A sine of the radius with a period of about 5.7 pixels makes the growth
                    // rings.
                    float ring = Mathf.Sin(r * 1.1f) * 0.5f + 0.5f;
                    c = Color.Lerp(dark, light, ring * 0.7f + 0.3f * p.Fbm(x, y, 8, 2));
                    // Ring pixels stay low (at most 0.3) against the 0.8 rim, so the bark edge
                    // stands proud of the cut face.
                    h = ring * 0.3f;
                }
                c.a = 1f;
                p.Set(x, y, c, h);
            }
        }

        static void Birch(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 3);
                Color c = Color.Lerp(Hex(0xC8C4B8), Hex(0xEEECE4), n);
                c.a = 1f;
                p.Set(x, y, c, 0.5f + n * 0.2f);
            }
            // dark slits where the bark peeled
            for (int k = 0; k < 22; k++)
            {
                // Each of the 22 slits has its start, length and width from hashes of its own
                // index k, so the pattern is fixed per seed.
                int x0 = (int)(p.Hash(k, 1) * Paint.N);
                int y0 = (int)(p.Hash(k, 2) * Paint.N);
                // Length is 4 to 15 pixels; width below is 1 to 3 rows.
                int len = 4 + (int)(p.Hash(k, 3) * 12);
                int wide = 1 + (int)(p.Hash(k, 4) * 2.5f);
                for (int i = 0; i < wide; i++) for (int t = 0; t < len; t++)
                {
                    // Blend weight peaks at the slit's middle and falls toward both ends, so slits
                    // taper.
                    float v = 1f - Mathf.Abs(t - len / 2f) / (len / 2f + 1f);
                    // Slits run horizontally from x0; any part past the tile edge is left to
                    // Blend.
                    p.Blend(x0 + t, y0 + i, Hex(0x2A2622), 0.85f * v, 0.1f);
                }
            }
        }

        static void Plates(Paint p, Color a, Color b)
        {
            // squeezed in y so plates stand tall rather than laying flat
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Scaling x by 1.6 and y by 0.8 makes cells about twice as tall as wide on the
                // tile.
                p.Cells(x * 1.6f, y * 0.8f, 6, out float d1, out float d2, out int c);
                float edge = Mathf.Clamp01((d2 - d1) / 5f);
                // SmoothStep on the border distance gives each plate a rounded face; the hash
                // varies each plate's brightness by about a third.
                Color col = Color.Lerp(b, a, Mathf.SmoothStep(0f, 1f, edge) * (0.8f + p.Hash(c, 2) * 0.3f));
                col.a = 1f;
                p.Set(x, y, col, edge);
            }
        }

        // FINISHED WOOD ------------------------------------------------------

        /// <summary>Horizontal boards, each with its own shade, its own grain and off-set seams.</summary>
        static void Planks(Paint p, Color baseCol, int boards)
        {
            // Board height in pixels; Paint.N should divide evenly by boards or the last rows get
            // a board index of their own.
            int bw = Paint.N / boards;
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Rows are grouped into horizontal boards, and the board index seeds its shade,
                // grain offset, knot and nail.
                int board = y / bw;
                float shade = 0.86f + p.Hash(board, 1) * 0.22f;
                // Offsetting x by 13 per board shifts the grain so neighbouring boards do not line
                // up.
                float grain = p.Streak(x + board * 13, y, 2, 12, 3);
                // each board carries a knot at its own place
                float knot = 0f;
                // The knot sits at a hashed x and on the board's middle row.
                float kx = (p.Hash(board, 4) * Paint.N), ky = board * bw + bw * 0.5f;
                // DeltaAngle measures x distance around the tile as a circle, so a knot near one
                // side continues over the other; with Paint.N = 64, x = 2 and kx = 62 give dx =
                // -4, not -60.
                float dx = Mathf.DeltaAngle(x * (360f / Paint.N), kx * (360f / Paint.N)) / (360f / Paint.N);
                // Vertical distance is stretched by 1.8 so the knot is wider than tall.
                float dy = (y - ky) * 1.8f;
                float kr = Mathf.Sqrt(dx * dx + dy * dy);
                // Only about half the boards, chosen by hash, show a knot, which fades linearly
                // out to a radius of four.
                if (p.Hash(board, 5) < 0.5f && kr < 4f) knot = 1f - kr / 4f;
                Color c = Paint.Mul(baseCol, shade * (0.85f + grain * 0.3f) * (1f - knot * 0.35f));
                float h = 0.5f + grain * 0.2f;
                int inBoard = y % bw;
                // The first row of every board is a dark seam with zero height; the rows next to
                // it are shaded as a bevel.
                if (inBoard == 0) { c = Paint.Mul(baseCol, 0.45f); h = 0f; }               // seam
                else if (inBoard == 1 || inBoard == bw - 1) { c = Paint.Mul(c, 0.85f); h = 0.35f; }
                // one nail per end of every other board
                int nail = (int)(p.Hash(board, 7) * Paint.N);
                // Only odd boards get nails, at two points half a tile apart; the mask with
                // Paint.N - 1 wraps the second point back into range and needs Paint.N to be a
                // power of two.
                if (board % 2 == 1 && (x == nail || x == ((nail + 32) & (Paint.N - 1))))
                { c = Paint.Mul(baseCol, 0.5f); h = 0.1f; }
                c.a = 1f;
                p.Set(x, y, c, h);
            }
        }

        // FOLIAGE FAMILIES ---------------------------------------------------

        /// <summary>Soft cells of foliage with light holes, its own silhouette as an alpha test.</summary>
        static void Leaves(Paint p, Color baseCol, float holes, int cells)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Doubles the cell count so foliage lumps are small.
                p.Cells(x, y, cells * 2, out float d1, out float d2, out int c);
                // Brightness and height peak at each cell's point and reach zero 4.2 units away,
                // giving rounded clumps.
                float lump = Mathf.Clamp01(1f - d1 / 4.2f);
                float n = p.Fbm(x, y, 4, 3);
                // Each clump gets its own shade offset of up to ±0.125 from its hash.
                float shade = 0.62f + lump * 0.38f + (p.Hash(c, 1) - 0.5f) * 0.25f;
                Color col = Paint.Mul(baseCol, shade * (0.85f + n * 0.3f));
                // A separate noise at an offset origin decides the holes, so holes do not follow
                // the lumps.
                float see = p.Fbm(x + 40, y + 11, 8, 2);
                col.a = see < holes ? 0f : 1f;
                p.Set(x, y, col, lump);
            }
        }

        static void Needles(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Skewing x by y * 0.6 makes the needle streaks run diagonally.
                float dither = p.Streak(x + y * 0.6f, y, 24, 3, 2);
                float n = p.Fbm(x, y, 4, 3);
                Color col = Color.Lerp(Hex(0x1C3226), Hex(0x3E6A48), dither * 0.6f + n * 0.4f);
                // Alpha is hard 0 or 1 from a separate noise, so about the lower quarter of that
                // noise becomes holes.
                col.a = p.Fbm(x + 7, y + 3, 8, 2) < 0.26f ? 0f : 1f;
                p.Set(x, y, col, dither);
            }
        }

        // DESERT BLOCKS ------------------------------------------------------

        static void Cactus(Paint p, bool top)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 2);
                // The top face uses concentric ribs every 10 pixels from the centre, peaking
                // midway between; the side uses |sin| over three periods, giving six vertical ribs
                // across the tile.
                float rib = top
                    ? 1f - Mathf.Clamp01(Mathf.Abs(Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) % 10f - 5f) / 5f)
                    : Mathf.Abs(Mathf.Sin(x / (float)Paint.N * Mathf.PI * 6f));
                Color c = Color.Lerp(Hex(0x2A5222), Hex(0x5A8C3E), rib * 0.6f + n * 0.4f);
                // Only side faces darken their two outermost columns on each side, so adjoining
                // sides show a seam.
                if (!top) { if (x < 2 || x > 61) c = Paint.Mul(c, 0.7f); }
                c.a = 1f;
                p.Set(x, y, c, rib);
            }
            // spine pairs
            for (int k = 0; k < 26; k++)
            {
                // Each of the 26 spines is a two-pixel pair, bright then duller, at a hashed spot
                // drawn over the ribs.
                int x = (int)(p.Hash(k, 1) * Paint.N), y = (int)(p.Hash(k, 2) * Paint.N);
                p.Set(x, y, Hex(0xF0E6B0), 1f); p.Set(x + 1, y, Hex(0xD8CC90), 1f);
            }
        }

        // STONE, BRICK AND MASONRY -------------------------------------------

        static void Cobble(Paint p, bool moss)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // double warp so stones bend like a wall, not a target
                float wx = x + p.Fbm(x, y, 4, 2) * 5f;
                // Both axes are shifted by up to five pixels of noise, so the cell borders between
                // stones curve.
                float wy = y + p.Fbm(x + 13, y, 4, 2) * 5f;
                p.Cells(wx, wy, 5, out float d1, out float d2, out int c);
                float edge = Mathf.Clamp01((d2 - d1) / 5f);
                float rough = Mathf.SmoothStep(0f, 1f, edge);
                Color stone = Color.Lerp(Hex(0x5E5F64), Hex(0x9A9BA0), p.Hash(c, 1) * 0.7f + p.Fbm(x, y, 16, 2) * 0.3f);
                // The joint colour shows where edge is below 0.4; past that the stone takes over,
                // scaled by 0.75 to 1.1 with its roughness.
                Color col = Color.Lerp(Hex(0x2E2F33), stone * (0.75f + rough * 0.35f), Mathf.Clamp01(edge * 2.5f));
                if (moss)
                {
                    // Moss is driven by its own noise so it spreads in patches across stones and
                    // joints alike.
                    float growth = p.Fbm(x + 5, y + 50, 4, 3);
                    // The threshold falls from 0.55 on stone faces to 0.30 in the joints, so moss
                    // takes hold in the cracks first.
                    if (growth > 0.55f - (1f - edge) * 0.25f)
                        col = Color.Lerp(col, Hex(0x4A6E2A) * (0.8f + growth * 0.4f), 0.85f);
                }
                col.a = 1f; p.Set(x, y, col, rough);
            }
        }

        static void Bricks(Paint p, int rows, int perRow, Color brick, Color mortar, int gap)
        {
            // Brick height and width in pixels; each divides Paint.N evenly only if rows and
            // perRow divide it.
            int rh = Paint.N / rows, rw = Paint.N / perRow;
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                int row = y / rh;
                // Odd rows shift by half a brick, giving a running bond.
                int shift = (row % 2) * rw / 2;
                int col = ((x + shift) / rw) % perRow;
                // The shifted x is wrapped per brick, so bricks continue across the tile's side
                // edges.
                int local = (x + shift) % rw;
                int lrow = y % rh;
                // The multiplier 16 gives each brick a distinct id as long as a row holds fewer
                // than 16 bricks, so every brick gets its own shade.
                int id = row * 16 + col;
                // distance from the mortar on either side of THIS brick
                float d = Mathf.Min(Mathf.Min(local, rw - 1 - local), Mathf.Min(lrow, rh - 1 - lrow));
                float wear = p.Fbm(x, y, 8, 3);
                Color c; float h;
                // Pixels closer than gap to any side of their brick become mortar with zero
                // height.
                if (d < gap)
                {
                    c = Paint.Mul(mortar, 0.85f + wear * 0.3f); h = 0f;
                }
                else
                {
                    // t ramps over three pixels from the mortar, bevelling brick edges; with gap
                    // 2, d = 2 gives t ≈ 0.33 and d = 4 gives 1.
                    float t = Mathf.Clamp01((d - gap + 1f) / 3f);
                    c = Paint.Mul(brick, (0.82f + p.Hash(id, 1) * 0.3f) * (0.85f + wear * 0.25f) * (0.85f + t * 0.15f));
                    h = 0.4f + t * 0.5f + wear * 0.1f;
                }
                c.a = 1f;
                p.Set(x, y, c, h);
            }
        }

        // INTERACTIVE BLOCKS -------------------------------------------------

        /// <summary>Vertical boards with a dark rim; the lower half braced and handled, the upper half glazed.</summary>
        static void Door(Paint p, bool upper)
        {
            Color wood = Hex(0xA27A48), trim = Hex(0x5E4126);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // The door is split into four 16-pixel vertical panels, each with its own shade
                // from the hash.
                int col = x / 16;
                // Arguments are swapped relative to Planks so the grain runs vertically.
                float grain = p.Streak(y + col * 17, x, 2, 12, 3);
                Color c = Paint.Mul(wood, (0.86f + p.Hash(col, 3) * 0.2f) * (0.85f + grain * 0.3f));
                float h = 0.5f + grain * 0.2f;
                // vertical trim between panels
                if (x % 16 == 0) { c = Paint.Mul(wood, 0.5f); h = 0.05f; }
                // an edge border so the door reads against the air around it
                bool rim = x < 5 || x > 58 || (upper ? y > 58 : y < 5 || y > 59);
                // The rim overrides the panel colour: five pixels on the sides, and on the bottom
                // too for the lower half, but only along the top for the upper half, so the two
                // halves join without a seam line.
                if (rim) { c = Paint.Mul(trim, 0.9f + grain * 0.2f); h = 0.9f; }
                if (!upper)
                {
                    // a diagonal knob-side brace shape, pale enough to see
                    float edge = Mathf.Abs((x - 5) - (y - 5) * 54f / 50f);
                    // The brace follows the line x - 5 = 1.08 (y - 5), running from the lower left
                    // toward the upper right between rows 6 and 55.
                    if (y > 5 && y < 56 && edge < 3.2f && !rim) { c = Paint.Mul(trim, 1.1f); h = 0.8f; }
                    // handle near the edge, metal and proud
                    if (y >= 54 && y <= 58) { c = Paint.Mul(trim, 1.05f); h = 0.85f; }
                    // The handle knob is a dark block near the top right of the lower half, drawn
                    // last so it sits over the band.
                    if (x >= 50 && x <= 55 && y >= 58 && y <= 63) { c = Hex(0x3A3A40); h = 1f; }
                }
                else
                {
                    // a cross-paned window
                    bool inWindow = x >= 10 && x <= 53 && y >= 10 && y <= 53;
                    bool pane = Mathf.Abs(x - 31.5f) < 2.5f || Mathf.Abs(y - 31.5f) < 2.5f;
                    // Glass cells inside the window get alpha 0, making them see-through; the
                    // crossing pane bars stay opaque.
                    if (inWindow && !pane) { c = new Color(0.75f, 0.85f, 0.9f, 0f); h = 0f; }
                    else if (inWindow && pane) { c = Paint.Mul(trim, 1.1f); h = 0.8f; }
                    if (y >= 5 && y <= 9 && x > 5 && x < 58) { c = Paint.Mul(trim, 1.05f); h = 0.85f; }
                }
                // Forces alpha to exactly 0 or 1, keeping the window holes and making every other
                // pixel fully opaque.
                c.a = c.a == 0f ? 0f : 1f;
                p.Set(x, y, c, h);
            }
        }

        static void Trapdoor(Paint p)
        {
            Color wood = Hex(0x9A7244), frameCol = Hex(0x5A3E24);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float grain = p.Streak(x, y, 2, 12, 3);
                Color c = Paint.Mul(wood, 0.85f + grain * 0.3f);
                float h = 0.5f;
                // Rim covers a six-pixel border plus a six-pixel cross through the middle.
                bool rim = x < 6 || y < 6 || x > 57 || y > 57 || Mathf.Abs(x - 31.5f) < 3f || Mathf.Abs(y - 31.5f) < 3f;
                if (rim) { c = Paint.Mul(frameCol, 0.9f + grain * 0.25f); h = 0.9f; }
                else if (x % 26 > 8 && x % 26 < 22 && y % 26 > 8 && y % 26 < 22)
                { c = new Color(0, 0, 0, 0); h = 0f; }
                // Holes use an all-zero colour, so the cut-outs are also excluded from Build's
                // Average.
                p.Set(x, y, c, h);
            }
        }

        static void Ladder(Paint p)
        {
            Color wood = Hex(0x9C7446);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Two eight-pixel rails near each side; everything else starts transparent.
                bool rail = (x >= 6 && x <= 13) || (x >= Paint.N - 14 && x <= Paint.N - 7);
                // A rung spans rows 5..9 of every 16-row period, and its x range overlaps the
                // rails, which win in the grain choice below.
                bool rung = (y % 16) >= 5 && (y % 16) <= 9 && x > 8 && x < Paint.N - 9;
                if (!rail && !rung) { p.Set(x, y, new Color(0, 0, 0, 0), 0f); continue; }
                float grain = rail ? p.Streak(y, x, 2, 12, 3) : p.Streak(x, y, 2, 12, 3);
                // Distance to the nearest edge of the rail or rung; the outermost pixel (edge
                // below 1) darkens to 70% to outline the wood.
                float edge = rail ? Mathf.Min(x - (x < 32 ? 6 : Paint.N - 14), (x < 32 ? 13 : Paint.N - 7) - x)
                                  : Mathf.Min(y % 16 - 5, 9 - (y % 16));
                Color c = Paint.Mul(wood, (0.75f + grain * 0.3f) * (edge < 1f ? 0.7f : 1f));
                c.a = 1f;
                p.Set(x, y, c, rail ? 0.9f : 0.7f);
            }
        }

        static void EmberOreTex(Paint p)
        {
            // The same crimson rock as CrimsonStone but without cracks, so the ember blots sit on
            // plain stone.
            Rock(p, Hex(0x7A2E26), Hex(0x4E1A16), 0.25f, false);
            for (int k = 0; k < 9; k++)
            {
                // Centres stay at least four pixels inside the tile and radii are 2.5 to 6 pixels.
                float cx = p.Hash(k, 1) * (Paint.N - 8) + 4, cy = p.Hash(k, 2) * (Paint.N - 8) + 4;
                float r = 2.5f + p.Hash(k, 3) * 3.5f;
                for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                {
                    // d is distance over radius, so blots go from pale yellow at the centre to
                    // orange at the rim, and their height falls from 0.8 to 0.5.
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / r;
                    if (d > 1f) continue;
                    Color hot = Color.Lerp(Hex(0xFFE08A), Hex(0xFF5A14), d);
                    hot.a = 1f; p.Set(x, y, hot, 0.8f - d * 0.3f);
                }
            }
        }

        static void PortalTex(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float fx = x - 31.5f, fy = y - 31.5f;
                float ang = Mathf.Atan2(fy, fx);
                float r = Mathf.Sqrt(fx * fx + fy * fy) / 32f;
                // Angle times 3 gives three arms, the radius term twists them, and noise roughens
                // the edges.
                float swirl = Mathf.Sin(ang * 3f + r * 9f + p.Fbm(x, y, 6, 2) * 4f) * 0.5f + 0.5f;
                Color c = Color.Lerp(Hex(0x3A0A4A), Hex(0xFF6A1A), swirl * 0.8f + p.Fbm(x + 9, y, 8, 2) * 0.3f);
                // Raising swirl to the sixth power lights only the crests: 0.9 gives about 0.53,
                // 0.5 gives about 0.016.
                c = Color.Lerp(c, Hex(0xFFD08A), Mathf.Pow(swirl, 6f) * 0.6f);
                c.a = 1f; p.Set(x, y, c, 0.2f);
            }
        }

        static void Dust(Paint p, Color hi, Color lo)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float lanes = p.Fbm(x, y, 6, 3);
                // A hash of x * 7 + y * 131 gives an independent value per pixel; about the top
                // 15% are brightened by 0.4 as glints.
                float pixel = p.Hash(x * 7 + y * 131, 9);
                Color c = Color.Lerp(lo, hi, Mathf.Clamp01(lanes * 1.2f + (pixel > 0.85f ? 0.4f : 0f)));
                c.a = 1f; p.Set(x, y, c, 0.2f);
            }
        }

        static void LeverTex(Paint p)
        {
            Rock(p, Hex(0x85868A), Hex(0x5C5D62), 0.2f, false);
            // The wooden lever overlay fills from row 14 to the top, so only the bottom 14 rows of
            // stone show.
            for (int y = 14; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                Color c = Color.Lerp(Hex(0x6A4A2A), Hex(0xA07A4A), p.Streak(x, y, 3, 14, 3));
                c.a = 1f; p.Set(x, y, c, 0.6f);
            }
        }

        static void RedTorchTex(Paint p, bool lit)
        {
            // Clears the whole tile to transparent before drawing the stick.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++) p.Set(x, y, new Color(0, 0, 0, 0), 0f);
            // The stick is eight pixels wide (x 28..35) and 40 rows tall, starting at the bottom
            // row.
            for (int y = 0; y < 40; y++) for (int x = 28; x < 36; x++)
            {
                Color c = Color.Lerp(Hex(0x5A3A1E), Hex(0x8A6038), p.Streak(x, y, 4, 2, 2));
                // Above row 30 the stick is replaced by the head: lit heads blend from pale toward
                // red with height and distance from centre, unlit ones go dark red.
                if (y > 30) c = lit ? Color.Lerp(Hex(0xFFB0A0), Hex(0xFF2A10), (y - 30) / 10f * 0.5f + Mathf.Abs(x - 31.5f) / 6f)
                                   : Color.Lerp(Hex(0x5A1410), Hex(0x2A0806), Mathf.Abs(x - 31.5f) / 5f);
                p.Set(x, y, c, 0.5f);
            }
        }

        static void Lamp(Paint p, bool lit)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Tile is split into 16-pixel squares with a two-pixel frame, plus a two-pixel
                // outer border on the top and right.
                bool frame = (x % 16) < 2 || (y % 16) < 2 || x > Paint.N - 3 || y > Paint.N - 3;
                // Distance from the middle of each 16-pixel square, so every pane glows brightest
                // at its centre.
                float inner = Mathf.Sqrt((((x % 16) - 8) * ((x % 16) - 8) + ((y % 16) - 8) * ((y % 16) - 8)));
                Color c = frame ? Paint.Mul(Hex(0x3A2A1E), 0.8f + p.Fbm(x, y, 8, 2) * 0.3f)
                    : lit ? Color.Lerp(Hex(0xFFF2C0), Hex(0xFFA040), inner / 8f * 0.8f + p.Fbm(x, y, 5, 2) * 0.2f)
                          : Color.Lerp(Hex(0x8A6A3A), Hex(0x4A3420), inner / 8f * 0.7f + p.Fbm(x, y, 5, 2) * 0.3f);
                c.a = 1f; p.Set(x, y, c, frame ? 0.9f : 0.3f);
            }
        }

        static void RepeaterTex(Paint p, bool on)
        {
            Rock(p, Hex(0xA2A3A8), Hex(0x86878C), 0.12f, false);
            Color torch = on ? Hex(0xFF3A1A) : Hex(0x6A0E0A);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // a stem up to a small torch on a nub, so it reads as a repeater rather than a dot
                bool stem = Mathf.Abs(x - 31.5f) < 2.5f && y > 8 && y < 46;
                // The nub widens downward from row 57 to row 38, where its half-width reaches 18
                // pixels, forming a triangle.
                bool nub = y >= 38 && y < 58 && Mathf.Abs(x - 31.5f) < (58 - y) * 0.9f;
                // Pixels outside both shapes keep the rock from RepeaterTex's first step.
                if (!stem && !nub) continue;
                Color c = torch; c.a = 1f;
                p.Set(x, y, c, 0.15f);
            }
        }

        static void RailTex(Paint p, bool curve, bool booster)
        {
            // Booster rails swap the iron for gold and add a hot centre strip.
            Color wood = Hex(0x6E4E30), iron = booster ? Hex(0xD8B04A) : Hex(0x9A9EA6), booster_hot = Hex(0xFF5A2A);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // r measures across the track and a along it; the rules below use the same pair
                // for both shapes.
                float r, a;
                if (curve)
                {
                    // a quarter-circle of track through the corner of the tile
                    float fx = (Paint.N - 0.5f) - x, fy = (Paint.N - 0.5f) - y;
                    r = Mathf.Sqrt(fx * fx + fy * fy);
                    // The quarter turn is scaled to 50 units, so sleepers repeat along the arc
                    // like along a straight track.
                    a = Mathf.Atan2(fy, fx) / (Mathf.PI * 0.5f) * 50f;
                }
                else { r = x + 0.5f; a = y; }
                bool sideA = Mathf.Abs(r - 16f) <= 2.6f;
                bool sideB = Mathf.Abs(r - 48f) <= 2.6f;
                // Sleepers span units 3..11 of every 16 along the track and only reach from r 5 to
                // 59.
                bool sleeper = ((int)Mathf.Repeat(a, 16f)) is >= 3 and <= 11 && r > 5f && r < 59f;
                bool glow = booster && Mathf.Abs(r - 32f) <= 2f && !sleeper;
                // Order of checks gives rails priority over the glow strip, and the strip over
                // sleepers.
                if (sideA || sideB)
                {
                    // d falls from 1 at the rail centre to 0 at its edge, giving a rounded rail
                    // profile.
                    float d = 1f - Mathf.Abs(r - (sideA ? 16f : 48f)) / 2.6f;
                    Color cc = Paint.Mul(iron, 0.55f + d * 0.6f + p.Fbm(x, y, 8, 2) * 0.08f);
                    cc.a = 1f; p.Set(x, y, cc, 0.6f + d * 0.4f);
                }
                else if (glow)
                {
                    Color cc = booster_hot; cc.a = 1f; p.Set(x, y, cc, 0.3f);
                }
                else if (sleeper)
                {
                    float grain = p.Streak(x, y, 2, 10, 3);
                    Color cc = Paint.Mul(wood, 0.7f + grain * 0.35f);
                    cc.a = 1f; p.Set(x, y, cc, 0.4f);
                }
                else p.Set(x, y, new Color(0, 0, 0, 0), 0f);
            }
        }

        static void Bars(Paint p)
        {
            Color iron = Hex(0x8A8E96);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // A bar fills columns 6..10 of every 16-pixel period.
                int period = x % 16;
                bool bar = period >= 6 && period <= 10;
                // Two horizontal rails near the bottom and top; other pixels are transparent.
                bool rail = (y >= 2 && y <= 6) || (y >= Paint.N - 7 && y <= Paint.N - 3);
                if (!bar && !rail) { p.Set(x, y, new Color(0, 0, 0, 0), 0f); continue; }
                // Profiles peak at the bar or rail centre (8 for bars, row 4 or 59 for rails) and
                // fall over three pixels.
                float edge = bar ? 1f - Mathf.Abs(period - 8) / 3f : 1f - Mathf.Abs((y < 32 ? 4 : 59) - y) / 3f;
                Color c = Paint.Mul(iron, 0.6f + edge * 0.55f + p.Fbm(x, y, 8, 2) * 0.1f);
                c.a = 1f;
                p.Set(x, y, c, 0.5f + edge * 0.5f);
            }
        }

        /// <summary>Blends a border of width w toward a colour and raises it.</summary>
        static void Frame(Paint p, Color col, int w)
        {
            // Writes C and H directly with a 70% blend, so the routine beneath still shows
            // slightly through the border.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                if (x < w || y < w || x >= Paint.N - w || y >= Paint.N - w)
                {
                    int i = Paint.I(x, y); p.C[i] = Color.Lerp(p.C[i], col, 0.7f); p.H[i] = 0.9f;
                }
        }

        static void Glass(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Three-pixel frame; the interior is fully transparent tinted glass.
                bool frame = x < 3 || y < 3 || x > Paint.N - 4 || y > Paint.N - 4;
                Color c = frame ? Color.Lerp(Hex(0xB8CCD8), Hex(0xE8F2F8), p.Fbm(x, y, 8, 2))
                                : new Color(0.8f, 0.9f, 1f, 0f);
                // a diagonal highlight pair
                float d1 = Mathf.Abs(x - y - 14), d2 = Mathf.Abs(x - y + 6);
                if (!frame && ((d1 < 1.2f && x > 10 && x < 34) || (d2 < 0.8f && x > 30 && x < 48)))
                    c = new Color(0.92f, 0.97f, 1f, 1f);
                p.Set(x, y, c, frame ? 1f : 0f);
            }
        }

        /// <summary>Veins are clumps, not one unbroken wriggling line.</summary>
        static void Ore(Paint p, Color hi, Color lo, bool glow)
        {
            // Every ore starts from the same grey rock, so only the vein colours differ between
            // ores.
            Rock(p, Hex(0x85868A), Hex(0x6C6D72), 0.15f, false);
            // a handful of soft blots, each smaller than the block, so every clump is closed off
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                int i = Paint.I(x, y);
                // With glow set, every pixel starts transparent, so the rock stays hidden and only
                // blots drawn below are visible.
                if (glow) p.C[i].a = 0f;
                p.Cells(x, y, 6, out float d1, out _, out int c);
                // Cells whose hash exceeds 0.6 get no blot, leaving gaps between clumps.
                if (p.Hash(c, 4) > 0.6f) continue;
                // Blot radius is 3.2 to 5.6 pixels around each cell's point.
                float r = 3.2f + p.Hash(c, 5) * 2.4f;
                if (d1 > r) continue;
                // fall is 1 at the blot centre and 0 at its edge, driving colour, glow alpha and
                // height.
                float fall = 1f - d1 / r;
                Color col = Color.Lerp(lo, hi, fall * 0.8f + p.V(x, y, 32, 6) * 0.3f);
                // Glow alpha doubles fall and clamps, so the blot is fully opaque in its inner
                // half and fades toward the rim; Build's Average then only counts pixels with fall
                // above 0.25.
                col.a = glow ? Mathf.Clamp01(fall * 2f) : 1f;
                p.C[i] = col;
                p.H[i] = 0.7f + fall * 0.4f;
            }
        }

        static void Sunstone(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // large bright cells, dull between them
                p.Cells(x, y, 4, out float d1, out float d2, out int c);
                // g saturates after six units from a border, so the inner parts of each cell glow
                // brightest.
                float g = Mathf.Clamp01((d2 - d1) / 6f);
                // Past g of one third the pixel is fully in the bright cell colour; nearer the
                // borders it fades to dull orange-brown.
                Color col = Color.Lerp(Hex(0x8A4A10), Color.Lerp(Hex(0xFFB040), Hex(0xFFF0B0), g), Mathf.Clamp01(g * 3f));
                col *= 0.85f + p.Hash(c, 2) * 0.3f;
                col.a = 1f;
                p.Set(x, y, col, g);
            }
            // The border is added last so it frames the glowing cells.
            Frame(p, Hex(0x6A4A2A), 3);
        }

        /// <summary>A flame with a glowing core rising off a stick, both on a clear background.</summary>
        static void Torch(Paint p)
        {
            // Clears the tile to transparent black before drawing.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++) p.Set(x, y, new Color(0, 0, 0, 0), 0f);
            for (int y = 0; y < 40; y++) for (int x = 28; x < 36; x++)
            {
                Color c = Color.Lerp(Hex(0x5A3A1E), Hex(0x8A6038), p.Streak(x, y, 4, 2, 2));
                // Above row 30 the stick becomes flame, yellow toward the bottom of the head and
                // orange toward its top and sides.
                if (y > 30) c = Color.Lerp(Hex(0xFFF0A0), Hex(0xFF8A20), (y - 30) / 10f * 0.6f + Mathf.Abs(x - 31.5f) / 6f);
                p.Set(x, y, c, 0.5f);
            }
        }

        /// <summary>Grass blades standing up against a mostly open background.</summary>
        static void Blades(Paint p, Color col, int count, float height)
        {
            // Clears to transparent but keeps the blade colour in RGB, so transparent pixels carry
            // the same hue as the blades.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.Set(x, y, new Color(col.r, col.g, col.b, 0f), 0f);
            for (int k = 0; k < count; k++)
            {
                // Roots stay two pixels inside each side of the tile.
                float root = p.Hash(k, 1) * (Paint.N - 4) + 2;
                float lean = (p.Hash(k, 2) - 0.5f) * 0.6f;
                // Blade length is 45% to 100% of height times the tile size.
                float len = (0.45f + p.Hash(k, 3) * 0.55f) * height * Paint.N;
                float width = 1.2f + p.Hash(k, 4) * 1.6f;
                float shade = 0.65f + p.Hash(k, 5) * 0.4f;
                for (int t = 0; t < len; t++)
                {
                    float f = t / len;
                    // The centre moves by lean per row plus a term that grows with t and f, so
                    // blades curve more toward their tips.
                    float cx = root + lean * t + lean * lean * t * f * 8f;
                    // Width tapers from full at the root to 15% at the tip.
                    float w = width * (1f - f * 0.85f);
                    for (int dx = Mathf.FloorToInt(cx - w); dx <= Mathf.CeilToInt(cx + w); dx++)
                    {
                        // Skips pixels off the tile or outside the blade's half-width.
                        if (dx < 0 || dx > Paint.N - 1 || Mathf.Abs(dx - cx) > w) continue;
                        Color c = Paint.Mul(col, shade * (0.6f + f * 0.5f));
                        c.a = 1f;
                        // Row t is drawn from the bottom up, and height f rises toward the tip.
                        p.Set(dx, t, c, f);
                    }
                }
            }
        }

        /// <summary>Fern fronds, leaflets cut back short toward the tips.</summary>
        static void Fern(Paint p)
        {
            Color c = new Color(0.78f, 0.9f, 0.72f);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.Set(x, y, new Color(c.r, c.g, c.b, 0f), 0f);
            for (int f = 0; f < 5; f++)
            {
                // Five fronds fan evenly from -1 to 1 radian off vertical, each jittered by up to
                // ±0.1.
                float ang = Mathf.Lerp(-1f, 1f, f / 4f) + (p.Hash(f, 1) - 0.5f) * 0.2f;
                float len = 40f + p.Hash(f, 2) * 18f;
                // A 0.008 step gives 125 samples along each frond.
                for (float t = 0; t < 1f; t += 0.008f)
                {
                    // Droop grows with t squared and bends each frond further to its own side.
                    float droop = t * t * 0.6f * Mathf.Sign(ang);
                    float bx = 32f + Mathf.Sin(ang + droop) * len * t;
                    float by = 2f + Mathf.Cos(ang + droop) * len * t;
                    p.Set((int)bx, (int)by, Paint.Mul(c, 0.6f), t);
                    // Leaflet length shrinks from eight pixels at the base to one at the tip.
                    float leaf = (1f - t) * 7f + 1f;
                    for (int side = -1; side <= 1; side += 2)
                        for (float s = 0; s < leaf; s += 0.7f)
                        {
                            float x = bx + Mathf.Cos(ang + droop) * s * side;
                            // Leaflets run perpendicular to the frond on both sides, each lifted
                            // by 0.4 per step so they sweep upward.
                            float y = by - Mathf.Sin(ang + droop) * s * side + s * 0.4f;
                            if (x < 0 || x > Paint.N - 1 || y < 0 || y > Paint.N - 1) continue;
                            Color leafC = Paint.Mul(c, 0.7f + t * 0.35f); leafC.a = 1f;
                            p.Set((int)x, (int)y, leafC, t);
                        }
                }
            }
        }

        /// <summary>A cross plant with thin stem and simple petals.</summary>
        static void Flower(Paint p, Color petal, Color centre, int petals)
        {
            // A few short blades form the base before the stem and head are drawn over them.
            Blades(p, Hex(0x4A8A34), 6, 0.55f);
            Color stem = Hex(0x3A7A2A);
            for (int y = 0; y < 40; y++) for (int x = 31; x < 34; x++) p.Set(x, y, stem, 0.5f);
            // A small leaf grows out of the stem, widening by one pixel every two rows from row
            // 12.
            for (int y = 12; y < 22; y++)
                for (int x = 34; x < 34 + (y - 12) / 2; x++) p.Set(x, y, stem, 0.5f);
            // the flower head, petals spaced around its ring
            int cx = 32, cy = 44;
            float radius = 11f;
            // Scans a 32-pixel square around the head at (32, 44), skipping pixels off the tile.
            for (int y = cy - 16; y < cy + 16; y++) for (int x = cx - 16; x < cx + 16; x++)
            {
                if (x < 0 || x > Paint.N - 1 || y < 0 || y > Paint.N - 1) continue;
                float dx = x - cx, dy = y - cy;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float ang = Mathf.Atan2(dy, dx);
                // The petal outline swings between 8.25 and 11 pixels with the angle, making
                // petals lobes.
                float wave = radius * (0.75f + 0.25f * Mathf.Cos(ang * petals));
                if (d >= wave) continue;
                // Within 3.5 pixels of the centre the pixel is the centre colour; petals shade
                // brighter toward the middle.
                Color c = d < 3.5f ? centre : Paint.Mul(petal, 0.75f + 0.25f * (1f - d / wave) + p.V(x, y, 32, 3) * 0.15f);
                c.a = 1f;
                p.Set(x, y, c, 1f - d / wave);
            }
        }

        /// <summary>Dry branching twigs with forked tips.</summary>
        static void Twigs(Paint p)
        {
            // Fills the tile with a transparent brown before the twigs are drawn.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.Set(x, y, new Color(0.4f, 0.3f, 0.2f, 0f), 0f);
            // Draws one segment, then unless at depth 3 splits into two shorter children at its
            // end angled to either side.
            void Branch(float x, float y, float ang, float len, int depth, int seed)
            {
                for (float t = 0; t < len; t += 0.5f)
                {
                    // Angles are measured from vertical: sin gives the x step and cos the y step.
                    int cx = (int)(x + Mathf.Sin(ang) * t), cy = (int)(y + Mathf.Cos(ang) * t);
                    if (cx < 0 || cx > Paint.N - 1 || cy < 0 || cy > Paint.N - 1) continue;
                    p.Set(cx, cy, Color.Lerp(Hex(0x6A4A2A), Hex(0x9A7A50), p.Hash(seed, 1)), 0.5f);
                    // Only the trunk segment at depth 0 gets a second, darker pixel beside it,
                    // making it twice as thick.
                    if (depth == 0) p.Set(cx + 1, cy, Hex(0x5A3A1E), 0.5f);
                }
                if (depth >= 3) return;
                float ex = x + Mathf.Sin(ang) * len, ey = y + Mathf.Cos(ang) * len;
                // Children are 65% as long, and seeds 2s+1 and 2s+2 give every branch in the tree
                // its own hash.
                Branch(ex, ey, ang - 0.5f - p.Hash(seed, 2) * 0.3f, len * 0.65f, depth + 1, seed * 2 + 1);
                Branch(ex, ey, ang + 0.5f + p.Hash(seed, 3) * 0.3f, len * 0.65f, depth + 1, seed * 2 + 2);
            }
            // The main trunk starts at depth 0, so it branches through three levels (15 segments);
            // the side shoot starts at depth 1 (7 segments).
            Branch(32, 0, -0.15f, 16, 0, 1);
            Branch(32, 0, 0.6f, 12, 1, 7);
        }

        // WORKBENCH ---------------------------------------------------------

        static void BenchTop(Paint p)
        {
            // Frame is drawn over the planks before the grid, so the grid can override the
            // border's inner edge.
            Planks(p, Hex(0xB08A56), 4);
            Frame(p, Hex(0x5A4128), 4);
            // a ruled grid in the middle of the boards
            for (int y = 14; y < Paint.N - 14; y++) for (int x = 14; x < Paint.N - 14; x++)
            {
                // Grid lines every 12 pixels starting at 14, over the central area 14 pixels in
                // from each edge.
                bool line = ((x - 14) % 12 == 0) || ((y - 14) % 12 == 0);
                Color c = line ? Hex(0x3A2A1A) : Color.Lerp(Hex(0x8A6A44), Hex(0x9A7A50), p.Fbm(x, y, 8, 2));
                c.a = 1f;
                p.Set(x, y, c, line ? 0.2f : 0.5f);
            }
        }

        /// <summary>Planks with a small anvil and a hammer drawn over them.</summary>
        static void BenchSide(Paint p)
        {
            Planks(p, Hex(0x9A7448), 4);
            Frame(p, Hex(0x5A4128), 3);
            // anvil body: flat face, waist, foot
            for (int y = 26; y < Paint.N - 12; y++) for (int x = 10; x < 30; x++)
            {
                // t runs from 0 at row 26 to nearly 1 at the top of the anvil.
                float t = (y - 26) / (float)(Paint.N - 38);
                // Only the band between t * 4 and 6 + t * 10 pixels from x = 10 is filled, so the
                // anvil widens toward its top.
                if (x - 10 >= 6 + t * 10 || x - 10 <= t * 4) continue;
                p.Set(x, y, Color.Lerp(Hex(0xB8BCC4), Hex(0x8A8E96), t), 0.8f);
            }
            // a dark block beside the anvil
            for (int y = Paint.N - 18; y < Paint.N - 8; y++) for (int x = 8; x < 18; x++)
                p.Set(x, y, Hex(0x6A3A1E), 0.9f);
            // a hammer: the handle, then its head
            for (int y = 18; y < 50; y++) for (int x = 42; x < 46; x++)
                p.Set(x, y, Hex(0x7A5030), 0.8f);
            // The hammer head is drawn after the handle and overlaps its upper end.
            for (int y = Paint.N - 20; y < Paint.N - 10; y++) for (int x = 36; x < 52; x++)
                p.Set(x, y, Hex(0x5A5C62), 1f);
        }

        // FURNACE ------------------------------------------------------------

        /// <summary>Stone walls with the opening cut out and a glowing mouth behind it.</summary>
        static void Furnace(Paint p)
        {
            Rock(p, Hex(0x7C7D82), Hex(0x5C5D62), 0.12f, false);
            Frame(p, Hex(0x4A4B50), 3);
            // After Rock and Frame, every pixel's alpha is zeroed; only the lining and mouth drawn
            // below get opaque alpha again.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.C[Paint.I(x, y)].a = 0f;
            // an arched opening: dark lining at its edge, embers inside
            for (int y = 8; y < 30; y++) for (int x = 14; x < Paint.N - 14; x++)
            {
                // At row 24 and above, pixels outside an ellipse of half-width 18 and half-height
                // 6 are skipped, rounding the top of the opening.
                if (y >= 24 && (x - 32) * (x - 32) / 324f + (y - 24) * (y - 24) / 36f >= 1f) continue;
                // A two-pixel lining on the sides and bottom of the opening is dark and opaque.
                if (x < 16 || x > Paint.N - 17 || y < 10) { p.Set(x, y, Hex(0x2A2A2E), 0.3f); continue; }
                float heat = p.Fbm(x, y, 8, 2);
                // Heat falls off toward row 22 and above, so the glow is strongest near the bottom
                // of the opening.
                float depth = Mathf.Clamp01((22 - y) / 14f) * heat;
                // Mouth colour goes from near-black through red to pale orange as depth rises,
                // reaching full glow at depth 2/3.
                Color mouth = Color.Lerp(Hex(0x140C08), Color.Lerp(Hex(0xC0400A), Hex(0xFFC050), depth), depth * 1.5f);
                mouth.a = Mathf.Clamp01(depth * 1.6f);   // unburnt corners drop out, leaving a ragged edge
                p.Set(x, y, mouth, 0f);
            }
            // three dark vents above the mouth
            for (int k = 0; k < 3; k++)
                for (int y = Paint.N - 22; y < Paint.N - 12; y++)
                    for (int x = 18 + k * 10; x < 24 + k * 10; x++)
                    {
                        // Vents are dark but transparent, so they stay out of the alpha mask like
                        // the rest of the stone.
                        Color c = Hex(0x26262A); c.a = 0f;
                        p.Set(x, y, c, 0.2f);
                    }
        }

        static void Metal(Paint p, Color light, Color dark)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // A high streak count across x gives fine brushed lines.
                float brush = p.Streak(x, y, 48, 2, 2);
                float n = p.Fbm(x, y, 4, 2);
                // edge rises from 0 at the border to 1 five pixels in, darkening the rim and
                // shaping its height.
                float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(x, Paint.N - 1 - x), Mathf.Min(y, Paint.N - 1 - y)) / 5f);
                Color c = Color.Lerp(dark, light, 0.55f + brush * 0.25f + n * 0.2f) * (0.75f + edge * 0.25f);
                // The outermost pixel ring is set to a dark outline.
                if (Mathf.Min(Mathf.Min(x, Paint.N - 1 - x), Mathf.Min(y, Paint.N - 1 - y)) < 1f) c = Paint.Mul(dark, 0.7f);
                c.a = 1f; p.Set(x, y, c, edge);
            }
            // four bright rivet heads, one in each corner
            int[][] rivets = { new[] { 8, 8 }, new[] { Paint.N - 9, 8 }, new[] { 8, Paint.N - 9 }, new[] { Paint.N - 9, Paint.N - 9 } };
            foreach (var r in rivets)
                for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
                {
                    // Keeps offsets with dx² + dy² up to 5, a 21-pixel disc around each rivet
                    // centre.
                    if (dx * dx + dy * dy > 5) continue;
                    // Lower rows of the rivet are blended more toward white (0.46 at dy = -2, 0.14
                    // at dy = 2), and its height 1.2 sits above the plate.
                    p.Set(r[0] + dx, r[1] + dy, Color.Lerp(light, Color.white, 0.3f - dy * 0.08f), 1.2f);
                }
        }

        // CHEST -------------------------------------------------------------

        /// <summary>Planks inside a dark band with a lid seam, a metal lock on the front.</summary>
        static void Chest(Paint p, bool front)
        {
            Planks(p, Hex(0xA0763E), 4);
            // a dark band round the box and along the lid seam
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // The band covers 8 pixels each side, the bottom four rows, and rows 52..56 across
                // the top area.
                bool inner = x >= 8 && x < Paint.N - 8 && y >= 4 && (y < 52 || y >= 57);
                // Rows 34..37 form the lid seam across the whole face.
                bool seam = y >= 34 && y < 38;
                if (!inner || seam)
                {
                    float n = p.Fbm(x, y, 8, 2);
                    Color c = Color.Lerp(Hex(0x2C2A2A), Hex(0x55524E), n);
                    // Rows 37, 3 and N-8 darken to 60% to draw crisp lines along the band edges.
                    if (y == 37 || y == 3 || y == Paint.N - 8) c = Paint.Mul(c, 0.6f);
                    c.a = 1f; p.Set(x, y, c, 0.9f);
                }
            }
            // bolts down both sides
            foreach (var b in new[] { new[] { 6, 2 }, new[] { Paint.N - 7, 2 }, new[] { 6, Paint.N - 10 }, new[] { Paint.N - 7, Paint.N - 10 }, new[] { 6, 36 }, new[] { Paint.N - 7, 36 } })
                p.Set(b[0], b[1], Hex(0x9A968E), 1.2f);
            // Side faces stop here; only the front gets the lock plate.
            if (!front) return;
            // a metal lock plate across the front over the seam, with a keyhole
            for (int y = 26; y < 44; y++) for (int x = 26; x < 38; x++)
            {
                // A 12 by 18 pixel plate centred over the seam, with a one-pixel dark edge.
                bool edge = x == 26 || x == 37 || y == 26 || y == 43;
                float t = (y - 26) / 18f;
                Color c = edge ? Hex(0x6A4A14) : Color.Lerp(Hex(0xF0C858), Hex(0xA87A22), t);
                // A four by four dark keyhole near the lower part of the plate.
                if (x >= 30 && x < 34 && y >= 29 && y < 33) c = Hex(0x2A1C0C);
                c.a = 1f; p.Set(x, y, c, edge ? 0.8f : 1.2f);
            }
        }

        /// <summary>Plain lid inside a dark border, no lock.</summary>
        static void ChestTop(Paint p)
        {
            Planks(p, Hex(0xA0763E), 4);
            // An eight-pixel dark border on all four sides, with no seam or lock.
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                if (x < 8 || x >= Paint.N - 8 || y < 8 || y >= Paint.N - 8)
                {
                    Color c = Color.Lerp(Hex(0x2C2A2A), Hex(0x55524E), p.Fbm(x, y, 8, 2));
                    c.a = 1f; p.Set(x, y, c, 0.9f);
                }
        }

        static void Wool(Paint p, Color col)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // shaggy cells with slightly different lengths, brighter on the tips
                float n = p.Fbm(x, y, 8, 3);
                float shine = p.V(x, y, 32, 3);
                // Twelve cells give small tufts, and their borders add a slight ridge.
                p.Cells(x, y, 12, out float d1, out float d2, out int c);
                float edge = Mathf.Clamp01((d2 - d1) / 3f);
                // Brightness is 0.8 to 1.1 before a 0.08 dip where the shine noise is above 0.82.
                float v = 0.8f + n * 0.22f + edge * 0.08f - (shine > 0.82f ? 0.08f : 0f);
                Color out_ = Paint.Mul(col, v);
                out_.a = 1f;
                p.Set(x, y, out_, n * 0.6f + edge * 0.4f);
            }
        }

        static void BedTop(Paint p, bool head)
        {
            Color linen = Hex(0xA8302C);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 8, 3);
                Color c = Paint.Mul(linen, 0.82f + n * 0.25f);
                float h = n * 0.5f;
                // fold lines in a checker like folded cloth
                if ((x + 4) % 16 == 0 || (y + 4) % 16 == 0) { c = Paint.Mul(linen, 0.62f); h = 0f; }
                // frame
                if (x < 3 || x > 60) { c = Paint.Mul(linen, 0.7f); h = 0.2f; }
                // The head half draws a pillow over the top of the blanket; the foot half keeps
                // only blanket and frame.
                if (head)
                {
                    // the long centre flat, then two rounded pillow ends pressed into the top
                    if (y > 30 && y < 34) { c = Color.Lerp(Hex(0xE8E2D4), linen, 0.3f); h = 0.6f; }
                    else if (y >= 34)
                    {
                        float dxN = (x - 32) / 26f, dyN = (y - 48) / 11f;
                        // A fourth-power superellipse centred at (32, 48) with half-sizes 26 and
                        // 11 gives a pillow with flat sides and rounded corners.
                        float round = dxN * dxN * dxN * dxN + dyN * dyN * dyN * dyN;
                        if (round < 1f)
                        {
                            c = Color.Lerp(Hex(0xF2EEE6), Hex(0xC8C2B4), round * 0.8f + n * 0.2f);
                            // The pillow is highest at its centre and falls to 0.2 at its rim.
                            h = 1f - round * 0.8f;
                        }
                        else { c = Color.Lerp(Hex(0xE8E2D4), Hex(0xD0C8B8), n); h = 0.4f; }
                    }
                }
                c.a = 1f; p.Set(x, y, c, h);
            }
        }

        /// <summary>Plank frame, a band of blanket across the middle and a darker strip along the bottom.</summary>
        static void BedSide(Paint p)
        {
            // Planks fill the whole face; only rows 20..35 and the bottom 12 rows are painted
            // over.
            Planks(p, Hex(0x8A6038), 4);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                if (y >= 20 && y < 36)
                {
                    float n = p.Fbm(x, y, 8, 3);
                    Color linen = Paint.Mul(Hex(0xA8302C), 0.8f + n * 0.25f);
                    // The top row of the blanket is darker, marking its edge.
                    if (y == 20) linen = Paint.Mul(Hex(0xA8302C), 0.55f);
                    linen.a = 1f;
                    p.Set(x, y, linen, 0.5f + n * 0.3f);
                }
                else if (y < 12)
                {
                    Color bark = Paint.Mul(Hex(0x6A4428), 0.85f + p.Streak(x, y, 2, 10, 2) * 0.3f);
                    bark.a = 1f; p.Set(x, y, bark, 0.6f);
                }
            }
        }

        // MOLTEN ARTERY -------------------------------------------------------

        static void Lava(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 4);
                p.Cells(x, y, 5, out float d1, out float d2, out _);
                // seam is high near cell borders, so the brightest streams follow the crust
                // cracks.
                float seam = Mathf.Clamp01(1f - (d2 - d1) / 6f);
                // With n = 0.5 and seam = 0.5, v = 0.65^1.5 ≈ 0.52, which falls in the bright ramp
                // at about 27% of the way from orange to yellow.
                float v = Mathf.Pow(Mathf.Clamp01(n * 0.9f + seam * 0.7f - 0.15f), 1.5f);
                // Below 0.35 the pixel is dark crust shading to red; above it, orange shading to
                // yellow.
                Color col = v < 0.35f
                    ? Color.Lerp(Hex(0x5A1404), Hex(0xA8320A), v / 0.35f)
                    : Color.Lerp(Hex(0xD8500E), Hex(0xFFB83A), (v - 0.35f) / 0.65f);
                col.a = 1f;
                // Height is inverted, so the bright molten streams sit low and the crust stands
                // up.
                p.Set(x, y, col, 1f - v);
            }
        }

        static void Obsidian(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 4, 4);
                p.Cells(x, y, 6, out float d1, out float d2, out int c);
                float shade = p.Hash(c, 3);
                // glass rises over 2.5 units from a cell border, so borders get a narrow band.
                float glass = Mathf.Clamp01((d2 - d1) / 2.5f);
                Color col = Color.Lerp(Hex(0x0C0814), Hex(0x2A1E3E), shade * 0.6f + n * 0.4f);
                // Within that band the colour lightens to pale purple, brightest exactly on the
                // border.
                if (glass < 0.4f) col = Color.Lerp(Hex(0x5A4A7A), col, glass / 0.4f);
                col.a = 1f;
                p.Set(x, y, col, shade * 0.7f + glass * 0.3f);
            }
        }

        // ENCHANTING TABLE ---------------------------------------------------

        static void EnchantTop(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 8, 3);
                Color c = Color.Lerp(Hex(0x6A1420), Hex(0x9A2232), n);
                float h = 0.4f + n * 0.2f;
                // Distance to the nearest tile edge drives the layered border.
                int border = Mathf.Min(Mathf.Min(x, Paint.N - 1 - x), Mathf.Min(y, Paint.N - 1 - y));
                // Four dark rows, then two gold rows, then the red cloth inside.
                if (border < 4) { c = Paint.Mul(Hex(0x2A1838), 0.8f + n * 0.4f); h = 0.8f; }
                else if (border < 6) { c = Hex(0xE0B04A); h = 0.9f; }
                // an open book in the middle, its spine left bare
                if (Mathf.Abs(x - 32) < 14 && Mathf.Abs(y - 32) < 10 && Mathf.Abs(x - 32) > 1)
                {
                    c = Color.Lerp(Hex(0xE8DCC0), Hex(0xFAF2DC), n);
                    h = 0.7f;
                    // Every fourth row on each page, inset from the spine and page edges, is a
                    // purple line of text.
                    if (y % 4 == 0 && Mathf.Abs(x - 32) > 4 && Mathf.Abs(x - 32) < 12) c = Hex(0x6A4AB0);
                }
                c.a = 1f; p.Set(x, y, c, h);
            }
        }

        static void EnchantSide(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 6, 4);
                Color c = Color.Lerp(Hex(0x120C1C), Hex(0x2A2038), n);
                float h = n;
                // The top 19 rows form a red band whose lowest two rows are gold trim.
                if (y > Paint.N - 20)
                {
                    c = Color.Lerp(Hex(0x6A1420), Hex(0x9A2232), n);
                    h = 0.5f;
                    if (y < Paint.N - 17) { c = Hex(0xE0B04A); h = 0.9f; }
                }
                // framed glyph cells
                else
                {
                    // Glyphs fill 10 by 12 pixel cells, each choosing one of three patterns from
                    // its hash.
                    int cellX = x / 10, cellY = y / 12;
                    float pick = p.Hash(cellX * 7 + cellY, 3);
                    int ox = x % 10, oy = y % 12;
                    // The patterns are a plus, an X, and three straight strokes.
                    bool glyph = pick < 0.33f ? (ox == 4 || oy == 5) : pick < 0.66f ? (ox == oy || ox == 9 - oy) : (ox == 2 || oy == 2 || ox == 7);
                    // The inset keeps a blank margin around each glyph, and the bottom five rows
                    // stay plain.
                    if (glyph && ox > 0 && ox < 9 && oy > 1 && oy < 10 && y > 4)
                    { c = Hex(0xB07AFF); h = 0.2f; }
                }
                c.a = 1f; p.Set(x, y, c, h);
            }
        }

        // CROPS AND WATER ----------------------------------------------------

        static void Farmland(Paint p, bool wet)
        {
            Color hi = wet ? Hex(0x4A3220) : Hex(0x7A5A3A), lo = wet ? Hex(0x2E1E12) : Hex(0x5A4028);
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                float n = p.Fbm(x, y, 6, 3);
                // A cosine over each 16-row period makes four furrows across the tile, highest at
                // the start of each period.
                float furrow = 0.5f + 0.5f * Mathf.Cos(y % 16 / 16f * Mathf.PI * 2f);
                Color c = Color.Lerp(lo, hi, n * 0.6f + furrow * 0.4f);
                // The two outermost pixel rings darken to 80% to outline the block.
                if (x < 2 || x > Paint.N - 3 || y < 2 || y > Paint.N - 3) c = Paint.Mul(c, 0.8f);
                c.a = 1f; p.Set(x, y, c, furrow * 0.7f + n * 0.3f);
            }
        }

        /// <summary>A row of stalks for one growth stage, with ears on the later ones.</summary>
        static void Wheat(Paint p, int stage)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.Set(x, y, new Color(0, 0, 0, 0), 0f);
            // Stage indexes this four-entry table, so it must be 0 to 3.
            float height = new[] { 0.30f, 0.55f, 0.80f, 0.98f }[stage];
            Color dark = stage == 3 ? Hex(0xB89A40) : stage == 2 ? Hex(0x8AA83A) : Hex(0x5A9A2E);
            Color light = stage == 3 ? Hex(0xE2BC5A) : Hex(0x9AB848);
            int stalks = 9;
            for (int k = 0; k < stalks; k++)
            {
                // Nine stalks spread evenly between x 4 and N-4, each moved by up to ±2 pixels.
                float baseX = 4 + k * (Paint.N - 8.0f) / (stalks - 1) + (p.Hash(k, 1) - 0.5f) * 4;
                float lean = (p.Hash(k, 2) - 0.5f) * 0.25f;
                // Stalk length is 80% to 100% of the stage's height fraction of the tile.
                float len = (0.8f + p.Hash(k, 3) * 0.2f) * height * Paint.N;
                for (int t = 0; t < len; t++)
                {
                    float f = t / len;
                    float cx = baseX + lean * t;
                    // the ear is fatter than the stalk below it
                    float spread = stage >= 2 && f > 0.62f
                        ? 2.4f * (1f - (f - 0.62f) * 1.6f) + 0.6f
                        : 1.0f;
                    for (int dx = Mathf.FloorToInt(cx - spread); dx <= Mathf.CeilToInt(cx + spread); dx++)
                    {
                        if (dx < 0 || dx > Paint.N - 1 || Mathf.Abs(dx - cx) > spread) continue;
                        bool ear = stage >= 2 && f > 0.62f;
                        Color c = ear
                            ? Paint.Mul(light, 0.75f + 0.35f * ((t + dx & 2) == 0 ? 1f : 0.6f))
                            : Paint.Mul(dark, 0.7f + f * 0.4f);
                        c.a = 1f;
                        p.Set(dx, t, c, f);
                    }
                }
                // Ripe wheat at stage 3 has no side leaves.
                if (stage >= 3) continue;
                // a few blades peeling off the stalk
                for (int t = 0; t < 10; t++)
                {
                    // Even stalks send their leaf right, odd ones left, rising from 30% of the
                    // stalk's height.
                    int x = Mathf.RoundToInt(baseX + (k % 2 == 0 ? t : -t) * 0.9f);
                    int y = Mathf.RoundToInt(len * 0.3f + t * 0.6f);
                    if (x < 0 || x > Paint.N - 1 || y > Paint.N - 1) continue;
                    Color c = Paint.Mul(Hex(0x5A9A2E), 0.8f); c.a = 1f;
                    p.Set(x, y, c, 0.3f);
                }
            }
        }

        static void Sapling(Paint p, Color leaf, Color bark, bool pine)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.Set(x, y, new Color(0, 0, 0, 0), 0f);
            // a short bare trunk going up under the crown
            for (int y = 0; y < 34; y++)
                for (int x = 30; x <= 33; x++)
                {
                    // The trunk brightens slightly from its left column to its right.
                    Color c = Paint.Mul(bark, 0.8f + (x - 30) * 0.08f);
                    c.a = 1f; p.Set(x, y, c, 0.5f);
                }
            for (int y = 14; y < 62; y++) for (int x = 4; x < Paint.N - 4; x++)
            {
                float dx = x - 32f, dy = y - 38f;
                // A pine crown is a triangle narrowing upward with two blank rows in every eight,
                // making tiers; a broadleaf crown is an ellipse centred at (32, 38).
                bool inside = pine
                    ? Mathf.Abs(dx) < (62 - y) * 0.48f && (y % 8) < 6
                    : dx * dx / 520f + dy * dy / 380f < 1f;
                if (!inside) continue;
                float n = p.Fbm(x, y, 8, 3);
                // Broadleaf crowns drop pixels where noise is below 0.32, leaving gaps in the
                // foliage.
                if (!pine && n < 0.32f) continue;
                Color c = Paint.Mul(leaf, 0.6f + n * 0.6f);
                c.a = 1f;
                p.Set(x, y, c, n);
            }
        }

        /// <summary>Three green stalks up a mostly empty square, pale nodes partway up.</summary>
        static void Cane(Paint p)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
                p.Set(x, y, new Color(0, 0, 0, 0), 0f);
            Color stem = Hex(0x8EC060);
            // Three stalks at x 12, 30 and 48, each seven pixels wide and spanning the full
            // height.
            foreach (int cx0 in new[] { 12, 30, 48 })
                for (int y = 0; y < Paint.N; y++)
                    for (int x = cx0 - 3; x <= cx0 + 3; x++)
                    {
                        // Nodes are two pale rows every 20, offset by each stalk's x so they do
                        // not line up.
                        bool node = ((y + cx0) % 20) < 2;
                        float edge = 1f - Mathf.Abs(x - cx0) / 3.5f;
                        Color c = Paint.Mul(node ? Hex(0xC8D890) : stem, 0.6f + edge * 0.5f);
                        c.a = 1f;
                        p.Set(x, y, c, edge);
                    }
            // leaves peeling off the stalks
            for (int k = 0; k < 3; k++)
                for (int t = 0; t < 14; t++)
                {
                    // Each leaf runs diagonally up and right from its stalk, with later stalks
                    // starting lower.
                    int x = 14 + k * 18 + t;
                    int y = 40 - k * 12 + t / 2;
                    if (x >= Paint.N || y >= Paint.N) continue;
                    Color c = Hex(0x6AA040); c.a = 1f;
                    p.Set(x, y, c, 0.4f);
                }
        }

        /// <summary>Lengthwise strands of straw, or the tied top face of the bale.</summary>
        static void Hay(Paint p, bool top)
        {
            for (int y = 0; y < Paint.N; y++) for (int x = 0; x < Paint.N; x++)
            {
                // Top faces stream their strands one way and side faces the other by swapping
                // Streak's arguments.
                float streak = top ? p.Streak(x, y, 4, 16, 3) : p.Streak(y, x, 2, 16, 3);
                Color c = Color.Lerp(Hex(0xA08428), Hex(0xE0C460), streak);
                float h = streak;
                // two twine bands across the bale
                if (!top && (Mathf.Abs(y - 16) < 2 || Mathf.Abs(y - (Paint.N - 17)) < 2))
                { c = Hex(0x8A3A22); h = 0.9f; }
                if (top && (Mathf.Abs(x - 16) < 2 || Mathf.Abs(x - (Paint.N - 17)) < 2))
                { c = Hex(0x8A3A22); h = 0.9f; }
                c.a = 1f;
                p.Set(x, y, c, h);
            }
        }
    }
}

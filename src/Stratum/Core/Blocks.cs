/*
 * Builds the definition of every block id once, in the static constructor, from compact text rows,
 * and serves them by id. Each row is split into fields and expanded into one BlockDef per facing
 * variant, with BaseId tying a variant run such as lit furnaces back to its family's first id. Ids
 * that no row covers are filled with the air definition, so Get returns a definition for every
 * byte. IsWater and IsLava read the Fluid kind that the row's flags set.
 */
using System;
using System.Linq;

namespace Stratum.Core
{
    /// <summary>
    /// The order must stay as it is: Cube is 0, and the loader maps the flag characters "+T_|#sb"
    /// to 1 through 7, so Cross is '+', Torch 'T', Flat '_', Thin '|', Pane '#', Sign 's' and Low
    /// 'b'.
    /// </summary>
    public enum Shape { Cube, Cross, Torch, Flat, Thin, Pane, Sign, Low }

    /// <summary>A block's material, which picks its dig, break, place and step sounds.</summary>
    public enum Sound { Stone, Earth, Wood, Metal, Gravel, Snow, Glass, Plant, Fabric }

    /// <summary>
    /// Values stored in BlockDef.Fluid; the W and L flags set Water and Lava, and every other row
    /// gets None.
    /// </summary>
    public static class FluidKind
    {
        public const int None = 0, Water = 1, Lava = 2;
    }

    /// <summary>What a block id is. Facing is quarter turns about y; a front looks toward -z turned by it.</summary>
    public sealed class BlockDef
    {
        /// <summary>
        /// BaseId is the id after ^ in a row, else the row's first id, so all of lit_furnace 50 to
        /// 53 have BaseId 46; Facing is the variant's index in its run, 0 to 3.
        /// </summary>
        public byte Id, BaseId;
        public string Key, Name, Item;          // Item: what the block is held as, null when it can't be
        public Tex Top, Side, Bottom, Front;
        /// <summary>
        /// Defaults are for a plain cube; the loader sets each of these from the flags on every
        /// row.
        /// </summary>
        public bool Solid = true, Opaque = true, Climb, Sway, Container;
        public int Fluid, Light, Facing, Tier; // Tier: the pickaxe (or other Tool) tier needed for the drop
        public Shape Shape;
        public float Hardness;                 // below zero: can't be dug
        public Tool Tool;
        public Sound Sound;
        public string Drop;                    // null: nothing
        /// <summary>
        /// DropN is the count after * in the drop field; Chance is the percentage after % as a
        /// fraction, so "%8" gives 0.08 and no % gives 1.
        /// </summary>
        public int DropN = 1;
        public float Chance = 1;
    }

    public static class Blocks
    {
        /// <summary>
        /// Each name equals the id its row in Table gives; ids skipped here are facing variants or
        /// rows code reaches by offset, such as Furnace + 1 to + 3 or RedFlower + 1 and + 2.
        /// </summary>
        public const byte Air = 0, Stone = 1, Granite = 2, Basalt = 3, Limestone = 4, Dirt = 5, Grass = 6, Sand = 7, Gravel = 8, Clay = 9,
            Mud = 10, Snow = 11, SnowyGrass = 12, Ice = 13, Water = 14, Obsidian = 15, OakLog = 16, OakLeaves = 17, BirchLog = 18,
            BirchLeaves = 19, SpruceLog = 20, SpruceLeaves = 21, Cactus = 22, OakPlanks = 23, Cobble = 26, Bricks = 28, Glass = 31,
            CoalOre = 32, CopperOre = 33, IronOre = 34, GoldOre = 35, DiamondOre = 36, Sunstone = 37, Torch = 38, TallGrass = 39, Fern = 40,
            RedFlower = 41, DeadBush = 44, Workbench = 45, Furnace = 46,
            Anvil = 55, Cauldron = 56, EnchantingTable = 57, Chest = 58, Satchel = 62, Bed = 63, BedHead = 67, Wool = 71, Lava = 79,
            Door = 81, DoorTop = 85, OpenDoor = 89, Trapdoor = 97, OpenTrapdoor = 98, Ladder = 99, IronBars = 103,
            MaxiteOre = 104, CrimsonStone = 105, Ash = 106, CrimsonBricks = 107, EmberOre = 108, Portal = 109, RedDust = 110, RedDustOn = 111,
            Lever = 112, LeverOn = 113, RedTorch = 114, RedTorchOff = 115, Lamp = 116, LampOn = 117, Repeater = 118, RepeaterOn = 122,
            Rail = 126, RailCorner = 128, RailSlope = 132, BoosterRail = 136, IceloreOre = 138, TitaniumBlock = 139, Farmland = 140,
            WetFarmland = 141, Wheat = 142, OakSapling = 146, BirchSapling = 147, SpruceSapling = 148, SugarCane = 149, HayBale = 150,
            Bedrock = 151, Sign = 152, WallSign = 156;

        // id[+variants by facing][^family] key faces(top/side/bottom/front) hardness tool+tier sound drop(= itself, *count, %chance) flags light
        // flags: n not solid, t not opaque, c climb, w sway, x container, W water, L lava, i not held; shape + cross T torch _ flat | thin # pane s sign b low
        static readonly string[] Table =
        {
            "0 air Stone -1 - Stone - nti",
            "1 stone Stone 1.5 p1 Stone cobble",
            "2 granite Granite 1.5 p1 Stone =",
            "3 basalt Basalt 2 p1 Stone =",
            "4 limestone Limestone 1.2 p1 Stone =",
            "5 dirt Dirt 0.5 s Earth =",
            "6 grass GrassTop/GrassSide/Dirt 0.6 s Earth dirt i",
            "7 sand Sand 0.5 s Earth =",
            "8 gravel Gravel 0.6 s Gravel =",
            "9 clay Clay 0.6 s Earth =",
            "10 mud Mud 0.5 s Earth =",
            "11 snow Snow 0.2 s Snow =",
            "12 snowy_grass Snow/SnowSide/Dirt 0.6 s Earth dirt i",
            "13 ice Ice 0.5 p Glass - ti",
            "14 water Water -1 - Earth - ntWi",
            "15 obsidian Obsidian 50 p3 Stone =",
            "16 oak_log OakTop/OakLog 2 a Wood =",
            "17 oak_leaves OakLeaves 0.2 x Plant oak_sapling%8 twi",
            "18 birch_log BirchTop/BirchLog 2 a Wood =",
            "19 birch_leaves BirchLeaves 0.2 x Plant birch_sapling%8 twi",
            "20 spruce_log SpruceTop/SpruceLog 2 a Wood =",
            "21 spruce_leaves SpruceLeaves 0.2 x Plant spruce_sapling%8 twi",
            "22 cactus CactusTop/CactusSide 0.4 - Plant =",
            "23 oak_planks PlanksOak 2 a Wood =",
            "24 birch_planks PlanksBirch 2 a Wood =",
            "25 spruce_planks PlanksSpruce 2 a Wood =",
            "26 cobble Cobblestone 2 p1 Stone =",
            "27 mossy_cobble Mossy 2 p1 Stone =",
            "28 bricks Bricks 2 p1 Stone =",
            "29 lime_bricks LimeBricks 2 p1 Stone =",
            "30 black_bricks BlackBricks 2 p1 Stone =",
            "31 glass Glass 0.3 - Glass - t",
            "32 coal_ore CoalOre 3 p1 Stone coal i",
            "33 copper_ore CopperOre 3 p2 Stone =",
            "34 iron_ore IronOre 3 p2 Stone =",
            "35 gold_ore GoldOre 3 p3 Stone =",
            "36 diamond_ore DiamondOre 3 p3 Stone diamond i",
            "37 sunstone Sunstone 0.3 - Glass sunstone_shard*3 - 15",
            "38 torch Torch 0 - Wood = ntT 14",
            "39 tall_grass TallGrass 0 - Plant seeds%12 nt+wi",
            "40 fern Fern 0 - Plant seeds%12 nt+wi",
            "41 red_flower FlowerRed 0 - Plant = nt+w",
            "42 yellow_flower FlowerYellow 0 - Plant = nt+w",
            "43 blue_flower FlowerBlue 0 - Plant = nt+w",
            "44 dead_bush DeadBush 0 - Plant stick nt+i",
            "45 workbench CraftTop/CraftSide/PlanksOak 2.5 a Wood =",
            "46+4 furnace FurnaceSide/FurnaceSide/FurnaceSide/FurnaceFront 3.5 p1 Stone =",
            "50+4^46 lit_furnace FurnaceSide/FurnaceSide/FurnaceSide/FurnaceAlight 3.5 p1 Stone furnace i 13",
            "54^46 forge ForgeTop/ForgeSide 3.5 p1 Metal =",
            "55 anvil Anvil/AnvilSide 5 p1 Metal =",
            "56 cauldron Cauldron 2 p1 Metal =",
            "57 enchanting_table EnchantTop/Enchanter/Obsidian 5 p1 Stone =",
            "58+4 chest ChestTop/ChestSide/ChestTop/ChestFront 2.5 a Wood = x",
            "62 satchel Hide 0.5 - Fabric - xi",
            "63+4 bed BedTop/BedSide/PlanksOak 0.2 - Fabric = tb",
            "67+4^63 bed_head BedHeadTop/BedSide/PlanksOak 0.2 - Fabric bed tbi",
            "71 white_wool WoolWhite 0.8 x Fabric =",
            "72 red_wool WoolRed 0.8 x Fabric =",
            "73 green_wool WoolGreen 0.8 x Fabric =",
            "74 brown_wool WoolBrown 0.8 x Fabric =",
            "75 blue_wool WoolBlue 0.8 x Fabric =",
            "76 yellow_wool WoolYellow 0.8 x Fabric =",
            "77 purple_wool WoolPurple 0.8 x Fabric =",
            "78 black_wool WoolBlack 0.8 x Fabric =",
            "79 lava Lava -1 - Stone - ntLi 15",
            "80 coal_block Coal 5 p1 Stone =",
            "81+4 door DoorLower 3 a Wood = t|",
            "85+4^81 door_top DoorUpper 3 a Wood door t|i",
            "89+4^81 open_door DoorLower 3 a Wood door nt|i",
            "93+4^81 open_door_top DoorUpper 3 a Wood door nt|i",
            "97 trapdoor Trapdoor 3 a Wood = tb",
            "98^97 open_trapdoor Trapdoor 3 a Wood trapdoor nt|i",
            "99+4 ladder Ladder 0.4 a Wood = ntc|",
            "103 iron_bars IronBars 5 p1 Metal = t#",
            "104 maxite_ore MaxiteOre 3 p3 Stone red_dust*4 i",
            "105 crimson_stone CrimsonStone 1.5 p1 Stone =",
            "106 ash Sand2 0.5 s Earth =",
            "107 crimson_bricks CrimsonBricks 2 p1 Stone =",
            "108 ember_ore EmberOre 3 p3 Stone ember*2 i 7",
            "109 portal Portal -1 - Glass - nti 11",
            "110 red_dust RedDust 0 - Stone = nt_",
            "111^110 red_dust_on RedDustGlow 0 - Stone red_dust nt_i",
            "112 lever Lever 0.5 - Wood = nt_",
            "113^112 lever_on Lever 0.5 - Wood lever nt_i",
            "114 red_torch RedTorchOn 0 - Wood = ntT 7",
            "115^114 red_torch_off RedTorchOff 0 - Wood red_torch ntTi",
            "116 lamp LampOff 0.3 - Glass =",
            "117^116 lamp_on LampOn 0.3 - Glass lamp i 15",
            "118+4 repeater RepeaterOff 0 - Stone = nt_",
            "122+4^118 repeater_on RepeaterOn 0 - Stone repeater nt_i",
            "126+2 rail Rail 0.7 p Metal = nt_",
            "128+4^126 rail_corner RailCorner 0.7 p Metal rail nt_i",
            "132+4^126 rail_slope Rail 0.7 p Metal rail nt_i",
            "136+2 booster_rail RailBooster 0.7 p Metal = nt_",
            "138 icelore_ore IceloreOre 3 p3 Stone =",
            "139 titanium_block TitaniumBlock 5 p3 Metal =",
            "140 farmland FarmlandDry/Dirt/Dirt 0.6 s Earth dirt i",
            "141^140 wet_farmland FarmlandWet/Dirt/Dirt 0.6 s Earth dirt i",
            "142 wheat_crop CropWheat0 0 - Plant seeds nt+wi",
            "143^142 wheat_crop CropWheat1 0 - Plant seeds nt+wi",
            "144^142 wheat_crop CropWheat2 0 - Plant seeds nt+wi",
            "145^142 wheat_crop CropWheat3 0 - Plant wheat nt+wi",
            "146 oak_sapling SaplingOak 0 - Plant = nt+w",
            "147 birch_sapling SaplingBirch 0 - Plant = nt+w",
            "148 spruce_sapling SaplingSpruce 0 - Plant = nt+w",
            "149 sugar_cane SugarCane 0 - Plant = nt+w",
            "150 hay_bale HayTop/HaySide 0.5 - Plant =",
            "151 bedrock Basalt -1 - Stone - i",
            "152+4 sign PlanksOak 1 a Wood = nts",
            "156+4 wall_sign PlanksOak 1 a Wood sign nt|i",
        };

        /// <summary>
        /// One slot per byte value, so Get can index with any id without a range check.
        /// </summary>
        static readonly BlockDef[] _defs = new BlockDef[256];

        static Blocks()
        {
            foreach (var line in Table)
            {
                var f = line.Split(' ');
                // For "50+4^46", fam[1] is the family id 46, and span gives the first id 50 and
                // the count 4, so ids 50 to 53 are made.
                var fam = f[0].Split('^'); var span = fam[0].Split('+');
                int id = int.Parse(span[0]), n = span.Length > 1 ? int.Parse(span[1]) : 1;
                // Face names must be Tex members, or Enum.Parse throws while the class is being
                // set up.
                var t = Array.ConvertAll(f[2].Split('/'), Enum.Parse<Tex>);
                // Flags are the optional eighth field, and rows that give a light but no flags put
                // "-" there; drop keeps only the name before * or %, so "oak_sapling%8" gives
                // oak_sapling, "=" means the block's own key and "-" means none.
                string flags = f.Length > 7 ? f[7] : "", drop = f[6].Split('*', '%')[0];
                // Only variant 0 of a run gets an Item, and only without the i flag. With fewer
                // than four faces, Side falls back to the first and Bottom to the first, while
                // Front falls back to the second or else the first, so "OakTop/OakLog" gives top
                // and bottom OakTop and side and front OakLog. Tool is one past the letter's place
                // in "pashx", so "-" gives Tool 0. A digit after the letter is the tier, so "p3"
                // is tier 3. With no shape flag, FirstOrDefault gives '\0', IndexOf gives -1, and
                // Shape is Cube.
                for (int k = 0; k < n; k++)
                    _defs[id + k] = new BlockDef
                    {
                        Id = (byte)(id + k), BaseId = (byte)(fam.Length > 1 ? int.Parse(fam[1]) : id), Facing = k, Key = f[1],
                        Name = Title(f[1]), Item = k == 0 && !flags.Contains('i') ? f[1] : null,
                        Top = t[0], Side = t[t.Length > 1 ? 1 : 0], Bottom = t[t.Length > 2 ? 2 : 0], Front = t[t.Length > 3 ? 3 : t.Length > 1 ? 1 : 0],
                        Hardness = Num(f[3]),
                        Tool = (Tool)("pashx".IndexOf(f[4][0]) + 1), Tier = f[4].Length > 1 ? f[4][1] - '0' : 0,
                        Sound = Enum.Parse<Sound>(f[5]),
                        Drop = drop == "-" ? null : drop == "=" ? f[1] : drop,
                        DropN = f[6].Contains('*') ? int.Parse(f[6].Split('*')[1]) : 1,
                        Chance = f[6].Contains('%') ? int.Parse(f[6].Split('%')[1]) / 100f : 1,
                        Solid = !flags.Contains('n'), Opaque = !flags.Contains('t'), Climb = flags.Contains('c'), Sway = flags.Contains('w'),
                        Container = flags.Contains('x'), Fluid = flags.Contains('W') ? FluidKind.Water : flags.Contains('L') ? FluidKind.Lava : FluidKind.None,
                        Shape = (Shape)("+T_|#sb".IndexOf(flags.FirstOrDefault(c => "+T_|#sb".Contains(c))) + 1),
                        Light = f.Length > 8 ? int.Parse(f[8]) : 0,
                    };
            }
            // Filling the gaps with the air definition means any unlisted id acts as air, though
            // its Id field reads 0.
            for (int i = 0; i < 256; i++) _defs[i] ??= _defs[0];
        }

        /// <summary>
        /// "snowy_grass" becomes "Snowy Grass"; every part between underscores must be non-empty,
        /// since w[0] is read.
        /// </summary>
        internal static string Title(string key) =>
            string.Join(" ", Array.ConvertAll(key.Split('_'), w => char.ToUpperInvariant(w[0]) + w.Substring(1)));

        /// <summary>
        /// Hardness strings such as "0.5" are parsed the same under any culture.
        /// </summary>
        internal static float Num(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        public static BlockDef Get(byte id) => _defs[id];
        /// <summary>
        /// Any id whose row lacks W or L answers false to both of these.
        /// </summary>
        public static bool IsWater(byte id) => _defs[id].Fluid == FluidKind.Water;
        public static bool IsLava(byte id) => _defs[id].Fluid == FluidKind.Lava;
    }
}

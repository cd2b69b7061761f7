/*
 * Builds the item catalogue and the recipe list once, in the static constructor, then serves
 * lookups by id. Items come from four sources in a fixed order: every block that names an item,
 * the compact Table, the cross product of tool families and kinds, and the cross product of armour
 * families and pieces. The last two also add their workbench recipes before RecipeTable is parsed.
 * Get answers plain ids from the catalogue and builds enchanted "base@code" items on first
 * request, checking each against its base and caching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stratum.Core
{
    public enum Tool { None, Pickaxe, Axe, Shovel, Hoe, Shears, Sword, Bow }

    public sealed class ItemDef
    {
        public string Id, Base, Name;          // Base: the plain item an enchanted one is made from
        /// <summary>
        /// ArmourSlot stays -1 for anything that is not armour. Armour gets 0 to 3 for head, body,
        /// legs and feet, the same index Inventory adds to 36. A Durability of 0 means the item
        /// never wears, since WearArmour skips it.
        /// </summary>
        public int MaxStack = 64, Durability, Tier, ArmourSlot = -1, Armour;
        public Tool Tool;
        public float Speed = 1, Damage = 1, Food, Saturation;
        /// <summary>
        /// Only the enchanted items built by Get set this to false.
        /// </summary>
        public bool Creative = true;
        public byte Block;                     // what it places, 0 for nothing
        /// <summary>
        /// Null on every plain item; Get refuses to enchant an item that already has enchantments.
        /// </summary>
        public Dictionary<char, int> Enchants;
    }

    /// <summary>Station null is by hand, else "workbench" or "furnace".</summary>
    public sealed class Recipe
    {
        public string Out, Station;
        public int Count;
        /// <summary>
        /// Each pair is an item id and how many of it the recipe uses up; CanCraft needs Count of
        /// each item to reach that number.
        /// </summary>
        public (string, int)[] In;
    }

    public static class Items
    {
        // id and: sN stack, fFOOD/SATURATION, dN durability, !N damage, >block it places, a Tool name
        static readonly string[] Table =
        {
            "stick", "coal", "copper_ingot", "iron_ingot", "gold_ingot", "titanium_ingot", "diamond", "sunstone_shard", "ember",
            "hide", "feather", "bone", "bone_meal", "string", "paper", "book", "wheat", "jade", "arrow", "seeds >wheat_crop",
            "bread f5/6", "beef f3/1.8", "cooked_beef f8/12.8", "pork f3/1.8", "cooked_pork f8/12.8", "chicken f2/1.2",
            "cooked_chicken f6/7.2", "mutton f2/1.2", "cooked_mutton f6/9.6", "rotten_flesh f4/0.8",
            "compass s1", "clock s1", "map s1", "boat s1", "minecart s1", "bow s1 d384 !6 Bow", "shears s1 d238 Shears",
        };

        // material, what makes and mends it, tier, uses, dig speed
        static readonly (string mat, string item, int tier, int uses, float speed)[] ToolFamilies =
        {
            ("wood", "oak_planks", 1, 60, 2), ("stone", "cobble", 2, 132, 4), ("copper", "copper_ingot", 2, 190, 5),
            ("iron", "iron_ingot", 3, 251, 6), ("gold", "gold_ingot", 1, 33, 12),
        };
        /// <summary>
        /// The damage here is added to the family tier, so an iron sword deals 3 + 3 = 6 and a
        /// wooden shovel 0.5 + 1 = 1.5.
        /// </summary>
        static readonly (string kind, Tool tool, float damage, int mats, int sticks)[] ToolKinds =
        {
            ("pickaxe", Tool.Pickaxe, 1, 3, 2), ("axe", Tool.Axe, 2, 3, 2), ("shovel", Tool.Shovel, 0.5f, 1, 2),
            ("sword", Tool.Sword, 3, 2, 1), ("hoe", Tool.Hoe, 0, 2, 2),
        };
        // material, what makes it, uses per piece size, points for head, body, legs, feet
        static readonly (string mat, string item, int wear, int[] points)[] ArmourFamilies =
        {
            ("leather", "hide", 5, new[] { 1, 3, 2, 1 }), ("copper", "copper_ingot", 10, new[] { 2, 4, 3, 1 }),
            ("iron", "iron_ingot", 15, new[] { 2, 6, 5, 2 }), ("gold", "gold_ingot", 7, new[] { 2, 5, 3, 1 }),
        };
        /// <summary>
        /// A piece's durability is its size times the family's wear: an iron chestplate lasts 16 *
        /// 15 = 240 hits, and leather boots last 13 * 5 = 65.
        /// </summary>
        static readonly (string piece, int mats, int size)[] ArmourPieces = { ("helmet", 5, 11), ("chestplate", 8, 16), ("leggings", 7, 15), ("boots", 4, 13) };

        // [W workbench | F furnace] out[*count] = in[*count] ...
        static readonly string[] RecipeTable =
        {
            "oak_planks*4 = oak_log", "birch_planks*4 = birch_log", "spruce_planks*4 = spruce_log",
            "stick*4 = oak_planks*2", "stick*4 = birch_planks*2", "stick*4 = spruce_planks*2",
            "workbench = oak_planks*4", "workbench = birch_planks*4", "workbench = spruce_planks*4",
            "torch*4 = coal stick", "bone_meal*3 = bone", "arrow*4 = stick feather", "book = paper*3 hide", "lamp = sunstone_shard*4",
            "white_wool = string*4", "red_wool = white_wool red_flower", "yellow_wool = white_wool yellow_flower",
            "blue_wool = white_wool blue_flower", "green_wool = white_wool cactus", "brown_wool = white_wool dirt",
            "purple_wool = white_wool red_flower blue_flower", "black_wool = white_wool coal",
            "wheat*9 = hay_bale", "mossy_cobble = cobble seeds",
            "W chest = oak_planks*8", "W furnace = cobble*8", "W forge = furnace iron_ingot*4 ember*2", "W anvil = iron_ingot*9",
            "W cauldron = iron_ingot*7", "W enchanting_table = book diamond*2 obsidian*4", "W ladder*3 = stick*7",
            "W sign*3 = oak_planks*6 stick", "W door*3 = oak_planks*6", "W trapdoor*2 = oak_planks*6", "W bed = white_wool*3 oak_planks*3",
            "W rail*16 = iron_ingot*6 stick", "W booster_rail*6 = gold_ingot*6 stick red_dust", "W lever = stick cobble",
            "W red_torch = red_dust stick", "W repeater = stone*3 red_torch*2 red_dust", "W iron_bars*16 = iron_ingot*6",
            "W bricks*4 = stone*4", "W black_bricks*4 = basalt*4", "W crimson_bricks*4 = crimson_stone*4", "W coal_block = coal*9",
            "W titanium_block = titanium_ingot*9", "W sunstone = sunstone_shard*9", "W hay_bale = wheat*9", "W bread = wheat*3",
            "W paper*3 = sugar_cane*3", "W boat = oak_planks*5", "W minecart = iron_ingot*5", "W bow = stick*3 string*3",
            "W shears = iron_ingot*2", "W compass = iron_ingot*4 red_dust", "W clock = gold_ingot*4 red_dust", "W map = paper*8 compass",
            "F stone = cobble", "F glass = sand", "F lime_bricks = clay", "F copper_ingot = copper_ore", "F iron_ingot = iron_ore",
            "F gold_ingot = gold_ore", "F titanium_ingot = icelore_ore", "F cooked_beef = beef", "F cooked_pork = pork",
            "F cooked_chicken = chicken", "F cooked_mutton = mutton",
        };

        /// <summary>
        /// Keyed by id. A later Add with the same id replaces the earlier entry here, but both
        /// entries stay in _order.
        /// </summary>
        static readonly Dictionary<string, ItemDef> _defs = new();
        static readonly List<ItemDef> _order = new();
        static readonly List<Recipe> _recipes = new();

        /// <summary>
        /// Lists block items first, then Table items, tools and armour, in the order they were
        /// added; enchanted items cached by Get never appear here.
        /// </summary>
        public static IEnumerable<ItemDef> Order => _order;
        public static IEnumerable<Recipe> Recipes => _recipes;

        static Items()
        {
            // Maps a block key to the block id that places it; this must be filled before Table
            // lines with a '>' token are read.
            var places = new Dictionary<string, byte>();
            for (int i = 255; i > 0; i--) places[Blocks.Get((byte)i).Key] = (byte)i;   // lowest id of each key wins
            for (int i = 1; i < 256; i++)
                if (Blocks.Get((byte)i) is { Item: { } key } b) Add(new ItemDef { Id = key, Name = b.Name, Block = (byte)i });
            foreach (var line in Table)
            {
                // The first token is the id, and every further token is read by its first
                // character.
                var f = line.Split(' ');
                var d = new ItemDef { Id = f[0], Name = Blocks.Title(f[0]) };
                foreach (var t in f.Skip(1))
                    switch (t[0])
                    {
                        case 's': d.MaxStack = int.Parse(t[1..]); break;
                        case 'd': d.Durability = int.Parse(t[1..]); break;
                        case '!': d.Damage = Blocks.Num(t[1..]); break;
                        // "seeds >wheat_crop" sets Block to the lowest block id whose key is
                        // wheat_crop.
                        case '>': d.Block = places[t[1..]]; break;
                        // "cooked_beef f8/12.8" gives Food 8 and Saturation 12.8.
                        case 'f': d.Food = Blocks.Num(t[1..].Split('/')[0]); d.Saturation = Blocks.Num(t.Split('/')[1]); break;
                        // Any token not matched above must spell a Tool member exactly, as "Bow"
                        // and "Shears" do.
                        default: d.Tool = Enum.Parse<Tool>(t); break;
                    }
                Add(d);
            }
            // Five families by five kinds make 25 tools, each with one workbench recipe. A
            // stone_pickaxe, for example, takes 3 cobble and 2 sticks, and gets tier 2, 132 uses,
            // speed 4 and damage 1 + 2 = 3.
            foreach (var (mat, item, tier, uses, speed) in ToolFamilies)
                foreach (var (kind, tool, damage, mats, sticks) in ToolKinds)
                {
                    Add(new ItemDef { Id = mat + "_" + kind, Name = Blocks.Title(mat + "_" + kind), MaxStack = 1, Tool = tool, Tier = tier,
                        Durability = uses, Speed = speed, Damage = damage + tier });
                    _recipes.Add(new Recipe { Out = mat + "_" + kind, Count = 1, Station = "workbench", In = new[] { (item, mats), ("stick", sticks) } });
                }
            // Four families by four pieces make 16 armour items; s is both the ArmourPieces index
            // and the ArmourSlot.
            foreach (var (mat, item, wear, points) in ArmourFamilies)
                for (int s = 0; s < 4; s++)
                {
                    var (piece, mats, size) = ArmourPieces[s];
                    Add(new ItemDef { Id = mat + "_" + piece, Name = Blocks.Title(mat + "_" + piece), MaxStack = 1, ArmourSlot = s,
                        Armour = points[s], Durability = size * wear });
                    // Armour needs only its material, as in iron_chestplate = 8 iron_ingot.
                    _recipes.Add(new Recipe { Out = mat + "_" + piece, Count = 1, Station = "workbench", In = new[] { (item, mats) } });
                }
            foreach (var line in RecipeTable)
            {
                var f = line.Split(' ').ToList();
                // A leading W or F names the station and is dropped. After that the output is
                // always f[0], f[1] is the "=", and the inputs start at f[2].
                string station = f[0] == "W" ? "workbench" : f[0] == "F" ? "furnace" : null;
                if (station != null) f.RemoveAt(0);
                var o = Part(f[0]);
                // "W rail*16 = iron_ingot*6 stick" gives Out rail, Count 16, Station workbench and
                // In (iron_ingot, 6), (stick, 1).
                _recipes.Add(new Recipe { Out = o.Item1, Count = o.Item2, Station = station, In = f.Skip(2).Select(Part).ToArray() });
            }
        }

        /// <summary>
        /// "coal*9" becomes ("coal", 9), and a bare "coal" becomes ("coal", 1).
        /// </summary>
        internal static (string, int) Part(string s) => s.Contains('*') ? (s.Split('*')[0], int.Parse(s.Split('*')[1])) : (s, 1);
        static void Add(ItemDef d) { _defs[d.Id] = d; _order.Add(d); }

        /// <summary>The item, or an enchanted one ("base@code"); null when there is no such thing.</summary>
        public static ItemDef Get(string id)
        {
            // Empty stacks carry a null Item, so they resolve to null here and callers can fall
            // back with ?. and ??.
            if (string.IsNullOrEmpty(id)) return null;
            // Plain ids, and enchanted ids already built once, return here.
            if (_defs.TryGetValue(id, out var d)) return d;
            int at = id.IndexOf('@');
            // The part before '@' must be a known item that is not itself enchanted.
            if (at < 0 || !_defs.TryGetValue(id[..at], out var b) || b.Enchants != null) return null;
            var ench = Enchants.Parse(id[(at + 1)..]);
            // The id must be exactly what Enchants.Make builds from the base and the parsed set,
            // so each enchanted item has one spelling and one cache entry. Every enchantment must
            // also be known, fit the base and stay within its Max.
            if (ench == null || Enchants.Make(b.Id, ench) != id || ench.Any(e => Enchants.Find(e.Key) is not { } k || !k.Fits(b) || e.Value > k.Max)) return null;
            // Copies the base's stats, but the result never stacks and is kept out of creative; a
            // book is renamed Enchanted Book.
            d = new ItemDef
            {
                Id = id, Base = b.Id, Name = (b.Id == "book" ? "Enchanted Book" : b.Name) + " (" + Enchants.Describe(ench) + ")",
                MaxStack = 1, Durability = b.Durability, Tier = b.Tier, ArmourSlot = b.ArmourSlot, Armour = b.Armour, Tool = b.Tool,
                Speed = b.Speed, Damage = b.Damage, Creative = false, Block = b.Block, Enchants = ench,
            };
            // Cached in _defs only, so later calls take the quick path above while Order still
            // lists plain items alone.
            return _defs[id] = d;
        }

        /// <summary>
        /// Unknown ids are shown as themselves.
        /// </summary>
        public static string DisplayName(string id) => Get(id)?.Name ?? id;
    }
}

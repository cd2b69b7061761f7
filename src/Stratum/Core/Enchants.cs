/*
 * Describes enchantments, stores them as a suffix on item ids and rolls random ones. Roll picks
 * from the kinds that fit an item, Make writes the picked letters and levels into an id, and Parse
 * and Describe turn such a suffix back into levels and names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stratum.Core
{
    public sealed class EnchantKind
    {
        public char Code;
        public string Name;
        public int Max;
        /// <summary>
        /// Called only through Fits, which lets books through first, so each predicate only names
        /// the tools or armour slots its kind suits.
        /// </summary>
        internal Func<ItemDef, bool> On;
        /// <summary>Books take any enchantment.</summary>
        public bool Fits(ItemDef d) => d != null && (d.Id == "book" || On(d));
    }

    /// <summary>Enchanted items are "base@code", the code a letter and a level for each enchantment, in letter order.</summary>
    public static class Enchants
    {
        public const char Efficiency = 'e', Fortune = 'f', Knockback = 'k', SoftLanding = 'l', Power = 'p', Sharpness = 's', Unbreaking = 'u', Warding = 'w';

        /// <summary>
        /// Roll picks kinds by their position in this list, so reordering or inserting kinds
        /// changes what a given seed rolls.
        /// </summary>
        static readonly EnchantKind[] Kinds =
        {
            new() { Code = Efficiency, Name = "Efficiency", Max = 5, On = d => d.Tool is Tool.Pickaxe or Tool.Axe or Tool.Shovel or Tool.Hoe or Tool.Shears },
            new() { Code = Fortune, Name = "Fortune", Max = 3, On = d => d.Tool is Tool.Pickaxe or Tool.Axe or Tool.Shovel },
            new() { Code = Knockback, Name = "Knockback", Max = 2, On = d => d.Tool == Tool.Sword },
            new() { Code = SoftLanding, Name = "Soft Landing", Max = 4, On = d => d.ArmourSlot == 3 },
            new() { Code = Power, Name = "Power", Max = 5, On = d => d.Tool == Tool.Bow },
            new() { Code = Sharpness, Name = "Sharpness", Max = 5, On = d => d.Tool is Tool.Sword or Tool.Axe },
            new() { Code = Unbreaking, Name = "Unbreaking", Max = 3, On = d => d.Durability > 0 },
            new() { Code = Warding, Name = "Warding", Max = 4, On = d => d.ArmourSlot >= 0 },
        };
        /// <summary>
        /// Indexed by level, so index 0 is unused and V, the highest Max, is the last level named.
        /// </summary>
        static readonly string[] Roman = { "", "I", "II", "III", "IV", "V" };

        public static EnchantKind Find(char code) => Array.Find(Kinds, k => k.Code == code);
        public static string BaseOf(string item) => item == null || item.IndexOf('@') < 0 ? item : item[..item.IndexOf('@')];
        public static bool CanEnchant(ItemDef d) => d != null && d.Enchants == null && (d.Tool != Tool.None || d.ArmourSlot >= 0 || d.Id == "book");

        /// <summary>
        /// Example: iron_sword with {u:1, s:3} gives iron_sword@s3u1; sorting makes the same set
        /// always give the same id.
        /// </summary>
        public static string Make(string baseId, Dictionary<char, int> ench) =>
            ench == null || ench.Count == 0 ? baseId : baseId + "@" + string.Concat(ench.OrderBy(e => e.Key).Select(e => $"{e.Key}{e.Value}"));

        /// <summary>The enchantments of a code, or null when it isn't one.</summary>
        internal static Dictionary<char, int> Parse(string code)
        {
            var d = new Dictionary<char, int>();
            for (int i = 0; i < code.Length;)
            {
                // Any character counts as a code, and every digit after it is its level, so s12u1
                // reads as s:12 and u:1.
                char c = code[i++]; int start = i;
                while (i < code.Length && char.IsDigit(code[i])) i++;
                // A code with no digits after it, or a code given twice, makes the whole string
                // invalid.
                if (i == start || d.ContainsKey(c)) return null;
                d[c] = int.Parse(code[start..i]);
            }
            // An empty string adds nothing and so also gives null.
            return d.Count > 0 ? d : null;
        }

        public static string Describe(Dictionary<char, int> ench) =>
            string.Join(", ", ench.OrderBy(e => e.Key).Select(e => Find(e.Key)?.Name + " " + Roman[e.Value]));

        /// <summary>What the table offers for this item at this level: the same for the same seed, more and stronger for higher levels.</summary>
        public static Dictionary<char, int> Roll(ItemDef d, int level, int seed)
        {
            var r = new Random(seed);
            var fit = Kinds.Where(k => k.Fits(d)).ToList();
            var res = new Dictionary<char, int>();
            // One to three picks: one always, a coin flip for a second from level 15 and for a
            // third from level 30. It stops early when no fitting kind is left.
            for (int n = 1 + (level >= 15 ? r.Next(2) : 0) + (level >= 30 ? r.Next(2) : 0); n > 0 && fit.Count > 0; n--)
            {
                var k = fit[r.Next(fit.Count)];
                fit.Remove(k);
                // Level is 1 plus a draw below Max*level/30 (at least 1), capped at Max. Example:
                // Sharpness (Max 5) at level 15 gives 5*15/30=2, so level 1 or 2; at level 30 it
                // can reach 5.
                res[k.Code] = Math.Min(k.Max, 1 + r.Next(Math.Max(1, k.Max * level / 30)));
            }
            return res;
        }
    }
}

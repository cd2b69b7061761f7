/*
 * Builds villager price lists by parsing a fixed text pool for each job. The iterator is lazy, so
 * every enumeration starts a fresh Random from the seed and yields the same offers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stratum.Core
{
    /// <summary>Villagers count in jade. Each job's first offer buys something, so jade can always be earned.</summary>
    public static class Trades
    {
        public sealed class Offer
        {
            public string In, In2, Out;
            public int InN, In2N, OutN;
        }

        public static readonly string[] Jobs = { "Farmer", "Smith", "Butcher", "Librarian", "Cleric" };

        // in*n [in2*n] > out[*n]; an out ending in @ is enchanted by the villager's seed
        static readonly string[][] Pools =
        {
            new[] { "wheat*20 > jade", "sugar_cane*16 > jade", "jade > bread*6", "jade > oak_sapling*3", "jade > red_flower*4" },
            new[] { "coal*15 > jade", "iron_ingot*4 > jade", "jade*3 > iron_pickaxe", "jade*4 > iron_helmet", "jade*8 > iron_sword@", "jade*10 iron_ingot*2 > iron_chestplate@" },
            new[] { "beef*10 > jade", "pork*10 > jade", "chicken*12 > jade", "jade > cooked_beef*5", "jade > cooked_pork*5" },
            new[] { "paper*24 > jade", "book*4 > jade", "jade*9 book > book@", "jade*5 > compass", "jade*6 > clock" },
            new[] { "rotten_flesh*32 > jade", "bone*16 > jade", "jade > red_dust*2", "jade*2 > sunstone_shard*3", "jade*4 > ember*2" },
        };

        /// <summary>One villager's price list: which offers and their prices follow its seed.</summary>
        public static IEnumerable<Offer> For(int job, int seed)
        {
            var r = new Random(seed);
            // A job outside the pools uses the nearest end: -1 gives the first pool and 9 gives
            // the last.
            var pool = Pools[Math.Clamp(job, 0, Pools.Length - 1)];
            for (int i = 0; i < pool.Length; i++)
            {
                // The first offer is always kept and uses no draw. Each later one is dropped on a
                // 1-in-4 draw, so reordering or adding entries shifts every later draw for a seed.
                if (i > 0 && r.Next(4) == 0) continue;
                var sides = pool[i].Split(" > ");
                var ins = sides[0].Split(' ').Select(Items.Part).ToArray();
                var (out_, outN) = Items.Part(sides[1]);
                // Enchanted outputs roll with their own Random, seeded seed+i at level 15, so they
                // don't move r's draws. When nothing fits, Make leaves the bare id.
                if (out_.EndsWith("@")) out_ = Enchants.Make(out_[..^1], Enchants.Roll(Items.Get(out_[..^1]), 15, seed + i));
                // Only the first input's count is marked up, by at most a quarter and capped at
                // 64: wheat*20 adds r.Next(6), giving 20 to 25.
                yield return new Offer
                {
                    In = ins[0].Item1, InN = Math.Min(64, ins[0].Item2 + r.Next(ins[0].Item2 / 4 + 1)),
                    In2 = ins.Length > 1 ? ins[1].Item1 : null, In2N = ins.Length > 1 ? ins[1].Item2 : 0, Out = out_, OutN = outN,
                };
            }
        }
    }
}

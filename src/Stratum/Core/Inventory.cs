using System;
using System.Collections.Generic;
using System.Linq;

namespace Stratum.Core
{
    /// <summary>A value, so copies are copies; default is empty.</summary>
    public struct Stack
    {
        public string Item;
        public int Count, Wear;
        public Stack(string item, int count) { Item = item; Count = count; Wear = 0; }
        public static readonly Stack None;
        public bool Empty => Item == null || Count <= 0;
    }

    /// <summary>Slots 0-8 the hotbar, 9-35 the pack, 36-39 head, body, legs and feet.</summary>
    public sealed class Inventory
    {
        public readonly Stack[] Slots = new Stack[40];
        public int Selected;
        public Stack Held => Slots[Selected];
        readonly Random _r = new();

        /// <summary>Onto unworn stacks of the same first, then into empty slots; returns what didn't fit.</summary>
        public int Add(string item, int count)
        {
            int max = Items.Get(item)?.MaxStack ?? 64;
            for (int i = 0; i < 36 && count > 0; i++)
                if (!Slots[i].Empty && Slots[i].Item == item && Slots[i].Wear == 0 && Slots[i].Count < max)
                {
                    int m = Math.Min(max - Slots[i].Count, count);
                    Slots[i].Count += m; count -= m;
                }
            for (int i = 0; i < 36 && count > 0; i++)
                if (Slots[i].Empty) { Slots[i] = new Stack(item, Math.Min(max, count)); count -= Slots[i].Count; }
            return count;
        }

        public int Count(string item)
        {
            int n = 0;
            for (int i = 0; i < 36; i++) if (!Slots[i].Empty && Slots[i].Item == item) n += Slots[i].Count;
            return n;
        }

        /// <summary>From the pack before the hotbar.</summary>
        public void Take(string item, int count)
        {
            for (int i = 35; i >= 0 && count > 0; i--)
                if (!Slots[i].Empty && Slots[i].Item == item)
                {
                    int m = Math.Min(Slots[i].Count, count);
                    count -= m;
                    if ((Slots[i].Count -= m) <= 0) Slots[i] = Stack.None;
                }
        }

        public bool CanCraft(Recipe r) => r.In.All(x => Count(x.Item1) >= x.Item2);

        /// <summary>False, with the pack as it was, when it can't be made or there's no room for it.</summary>
        public bool Craft(Recipe r)
        {
            if (!CanCraft(r)) return false;
            var was = (Stack[])Slots.Clone();
            foreach (var (item, n) in r.In) Take(item, n);
            if (Add(r.Out, r.Count) == 0) return true;
            Array.Copy(was, Slots, was.Length);
            return false;
        }

        public int ArmourPoints => Enumerable.Range(36, 4).Sum(i => Items.Get(Slots[i].Item)?.Armour ?? 0);
        public int Warding => Worn(Enchants.Warding);
        public int SoftLanding => Worn(Enchants.SoftLanding);

        int Worn(char kind) => Enumerable.Range(36, 4).Sum(i => Items.Get(Slots[i].Item)?.Enchants?.GetValueOrDefault(kind) ?? 0);

        /// <summary>A hit wears every worn piece (Unbreaking spares some); returns the name of one that broke, or null.</summary>
        public string WearArmour()
        {
            string broke = null;
            for (int i = 36; i < 40; i++)
            {
                var d = Items.Get(Slots[i].Item);
                if (Slots[i].Empty || d == null || d.Durability <= 0) continue;
                int u = d.Enchants?.GetValueOrDefault(Enchants.Unbreaking) ?? 0;
                if (_r.Next(u + 1) > 0) continue;
                if (++Slots[i].Wear >= d.Durability) { broke = d.Name; Slots[i] = Stack.None; }
            }
            return broke;
        }
    }
}

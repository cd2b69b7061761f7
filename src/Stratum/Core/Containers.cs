/*
 * Keeps container slots and sign text per block position in two dictionaries keyed by one packed
 * long, and writes both to one binary file and reads them back. At hands out copies, while Set,
 * Put, Remove and SetSign change what is stored and raise Dirty, which Save and Load clear. Sign
 * text always passes through CleanSign first. SpotFor only reads the world getter to choose where
 * a death's satchel goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Stratum.Core
{
    /// <summary>What chests and satchels hold, and the words on signs, by place.</summary>
    public sealed class Containers
    {
        readonly Dictionary<long, Stack[]> _boxes = new();
        public readonly Dictionary<long, string> Signs = new();
        /// <summary>
        /// Set by every change and cleared by Save and Load, so it says whether the file is behind
        /// memory.
        /// </summary>
        public bool Dirty;

        // x and z in 26 bits each, y in 12
        public static long Key(int x, int y, int z) => ((long)x << 38) | ((long)(z & 0x3FFFFFF) << 12) | (long)(y & 0xFFF);
        /// <summary>
        /// Sign-extending shifts undo Key: x is the top 26 bits, y the low 12, and z the middle 26.
        /// So y = -1, stored as 0xFFF, reads back as -1, and y round-trips only within -2048 to
        /// 2047.
        /// </summary>
        public static (int, int, int) Unkey(long k) => ((int)(k >> 38), (int)((k << 52) >> 52), (int)((k << 26) >> 38));

        public bool Has(int x, int y, int z) => _boxes.ContainsKey(Key(x, y, z));

        /// <summary>A copy of what is there, at least size slots.</summary>
        public Stack[] At(int x, int y, int z, int size)
        {
            // Reading a place that holds nothing stores a new empty box of the given size there.
            var s = Box(x, y, z, size);
            // A stored box longer than size is copied whole, so a 27-slot box asked for with size
            // 9 gives 27.
            var copy = new Stack[Math.Max(size, s.Length)];
            Array.Copy(s, copy, s.Length);
            return copy;
        }

        Stack[] Box(int x, int y, int z, int size)
        {
            if (!_boxes.TryGetValue(Key(x, y, z), out var s)) _boxes[Key(x, y, z)] = s = new Stack[size];
            return s;
        }

        /// <summary>
        /// A new place gets 27 slots; a slot at or past the box's length throws.
        /// </summary>
        public void Set(int x, int y, int z, int slot, Stack s) { Box(x, y, z, 27)[slot] = s; Dirty = true; }
        /// <summary>
        /// Stores the caller's array itself, so later changes to it show here.
        /// </summary>
        public void Put(int x, int y, int z, Stack[] stacks) { _boxes[Key(x, y, z)] = stacks; Dirty = true; }

        /// <summary>The contents, forgotten here.</summary>
        public IEnumerable<Stack> Remove(int x, int y, int z)
        {
            if (!_boxes.Remove(Key(x, y, z), out var s)) return Array.Empty<Stack>();
            Dirty = true;
            return s;
        }

        public void SetSign(int x, int y, int z, string text)
        {
            text = CleanSign(text);
            // A sign with nothing left after cleaning is removed, not stored empty.
            if (text.Length == 0) Signs.Remove(Key(x, y, z)); else Signs[Key(x, y, z)] = text;
            Dirty = true;
        }

        /// <summary>Four lines, 90 characters, no control characters and no markup (the sign renders tags); cleaning twice changes nothing.</summary>
        public static string CleanSign(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n'))
                if (c == '\n' || !char.IsControl(c)) sb.Append(c == '<' ? '‹' : c == '>' ? '›' : c);
            var s = sb.Length > 90 ? sb.ToString(0, 90) : sb.ToString();
            return string.Join("\n", s.Split('\n').Take(4).Select(l => l.TrimEnd())).TrimEnd();
        }

        /// <summary>Where a satchel goes for a death here: the nearest container to add to, or air, fluid or a plant to replace.</summary>
        public static (int, int, int) SpotFor(Func<int, int, int, byte> get, int x, int y, int z)
        {
            y = Math.Clamp(y, 1, 255);
            for (int r = 0; r <= 4; r++)
                for (int j = 0; j <= 2 * r; j++)
                {
                    // j = 0, 1, 2, 3, 4 gives dy = 0, 1, -1, 2, -2.
                    int dy = (j & 1) == 1 ? (j + 1) / 2 : -j / 2;   // level first, then up, then down
                    for (int dz = -r; dz <= r; dz++)
                        for (int dx = -r; dx <= r; dx++)
                        {
                            // Only the shell at Chebyshev distance r is checked, so nearer cells
                            // come first and no cell is checked twice.
                            if (Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) != r || y + dy < 1 || y + dy > 255) continue;
                            var d = Blocks.Get(get(x + dx, y + dy, z + dz));
                            if (d.Container || d.Id == Blocks.Air || d.Fluid != FluidKind.None || d.Shape == Shape.Cross) return (x + dx, y + dy, z + dz);
                        }
                }
            // Nothing found within 4 leaves the clamped place itself.
            return (x, y, z);
        }

        public void Save(string path)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(_boxes.Count);
            foreach (var (k, s) in _boxes)
            {
                w.Write(k); w.Write(s.Length);
                // An empty stack is written as "" with count 0, and its wear is still written so
                // every slot has the same layout.
                foreach (var st in s) { w.Write(st.Empty ? "" : st.Item); w.Write(st.Empty ? 0 : st.Count); w.Write(st.Wear); }
            }
            w.Write(Signs.Count);
            foreach (var (k, t) in Signs) { w.Write(k); w.Write(t); }
            Dirty = false;
        }

        public void Load(string path)
        {
            if (!File.Exists(path)) return;   // a new world has none yet
            using var r = new BinaryReader(File.OpenRead(path));
            _boxes.Clear(); Signs.Clear();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                long k = r.ReadInt64();
                var s = new Stack[r.ReadInt32()];
                for (int i = 0; i < s.Length; i++)
                {
                    var item = r.ReadString();
                    // "" reads back as a null item.
                    s[i] = new Stack(item.Length > 0 ? item : null, r.ReadInt32()) { Wear = r.ReadInt32() };
                }
                _boxes[k] = s;
            }
            for (int n = r.ReadInt32(); n > 0; n--) Signs[r.ReadInt64()] = r.ReadString();
            Dirty = false;
        }
    }
}

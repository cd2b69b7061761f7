using System;
using System.Collections.Generic;

namespace Stratum.Core
{
    /// <summary>The signal network: levers and red torches give power, red dust carries it 15 blocks,
    /// lamps light and booster rails push while powered, repeaters pass it on from back to front a step later.
    /// A solid block with a lever, a red torch under it or a repeater pointing at it is powered through
    /// (it powers dust); one touching lit dust only passes it on to lamps, torches, repeaters and rails.
    /// State lives in the block ids (the on and off variants), so it is saved with the world.</summary>
    public sealed class Signal
    {
        public const float Step = 0.1f;
        static readonly int[] X6 = { 1, -1, 0, 0, 0, 0 }, Y6 = { 0, 0, 1, -1, 0, 0 }, Z6 = { 0, 0, 0, 0, 1, -1 };
        // a front looks toward -z turned by its facing: out of the side across from the facing's
        static int FX(int f) => Rails.DX[(f + 2) & 3];
        static int FZ(int f) => Rails.DZ[(f + 2) & 3];

        readonly Func<int, int, int, byte> _get;
        readonly Action<int, int, int, byte> _set;
        HashSet<(int, int, int)> _active = new(), _next = new();
        float _time;

        public Signal(Func<int, int, int, byte> get, Action<int, int, int, byte> set) { _get = get; _set = set; }

        static bool Dust(byte b) => b == Blocks.RedDust || b == Blocks.RedDustOn;
        static bool Repeater(byte b) => b >= Blocks.Repeater && b < Blocks.RepeaterOn + 4;
        static bool Part(byte b) => Dust(b) || Repeater(b) || b == Blocks.Lamp || b == Blocks.LampOn || b == Blocks.RedTorch || b == Blocks.RedTorchOff;

        /// <summary>A block changed at x,y,z: the parts of the network within two blocks look again on the next step.</summary>
        public void Touch(int x, int y, int z)
        {
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                    for (int dz = -2; dz <= 2; dz++)
                        if (Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz) <= 2 && Part(_get(x + dx, y + dy, z + dz))) _active.Add((x + dx, y + dy, z + dz));
        }

        /// <summary>Steps the network. Bodies are where the player and the creatures stand; no block here
        /// is worked by weight, so they press nothing.</summary>
        public void Tick(float dt, List<(float, float, float)> bodies)
        {
            _time = Math.Min(_time + dt, Step * 5);
            for (; _time >= Step; _time -= Step)
            {
                if (_active.Count == 0) continue;
                (_active, _next) = (_next, _active);
                _active.Clear();
                var done = new HashSet<(int, int, int)>();
                foreach (var (x, y, z) in _next)
                {
                    byte b = _get(x, y, z);
                    if (Dust(b)) { if (!done.Contains((x, y, z))) Wire(x, y, z, done); }
                    else if (b == Blocks.Lamp || b == Blocks.LampOn) Turn(x, y, z, b, Powered(x, y, z) ? Blocks.LampOn : Blocks.Lamp);
                    else if (b == Blocks.RedTorch || b == Blocks.RedTorchOff)
                        Turn(x, y, z, b, Into(x, y - 1, z, x, y, z, false) ? Blocks.RedTorchOff : Blocks.RedTorch);
                    else if (Repeater(b))
                    {
                        int f = (b - Blocks.Repeater) & 3;
                        Turn(x, y, z, b, (byte)((Into(x - FX(f), y, z - FZ(f), x, y, z, false) ? Blocks.RepeaterOn : Blocks.Repeater) + f));
                    }
                }
            }
        }

        void Turn(int x, int y, int z, byte was, byte want) { if (was != want) _set(x, y, z, want); }

        /// <summary>Whether x,y,z is given power by anything next to it (a lamp, a booster rail, a repeater's input).</summary>
        public bool Powered(int x, int y, int z)
        {
            for (int i = 0; i < 6; i++) if (Into(x + X6[i], y + Y6[i], z + Z6[i], x, y, z, false)) return true;
            return false;
        }

        // Does the block at x,y,z give power to its neighbour tx,ty,tz? Dust is worked out as a whole,
        // so for dust only what drives it counts (not other dust, nor blocks that only dust powers).
        bool Into(int x, int y, int z, int tx, int ty, int tz, bool forDust)
        {
            byte b = _get(x, y, z);
            if (b == Blocks.LeverOn) return true;
            if (b == Blocks.RedTorch) return ty != y - 1;              // not the block it stands on
            if (b >= Blocks.RepeaterOn && b < Blocks.RepeaterOn + 4) return Points(b, x, y, z, tx, ty, tz);
            if (b == Blocks.RedDustOn) return !forDust;
            var d = Blocks.Get(b);
            if (!d.Solid || !d.Opaque || Part(b)) return false;
            bool weak = false;
            for (int i = 0; i < 6; i++)
            {
                int nx = x + X6[i], ny = y + Y6[i], nz = z + Z6[i];
                if (nx == tx && ny == ty && nz == tz) continue;
                byte n = _get(nx, ny, nz);
                if (n == Blocks.LeverOn || n == Blocks.RedTorch && i == 3) return true;
                if (Points(n, nx, ny, nz, x, y, z)) return true;
                if (n == Blocks.RedDustOn) weak = true;
            }
            return weak && !forDust;
        }

        // Is b at x,y,z a lit repeater whose front is tx,ty,tz?
        static bool Points(byte b, int x, int y, int z, int tx, int ty, int tz) =>
            b >= Blocks.RepeaterOn && b < Blocks.RepeaterOn + 4 && tx == x + FX(b - Blocks.RepeaterOn) && tz == z + FZ(b - Blocks.RepeaterOn) && ty == y;

        // A run of dust, found whole, lit from what drives it, weaker by one a block.
        void Wire(int x0, int y0, int z0, HashSet<(int, int, int)> done)
        {
            var all = new List<(int x, int y, int z)> { (x0, y0, z0) };
            done.Add((x0, y0, z0));
            for (int k = 0; k < all.Count; k++)
                foreach (var n in Links(all[k])) if (done.Add(n)) all.Add(n);
            var level = new Dictionary<(int, int, int), int>();
            var queue = new Queue<(int x, int y, int z)>();
            foreach (var c in all)
                for (int i = 0; i < 6; i++)
                    if (Into(c.x + X6[i], c.y + Y6[i], c.z + Z6[i], c.x, c.y, c.z, true)) { level[c] = 15; queue.Enqueue(c); break; }
            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                int l = level[c] - 1;
                if (l > 0) foreach (var n in Links(c)) if (!level.ContainsKey(n)) { level[n] = l; queue.Enqueue(n); }
            }
            foreach (var (x, y, z) in all) Turn(x, y, z, _get(x, y, z), level.ContainsKey((x, y, z)) ? Blocks.RedDustOn : Blocks.RedDust);
        }

        // Dust joins dust beside it, and one block up or down, as on a stair.
        IEnumerable<(int, int, int)> Links((int x, int y, int z) c)
        {
            for (int i = 0; i < 6; i++)
                if (Y6[i] == 0)
                    for (int dy = -1; dy <= 1; dy++)
                        if (Dust(_get(c.x + X6[i], c.y + dy, c.z + Z6[i]))) yield return (c.x + X6[i], c.y + dy, c.z + Z6[i]);
        }
    }
}

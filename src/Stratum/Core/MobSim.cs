/*
 * Runs every creature of one world on a fixed step. Table rows are parsed into MobDefs indexed by
 * MobKind. Each Tick, hostiles are purged on peaceful, spawning is tried around each living player
 * every half second, and then each loaded creature is aged out if dead, despawned if a hostile is
 * far off, or run through Live (timers, fire, voice), Think (target, breeding, wandering, which
 * set velocity) and Move (gravity and per-axis collision). Arrows are creatures too, flown by
 * Arrow. Damage to a creature goes through Hurt, which reports through the Sound and Died hooks.
 * Player actions come in through Strike, Shoot, Use, Mount and Park.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stratum.Core
{
    public sealed class MobDef
    {
        public string Name, Say, Food;          // Say: its voice clip; Food: what it follows and breeds on
        public float HalfW, Height, Speed, Health, Damage;
        public bool Vehicle, Fireproof, Hostile, Burns, Nocturnal, Flies, Glides, Shoots;
        /// <summary>
        /// min and max are both inclusive when loot is rolled.
        /// </summary>
        public (string item, int min, int max)[] Loot;
    }

    /// <summary>
    /// The creatures of one world, run where the world is: they spawn about the players by biome, light, time,
    /// weather and difficulty, wander, follow food, chase, strike and shoot, burn by day, breed, grow up, are
    /// sheared, and die with loot. Vehicles stand parked until ridden. Positions are feet; yaw 0 faces +z.
    /// </summary>
    public sealed class MobSim
    {
        // kind half-width height speed health damage voice food loot(item*min-max,..) flags:
        // h hostile, b burns by day, n hostile only by night (or when struck), s shoots, y flies, g glides down, f fireproof, v vehicle
        static readonly string[] Table =
        {
            "Cow 0.45 1.4 2.2 10 0 moo wheat hide*0-2,beef*1-3 -",
            "Pig 0.4 0.9 2.4 10 0 oink wheat pork*1-3 -",
            "Sheep 0.45 1.3 2.2 8 0 baa wheat mutton*1-2,white_wool*1-1 -",
            "Chicken 0.25 0.7 2 4 0 cluck seeds chicken*1-1,feather*0-2 g",
            "Ghoul 0.3 1.9 3 20 3 groan - rotten_flesh*0-2 hb",
            "BoneArcher 0.3 1.9 3 20 3 rattle - bone*0-2,arrow*0-2 hbs",
            "Crawler 0.7 0.9 4 16 2 hiss - string*0-2 hn",
            "Arrow 0.05 0.05 0 1 0 - - - -",
            "Imp 0.3 1.3 4 10 4 imp - ember*0-1 hyf",
            "GoldenBoar 1.2 4.2 2 100 10 roar - pork*2-4,gold_ingot*1-3 h",
            "Villager 0.3 1.9 1.6 20 0 villager - - -",
            "Boat 0.7 0.6 0 4 0 - - boat*1-1 v",
            "Minecart 0.5 0.9 0 6 0 - - minecart*1-1 v",
            "Wormling 0.8 1.2 3.5 150 7 hiss - diamond*2-4 hf",
            "MountBoat 0.7 0.6 0 4 0 - - - v",
            "MountPillar 0.5 0.9 0 6 0 - - - v",
        };
        /// <summary>
        /// Defs is indexed by (int)MobKind, so the Table rows must stay in the enum's order: 16
        /// rows for 16 kinds.
        /// </summary>
        static readonly MobDef[] Defs = Array.ConvertAll(Table, Parse);

        /// <summary>
        /// Fields are split on spaces, and "-" means none. Loot "pork*1-3" splits on '*' and '-'
        /// into ("pork", 1, 3). The name gains a space between a lower-case letter and a capital,
        /// so "BoneArcher" becomes "Bone Archer".
        /// </summary>
        static MobDef Parse(string line)
        {
            var f = line.Split(' ');
            float N(int i) => Blocks.Num(f[i]);
            return new MobDef
            {
                Name = Regex.Replace(f[0], "(?<=[a-z])(?=[A-Z])", " "), HalfW = N(1), Height = N(2), Speed = N(3), Health = N(4), Damage = N(5),
                Say = f[6] == "-" ? null : f[6], Food = f[7] == "-" ? null : f[7],
                Loot = f[8] == "-" ? new (string, int, int)[0]
                    : Array.ConvertAll(f[8].Split(','), p => { var a = p.Split('*', '-'); return (a[0], int.Parse(a[1]), int.Parse(a[2])); }),
                Hostile = f[9].Contains('h'), Burns = f[9].Contains('b'), Nocturnal = f[9].Contains('n'), Shoots = f[9].Contains('s'), Flies = f[9].Contains('y'),
                Glides = f[9].Contains('g'), Fireproof = f[9].Contains('f'), Vehicle = f[9].Contains('v'),
            };
        }

        public static MobDef Def(MobKind kind) => Defs[(int)kind];

        /// <summary>
        /// The raw block reader; Get wraps it with the below-world, above-world and unloaded rules.
        /// </summary>
        readonly Func<int, int, int, byte> _get;
        readonly Random _r;
        readonly List<Mob> _mobs = new();
        /// <summary>
        /// Ids start at 1. Mobs that shoot store their id negated as an arrow's Owner, so a
        /// positive Owner is a player and a negative one is a creature.
        /// </summary>
        int _next = 1;
        float _spawn;

        /// <summary>
        /// Difficulty 0 is peaceful and 3 the hardest. Weather 2 counts as dark for spawning, and
        /// burning in sunlight needs Weather 0.
        /// </summary>
        public int Difficulty = 2, Weather, Seed;
        /// <summary>
        /// Fraction of the day; Night holds below 0.23 and above 0.77.
        /// </summary>
        public float Time01 = 0.3f;
        public Func<int, int, Biome> BiomeAt = (x, z) => default;
        public Func<int, int, bool> Loaded = (x, z) => true;
        public Func<int, int, (int x, int z)?> VillageNear = (x, z) => null;
        public Action<int, float, float, float, Mob> HitPlayer;   // player, damage, from x and z, by what
        public Action<Mob, int> Died;                              // the player who killed it, 0 for none
        public Action<Mob, string> Sound;                          // a clip to play where the creature is
        public IEnumerable<Mob> All => _mobs;

        /// <summary>
        /// The Random is seeded, so the same seed and the same calls give the same spawns and
        /// rolls.
        /// </summary>
        public MobSim(Func<int, int, int, byte> get, int seed) { _get = get; _r = new Random(seed); }

        bool Night => Time01 < 0.23f || Time01 > 0.77f;
        static int F(float v) => (int)MathF.Floor(v);
        float Rnd(float a, float b) => a + (float)_r.NextDouble() * (b - a);
        /// <summary>
        /// Degrees from atan2(dx, dz): dz = 1 gives 0 (facing +z), and dx = 1 gives 90.
        /// </summary>
        static float Yaw(float dx, float dz) => MathF.Atan2(dx, dz) * 180f / MathF.PI;
        static float Dist2(Mob m, float x, float y, float z) => (m.X - x) * (m.X - x) + (m.Y - y) * (m.Y - y) + (m.Z - z) * (m.Z - z);
        static void Set(Mob m, int flag, bool on) => m.Flags = (byte)(on ? m.Flags | flag : m.Flags & ~flag);
        Mob Find(int id) => _mobs.Find(m => m.Id == id);
        /// <summary>
        /// A damage of 3 becomes 1.5 on difficulty 1 and 4.5 on difficulty 3; peaceful and
        /// difficulty 2 leave it as it is.
        /// </summary>
        float Scaled(float dmg) => dmg * (Difficulty == 1 ? 0.5f : Difficulty == 3 ? 1.5f : 1f);

        // what bodies meet: solid below the world and where nothing is built yet
        byte Get(int x, int y, int z) => y < 0 || !Loaded(x, z) ? Blocks.Bedrock : y > 255 ? Blocks.Air : _get(x, y, z);
        bool Solid(int x, int y, int z) => Blocks.Get(Get(x, y, z)).Solid;
        bool Free(int x, int y, int z) { var b = Blocks.Get(Get(x, y, z)); return !b.Solid && b.Fluid == FluidKind.None; }
        bool OpenSky(int x, int y, int z)
        {
            // Reads _get directly, without the loaded or range guards. Only opaque blocks from y
            // up to WorldGen.Height shade the column.
            for (; y < WorldGen.Height; y++) if (Blocks.Get(_get(x, y, z)).Opaque) return false;
            return true;
        }

        Mob Add(MobKind kind, float x, float y, float z, float yaw)
        {
            // Fall starts at the spawn height so the first landing is not counted as a fall. The
            // first call comes after a random 4 to 20 seconds.
            var m = new Mob { Id = _next++, Kind = kind, Def = Def(kind), X = x, Y = y, Z = z, Yaw = yaw, Fall = y, Voice = Rnd(4, 20) };
            m.Health = m.Def.Health;
            _mobs.Add(m);
            return m;
        }

        public void Tick(float dt, List<Seen> seen)
        {
            // On peaceful, hostiles are removed every tick, even in the middle of a fight.
            if (Difficulty == 0) _mobs.RemoveAll(m => m.Def.Hostile);
            // The timer is reset to 0.5 rather than added to, so a long frame triggers one round
            // of spawning, not several.
            if ((_spawn -= dt) <= 0) { _spawn = 0.5f; foreach (var s in seen) if (s.Alive) Spawn(s); }
            // Loops over a copy because the body removes creatures and adds babies and arrows;
            // anything added here first moves on the next Tick.
            foreach (var m in _mobs.ToArray())
            {
                // Dead starts at 1e-3 in Hurt and counts up; the body lingers 1.5 seconds before
                // removal.
                if (m.Dead > 0) { if ((m.Dead += dt) > 1.5f) _mobs.Remove(m); continue; }
                // Creatures in unloaded columns are frozen, not removed.
                if (!Loaded(F(m.X), F(m.Z))) continue;
                if (m.Kind == MobKind.Arrow) { Arrow(m, dt, seen); continue; }
                // the hostile go when far from everyone, soon if well away, so new ones can come nearer
                float near = seen.Count == 0 ? float.MaxValue : seen.Min(s => Dist2(m, s.X, s.Y, s.Z));
                // Distances are squared. A hostile beyond 128 blocks goes at once. Beyond 32
                // blocks it goes with chance dt/30 each tick, about once in 30 seconds. With no
                // players at all, near is MaxValue and every hostile goes.
                if (m.Def.Hostile && (near > 128 * 128 || near > 32 * 32 && _r.NextDouble() < dt / 30)) { _mobs.Remove(m); continue; }
                Live(m, dt);
                // Live runs first so that timers and flags are current. A creature that died in
                // Live, from fire, skips Think but still moves.
                if (!m.Def.Vehicle && m.Dead <= 0) Think(m, dt, seen);
                Move(m, dt);
            }
        }

        // --- spawning ---

        void Spawn(Seen s)
        {
            if (VillageNear(F(s.X), F(s.Z)) is { } v)
            {
                // Villagers are counted per village centre by their home, so each village keeps at
                // most four, counting the dying.
                int n = _mobs.Count(m => m.Kind == MobKind.Villager && m.HomeX == v.x && m.HomeZ == v.z);
                int vx = v.x + _r.Next(-10, 11), vz = v.z + _r.Next(-10, 11);
                // Searches from 24 above the player down through 56 cells, within 10 cells of the
                // centre.
                if (n < 4 && Loaded(vx, vz) && Spot(vx, vz, F(s.Y) + 24, 56) is { } vy)
                {
                    var m = Add(MobKind.Villager, vx + 0.5f, vy, vz + 0.5f, Rnd(0, 360));
                    m.HomeX = v.x; m.HomeZ = v.z;
                    // The job is (seed + weighted centre + n) modulo the job count, made
                    // non-negative by the uint cast. Since % binds tighter than <<, it is then
                    // moved into the bits from 4 up.
                    m.More = (byte)((uint)(Seed + v.x * 7919 + v.z * 104729 + n) % Trades.Jobs.Length << 4);   // a village's jobs follow its world
                }
            }
            // A point at a random angle, 20 to 56 blocks from the player.
            float a = Rnd(0, MathF.PI * 2), dist = Rnd(20, 56);
            int x = F(s.X + MathF.Cos(a) * dist), z = F(s.Z + MathF.Sin(a) * dist);
            // The search starts between 12 below and 27 above the player and covers 40 cells down.
            if (!Loaded(x, z) || Spot(x, z, F(s.Y) + _r.Next(-12, 28), 40) is not { } y) return;
            bool dark = Night || Weather == 2 || !OpenSky(x, y, z);
            if (Pick(BiomeAt(x, z), _get(x, y - 1, z), dark) is not { } k) return;
            var d = Def(k);
            // The cap counts creatures of the same hostility within 96 blocks of this player,
            // leaving out vehicles, arrows and villagers. Hostiles are capped at 0, 6, 10 or 14 by
            // difficulty, so difficulty 2 allows 10; passive creatures are capped at 10.
            int near = _mobs.Count(m => m.Def.Hostile == d.Hostile && !m.Def.Vehicle && m.Kind != MobKind.Arrow && m.Kind != MobKind.Villager && Dist2(m, s.X, s.Y, s.Z) < 96 * 96);
            if (near >= (d.Hostile ? new[] { 0, 6, 10, 14 }[Math.Clamp(Difficulty, 0, 3)] : 10)) return;
            if (!Body.Blocked(Get, x + 0.5f, y, z + 0.5f, d.HalfW, d.Height)) Add(k, x + 0.5f, y, z + 0.5f, Rnd(0, 360));
        }

        // the highest floor with two free cells over it, from top down through depth cells
        int? Spot(int x, int z, int top, int depth)
        {
            // Capping at 254 keeps y + 1 inside the world, and y > 0 keeps y - 1 from going below
            // it.
            for (int y = Math.Min(top, 254); y > top - depth && y > 0; y--)
            {
                var g = Blocks.Get(_get(x, y - 1, z));
                if (g.Solid && g.Opaque && Free(x, y, z) && Free(x, y + 1, z)) return y;
            }
            return null;
        }

        // animals come out on grass by day, the hostile in the dark (never on peaceful), imps on crimson ground,
        // and the one Wormling under desert nights
        MobKind? Pick(Biome b, byte ground, bool dark)
        {
            // One roll, 0 to 99, is shared by every branch below.
            int n = _r.Next(100);
            if (ground == Blocks.CrimsonStone || ground == Blocks.Ash) return Difficulty > 0 ? MobKind.Imp : null;
            // In the dark, n = 0 gives a GoldenBoar. n from 1 to 3 gives a Wormling only in a
            // desert with none alive; otherwise it falls through to Ghoul, as does anything under
            // 40. 40 to 69 gives a BoneArcher and the rest a Crawler.
            if (dark) return Difficulty == 0 ? null : n == 0 ? MobKind.GoldenBoar
                : n < 4 && b == Biome.Desert && !_mobs.Exists(m => m.Kind == MobKind.Wormling) ? MobKind.Wormling
                : n < 40 ? MobKind.Ghoul : n < 70 ? MobKind.BoneArcher : MobKind.Crawler;
            if (ground != Blocks.Grass && ground != Blocks.SnowyGrass) return null;
            // Cold biomes give 60% sheep and 40% cows. Elsewhere n % 4 picks the first four kinds,
            // Cow, Pig, Sheep and Chicken, a quarter each.
            return WorldGen.Cold(b) ? (n < 60 ? MobKind.Sheep : MobKind.Cow) : (MobKind)(n % 4);
        }

        // --- living ---

        void Live(Mob m, float dt)
        {
            var d = m.Def;
            // These timers run below zero and are only compared against 0.
            m.HurtT -= dt; m.AttackT -= dt; m.Cool -= dt; m.Panic -= dt; m.Age += dt;
            if (m.Love > 0) m.Love -= dt;
            Set(m, MobFlags.Hurt, m.HurtT > 0); Set(m, MobFlags.Attacking, m.AttackT > 0);
            m.More = (byte)(m.Love > 0 ? m.More | MobMore.InLove : m.More & ~MobMore.InLove);
            // A baby grows up once Age passes 240; feeding adds 30 seconds to Age.
            if ((m.More & MobMore.Baby) != 0 && m.Age > 240) m.More = (byte)(m.More & ~MobMore.Baby);
            // Shearing resets Age to 0, so the wool comes back 120 seconds later.
            if ((m.Flags & MobFlags.Shorn) != 0 && m.Age > 120) Set(m, MobFlags.Shorn, false);   // the wool is back
            // Samples the block 0.3 above the feet, the same point Move uses for fluid.
            byte at = Get(F(m.X), F(m.Y + 0.3f), F(m.Z));
            if (Blocks.IsLava(at)) m.Fire = 8;
            if (Blocks.IsWater(at)) m.Fire = 0;
            // Fire from the sun and fire damage are applied once a second, not every tick.
            if ((m.BurnT -= dt) <= 0)
            {
                m.BurnT = 1;
                // Sunlight sets fire only by day, in clear weather, with open sky above the head.
                if (d.Burns && !Night && Weather == 0 && OpenSky(F(m.X), F(m.Y + d.Height), F(m.Z))) m.Fire = MathF.Max(m.Fire, 3);
                // Fire deals 4 in lava and 1 elsewhere, credited to no one and without knockback.
                if (m.Fire > 0 && !d.Fireproof) Hurt(m, 0, Blocks.IsLava(at) ? 4 : 1, m.X, m.Z, false);
            }
            m.Fire -= dt;
            Set(m, MobFlags.OnFire, m.Fire > 0 && !d.Fireproof);
            // The voice repeats every 8 to 24 seconds.
            if ((m.Voice -= dt) <= 0) { m.Voice = Rnd(8, 24); if (d.Say != null && m.Dead <= 0) Sound?.Invoke(m, d.Say); }
        }

        void Think(Mob m, float dt, List<Seen> seen)
        {
            var d = m.Def; float speed = 0, best = float.MaxValue;
            Seen t = default; bool has = false;
            foreach (var s in seen)
            {
                if (!s.Alive || s.Creative) continue;
                float dd = Dist2(m, s.X, s.Y, s.Z);
                // Hostiles see 40 blocks for the player who last hurt them. Nocturnal ones see
                // nothing by day unless angry; otherwise they see 12 blocks for a sneaking player
                // and 24 for others. Passive creatures notice only a player holding their food,
                // within 10 blocks. The nearest player in range wins.
                float range = d.Hostile ? (m.Angry == s.Id ? 40 : d.Nocturnal && !Night ? 0 : s.Sneaking ? 12 : 24) : s.Held != null && s.Held == d.Food ? 10 : 0;
                if (dd < range * range && dd < best) { best = dd; t = s; has = true; }
            }
            // A partner must be of the same kind, alive and in love, within 8 blocks (64 is 8
            // squared).
            Mob mate = m.Love > 0 ? _mobs.Find(o => o != m && o.Kind == m.Kind && o.Love > 0 && o.Dead <= 0 && Dist2(o, m.X, m.Y, m.Z) < 64) : null;
            // Priority runs panic, then mate, then target, then wandering.
            if (m.Panic > 0) speed = d.Speed * 1.4f;                // GoX/GoZ point away from what hurt it
            else if (mate != null)
            {
                m.GoX = mate.X; m.GoZ = mate.Z; speed = d.Speed * 0.6f;
                if (Dist2(mate, m.X, m.Y, m.Z) < 2.25f)
                {
                    // Clearing both Love timers means the partner's own turn finds no mate, so
                    // each pair makes one baby.
                    m.Love = mate.Love = 0;
                    var baby = Add(m.Kind, (m.X + mate.X) / 2, m.Y, (m.Z + mate.Z) / 2, m.Yaw);
                    baby.More = MobMore.Baby;
                    if (d.Say != null) Sound?.Invoke(baby, d.Say);
                }
            }
            else if (has)
            {
                float dist = MathF.Sqrt(best);
                m.GoX = t.X; m.GoY = t.Y + 1.5f; m.GoZ = t.Z;
                // A passive creature follows its food until it is 2.5 blocks away.
                if (!d.Hostile) speed = dist > 2.5f ? d.Speed * 0.7f : 0;
                else if (d.Shoots)
                {
                    // An archer closes to 10 blocks and then stands.
                    speed = dist > 10 ? d.Speed : 0;
                    m.Yaw = Yaw(t.X - m.X, t.Z - m.Z);
                    if (Sight(m, t))
                    {
                        // It shoots every 2.5 seconds. While out of sight Cool is held at 0.8 or
                        // more, so after it regains sight it draws for that long before the next
                        // shot.
                        if (m.Cool < 0.8f) m.AttackT = 0.2f;        // the bow is up while it draws
                        if (m.Cool <= 0) { m.Cool = 2.5f; Loose(m, t); }
                    }
                    else m.Cool = MathF.Max(m.Cool, 0.8f);
                }
                else
                {
                    speed = d.Speed;
                    // Melee reach is HalfW + 1.2 (1.5 for a Ghoul) with less than 2 blocks of
                    // height difference, once a second.
                    if (dist < d.HalfW + 1.2f && MathF.Abs(t.Y - m.Y) < 2 && m.Cool <= 0)
                    { m.Cool = 1; m.AttackT = 0.4f; HitPlayer?.Invoke(t.Id, Scaled(d.Damage), m.X, m.Z, m); }
                }
            }
            else
            {
                if ((m.Wait -= dt) <= 0)
                {
                    bool home = m.Kind == MobKind.Villager;
                    // A new goal comes every 3 to 9 seconds, with a two-in-three chance of walking
                    // to it. Villagers wander around their home.
                    m.Wait = Rnd(3, 9); m.Going = _r.Next(3) > 0;
                    m.GoX = (home ? m.HomeX : m.X) + Rnd(-8, 8); m.GoZ = (home ? m.HomeZ : m.Z) + Rnd(-8, 8);
                    if (d.Flies) m.GoY = Floor(m) + Rnd(1.5f, 4);      // fliers keep a little over the ground
                }
                speed = m.Going ? d.Speed * 0.5f : 0;
            }
            float dx = m.GoX - m.X, dz = m.GoZ - m.Z, len = MathF.Sqrt(dx * dx + dz * dz);
            if (len < 0.4f) speed = 0;
            else if (speed > 0 && !d.Hostile && !d.Flies && m.Panic <= 0 && !Safe(m, dx / len, dz / len)) { speed = 0; m.Wait = 0; }
            // At dt 0.05 the velocity moves 33% of the way to its target on the ground and about
            // 7% in the air.
            float k = 1 - MathF.Exp(-dt * (m.Ground || d.Flies ? 8 : 1.5f));    // little steering in the air
            m.Vx += ((len > 0 ? dx / len * speed : 0) - m.Vx) * k;
            m.Vz += ((len > 0 ? dz / len * speed : 0) - m.Vz) * k;
            if (d.Flies) m.Vy += (Math.Clamp(m.GoY - m.Y, -2, 2) - m.Vy) * k;
            // An archer with a target keeps the yaw that faces the player.
            if (speed > 0 && !(d.Shoots && has)) m.Yaw = Yaw(dx, dz);
        }

        // the ground a little ahead: no walking off a drop of more than three, nor into lava
        bool Safe(Mob m, float nx, float nz)
        {
            // Probes the cell just beyond the body's edge in the walking direction.
            int x = F(m.X + nx * (m.Def.HalfW + 0.5f)), z = F(m.Z + nz * (m.Def.HalfW + 0.5f));
            // Scans from half a block up to three below the feet: solid or water is safe, lava is
            // not, and nothing within that range counts as too deep.
            for (int y = F(m.Y + 0.5f); y >= F(m.Y) - 3; y--)
            {
                byte b = Get(x, y, z);
                if (Blocks.IsLava(b)) return false;
                if (Blocks.Get(b).Solid || Blocks.IsWater(b)) return true;
            }
            return false;
        }

        float Floor(Mob m)
        {
            // Returns the height just above the first solid cell within 12 below.
            for (int y = F(m.Y); y > F(m.Y) - 12; y--) if (Solid(F(m.X), y - 1, F(m.Z))) return y;
            return m.Y - 12;
        }

        bool Sight(Mob m, Seen t)
        {
            // The line runs from 0.85 of the body's height to 1.6 above the player's feet. It is
            // sampled every half block, leaving out both ends.
            float x = m.X, y = m.Y + m.Def.Height * 0.85f, z = m.Z, dx = t.X - x, dy = t.Y + 1.6f - y, dz = t.Z - z;
            int n = (int)(MathF.Sqrt(dx * dx + dy * dy + dz * dz) * 2);
            for (int i = 1; i < n; i++) if (Solid(F(x + dx * i / n), F(y + dy * i / n), F(z + dz * i / n))) return false;
            return true;
        }

        // an archer's shot, aimed to drop onto the chest of whom it sees
        void Loose(Mob m, Seen t)
        {
            // Horizontal speed is 18, so the flight takes h/18 seconds. The vertical speed dy/t +
            // 10t cancels Arrow's gravity of 20 over that time: at 18 blocks away, t = 1 and vy =
            // dy + 10. The 0.1 floor on h avoids dividing by zero.
            float oy = m.Y + 1.5f, dx = t.X - m.X, dz = t.Z - m.Z, h = MathF.Max(0.1f, MathF.Sqrt(dx * dx + dz * dz)), v = 18, time = h / v;
            Shoot(-m.Id, m.X + dx / h * 0.6f, oy, m.Z + dz / h * 0.6f, dx / h * v, (t.Y + 1.2f - oy) / time + 10 * time, dz / h * v, Scaled(m.Def.Damage));
            Sound?.Invoke(m, "bow");
        }

        void Move(Mob m, float dt)
        {
            var d = m.Def;
            bool fluid = Blocks.Get(Get(F(m.X), F(m.Y + 0.3f), F(m.Z))).Fluid != FluidKind.None;
            // In fluid, creatures rise at 20 per second squared up to 1.5. Otherwise gravity is
            // 25, topping out at 40 downward, or 3 for gliders. Fliers get no gravity.
            if (fluid) m.Vy = MathF.Min(m.Vy + 20 * dt, 1.5f);   // everything floats up
            else if (!d.Flies) m.Vy = MathF.Max(m.Vy - 25 * dt, d.Glides ? -3 : -40);
            float wy = m.Vy * dt, gy = Sweep(m, 1, wy);
            m.Y += gy;
            bool was = m.Ground;
            // Grounded only when moving down and stopped short. Any blocked vertical move, a head
            // bump included, zeros Vy.
            m.Ground = wy < 0 && gy > wy + 1e-5f;
            if (gy != wy) m.Vy = 0;
            // A landing more than 3.5 below the highest point deals floor(drop - 3): a 5.2 drop
            // deals 2.
            if (m.Ground && !was && m.Fall - m.Y > 3.5f && !d.Glides && !d.Vehicle) Hurt(m, 0, MathF.Floor(m.Fall - m.Y - 3), m.X, m.Z, false);
            // Fall tracks the highest Y while airborne and resets on the ground, in fluid or when
            // flying.
            m.Fall = m.Ground || fluid || d.Flies ? m.Y : MathF.Max(m.Fall, m.Y);
            bool wall = false;
            // X and z are swept separately, so a creature blocked on one axis still slides along
            // the other.
            float wx = m.Vx * dt, gx = Sweep(m, 0, wx);
            m.X += gx;
            if (MathF.Abs(gx) < MathF.Abs(wx) - 1e-5f) { wall = true; m.Vx = 0; }
            float wz = m.Vz * dt, gz = Sweep(m, 2, wz);
            m.Z += gz;
            if (MathF.Abs(gz) < MathF.Abs(wz) - 1e-5f) { wall = true; m.Vz = 0; }
            // Hits a wall from the ground with an 8 jump, or from fluid with a 5 rise.
            if (wall && (m.Ground || fluid) && !d.Vehicle && !d.Flies) m.Vy = fluid ? 5 : 8;   // hop the step, climb out of the water
        }

        float Sweep(Mob m, int axis, float d) => d == 0 ? 0 : Body.Sweep(Get, m.X, m.Y, m.Z, m.Def.HalfW, m.Def.Height, axis, d);

        void Arrow(Mob a, float dt, List<Seen> seen)
        {
            bool stuck = (a.Flags & MobFlags.Stuck) != 0;
            // Arrows vanish after 10 seconds in flight or 30 seconds stuck.
            if ((a.Age += dt) > (stuck ? 30 : 10)) { _mobs.Remove(a); return; }
            if (stuck) return;
            a.Vy -= 20 * dt;
            // Each substep covers at most a quarter block: 18 blocks per second at dt 0.05 gives 1
            // + 3 = 4 steps.
            int n = 1 + (int)(MathF.Sqrt(a.Vx * a.Vx + a.Vy * a.Vy + a.Vz * a.Vz) * dt / 0.25f);
            for (int i = 0; i < n; i++)
            {
                float x = a.X + a.Vx * dt / n, y = a.Y + a.Vy * dt / n, z = a.Z + a.Vz * dt / n;
                // The arrow stops before entering the solid cell, at its last open position.
                if (Solid(F(x), F(y), F(z))) { Set(a, MobFlags.Stuck, true); Sound?.Invoke(a, "arrow"); return; }
                a.X = x; a.Y = y; a.Z = z;
                float bx = x - a.Vx * 0.05f, bz = z - a.Vz * 0.05f;   // from a little behind, so the push follows the arrow
                // It hits living creatures that are not arrows, vehicles or its own shooter.
                // Damage is credited to a player owner, or to 0 for a creature's shot.
                foreach (var o in _mobs)
                    if (o.Kind != MobKind.Arrow && o.Dead <= 0 && !o.Def.Vehicle && o.Id != -a.Owner && Inside(x, y, z, o.X, o.Y, o.Z, o.Def.HalfW, o.Def.Height))
                    { _mobs.Remove(a); Hurt(o, Math.Max(a.Owner, 0), a.Power, bx, bz, true); return; }
                // It skips the player who shot it, the dead and creative players, and hits a 0.3
                // half-wide, 1.8 tall player box.
                foreach (var s in seen)
                    if (s.Id != a.Owner && s.Alive && !s.Creative && Inside(x, y, z, s.X, s.Y, s.Z, 0.3f, 1.8f))
                    { _mobs.Remove(a); HitPlayer?.Invoke(s.Id, a.Power, bx, bz, a); return; }
            }
            a.Yaw = Yaw(a.Vx, a.Vz);
            // The pitch is negative while the arrow rises.
            a.Pitch = -MathF.Atan2(a.Vy, MathF.Sqrt(a.Vx * a.Vx + a.Vz * a.Vz)) * 180f / MathF.PI;
        }

        /// <summary>
        /// Each side of the box is padded by 0.1.
        /// </summary>
        static bool Inside(float x, float y, float z, float bx, float by, float bz, float hw, float h) =>
            MathF.Abs(x - bx) <= hw + 0.1f && MathF.Abs(z - bz) <= hw + 0.1f && y >= by - 0.1f && y <= by + h + 0.1f;

        void Hurt(Mob m, int by, float dmg, float fx, float fz, bool knock)
        {
            // Knockback is 6 across, plus 5 up if grounded. Vehicles are neither pushed nor
            // panicked.
            if (m.Dead > 0 || dmg <= 0) return;
            m.Health -= dmg; m.HurtT = 0.4f;
            float dx = m.X - fx, dz = m.Z - fz, len = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dz * dz));
            if (knock && !m.Def.Vehicle) { m.Vx = dx / len * 6; m.Vz = dz / len * 6; if (m.Ground) m.Vy = 5; }
            // Only players (by > 0) make a hostile angry, which gives them its 40-block range.
            // Passive creatures flee to a point 10 blocks from the blow for 3 seconds.
            if (m.Def.Hostile) { if (by > 0) m.Angry = by; }
            else if (!m.Def.Vehicle) { m.Panic = 3; m.GoX = m.X + dx / len * 10; m.GoZ = m.Z + dz / len * 10; }
            if (m.Health > 0) { Sound?.Invoke(m, "hit"); return; }
            // The tiny Dead value starts Tick's 1.5-second countdown, and Died names the killer.
            m.Health = 0; m.Dead = 1e-3f;
            Set(m, MobFlags.Dying, true);
            Sound?.Invoke(m, "hit_hard");
            Died?.Invoke(m, by);
        }

        // --- what players do ---

        public void Strike(int mob, int by, float dmg, float px, float py, float pz)
        {
            // Arrows cannot be struck.
            if (Find(mob) is { } m && m.Kind != MobKind.Arrow) Hurt(m, by, dmg, px, pz, true);
        }

        public void Shoot(int by, float ox, float oy, float oz, float vx, float vy, float vz, float dmg)
        {
            // A negative by marks a creature's shot; the damage is used as given.
            var a = Add(MobKind.Arrow, ox, oy, oz, Yaw(vx, vz));
            a.Vx = vx; a.Vy = vy; a.Vz = vz; a.Owner = by; a.Power = dmg;
        }

        /// <summary>An item used on a creature: what the player gets back; (null, 0) when it took the item; null when nothing happened.</summary>
        public (string, int)? Use(int mob, string item, float px, float pz)
        {
            if (Find(mob) is not { } m || m.Dead > 0) return null;
            bool baby = (m.More & MobMore.Baby) != 0;
            // An adult, unshorn sheep gives 1 to 3 wool.
            if (item == "shears" && m.Kind == MobKind.Sheep && !baby && (m.Flags & MobFlags.Shorn) == 0)
            {
                Set(m, MobFlags.Shorn, true); m.Age = 0;
                Sound?.Invoke(m, "baa");
                return ("white_wool", 1 + _r.Next(3));
            }
            if (item == null || item != m.Def.Food) return null;
            // A baby gains 30 seconds toward the 240 it needs. An adult falls in love for 30
            // seconds, but not again while it is still in love.
            if (baby) m.Age += 30;                      // feeding a young one hurries it along
            else if (m.Love <= 0) m.Love = 30;
            else return null;
            m.Yaw = Yaw(px - m.X, pz - m.Z);
            Sound?.Invoke(m, "eat");
            return (null, 0);
        }

        public IEnumerable<(string item, int count)> Loot(Mob m)
        {
            // Babies drop nothing, rolls of 0 are skipped, and a shorn sheep drops no wool.
            if ((m.More & MobMore.Baby) != 0) yield break;
            foreach (var (item, min, max) in m.Def.Loot)
            {
                int n = _r.Next(min, max + 1);
                if (n > 0 && !(item == "white_wool" && (m.Flags & MobFlags.Shorn) != 0)) yield return (item, n);
            }
        }

        /// <summary>Take a vehicle out of the world to be ridden: its kind, and where and which way the rider sits.</summary>
        public MobKind? Mount(int mob, float px, float py, float pz, out float x, out float y, out float z, out float yaw)
        {
            x = y = z = yaw = 0;
            // The rider must be within 6 blocks (36 is 6 squared).
            if (Find(mob) is not { } m || !m.Def.Vehicle || m.Dead > 0 || Dist2(m, px, py, pz) > 36) return null;
            x = m.X; y = m.Y; z = m.Z; yaw = m.Yaw;
            // The vehicle leaves the world; Park adds a new one with a fresh id and full health.
            _mobs.Remove(m);
            return m.Kind;
        }

        public void Park(MobKind kind, float x, float y, float z, float yaw) => Add(kind, x, y, z, yaw);

        // --- keeping ---

        public void SaveFile(string path)
        {
            // Only living creatures other than arrows are kept.
            var keep = _mobs.FindAll(m => m.Dead <= 0 && m.Kind != MobKind.Arrow);
            using var w = new BinaryWriter(File.Create(path));
            w.Write(keep.Count);
            foreach (var m in keep)
            {
                w.Write((byte)m.Kind); w.Write(m.X); w.Write(m.Y); w.Write(m.Z); w.Write(m.Yaw); w.Write(m.Health);
                // Each record is the kind byte, five floats, two bytes, Age and two ints, after an
                // int count. Only the Shorn flag is kept, and InLove is dropped along with the
                // Love timer.
                w.Write((byte)(m.Flags & MobFlags.Shorn)); w.Write((byte)(m.More & ~MobMore.InLove)); w.Write(m.Age); w.Write(m.HomeX); w.Write(m.HomeZ);
            }
        }

        public void LoadFile(string path)
        {
            // With no file, the creatures already present are left as they are.
            if (!File.Exists(path)) return;
            using var r = new BinaryReader(File.OpenRead(path));
            // Adds to the creatures already present and gives each a new id.
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                // C# evaluates arguments left to right, so the reads follow the written order:
                // kind, X, Y, Z, Yaw.
                var m = Add((MobKind)r.ReadByte(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                m.Health = r.ReadSingle(); m.Flags = r.ReadByte(); m.More = r.ReadByte(); m.Age = r.ReadSingle();
                m.HomeX = r.ReadInt32(); m.HomeZ = r.ReadInt32();
            }
        }
    }
}

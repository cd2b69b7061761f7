using System;
using System.Collections.Generic;
using UnityEngine;
using Stratum.Core;

namespace Stratum.Game
{
    /// <summary>
    /// Everything the player says to the server and everything the server says back.
    /// </summary>
    public abstract class Link
    {
        /// <summary>The creatures as they should be shown, refreshed every tick.</summary>
        public readonly List<MobState> Mobs = new List<MobState>();

        /// <summary>A creature was climbed onto: what it is, where the rider sits and which way.</summary>
        public Action<MobKind, Vector3, float> Mounted;

        /// <summary>Somebody placed or took down a sign: its place and its words, or empty
        /// words when the block went with it.</summary>
        public Action<Vector3Int, string> SignChanged;

        /// <summary>A container was opened: its place and the slots it holds.</summary>
        public Action<Vector3Int, Stack[]> BoxOpened;

        /// <summary>One slot of a container changed: what the place should now hold.</summary>
        public Action<Vector3Int, int, Stack> BoxChanged;

        /// <summary>
        /// Items handed straight to the player: item, count and wear. Loot and what a creature
        /// gives back always come with wear 0.
        /// </summary>
        public Action<string, int, int> Gave;
        /// <summary>
        /// Damage taken, where it came from and what dealt it.
        /// </summary>
        public Action<float, Vector3, MobKind> Hurt;
        /// <summary>
        /// How many are asleep, then how many players there are. This path always reports one
        /// player.
        /// </summary>
        public Action<int, int> Sleepers;

        /// <summary>Something a creature did worth hearing: it spoke, it fell, it died.</summary>
        public Action<MobKind, string, Vector3> MobSound;

        /// <summary>A line spoken to just you.</summary>
        public Action<string> Said;

        public abstract void Strike(int mob, float damage);
        public abstract void Shoot(Vector3 from, Vector3 velocity, float damage);
        public abstract void UseMob(int mob, string item);
        public abstract void OpenBox(Vector3Int at);
        public abstract void BoxSlot(Vector3Int at, int slot, Stack s);
        public abstract void CloseBox();
        public abstract void Sleep(bool on);
        /// <summary>
        /// Leaves the non-empty stacks at or near this place. If every stack is empty, nothing
        /// happens.
        /// </summary>
        public abstract void Drop(Vector3 at, Stack[] stacks);
        /// <summary>Leave words on the sign you are looking at, if you may.</summary>
        public abstract void SetSign(Vector3Int at, string text);
        /// <summary>Use the bone meal you hold on the plant you are looking at.</summary>
        public abstract void Fertilize(Vector3Int at);
        /// <summary>Climb onto a creature, taking it out of the world while it is ridden.</summary>
        public abstract void Mount(int mob);
        /// <summary>Put a creature down, exactly where the rider last left it.</summary>
        public abstract void Park(MobKind kind, Vector3 at, float yaw);
        public virtual void Tick(float dt) { }
        public virtual void Save() { }

        /// <summary>How dangerous the creatures are: 0 peaceful, 1 easy, 2 normal, 3 hard.</summary>
        public virtual int Difficulty => 2;
    }

    /// <summary>The singleplayer path: a MobSim inside this very process.</summary>
    public sealed class LocalLink : Link
    {
        readonly VoxelWorld _world;
        readonly Player _player;
        readonly Sky _sky;
        readonly string _file, _mobFile;
        readonly int _difficulty;
        public readonly MobSim Sim;
        public readonly Containers Boxes = new Containers();
        /// <summary>
        /// Seeded from the clock, so the weather differs each run even in the same world.
        /// </summary>
        public readonly WeatherSim Weather = new WeatherSim(Environment.TickCount);
        readonly List<Seen> _seen = new List<Seen>();
        readonly List<(float, float, float)> _bodies = new List<(float, float, float)>();
        public override int Difficulty => _difficulty;

        public LocalLink(VoxelWorld world, Player player, Sky sky, string folder, int seed, int difficulty)
        {
            _world = world; _player = player; _sky = sky; _difficulty = difficulty;
            // A null folder means containers and creatures are neither loaded nor saved.
            _file = folder != null ? System.IO.Path.Combine(folder, "containers.bin") : null;
            // An unreadable file is only logged, and play goes on with the containers already
            // held.
            if (_file != null) try { Boxes.Load(_file); }
                catch (Exception e) { Debug.LogWarning("containers unreadable: " + e.Message); }
            // The creature randomness is mixed with the clock, so it differs each run. The world
            // seed is passed on unchanged.
            Sim = new MobSim(world.Get, seed ^ Environment.TickCount) { Difficulty = difficulty,
                BiomeAt = world.Gen.BiomeAt,
                Loaded = (x, z) => world.IsReady(x, z),
                VillageNear = (x, z) => world.Gen.Villages.Near(x, z, 96),
                Seed = world.Gen.Seed };
            _mobFile = folder != null ? System.IO.Path.Combine(folder, "creatures.bin") : null;
            if (_mobFile != null) try { Sim.LoadFile(_mobFile); }
                catch (Exception e) { Debug.LogWarning("creatures unreadable: " + e.Message); }
            Sim.HitPlayer += (id, dmg, fx, fz, from) => {
                // The attacker's x and z, at the height of the player's feet.
                Hurt?.Invoke(dmg, new Vector3(fx, _player.Feet.y, fz), from.Kind);
            };
            Sim.Died += (m, killer) => {
                // Loot goes straight to the player, and only when the killer's id is positive.
                if (killer > 0) foreach (var (item, count) in Sim.Loot(m)) Gave?.Invoke(item, count, 0);
            };
            Sim.Sound += (m, what) => {
                MobSound?.Invoke(m.Kind, what, new Vector3(m.X, m.Y, m.Z));
            };
            world.Changed += (x, y, z, old, id) => {     // what stands in the world is what is dealt with
                // Any block change here drops its sign words, even when the new block is another
                // sign.
                if (Boxes.Signs.Remove(Containers.Key(x, y, z))) { Boxes.Dirty = true;
                    SignChanged?.Invoke(new Vector3Int(x, y, z), ""); }
                // Contents are released only when a container becomes a non-container. One
                // container replacing another keeps them.
                if (!Blocks.Get(old).Container || Blocks.Get(id).Container) return;
                if (!Boxes.Has(x, y, z)) return;
                // Contents go into the player's inventory rather than onto the ground. Empty slots
                // are skipped.
                foreach (var s in Boxes.Remove(x, y, z)) if (!s.Empty) Gave?.Invoke(s.Item, s.Count, s.Wear);
            };
        }

        public override void Tick(float dt)
        {
            // The player is the only watcher. Its id is 1, the same attacker id Strike and Shoot
            // pass.
            _seen.Clear();
            _seen.Add(new Seen { Id = 1, X = _player.Feet.x, Y = _player.Feet.y, Z = _player.Feet.z,
                Sneaking = _player.Sneaking, Creative = _player.Creative,
                Alive = _player.Health > 0, Sleeping = _player.Asleep, Held = _player.Inv.Held.Item });
            Sim.Time01 = _sky.Time01;
            Weather.Tick(dt);
            // The bodies for the signal system: the player, then every creature that is not dying,
            // not an arrow and not a vehicle.
            _bodies.Clear();
            _bodies.Add((_player.Feet.x, _player.Feet.y, _player.Feet.z));
            foreach (var m in Sim.All)
                if (m.Dead <= 0f && m.Kind != MobKind.Arrow && !m.Def.Vehicle) _bodies.Add((m.X, m.Y, m.Z));
            _world.Signal?.Tick(dt, _bodies);
            // Weather is set before Sim.Tick, so the creatures act on this tick's state.
            _sky.Weather = Sim.Weather = Weather.State;
            Sim.Tick(dt, _seen);
            Mobs.Clear();
            foreach (var m in Sim.All)
            {
                Mobs.Add(new MobState {
                    Id = m.Id, Kind = m.Kind,
                    Pos = new Vector3(m.X, m.Y, m.Z), Yaw = m.Yaw, Pitch = m.Pitch, Flags = m.Flags,
                    Health = m.Health / m.Def.Health, More = m.More });
            }
            if (_player.Asleep)
            {
                // After 2.2 s asleep it becomes morning. Sleeping from 0.9 moves to the next day
                // at 0.25. Sleeping at 0.5 returns to 0.25 of the same day.
                if ((_sleepTimer += dt) > 2.2f)
                {
                    _sleepTimer = 0;
                    if (_sky.Time01 >= 0.77f) _sky.Day++;
                    _sky.Time01 = 0.25f;
                    Sleepers?.Invoke(0, 1);
                    Said?.Invoke("Good morning!");
                }
            } else _sleepTimer = 0;
        }

        public override void Strike(int mob, float damage)
        {
            var feet = _player.Feet;
            Sim.Strike(mob, 1, damage, feet.x, feet.y, feet.z);
        }
        public override void Shoot(Vector3 from, Vector3 v, float damage) => Sim.Shoot(1, from.x, from.y, from.z, v.x, v.y, v.z, damage);
        public override void UseMob(int mob, string item)
        {
            // Null, or a null item, means nothing is given.
            var got = Sim.Use(mob, item, _player.Feet.x, _player.Feet.z);
            if (got != null && got.Value.Item1 != null) Gave?.Invoke(got.Value.Item1, got.Value.Item2, 0);
        }

        /// <summary>
        /// Only one container is open at a time, and _box says which one.
        /// </summary>
        bool _open; Vector3Int _box; float _sleepTimer;
        public override void OpenBox(Vector3Int at)
        { _open = true; _box = at; BoxOpened?.Invoke(at, Boxes.At(at.x, at.y, at.z, 27)); }
        public override void BoxSlot(Vector3Int at, int slot, Stack s)
        {
            // Writes to any place other than the open container are ignored.
            if (_open && at == _box) Boxes.Set(at.x, at.y, at.z, slot, s);
        }
        public override void CloseBox() => _open = false;
        public override void Sleep(bool on) { _sleepTimer = 0; Sleepers?.Invoke(on ? 1 : 0, 1); }

        public override void Drop(Vector3 at, Stack[] stacks)
        {
            bool any = false; foreach (var s in stacks) if (!s.Empty) any = true;
            if (!any) return;
            // Mathf.FloorToInt rounds down, so -0.5 becomes block -1, not 0.
            var (bx, by, bz) = Containers.SpotFor(_world.Get, Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y), Mathf.FloorToInt(at.z));
            var all = new List<Stack>();
            // If the spot already holds a container, its items come first, followed by the dropped
            // ones.
            if (Blocks.Get(_world.Get(bx, by, bz)).Container)
                foreach (var s in Boxes.At(bx, by, bz, 27)) if (!s.Empty) all.Add(s);
            foreach (var s in stacks) if (!s.Empty) all.Add(s);
            // Contents are stored before the block is set, so they are already in place when
            // Changed fires.
            Boxes.Put(bx, by, bz, all.ToArray());
            _world.Set(bx, by, bz, Blocks.Satchel);
        }

        public override void SetSign(Vector3Int at, string text)
        {
            Boxes.SetSign(at.x, at.y, at.z, text);
            // Listeners get the cleaned words, not the raw text.
            SignChanged?.Invoke(at, Containers.CleanSign(text));
        }

        /// <summary>Every sign being held is told about at once, so a freshly shown world
        /// gets its words written above their places.</summary>
        public void ShowSigns()
        {
            foreach (var pair in Boxes.Signs)
            {
                var (x, y, z) = Containers.Unkey(pair.Key);
                SignChanged?.Invoke(new Vector3Int(x, y, z), pair.Value);
            }
        }

        /// <summary>
        /// With no Growth, bone meal does nothing.
        /// </summary>
        public override void Fertilize(Vector3Int at) => _world.Growth?.BoneMeal(at.x, at.y, at.z);

        public override void Mount(int mob)
        {
            var feet = _player.Feet;
            var kind = Sim.Mount(mob, feet.x, feet.y, feet.z,
                out float x, out float y, out float z, out float yaw);
            // Without a value nothing was mounted, and no one is told.
            if (kind.HasValue) Mounted?.Invoke(kind.Value, new Vector3(x, y, z), yaw);
        }

        public override void Park(MobKind kind, Vector3 at, float yaw) => Sim.Park(kind, at.x, at.y, at.z, yaw);

        public override void Save()
        {
            // Creatures are saved on every call. Containers are saved only when something marked
            // them dirty.
            if (_mobFile != null) try { Sim.SaveFile(_mobFile); }
                catch (Exception e) { Debug.LogWarning("could not save creatures: " + e.Message); }
            if (_file == null || !Boxes.Dirty) return;
            try { Boxes.Save(_file); }
            catch (Exception e) { Debug.LogWarning("could not save containers: " + e.Message); }
        }
    }
}

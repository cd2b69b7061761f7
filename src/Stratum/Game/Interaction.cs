using System;
using System.Collections.Generic;
using Stratum.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Stratum.Game
{
    /// <summary>
    /// The player's hands: what the crosshair is on; the left button digs and strikes, the right places,
    /// uses, eats and draws the bow, the middle picks a block in creative.
    /// </summary>
    public sealed class Interaction : MonoBehaviour
    {
        /// <summary>
        /// Reach is in blocks; EatTime and DrawTime are seconds to finish a bite or a full draw;
        /// AttackReady takes Cooldown seconds to climb from 0 back to 1.
        /// </summary>
        const float Reach = 5f, MobReach = 3.5f, EatTime = 1.6f, DrawTime = 1f, Cooldown = 0.6f;
        static readonly Vector3Int Up = new Vector3Int(0, 1, 0);

        public Player P;
        public VoxelWorld World;
        public Creatures Creatures;
        public Sky Sky;
        public SignView Signs;
        public Link Link;
        public Hud Hud;
        public Action<string> Toast;

        /// <summary>The foot of the bed last slept in, where the player comes back; null for none.</summary>
        public Vector3Int? Bed;

        public bool HasTarget, HasMob;
        public Vector3Int Target;
        public int TargetMob;
        public float EatProgress, DrawProgress, AttackReady = 1;

        Vector3Int _face, _digAt;
        float _dig, _noise;
        string _using;     // what is being eaten or drawn while the right button is held

        public static Interaction Create(Player player, Creatures creatures, Sky sky, SignView signs, Link link)
        {
            var i = new GameObject("Hands").AddComponent<Interaction>();
            i.P = player; i.World = player.World; i.Creatures = creatures; i.Sky = sky; i.Signs = signs; i.Link = link;
            return i;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            AttackReady = Mathf.Min(1, AttackReady + dt / Cooldown);
            var look = Look;
            // Both rays are cast even while input is off, so what is aimed at stays current for
            // anything reading HasTarget or HasMob.
            HasTarget = Cast(P.EyePos, look, Reach, false, out Target, out _face, out float dist);
            // A creature is reachable only up to the first block the ray meets, so a creature
            // behind a wall can't be struck through it.
            HasMob = Creatures.Raycast(P.EyePos, look, HasTarget ? Mathf.Min(dist, MobReach) : MobReach, out TargetMob, out _);
            var mouse = Mouse.current;
            // With the hands idle, all progress is dropped, so a dig or a bite never resumes after
            // a menu closes.
            if (!P.InputEnabled || mouse == null || Cursor.lockState != CursorLockMode.Locked || P.Health <= 0)
            {
                _dig = EatProgress = DrawProgress = 0; _using = null;
                return;
            }
            Left(mouse.leftButton, dt);
            Right(mouse.rightButton, dt);
            if (mouse.middleButton.wasPressedThisFrame) Pick();
        }

        Vector3 Look => Quaternion.Euler(P.Pitch, P.Yaw, 0) * Vector3.forward;
        byte At(Vector3Int c) => World.Get(c.x, c.y, c.z);
        void Set(Vector3Int c, byte id) => World.Set(c.x, c.y, c.z, id);
        static int Level(ItemDef d, char kind) => d?.Enchants?.GetValueOrDefault(kind) ?? 0;
        static bool Soft(byte b) => b == Blocks.Air || b == Blocks.TallGrass || b == Blocks.Fern || Blocks.Get(b).Fluid != FluidKind.None;
        static Vector3Int Side(int s) => new Vector3Int(Rails.DX[s], 0, Rails.DZ[s]);
        // Where a front looks: toward -z turned by its facing, the side across from the facing's.
        static Vector3Int Front(int f) => Side((f + 2) & 3);

        // The first block a ray meets within reach and the face it comes in by; air, and water and lava unless
        // asked for, let it through.
        bool Cast(Vector3 o, Vector3 d, float reach, bool fluids, out Vector3Int hit, out Vector3Int face, out float dist)
        {
            var c = Vector3Int.FloorToInt(o);
            int[] at = { c.x, c.y, c.z }, step = new int[3];
            float[] next = new float[3], each = new float[3];
            for (int i = 0; i < 3; i++)
            {
                // each is the ray length to cross one whole cell on that axis. next is the length
                // to the first cell wall. Say o.x = 2.3 and d.x = 0.5: each = 2 and next = (3 -
                // 2.3) * 2 = 1.4. A zero component gets infinity, so that axis is never stepped.
                step[i] = d[i] > 0 ? 1 : -1;
                each[i] = d[i] != 0 ? Mathf.Abs(1 / d[i]) : float.PositiveInfinity;
                next[i] = d[i] > 0 ? (at[i] + 1 - o[i]) * each[i] : d[i] < 0 ? (o[i] - at[i]) * each[i] : float.PositiveInfinity;
            }
            face = default; dist = 0;
            // dist is where the ray entered the current cell, so a cell entered within reach is
            // still tested.
            while (dist <= reach)
            {
                hit = new Vector3Int(at[0], at[1], at[2]);
                var def = Blocks.Get(At(hit));
                // The axis whose wall comes next; on a tie the later axis is taken.
                int a = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : next[1] < next[2] ? 1 : 2;
                // flat and low blocks are hit only where the ray comes down to them, on their top
                float top = hit.y + (def.Shape == Shape.Flat ? 0.2f : def.Shape == Shape.Low ? 0.5f : 1), y0 = o.y + d.y * dist;
                // The ray's lowest point in the cell, at entry or exit, must lie below the block's
                // top. Flat tops are at 0.2 and low tops at 0.5.
                if (def.Id != Blocks.Air && (fluids || def.Fluid == FluidKind.None) && Mathf.Min(y0, o.y + d.y * next[a]) < top)
                {
                    // Entering above the top and leaving below means the ray falls, so d.y is
                    // negative here and the division is defined.
                    if (y0 > top) { face = Up; dist = (top - o.y) / d.y; }   // met on its top, past a creature above it
                    return true;
                }
                at[a] += step[a]; dist = next[a]; next[a] += each[a];
                // The face entered by is against the step. In the eye's own cell it stays zero.
                face = new Vector3Int(a == 0 ? -step[0] : 0, a == 1 ? -step[1] : 0, a == 2 ? -step[2] : 0);
            }
            hit = default;
            return false;
        }

        // ---- the left button: strike what is aimed at, or dig

        void Left(ButtonControl b, float dt)
        {
            // A creature in the sights takes the button from the block behind it; only a fresh
            // press strikes, and only once the cooldown is full.
            if (HasMob)
            {
                _dig = 0;
                if (b.wasPressedThisFrame && AttackReady >= 1) Strike();
                return;
            }
            if (!b.isPressed || !HasTarget) { _dig = 0; return; }
            // Turning to another block starts its dig over.
            if (Target != _digAt) { _digAt = Target; _dig = 0; }
            var def = Blocks.Get(At(Target));
            // In creative a press breaks at once; held, _dig gathers seconds and breaks again
            // after each 0.3.
            if (P.Creative) { if (b.wasPressedThisFrame || (_dig += dt) > 0.3f) Break(def); return; }
            // A negative hardness never breaks in survival.
            if (def.Hardness < 0) return;
            // _dig is the done share of DigTime. A hardness of 0 gives a time of 0, so the share
            // goes to infinity and the block breaks on the first held frame.
            _dig += dt / DigTime(def);
            // The dig sound plays at most every 0.25 s; eating shares this timer.
            if ((_noise -= dt) <= 0) { _noise = 0.25f; Sfx.I?.Block("dig", def.Id, 0.4f); }
            if (_dig >= 1) Break(def);
        }

        // Seconds to dig, as Java's rule goes: the hardness times 1.5 with what takes the block (else 5), over the
        // speed of the right tool (Efficiency adding to it).
        float DigTime(BlockDef def)
        {
            var h = Items.Get(P.Inv.Held.Item);
            int e = Level(h, Enchants.Efficiency);
            // Efficiency n adds n*n + 1. A tool of speed 6 with Efficiency 2 has speed 11, so
            // hardness 3 takes 3 * 1.5 / 11, about 0.41 s. Bare hands on a tiered block of
            // hardness 3 take 3 * 5 = 15 s.
            float speed = h != null && def.Tool != Tool.None && h.Tool == def.Tool ? h.Speed + (e > 0 ? e * e + 1 : 0) : 1;
            return def.Hardness * (Takes(def, h) ? 1.5f : 5f) / speed;
        }

        // Whether what is held gets the block's drop: anything does where no tier is asked.
        static bool Takes(BlockDef def, ItemDef h) => def.Tier == 0 || h != null && h.Tool == def.Tool && h.Tier >= def.Tier;

        void Break(BlockDef def)
        {
            // A door or bed goes as a pair; a half left alone breaks by itself.
            if (Other(Target, def) is { } o) Set(o, Blocks.Air);
            Set(Target, Blocks.Air);
            Sfx.I?.Block("break", def.Id);
            _dig = 0;
            if (P.Creative) return;
            var h = Items.Get(P.Inv.Held.Item);
            // The drop is rolled against Chance. Fortune adds 0 to its level more, so Fortune 3
            // gives 0 to 3 extra, and only where a tier is asked and the drop is not a block.
            if (def.Drop != null && Takes(def, h) && UnityEngine.Random.value < def.Chance)   // Fortune: more from ores
                Give(def.Drop, def.DropN + (def.Tier > 0 && Items.Get(def.Drop).Block == 0 ? UnityEngine.Random.Range(0, Level(h, Enchants.Fortune) + 1) : 0));
            // A block of hardness 0 costs the tool nothing.
            if (def.Hardness > 0) Wear();
            P.Exhaustion += 0.005f;
        }

        void Give(string item, int n)
        {
            // A positive return from Add is read as a full pack.
            if (P.Inv.Add(item, n) > 0) Toast?.Invoke("Your pack is full");
            Sfx.I?.Play("pickup", 0.3f);
        }

        // The held tool is worn by a use (Unbreaking spares some); spent, it breaks.
        void Wear()
        {
            // A ref to the slot itself, so assigning s replaces what the slot holds.
            ref var s = ref P.Inv.Slots[P.Inv.Selected];
            var d = Items.Get(s.Item);
            // Unbreaking n lets wear through once in n + 1 uses; Unbreaking 3 wears one use in
            // four. Non-tools and items without durability never wear.
            if (P.Creative || d == null || d.Tool == Tool.None || d.Durability <= 0 || UnityEngine.Random.Range(0, Level(d, Enchants.Unbreaking) + 1) > 0) return;
            // Wear counts up; a tool of durability 60 breaks on its 60th counted use.
            if (++s.Wear < d.Durability) return;
            s = Stack.None;
            Sfx.I?.Play("break_tool", 0.8f);
            Toast?.Invoke($"{d.Name} broke");
        }

        void TakeOne()
        {
            if (P.Creative) return;
            ref var s = ref P.Inv.Slots[P.Inv.Selected];
            // At zero the slot is emptied, not left holding a count of zero.
            if (--s.Count <= 0) s = Stack.None;
        }

        void Strike()
        {
            var h = Items.Get(P.Inv.Held.Item);
            // Bare hands, or anything without an item def, deal 1; Sharpness adds its level.
            Link.Strike(TargetMob, (h?.Damage ?? 1) + Level(h, Enchants.Sharpness));
            AttackReady = 0;
            P.Exhaustion += 0.1f;
            Sfx.I?.Play("swish", 0.4f);
            // Striking wears a tool just as digging does.
            Wear();
        }

        // The other half of a door or a bed, while it is there.
        Vector3Int? Other(Vector3Int at, BlockDef d)
        {
            Vector3Int o;
            // In each run of eight door ids the last four are upper halves, whose partner is
            // below.
            if (d.BaseId == Blocks.Door) o = at + ((d.Id - Blocks.Door) % 8 >= 4 ? Vector3Int.down : Up);
            else if (d.BaseId == Blocks.Bed) o = at + Front(d.Id < Blocks.BedHead ? (d.Facing + 2) & 3 : d.Facing);   // the head lies behind the foot's front
            else return null;
            // Null when the other half is gone, so a lone half still breaks or flips alone.
            return Blocks.Get(At(o)).BaseId == d.BaseId ? o : null;
        }

        // ---- the right button: use a creature, a block or what is held

        void Right(ButtonControl b, float dt)
        {
            var held = P.Inv.Held;
            var d = Items.Get(held.Item);
            // Letting go or changing item ends the use. A bow let go past a tenth of a draw fires,
            // but a switched-away bow does not.
            if (_using != null && (!b.isPressed || held.Item != _using))
            {
                if (DrawProgress > 0.1f && held.Item == _using) Loose(d);
                _using = null; EatProgress = DrawProgress = 0;
            }
            // While eating or drawing, the right button does nothing else.
            if (_using != null) { Hold(d, dt); return; }
            if (!b.wasPressedThisFrame) return;
            // Order matters: the creature first, then the block's own use (sneaking skips it, so a
            // block can be placed against a workbench), then the held item.
            if (HasMob && UseOn(held, d)) return;
            if (HasTarget && !P.Sneaking && UseBlock()) return;
            if (d == null) return;
            // Food is started only when hungry, and a bow only with an arrow or in creative.
            if (d.Food > 0 && P.Hungry || d.Tool == Tool.Bow && (P.Creative || P.Inv.Count("arrow") > 0)) _using = d.Id;
            else if (d.Id == "boat" || d.Id == "minecart") Park(d.Id);
            else if (HasTarget) UseItem(d);
        }

        // Eating fills the bar and then the belly; a bow draws while held.
        void Hold(ItemDef d, float dt)
        {
            // The draw stops growing at 1 after DrawTime.
            if (d.Tool == Tool.Bow) { DrawProgress = Mathf.Min(1, DrawProgress + dt / DrawTime); return; }
            EatProgress += dt / EatTime;
            if ((_noise -= dt) <= 0) { _noise = 0.25f; Sfx.I?.Play("eat", 0.5f); }
            if (EatProgress < 1) return;
            P.Eat(d);
            TakeOne();
            Sfx.I?.Play("burp", 0.5f);
            EatProgress = 0;
            // Held down and still hungry, the next bite starts. An emptied stack changes the held
            // item and ends the use.
            if (!P.Hungry) _using = null;
        }

        void Loose(ItemDef bow)
        {
            var look = Look;
            // The arrow leaves half a block ahead of the eye at 30 blocks/s times the draw. Damage
            // scales the same way; Power 2 adds half again.
            Link.Shoot(P.EyePos + look * 0.5f, look * (30f * DrawProgress), bow.Damage * DrawProgress * (1 + 0.25f * Level(bow, Enchants.Power)));
            Sfx.I?.Play("bow", 0.6f);
            if (P.Creative) return;
            P.Inv.Take("arrow", 1);
            Wear();
        }

        // A boat or cart is climbed into, a villager shows its trades, the rest are given what is held; false leaves a
        // bow, or food the creature doesn't eat, to the player's own use.
        bool UseOn(Stack held, ItemDef d)
        {
            // A creature gone since the ray returns false, so the click passes on to the block or
            // item.
            if (!Creatures.TryGet(TargetMob, out var m)) return false;
            var def = MobSim.Def(m.Kind);
            if (def.Vehicle) Link.Mount(TargetMob);
            else if (m.Kind == MobKind.Villager) { Hud.SetTrade(Mob.JobOf(m.More), TargetMob); Hud.OpenInventory("trade"); }
            else if (d != null && (d.Tool == Tool.Bow || d.Food > 0 && d.Id != def.Food)) return false;
            else if (!held.Empty)
            {
                Link.UseMob(TargetMob, held.Item);
                // A creature already in love takes the food without using it up.
                if (held.Item == def.Food && (m.More & MobMore.InLove) == 0) TakeOne();   // fed, it takes one
                else if (d.Tool == Tool.Shears && m.Kind == MobKind.Sheep && (m.Flags & MobFlags.Shorn) == 0) Wear();
            }
            return true;
        }

        bool UseBlock()
        {
            var def = Blocks.Get(At(Target));
            // BaseId makes every facing and state of a station match.
            byte f = def.BaseId;
            string station = f == Blocks.Workbench ? "workbench" : f == Blocks.Furnace ? "furnace"
                : f == Blocks.EnchantingTable ? "enchant" : f == Blocks.Anvil ? "anvil" : null;
            if (station != null) Hud.OpenInventory(station);
            else if (def.Container) Link.OpenBox(Target);
            else if (f == Blocks.Bed) Sleep(def);
            else if (f == Blocks.Sign || f == Blocks.WallSign) Write(Target);
            else if (f == Blocks.Lever || f == Blocks.Door || f == Blocks.Trapdoor)
            {
                // The partner is flipped too, so a door's halves stay in step.
                if (Other(Target, def) is { } o) Set(o, Flip(At(o)));
                Set(Target, Flip(def.Id));        // the signal network sees the change
                // The sound is chosen by the state before the flip: a solid door or trapdoor is
                // opening.
                Sfx.I?.Play(f == Blocks.Lever ? "click" : def.Solid ? "door_open" : "door_close", 0.6f);
            }
            else return false;
            return true;
        }

        /// <summary>
        /// Door ids below OpenDoor are closed; each open door is eight ids on from its closed form.
        /// </summary>
        static byte Flip(byte id) => id == Blocks.Lever ? Blocks.LeverOn : id == Blocks.LeverOn ? Blocks.Lever
            : id == Blocks.Trapdoor ? Blocks.OpenTrapdoor : id == Blocks.OpenTrapdoor ? Blocks.Trapdoor
            : (byte)(id < Blocks.OpenDoor ? id + 8 : id - 8);

        // Only at night: sleeping by day would turn the clock on to morning.
        void Sleep(BlockDef def)
        {
            // Time01 from 0.23 to 0.77 counts as day.
            if (Sky.Time01 > 0.23f && Sky.Time01 < 0.77f) { Toast?.Invoke("You can only sleep at night"); return; }
            // Bed always holds the foot; clicking the head steps to the foot in front of it.
            Bed = def.Id < Blocks.BedHead ? Target : Target + Front(def.Facing);
            P.Asleep = true;
            Link.Sleep(true);
        }

        void Write(Vector3Int at) => Hud.EditSign(at, Signs.TextAt(at), text => Link.SetSign(at, text));

        void Park(string item)
        {
            if (item == "boat")
            {
                // The boat casts with fluids on, since the aim ray passes through water.
                if (!Cast(P.EyePos, Look, Reach, true, out var w, out _, out _) || !Blocks.IsWater(At(w))) return;
                Link.Park(MobKind.Boat, new Vector3(w.x + 0.5f, w.y + 0.55f, w.z + 0.5f), P.Yaw);
            }
            else
            {
                if (!HasTarget || !Rails.Is(At(Target))) return;
                // The cart faces along the rail's first end, a quarter turn per side.
                Link.Park(MobKind.Minecart, new Vector3(Target.x + 0.5f, Target.y, Target.z + 0.5f), Rails.Ends(At(Target)).a * 90);
            }
            // An item is used only when something was parked.
            TakeOne();
        }

        void UseItem(ItemDef d)
        {
            byte id = At(Target);
            if (d.Id == "bone_meal")
            {
                if (id == Blocks.Grass || Growth.Grows(id) && id >= Blocks.Wheat) { Link.Fertilize(Target); TakeOne(); }
            }
            else if (d.Tool == Tool.Hoe)
            {
                // Tilling needs the top face aimed at and air above.
                if ((id == Blocks.Grass || id == Blocks.Dirt) && _face == Up && At(Target + Up) == Blocks.Air)
                { Set(Target, Blocks.Farmland); Sfx.I?.Block("place", Blocks.Farmland); Wear(); }
            }
            else if (d.Block != 0) Place(d.Block);
        }

        // The held block against the face aimed at (or into the grass or water aimed at), in the variant that suits
        // where it goes, never inside the player.
        void Place(byte b)
        {
            var at = Target;
            // A soft cell (air, tall grass, fern, any fluid) is filled in place; else the cell
            // beyond the face aimed at. If both are hard, nothing is placed.
            if (!Soft(At(at))) at += _face;
            if (!Soft(At(at))) return;
            // look is the yaw in quarter turns; yaw 100 gives 1, and -90 gives -1 & 3 = 3. wall
            // numbers the face aimed at: -z 0, -x 1, +z 2, and +x 3.
            int look = Mathf.RoundToInt(P.Yaw / 90) & 3, wall = _face.z < 0 ? 0 : _face.x < 0 ? 1 : _face.z > 0 ? 2 : 3;
            byte two = 0;
            var at2 = at + Up;
            // A sign never hangs under a ceiling; on a top it faces the player, on a side it hangs
            // on that wall.
            if (b == Blocks.Sign) { if (_face.y < 0) return; b = _face.y > 0 ? (byte)(b + look) : (byte)(Blocks.WallSign + wall); }
            else if (b == Blocks.Ladder) { if (_face.y != 0) return; b += (byte)wall; }
            else if (b == Blocks.Door) { b += (byte)look; two = (byte)(Blocks.DoorTop + look); }
            else if (b == Blocks.Bed) { b += (byte)look; two = (byte)(Blocks.BedHead + look); at2 = at + Front((look + 2) & 3); }
            else if (b == Blocks.Repeater) b += (byte)((look + 2) & 3);       // it passes the signal on away from the player
            else if (Rails.Is(b)) b = Fit(at, b);
            else if (b == Blocks.Wheat) { if (At(at + Vector3Int.down) != Blocks.Farmland && At(at + Vector3Int.down) != Blocks.WetFarmland) return; }
            else if (Blocks.Get((byte)(b + 1)) is { Facing: 1 } turned && turned.BaseId == b) b += (byte)look;   // its front to the player
            // Either half lacking room stops the whole placement.
            if (two != 0 && !Soft(At(at2))) return;
            // Only solid blocks are kept out of the player's body.
            if (Blocks.Get(b).Solid && (P.Overlaps(at.x, at.y, at.z) || two != 0 && P.Overlaps(at2.x, at2.y, at2.z))) return;
            Set(at, b);
            if (two != 0) Set(at2, two);
            Sfx.I?.Block("place", b);
            TakeOne();
            if (Rails.Is(b)) Refit(at);
            if (Blocks.Get(b).BaseId == Blocks.Sign || Blocks.Get(b).BaseId == Blocks.WallSign) Write(at);   // the block first: a change wipes a sign's words
        }

        // The track piece that joins the rails about a cell: a slope up to a rail one higher, a corner between two at a
        // right angle, else straight along them or, alone, along the look.
        byte Fit(Vector3Int at, byte rail)
        {
            // Booster rails neither slope nor turn a corner.
            bool boost = Rails.Booster(rail);
            int sides = 0;
            for (int s = 0; s < 4; s++)
            {
                var c = at + Side(s);
                if (!boost && Rails.Is(At(c + Up))) return (byte)(Blocks.RailSlope + s);
                // A neighbouring rail counts level or one lower, so track can join one stepping
                // down.
                if (Rails.Is(At(c)) || Rails.Is(At(c + Vector3Int.down))) sides |= 1 << s;
            }
            for (int s = 0; s < 4 && !boost; s++)
                if (sides == (1 << s | 1 << ((s + 1) & 3))) return (byte)(Blocks.RailCorner + s);
            var look = Look;
            // Mask 5 is sides 0 and 2: a rail on either lays this one on axis 0. With none, the
            // look's larger component picks the axis.
            int axis = sides != 0 ? ((sides & 5) != 0 ? 0 : 1) : Mathf.Abs(look.x) > Mathf.Abs(look.z) ? 1 : 0;
            return (byte)((boost ? Blocks.BoosterRail : Blocks.Rail) + axis);
        }

        // Rails beside a new one, with an end free, turn to join it.
        void Refit(Vector3Int at)
        {
            for (int s = 0; s < 4; s++)
            {
                var c = at + Side(s);
                byte r = At(c);
                // A neighbour already joining this cell is left alone.
                if (!Rails.Is(r) || Rails.Joins(r, (s + 2) & 3)) continue;
                var (a, e, _) = Rails.Ends(r);
                // Only a rail with an end not met by track is turned; one joined at both ends
                // keeps its shape.
                if (!Rails.Is(At(c + Side(a))) || !Rails.Is(At(c + Side(e)))) Set(c, Fit(c, r));
            }
        }

        // The middle button in creative: the block aimed at into the hand.
        void Pick()
        {
            if (!P.Creative || !HasTarget) return;
            // The base block's item, so every facing picks the same item.
            var item = Blocks.Get(Blocks.Get(At(Target)).BaseId).Item;
            if (item == null) return;
            // Only the nine hotbar slots are searched.
            int i = Array.FindIndex(P.Inv.Slots, 0, 9, s => s.Item == item);
            // Not on the hotbar: the selected slot is overwritten with one of the block.
            if (i < 0) P.Inv.Slots[i = P.Inv.Selected] = new Stack(item, 1);
            P.Inv.Selected = i;
        }
    }
}

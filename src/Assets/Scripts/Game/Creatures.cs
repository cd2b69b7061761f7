/*
 * Draws every mob the simulation reports as a jointed model of cubes, and keeps one view per mob
 * id between frames. Show adds, updates and removes views from the list it is given, then calls
 * Animate on each. Animate smooths the drawn pose toward the latest state, turns the limb pivots,
 * emits particles, samples world light through Light and writes per-part shader values through
 * Paint. Build picks a per-kind builder, and each builder assembles pivots and parts with B, which
 * fills the Model's parallel lists that Paint walks by index. Create has to be the constructor,
 * because it sets the material, cube mesh, property block and particle system that everything else
 * reads. Raycast and TryGet report the smoothed, drawn positions.
 */
using System.Collections.Generic;
using Stratum.Core;
using UnityEngine;

namespace Stratum.Game
{
    /// <summary>Draws mobs as boxes on pivots (legs swing, wings flap,
    /// heads turn), with smoothed motion, world lighting, hurt tint
    /// and fire particles.</summary>
    public sealed class Creatures : MonoBehaviour
    {
        /// <summary>
        /// Source of light samples for Light; while it is null, views keep whatever light they
        /// already hold.
        /// </summary>
        public VoxelWorld World;
        public Transform Cam;
        /// <summary>
        /// One material shared by every creature part; per-part color, light, flash and glow are
        /// supplied through _mpb instead of separate materials.
        /// </summary>
        private Material _mat;
        private Mesh _cube;
        /// <summary>
        /// Reused for every part: Paint sets all four properties before each SetPropertyBlock, so
        /// values from one part do not carry over to the next.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// One world-space particle system shared by all creatures; its emission module is off, so
        /// its particles come from the Emit calls in Animate for burning and in-love mobs.
        /// </summary>
        private ParticleSystem _fire;

        /// <summary>
        /// The only code here that assigns _mat, _cube, _mpb and _fire, so a Creatures component
        /// added any other way would lack all four.
        /// </summary>
        public static Creatures Create(VoxelWorld world, Transform cam)
        {
            var host = new GameObject("Creatures").AddComponent<Creatures>();
            host.World = world; host.Cam = cam;
            host._mat = new Material(Shader.Find("Stratum/Avatar")) { name = "Creature" };
            host._cube = Avatars.Cube();
            host._mpb = new MaterialPropertyBlock();
            // Runs after _cube is assigned because BuildFire uses that mesh for the particles.
            host.BuildFire();
            return host;
        }

        /// <summary>
        /// Sets up the shared flame system as a parent-attached, non-looping, emission-off system
        /// that is driven purely by manual Emit calls.
        /// </summary>
        private void BuildFire()
        {
            var go = new GameObject("Flames");
            go.transform.SetParent(transform, false);
            _fire = go.AddComponent<ParticleSystem>();
            // Stops and clears at once so nothing plays before the first manual Emit.
            _fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _fire.main;
            main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.22f);
            // A negative gravity modifier makes the flames drift upward instead of falling.
            main.gravityModifier = -0.35f;
            main.maxParticles = 600;
            // World space leaves emitted particles where they spawned instead of dragging them
            // with the host object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = _fire.emission; em.enabled = false;
            var col = _fire.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Colour fades from bright yellow through orange to near-black, while alpha stays high
            // until 60% of the lifetime and then falls to zero.
            g.SetKeys(new[] {
                new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f),
                new GradientColorKey(new Color(1f, 0.35f, 0.05f), 0.5f),
                new GradientColorKey(new Color(0.2f, 0.18f, 0.16f), 1f)},
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var size = _fire.sizeOverLifetime; size.enabled = true;
            // Size shrinks linearly from full to 30% over each particle's lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0.3f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            // Particles are drawn as the same cube mesh used for creature parts, which keeps the
            // blocky look.
            r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = _cube;
            r.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Property ids are looked up once; Paint sets all four on every part each frame.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int LightId = Shader.PropertyToID("_Light");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int GlowId = Shader.PropertyToID("_Glow");

        /// <summary>
        /// Also serves as a marker: Paint replaces any part whose stored colour equals this value
        /// with the villager's job robe colour.
        /// </summary>
        private static readonly Color RobeBase = Hex(0x6A4A2E);
        /// <summary>
        /// Indexed by Mob.JobOf(More), clamped to 0..4, so a job value outside that range takes the
        /// first or last entry.
        /// </summary>
        private static readonly Color[] JobRobe =
        {
            Hex(0x9A7A3A), Hex(0x3A3C44), Hex(0xA83232), Hex(0x5A7AA8), Hex(0xE0DCD0)
        };

        /// <summary>
        /// The built rig of one creature: pivot transforms that Animate rotates, plus Parts, Colors
        /// and Glows, which B appends to in step so that index i in each list refers to the same
        /// box.
        /// </summary>
        private sealed class Model
        {
            public Transform Root, Body, Head, ArmL, ArmR;
            public GameObject Wool, Shorn;
            public readonly List<Transform> Legs = new List<Transform>();
            public readonly List<Transform> Wings = new List<Transform>();
            public readonly List<Renderer> Parts = new List<Renderer>();
            public readonly List<Color> Colors = new List<Color>();
            public readonly List<float> Glows = new List<float>();
            /// <summary>
            /// Swing is the leg swing in degrees at full walk. Stride divides the rate at which the
            /// phase advances, so a larger value gives slower steps. Ghoul, BoneArcher, Crawler and
            /// Colossus override these defaults.
            /// </summary>
            public float Swing = 35f, Stride = 1f;
        }
        /// <summary>
        /// Per-mob render state. S is the latest state received, Pos, Yaw and Pitch are the
        /// smoothed copies that get drawn, Die counts seconds spent dying, Attack and Hurt are
        /// timers that decay to zero, and Seen marks presence in the current Show call.
        /// </summary>
        private sealed class View
        {
            public MobState S;
            public Model M;
            public Vector3 Pos;
            public float Yaw, Pitch, Phase, Speed, Die, Attack, Hurt, Bob;
            public bool Seen;
            public float LightTimer;
            public Vector2 Light = new Vector2(1, 0); // sky, block 0..1
        }
        /// <summary>
        /// Keyed by mob id. Ids may be negative: Raycast skips such mobs and Animate snaps them to
        /// the server pose.
        /// </summary>
        private readonly Dictionary<int, View> _views = new Dictionary<int, View>();

        /// <summary>Advance and draw everything. Dead mobs show corpses briefly.</summary>
        public void Show(List<MobState> list, float dt)
        {
            // Mark and sweep: every view is cleared here, views for listed mobs are marked, and
            // unmarked views are destroyed below.
            foreach (var v in _views.Values) v.Seen = false;
            foreach (var s in list)
            {
                // A new view starts at the server pose, so it appears in place instead of gliding
                // in from the origin.
                if (!_views.TryGetValue(s.Id, out var v))
                {
                    v = new View { S = s, Pos = s.Pos, Yaw = s.Yaw, Pitch = s.Pitch,
                        M = Build(s.Kind) };
                    v.M.Root.SetParent(transform, false);
                    _views[s.Id] = v;
                }
                // Gaining the hurt or attacking bit is a fresh event.
                if ((s.Flags & MobFlags.Hurt) != 0 && (v.S.Flags & MobFlags.Hurt) == 0) v.Hurt = 0.35f;
                if ((s.Flags & MobFlags.Attacking) != 0 && (v.S.Flags & MobFlags.Attacking) == 0) v.Attack = 1f;
                // v.S is overwritten only after the two edge checks, so those checks compare
                // against the previous state; for a brand-new view v.S is already s, so a mob
                // first seen while hurt or attacking starts no flash or lunge.
                v.S = s; v.Seen = true;
            }
            // The list is allocated only when something vanished. Removal waits until after the
            // loop because a Dictionary cannot be modified while it is being enumerated.
            List<int> gone = null;
            foreach (var kv in _views)
                if (!kv.Value.Seen) (gone ?? (gone = new List<int>())).Add(kv.Key);
            if (gone != null) foreach (var id in gone)
            {
                // The model is destroyed as soon as the mob is missing from the list, so a corpse
                // stays visible only while the caller keeps listing the mob with the Dying flag.
                Destroy(_views[id].M.Root.gameObject); _views.Remove(id);
            }
            // Animation runs after the sweep, so only mobs in the current list are posed.
            foreach (var v in _views.Values) Animate(v, dt);
        }

        /// <summary>Remove every drawn creature.</summary>
        public void Clear()
        {
            // The null check tolerates roots that Unity has already destroyed, for example during
            // scene teardown.
            foreach (var v in _views.Values)
                if (v.M.Root != null) Destroy(v.M.Root.gameObject);
            _views.Clear();
        }

        private void OnDestroy()
        {
            // Releases the material and cube mesh made in Create when the component is destroyed.
            Destroy(_mat);
            Destroy(_cube);
        }

        /// <summary>Nearest living mob hit by the ray within reach.</summary>
        public bool Raycast(Vector3 o, Vector3 d, float reach, out int id, out float dist)
        {
            // dist starts at reach, so a hit counts only when it is closer than reach, and each
            // hit tightens the bound; the id returned is that of the nearest box.
            id = 0; dist = reach;
            var hit = false;
            foreach (var v in _views.Values)
            {
                // Arrows, dying mobs and mobs with negative ids are never offered as targets.
                if (v.S.Kind == MobKind.Arrow || (v.S.Flags & MobFlags.Dying) != 0 || v.S.Id < 0) continue;
                var def = MobSim.Def(v.S.Kind);
                var p = v.Pos;
                // The box is widened by 0.08 on each side and raised 0.05 above the mob's height,
                // with its base at the feet. For example, HalfW 0.3 and Height 1.8 give a box 0.76
                // wide and 1.85 tall.
                var hw = def.HalfW + 0.08f;
                var t = Body.RayBox(new Box(p.x - hw, p.y, p.z - hw, p.x + hw, p.y + def.Height + 0.05f, p.z + hw),
                    o.x, o.y, o.z, d.x, d.y, d.z);
                // A negative t is treated as a miss; any t under the current dist replaces the
                // best hit.
                if (t >= 0f && t < dist) { dist = t; id = v.S.Id; hit = true; }
            }
            return hit;
        }

        /// <summary>The last state of a mob, at its drawn position.</summary>
        public bool TryGet(int id, out MobState s)
        {
            // The out value is cleared first so it is defined when the id is unknown.
            s = default;
            if (!_views.TryGetValue(id, out var v)) return false;
            s = v.S;
            // Only the position is swapped for the smoothed one, so the result matches the model
            // on screen; the other fields stay as last received.
            s.Pos = v.Pos;
            return true;
        }

        /// <summary>
        /// Poses one view for this frame. It first smooths the transform and speed. Vehicles and
        /// arrows then take early exits. Living mobs go on through death fall, legs, arms, head,
        /// wings, bobbing, scale, particles, light and paint.
        /// </summary>
        private void Animate(View v, float dt)
        {
            var m = v.M; var s = v.S;
            var prev = v.Pos;
            // Frame-rate-independent easing: at 60 fps, a = 1 - exp(-14/60) ≈ 0.21, so each frame
            // closes about 21% of the remaining gap.
            var a = 1f - Mathf.Exp(-dt * 14f);
            var d = v.Pos - s.Pos;
            // A gap over 8 units (64 squared) snaps the model instead of gliding, so a teleport or
            // respawn does not sweep across the world.
            v.Pos = d.sqrMagnitude > 64f ? s.Pos : Vector3.Lerp(v.Pos, s.Pos, a);
            v.Yaw = Mathf.LerpAngle(v.Yaw, s.Yaw, a);
            v.Pitch = Mathf.Lerp(v.Pitch, s.Pitch, a);
            // Speed is measured from the horizontal step of the smoothed position, so vertical
            // motion does not drive the legs.
            var flat = v.Pos - prev; flat.y = 0;
            var speed = dt > 0 ? flat.magnitude / dt : 0;
            // Speed eases at rate 8, about 12.5% per frame at 60 fps, which keeps the walk cycle
            // from twitching on uneven steps.
            v.Speed = Mathf.Lerp(v.Speed, speed, 1f - Mathf.Exp(-dt * 8f));
            var dying = (s.Flags & MobFlags.Dying) != 0;
            // Negative ids take the server position and yaw directly each frame; pitch is still
            // eased, and speed was already taken from the eased step above.
            if (s.Id < 0) { v.Pos = s.Pos; v.Yaw = s.Yaw; }
            m.Root.position = v.Pos;
            var def = MobSim.Def(s.Kind);

            // Vehicles get yaw, a roll, hurt decay, light and paint, but no limb animation. Only
            // the Boat kind rocks, by ±2.5° with its phase offset by id so boats sway out of step;
            // MountBoat gets a roll of 0.
            if (def.Vehicle)
            {
                var rockDeg = s.Kind == MobKind.Boat ? Mathf.Sin(Time.time * 1.6f + s.Id) * 2.5f : 0f;
                m.Root.rotation = Quaternion.Euler(0, v.Yaw, rockDeg);
                v.Hurt = Mathf.Max(0f, v.Hurt - dt);
                Light(v, dt);
                // Vehicles use a fixed 0.4 hurt flash and never show the burning tint.
                Paint(v, v.Hurt > 0 ? 0.4f : 0f, 0);
                return;
            }
            if (s.Kind == MobKind.Arrow)
            {
                // Arrows use pitch and yaw only; their shaft lies along +z, so this aims the point
                // along the flight direction.
                m.Root.rotation = Quaternion.Euler(v.Pitch, v.Yaw, 0f);
                // Server owns position; smoothing would lag it.
                if ((s.Flags & MobFlags.Stuck) == 0) m.Root.position = s.Pos;
                Light(v, dt);
                Paint(v, 0f, 0);
                return;
            }
            if (dying) v.Die += dt;
            // fall ramps from 0 to 1 over 0.35 s and rolls the root up to 90° about its forward
            // axis, tipping the model onto its side.
            var fall = Mathf.Clamp01(v.Die / 0.35f);
            m.Root.rotation = Quaternion.Euler(0, v.Yaw, 0)
                * Quaternion.Euler(0, 0, fall * 90);
            // The corpse is lifted by fall*HalfW*0.6 so the side-lying body is not buried, then
            // after 0.8 s sinks at 1.5 units per second; by Die 1.3 it has sunk 0.75 and is hidden
            // further down.
            if (dying) m.Root.position += Vector3.up * (fall * def.HalfW * 0.6f)
                - Vector3.up * Mathf.Max(0f, v.Die - 0.8f) * 1.5f; // then sink

            // Stride follows movement; amplitude grows with flat speed (0 when idle).
            var walk = Mathf.Clamp01(v.Speed / Mathf.Max(0.8f, def.Speed));
            // The phase advances only when walk is above 0.05, at 3 + 3.2*speed/Stride radians per
            // second. At speed 1 with Stride 1 that is 6.2 rad/s, about one leg cycle per second;
            // Stride 0.6 speeds it up and Stride 2.2 slows it.
            v.Phase += dt * (3f + v.Speed * 3.2f / m.Stride) * (walk > 0.05f ? 1 : 0);
            // Swing is in degrees and drops to 0 when idle because walk scales it.
            var swing = Mathf.Sin(v.Phase) * m.Swing * walk;
            // Quadrupeds move diagonal pairs together.
            for (int i = 0; i < m.Legs.Count; i++)
            {
                if (s.Kind == MobKind.Crawler)
                {
                    // Splayed legs sweep and lift out of phase.
                    var ph = v.Phase * 1.6f + i * 1.9f;
                    // Each leg is offset 1.9 rad from the previous one. Yaw sweeps ±22° scaled by
                    // walk. Roll holds a 30° splay and adds up to 18° of lift only in the positive
                    // half of the cosine. The sign alternates with index because the Crawler
                    // builder adds the left and then the right leg of each row.
                    m.Legs[i].localRotation = Quaternion.Euler(
                        0, Mathf.Sin(ph) * 22f * walk,
                        (i % 2 == 0 ? 1 : -1) * (30f + Mathf.Max(0f, Mathf.Cos(ph)) * 18f * walk));
                    continue;
                }
                // Legs4 adds legs in the order (-x,+z), (+x,+z), (-x,-z), (+x,-z), so indices 0
                // and 3 form one diagonal pair and 1 and 2 the other. Two-legged models alternate
                // by even and odd index.
                var pair = m.Legs.Count == 4
                    ? (i == 0 || i == 3) : (i % 2 == 0);
                m.Legs[i].localRotation = Quaternion.Euler(pair ? swing : -swing, 0, 0);
            }
            // Melee creatures reach forward on a strike.
            v.Attack = Mathf.Max(0f, v.Attack - dt * 2.5f);
            // lunge = sin(π·(1 - Attack)) while Attack is above 0, a single arc that peaks at
            // Attack 0.5 (0.2 s in) and returns to 0. For example, Attack 0.75 gives sin(π/4) ≈
            // 0.71.
            var lunge = Mathf.Sin(Mathf.Clamp01(1f - v.Attack) * Mathf.PI)
                * (v.Attack > 0 ? 1 : 0);
            // Every builder here that sets ArmL also sets ArmR.
            if (m.ArmL != null)
            {
                var reach = s.Kind == MobKind.Ghoul || s.Kind == MobKind.GoldenBoar;
                // Base arm pitch is -80° for a BoneArcher while its Attacking flag is set, -12°
                // for Ghoul and GoldenBoar, and 0 otherwise. The arms swing against each other at
                // 70% of the leg swing, the right arm lunges further (90° against 70°), and the
                // ±4° roll spreads them slightly.
                var tilt = s.Kind == MobKind.BoneArcher && (s.Flags & MobFlags.Attacking) != 0
                    ? -80f : reach ? -12f : 0f; // archers raise the bow while attacking
                m.ArmL.localRotation = Quaternion.Euler(tilt - swing * 0.7f - lunge * 70f, 0, -4);
                m.ArmR.localRotation = Quaternion.Euler((s.Kind == MobKind.BoneArcher
                    && (s.Flags & MobFlags.Attacking) != 0 ? -80f : reach ? -12f : 0f)
                    + swing * 0.7f - lunge * 90f, 0, 4);
            }
            if (m.Head != null)
            {
                // The head nods at twice the step frequency, ±10° for chickens and ±3° for others,
                // scaled by walk.
                var head = s.Kind == MobKind.Chicken
                    ? Mathf.Sin(v.Phase * 2) * 10f * walk
                    : Mathf.Sin(v.Phase * 2) * 3f * walk;
                if (lunge > 0 && m.ArmL == null) head += lunge * 25f; // no arms to do it with
                m.Head.localRotation = Quaternion.Euler(head, 0, 0);
            }
            if (m.Wings.Count > 0)
            {
                // Wings beat when moving briskly; imps always flap.
                var flap = walk > 0.6f || v.Speed > 2.5f || s.Kind == MobKind.Imp
                    ? Mathf.Sin(Time.time * 26f) * 40f : 0f;
                for (int i = 0; i < m.Wings.Count; i++)
                    m.Wings[i].localRotation = Quaternion.Euler(0, 0, (i == 0 ? 1 : -1) * (10 + flap));
            }
            if (s.Kind == MobKind.Imp)
            {
                // The Imp's body hovers ±0.06 around its built height of 0.55, phase-shifted by
                // id. Its legs hang from the root, so they stay put while body, head, arms and
                // wings bob.
                m.Body.localPosition = new Vector3(0, 0.55f, 0) + Vector3.up * (Mathf.Sin(Time.time * 3f + s.Id) * 0.06f);
            }
            // Only the sheep builder sets Wool; the Shorn flag decides which of the two body
            // groups is shown.
            if (m.Wool != null)
            {
                var shorn = (s.Flags & MobFlags.Shorn) != 0;
                m.Wool.SetActive(!shorn); m.Shorn.SetActive(shorn);
            }
            // Babies are drawn smaller.
            var bs = (s.More & MobMore.Baby) != 0 ? 0.55f : 1f;
            // The scale is written only when it differs by more than 0.001, so the transform is
            // not touched every frame.
            if (Mathf.Abs(m.Root.localScale.x - bs) > 0.001f) m.Root.localScale = Vector3.one * bs;
            // A chance of dt*4 per frame gives about four pink particles a second on average,
            // spawned within ±0.3 of the centre just above the head and rising slowly.
            if ((s.More & MobMore.InLove) != 0 && Random.value < dt * 4)
                _fire.Emit(new ParticleSystem.EmitParams
                {
                    position = v.Pos + new Vector3(Random.Range(-0.3f, 0.3f), def.Height + 0.2f, Random.Range(-0.3f, 0.3f)),
                    startColor = new Color(1f, 0.35f, 0.55f), startSize = 0.16f,
                    startLifetime = 1.1f, velocity = new Vector3(0, 0.6f, 0)
                }, 1);
            // Non-vehicle hurt flashes last the 0.35 s set in Show.
            v.Hurt = Mathf.Max(0f, v.Hurt - dt);
            var burning = (s.Flags & MobFlags.OnFire) != 0;
            // A chance of dt*30 per frame gives about 30 flames a second. Once dt exceeds 1/30 the
            // chance reaches 1, so slow frames cap at one flame each. Flames spawn anywhere inside
            // the mob's bounds.
            if (burning && Random.value < dt * 30)
                _fire.Emit(new ParticleSystem.EmitParams
                {
                    position = v.Pos + new Vector3(Random.Range(-def.HalfW, def.HalfW),
                        Random.Range(0f, def.Height), Random.Range(-def.HalfW, def.HalfW))
                }, 1);
            Light(v, dt);
            // Tint: dying, then hurt, then a flicker while burning.
            var flash = dying ? 0.45f : v.Hurt > 0 ? 0.55f
                : burning ? 0.18f + Mathf.PerlinNoise(Time.time * 8, s.Id) * 0.2f : 0f;
            // Flash strength is 0.45 while dying, 0.55 while hurt, and while burning flickers
            // between 0.18 and roughly 0.38 through Perlin noise keyed by id so burning mobs do
            // not pulse together.
            Paint(v, flash, burning ? 1 : 0);
            // After 1.3 s of dying the model is deactivated but kept in _views until Show no
            // longer receives the mob.
            var gone = dying && v.Die > 1.3f;
            // SetActive is called only when the active state actually needs to change.
            if (m.Root.gameObject.activeSelf == gone) m.Root.gameObject.SetActive(!gone);
        }

        /// <summary>
        /// Throttled to one sample every 0.12 s per view; a new view's timer starts at 0, so its
        /// first call samples right away. It reads two cells and keeps the brighter sky and block
        /// values, and if neither read succeeds the previous light stays.
        /// </summary>
        private void Light(View v, float dt)
        {
            if ((v.LightTimer -= dt) > 0 || World == null) return;
            v.LightTimer = 0.12f;
            var def = MobSim.Def(v.S.Kind);
            var got = false; float sk = 0, bl = 0;
            for (int k = 0; k < 2; k++)
            {
                // Low sample at 0.3 above the feet, high sample 0.2 below the top but at least 0.5
                // up. For example, Height 1.8 samples 0.3 and 1.6, and Height 0.5 samples 0.3 and
                // 0.5.
                var p = v.Pos + Vector3.up * (k == 0 ? 0.3f : Mathf.Max(0.5f, def.Height - 0.2f));
                if (World.LightAt(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z),
                    out var s, out var b)) { got = true; sk = Mathf.Max(sk, s); bl = Mathf.Max(bl, b); }
            }
            // Fireproof creatures give off their own light.
            if (def.Fireproof) bl = Mathf.Max(bl, 0.6f);
            // Each update moves halfway toward the new sample, so a sudden change is about 94%
            // reached after four updates (roughly 0.5 s). The fireproof minimum takes effect only
            // when a sample succeeded.
            if (got) v.Light = Vector2.Lerp(v.Light, new Vector2(sk, bl), 0.5f);
        }

        /// <summary>
        /// Writes colour, light, flash and glow for each part through the shared property block;
        /// the flash colour's alpha carries the strength.
        /// </summary>
        private void Paint(View v, float flash, float fire)
        {
            var m = v.M;
            var villager = v.S.Kind == MobKind.Villager;
            // The robe colour is worked out once per call; for non-villagers the default value is
            // never read.
            var robe = villager ? JobRobe[Mathf.Clamp(Mob.JobOf(v.S.More), 0, JobRobe.Length - 1)] : default;
            for (int i = 0; i < m.Parts.Count; i++)
            {
                // Uses exact colour equality with RobeBase, so only the parts the villager builder
                // made with that colour (body and collar) take the job colour.
                _mpb.SetColor(BaseColor, villager && m.Colors[i] == RobeBase ? robe : m.Colors[i]);
                _mpb.SetVector(LightId, new Vector4(v.Light.x, v.Light.y, 0, 0));
                // Blood red when hurt; flame orange when burning.
                _mpb.SetColor(FlashId, fire > 0 && v.Hurt <= 0
                    ? new Color(1f, 0.45f, 0.1f, flash) : new Color(0.9f, 0.08f, 0.05f, flash));
                _mpb.SetFloat(GlowId, m.Glows[i]);
                m.Parts[i].SetPropertyBlock(_mpb);
            }
        }

        // --- Model construction ---
        private Transform Pivot(Transform parent, Vector3 at)
        {
            // An empty transform placed at a local point; rotating it turns its children about
            // that point, which is why limb boxes are offset below their pivots.
            var g = new GameObject("Pivot").transform;
            g.SetParent(parent, false); g.localPosition = at;
            return g;
        }

        /// <summary>
        /// Adds one box: the cube mesh centred at (x, y, z) in the parent's space and scaled to
        /// w×h×d. It registers the renderer, colour and glow at the same index in the Model's
        /// lists. Pass shadow false for thin surface details; light and reflection probes are
        /// disabled.
        /// </summary>
        private Renderer B(Model m, Transform parent, float x, float y, float z,
            float w, float h, float d, Color c, float glow = 0f, bool shadow = true)
        {
            var go = new GameObject("Part");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, z);
            go.transform.localScale = new Vector3(w, h, d);
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = shadow ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            m.Parts.Add(r); m.Colors.Add(c); m.Glows.Add(glow);
            return r;
        }

        private static Color Hex(int rgb)
        {
            // Splits 0xRRGGBB into three channels in 0..1 with alpha 1; for example, 0xFF8000
            // gives (1, 0.502, 0).
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        private Model Build(MobKind kind)
        {
            // The root is named after the kind; a kind with no case below gets a bare root with no
            // parts.
            var m = new Model { Root = new GameObject(kind.ToString()).transform };
            switch (kind)
            {
                case MobKind.Cow: Cow(m); break;
                case MobKind.Pig: Pig(m); break;
                case MobKind.Sheep: Sheep(m); break;
                case MobKind.Chicken: Chicken(m); break;
                case MobKind.Ghoul: Ghoul(m); break;
                case MobKind.BoneArcher: BoneArcher(m); break;
                case MobKind.Crawler: Crawler(m); break;
                case MobKind.Arrow: Arrow(m); break;
                case MobKind.Imp: Imp(m); break;
                case MobKind.GoldenBoar: Colossus(m); break;
                case MobKind.Villager: Villager(m); break;
                // Two kinds share each vehicle model.
                case MobKind.Boat: case MobKind.MountBoat: Boat(m); break;
                case MobKind.Minecart: case MobKind.MountPillar: Cart(m); break;
            }
            return m;
        }

        /// <summary>
        /// Adds four leg pivots at (±x, y, ±z) in a fixed order that Animate relies on for diagonal
        /// pairing. Each leg box hangs len below its pivot, with a hoof slab 0.02 wider at the
        /// bottom.
        /// </summary>
        private void Legs4(Model m, float x, float y, float z, float w, float len, Color c, Color hoof)
        {
            foreach (var (sx, sz) in new[] { (-1, 1), (1, 1), (-1, -1), (1, -1) })
            {
                var pv = Pivot(m.Root, new Vector3(sx * x, y, sz * z));
                B(m, pv, 0, -len / 2, 0, w, len, w, c);
                B(m, pv, 0, -len + 0.04f, 0, w + 0.02f, 0.08f, w + 0.02f, hoof);
                m.Legs.Add(pv);
            }
        }
        /// <summary>
        /// Two thin boxes mirrored at ±x on the head's front that cast no shadows; glow is
        /// optional.
        /// </summary>
        private void Eyes(Model m, Transform head, float x, float y, float z, float size, Color c, float glow = 0)
        {
            B(m, head, -x, y, z, size, size, 0.02f, c, glow, false);
            B(m, head, x, y, z, size, size, 0.02f, c, glow, false);
        }

        /// <summary>
        /// The body pivot sits at leg height so the trunk rests on the legs; the head pivot hangs
        /// from the root, not the body, so the nod does not move the trunk.
        /// </summary>
        private void Cow(Model m)
        {
            var hide = Hex(0x4E3322); var pale = Hex(0xECE6DA); var black = Hex(0x2A1A10);
            Legs4(m, 0.28f, 0.62f, 0.45f, 0.22f, 0.62f, hide, black);
            m.Body = Pivot(m.Root, new Vector3(0, 0.62f, 0));
            B(m, m.Body, 0, 0.38f, 0, 0.9f, 0.76f, 1.35f, hide);
            B(m, m.Body, 0.452f, 0.42f, 0.15f, 0.02f, 0.42f, 0.5f, pale);
            B(m, m.Body, -0.452f, 0.34f, -0.25f, 0.02f, 0.38f, 0.42f, pale);
            B(m, m.Body, 0.1f, 0.765f, -0.3f, 0.5f, 0.02f, 0.45f, pale);
            B(m, m.Body, 0, 0, -0.25f, 0.28f, 0.1f, 0.3f, Hex(0xE8A0A0));
            B(m, m.Body, 0, 0.45f, -0.69f, 0.08f, 0.5f, 0.06f, black); // tail
            m.Head = Pivot(m.Root, new Vector3(0, 1.08f, 0.66f));
            B(m, m.Head, 0, 0.04f, 0.2f, 0.56f, 0.56f, 0.44f, hide);
            B(m, m.Head, 0, -0.12f, 0.45f, 0.46f, 0.28f, 0.08f, Hex(0xC8A088));
            B(m, m.Head, -0.1f, -0.1f, 0.495f, 0.06f, 0.08f, 0.02f, black, 0, false);
            B(m, m.Head, 0.1f, -0.1f, 0.495f, 0.06f, 0.08f, 0.02f, black, 0, false);
            B(m, m.Head, 0, 0.2f, 0.42f, 0.2f, 0.16f, 0.02f, pale, 0, false);
            Eyes(m, m.Head, 0.19f, 0.1f, 0.425f, 0.08f, black);
            B(m, m.Head, -0.33f, 0.30f, 0.16f, 0.16f, 0.1f, 0.1f, Hex(0xE6DCC4));
            B(m, m.Head, 0.33f, 0.30f, 0.16f, 0.16f, 0.1f, 0.1f, Hex(0xE6DCC4));
            B(m, m.Head, -0.33f, 0.15f, 0.12f, 0.12f, 0.06f, 0.16f, hide);
            B(m, m.Head, 0.33f, 0.15f, 0.12f, 0.12f, 0.06f, 0.16f, hide);
        }

        /// <summary>
        /// Built like the cow on a smaller scale; its head also hangs from the root.
        /// </summary>
        private void Pig(Model m)
        {
            var pink = Hex(0xE9A3A0); var rose = Hex(0xB86A6A);
            Legs4(m, 0.22f, 0.34f, 0.32f, 0.2f, 0.34f, pink, Hex(0x7A4A40));
            m.Body = Pivot(m.Root, new Vector3(0, 0.34f, 0));
            B(m, m.Body, 0, 0.28f, 0, 0.76f, 0.56f, 1.06f, pink);
            B(m, m.Body, 0, 0.45f, -0.55f, 0.1f, 0.1f, 0.06f, rose); // tail
            m.Head = Pivot(m.Root, new Vector3(0, 0.66f, 0.5f));
            B(m, m.Head, 0, 0.02f, 0.2f, 0.56f, 0.5f, 0.42f, pink);
            B(m, m.Head, 0, -0.04f, 0.44f, 0.3f, 0.2f, 0.08f, Hex(0xF2B4B2)); // snout
            B(m, m.Head, -0.06f, -0.04f, 0.482f, 0.05f, 0.07f, 0.02f, rose, 0, false);
            B(m, m.Head, 0.06f, -0.04f, 0.482f, 0.05f, 0.07f, 0.02f, rose, 0, false);
            Eyes(m, m.Head, 0.17f, 0.1f, 0.415f, 0.07f, Hex(0x201010));
            B(m, m.Head, -0.22f, 0.29f, 0.12f, 0.16f, 0.08f, 0.14f, rose);
            B(m, m.Head, 0.22f, 0.29f, 0.12f, 0.16f, 0.08f, 0.14f, rose);
        }

        /// <summary>
        /// Wool and Shorn are two alternative body groups under the body pivot, and Animate shows
        /// exactly one of them. The head is on the root.
        /// </summary>
        private void Sheep(Model m)
        {
            var wool = Hex(0xEBE8E0); var face = Hex(0xCBB796); var legs = Hex(0x9C8A72);
            Legs4(m, 0.25f, 0.56f, 0.38f, 0.17f, 0.56f, legs, Hex(0x3A3028));
            m.Body = Pivot(m.Root, new Vector3(0, 0.56f, 0));
            m.Wool = new GameObject("Wool"); m.Wool.transform.SetParent(m.Body, false);
            B(m, m.Wool.transform, 0, 0.38f, 0, 0.92f, 0.78f, 1.22f, wool);
            B(m, m.Wool.transform, 0, 0.80f, 0.05f, 0.7f, 0.08f, 0.9f, Hex(0xF4F2EC));
            m.Shorn = new GameObject("Shorn"); m.Shorn.transform.SetParent(m.Body, false);
            B(m, m.Shorn.transform, 0, 0.36f, 0, 0.74f, 0.6f, 1.04f, Hex(0xDCC6A8));
            m.Head = Pivot(m.Root, new Vector3(0, 1.08f, 0.6f));
            B(m, m.Head, 0, -0.02f, 0.17f, 0.42f, 0.46f, 0.42f, face);
            B(m, m.Head, 0, 0.21f, 0.1f, 0.48f, 0.14f, 0.36f, wool); // wool cap
            Eyes(m, m.Head, 0.13f, 0.06f, 0.385f, 0.07f, Hex(0x201810));
            B(m, m.Head, 0, -0.14f, 0.385f, 0.14f, 0.05f, 0.02f, Hex(0x5A4436), 0, false);
            B(m, m.Head, -0.27f, 0.08f, 0.12f, 0.16f, 0.07f, 0.12f, face);
            B(m, m.Head, 0.27f, 0.08f, 0.12f, 0.16f, 0.07f, 0.12f, face);
        }

        /// <summary>
        /// Two legs on the root, wings on the body pivoted at the shoulders, and a separate head
        /// that Animate nods harder than other kinds.
        /// </summary>
        private void Chicken(Model m)
        {
            var feather = Hex(0xF2EFE8); var beak = Hex(0xE8A02A); var comb = Hex(0xC8241E);
            foreach (var sx in new[] { -1, 1 })
            {
                var leg = Pivot(m.Root, new Vector3(sx * 0.09f, 0.26f, 0));
                B(m, leg, 0, -0.13f, 0, 0.05f, 0.26f, 0.05f, beak);
                B(m, leg, 0, -0.25f, 0.05f, 0.12f, 0.02f, 0.14f, beak);
                m.Legs.Add(leg);
            }
            m.Body = Pivot(m.Root, new Vector3(0, 0.26f, 0));
            B(m, m.Body, 0, 0.2f, -0.02f, 0.38f, 0.34f, 0.5f, feather);
            B(m, m.Body, 0, 0.36f, -0.28f, 0.22f, 0.2f, 0.08f, feather); // tail
            foreach (var sx in new[] { -1, 1 })
            {
                var wing = Pivot(m.Body, new Vector3(sx * 0.2f, 0.32f, 0)); // pivot from shoulder
                B(m, wing, sx * 0.02f, -0.1f, -0.02f, 0.05f, 0.24f, 0.36f, Hex(0xE0DCD2));
                m.Wings.Add(wing);
            }
            m.Head = Pivot(m.Root, new Vector3(0, 0.6f, 0.2f));
            B(m, m.Head, 0, 0.1f, 0.03f, 0.24f, 0.3f, 0.2f, feather);
            B(m, m.Head, 0, 0.12f, 0.17f, 0.14f, 0.07f, 0.1f, beak); // beak
            B(m, m.Head, 0, 0.02f, 0.14f, 0.07f, 0.1f, 0.05f, Hex(0xC8241E)); // wattle
            B(m, m.Head, 0, 0.27f, 0.04f, 0.06f, 0.06f, 0.14f, comb);
            Eyes(m, m.Head, 0.08f, 0.18f, 0.135f, 0.05f, Hex(0x101010));
        }

        /// <summary>
        /// The body is tipped 16° forward; head and arms hang from the body, so they take on the
        /// lean while the legs stay upright.
        /// </summary>
        private void Ghoul(Model m)
        {
            var skin = Hex(0x6D7D5E); var shirt = Hex(0x3B3946);
            foreach (var sx in new[] { -1, 1 })
            {
                var leg = Pivot(m.Root, new Vector3(sx * 0.13f, 0.8f, 0));
                B(m, leg, 0, -0.4f, 0, 0.2f, 0.8f, 0.22f, Hex(0x2A2A30));
                B(m, leg, 0, -0.76f, 0.02f, 0.21f, 0.08f, 0.26f, skin);
                m.Legs.Add(leg);
            }
            m.Body = Pivot(m.Root, new Vector3(0, 0.8f, 0));
            m.Body.localRotation = Quaternion.Euler(16f, 0, 0); // shambling lean
            B(m, m.Body, 0, 0.34f, 0, 0.5f, 0.68f, 0.28f, shirt);
            B(m, m.Body, -0.12f, -0.02f, 0.01f, 0.18f, 0.12f, 0.29f, shirt); // tattered hem
            B(m, m.Body, 0.14f, -0.05f, 0.01f, 0.12f, 0.16f, 0.29f, shirt);
            B(m, m.Body, 0.05f, 0.42f, 0.145f, 0.16f, 0.2f, 0.01f, skin, 0, false); // ribs
            m.Head = Pivot(m.Body, new Vector3(0, 0.7f, 0.06f));
            B(m, m.Head, 0, 0.22f, 0.04f, 0.44f, 0.46f, 0.44f, skin);
            B(m, m.Head, 0, 0.42f, -0.02f, 0.46f, 0.08f, 0.46f, Hex(0x3A3A2E)); // hair
            Eyes(m, m.Head, 0.11f, 0.27f, 0.265f, 0.09f, Hex(0xF2E47A), 2.2f); // glowing eyes
            B(m, m.Head, 0, 0.1f, 0.265f, 0.2f, 0.05f, 0.01f, Hex(0x1A1A14), 0, false); // mouth
            m.ArmL = Pivot(m.Body, new Vector3(-0.34f, 0.62f, 0));
            B(m, m.ArmL, 0, -0.4f, 0, 0.16f, 0.84f, 0.16f, skin);
            B(m, m.ArmL, 0, -0.84f, 0.04f, 0.18f, 0.08f, 0.22f, Hex(0x3A3A2A));
            m.ArmR = Pivot(m.Body, new Vector3(0.34f, 0.62f, 0));
            B(m, m.ArmR, 0, -0.4f, 0, 0.16f, 0.84f, 0.16f, skin);
            B(m, m.ArmR, 0, -0.84f, 0.04f, 0.18f, 0.08f, 0.22f, Hex(0x3A3A2A));
            m.Swing = 28f;
        }

        /// <summary>
        /// The second, smaller eye pair sits slightly in front of the dark sockets to form a
        /// glowing point. The bow and string hang from the left arm, so raising ArmL by -80° raises
        /// the bow.
        /// </summary>
        private void BoneArcher(Model m)
        {
            var bone = Hex(0xE0DBCC); var joint = Hex(0xB8B2A2); var eye = Hex(0x14141A);
            foreach (var sx in new[] { -1, 1 })
            {
                var leg = Pivot(m.Root, new Vector3(sx * 0.12f, 0.86f, 0));
                B(m, leg, 0, -0.43f, 0, 0.11f, 0.86f, 0.11f, bone);
                m.Legs.Add(leg);
            }
            m.Body = Pivot(m.Root, new Vector3(0, 0.86f, 0));
            B(m, m.Body, 0, 0.02f, 0, 0.36f, 0.1f, 0.16f, joint); // pelvis
            B(m, m.Body, 0, 0.32f, -0.05f, 0.1f, 0.6f, 0.08f, joint); // spine
            for (int i = 0; i < 4; i++)
                B(m, m.Body, 0, 0.36f + i * 0.1f, 0.01f, 0.42f - i * 0.02f, 0.05f, 0.22f, bone); // ribs
            m.Head = Pivot(m.Body, new Vector3(0, 0.72f, 0));
            B(m, m.Head, 0, 0.22f, 0, 0.42f, 0.4f, 0.42f, bone);
            B(m, m.Head, 0, 0f, 0.04f, 0.32f, 0.1f, 0.3f, joint); // jaw
            Eyes(m, m.Head, 0.1f, 0.24f, 0.212f, 0.11f, eye);
            Eyes(m, m.Head, 0.1f, 0.24f, 0.222f, 0.04f, Hex(0x8AD0FF), 2.5f); // cold glint
            B(m, m.Head, 0, 0.12f, 0.212f, 0.06f, 0.06f, 0.01f, eye, 0, false); // teeth

            // Left arm holds the bow.
            m.ArmL = Pivot(m.Body, new Vector3(-0.27f, 0.62f, 0));
            B(m, m.ArmL, 0, -0.36f, 0, 0.09f, 0.74f, 0.09f, bone);
            B(m, m.ArmL, 0, -0.72f, 0.12f, 0.05f, 0.9f, 0.07f, Hex(0x6A4424)); // bow stave
            B(m, m.ArmL, 0, -0.72f, 0.06f, 0.01f, 0.86f, 0.01f, Hex(0xD8D4C8), 0, false); // string
            m.ArmR = Pivot(m.Body, new Vector3(0.27f, 0.62f, 0));
            B(m, m.ArmR, 0, -0.36f, 0, 0.09f, 0.74f, 0.09f, bone);
            m.Swing = 30f;
        }

        /// <summary>
        /// Body and head are on one pivot. Legs are added row by row from front to back, left then
        /// right. Each leg has an inner knee pivot that Animate never rotates; only the outer pivot
        /// in Legs moves.
        /// </summary>
        private void Crawler(Model m)
        {
            var shell = Hex(0x2A2234); var seam = Hex(0x4A3A62); var limb = Hex(0x1C1820);
            m.Body = Pivot(m.Root, new Vector3(0, 0.42f, 0));
            B(m, m.Body, 0, 0.10f, -0.32f, 1.0f, 0.56f, 0.86f, shell);
            B(m, m.Body, 0, 0.39f, -0.32f, 0.7f, 0.04f, 0.60f, seam);
            B(m, m.Body, 0, 0.36f, -0.32f, 0.04f, 0.04f, 0.84f, Hex(0x120E16), 0, false);
            B(m, m.Body, 0, 0.02f, 0.24f, 0.70f, 0.42f, 0.42f, shell);
            m.Head = Pivot(m.Body, new Vector3(0, 0.02f, 0.45f));
            B(m, m.Head, 0, 0f, 0.12f, 0.5f, 0.36f, 0.3f, Hex(0x221C2A));
            foreach (var (x, y) in new[] { (-0.14f, 0.07f), (0.14f, 0.07f), (-0.07f, 0.12f), (0.07f, 0.12f) })
                B(m, m.Head, x, y, 0.27f, 0.07f, 0.07f, 0.02f, Hex(0xFF3A2A), 2.5f, false); // glowing eyes
            B(m, m.Head, -0.12f, -0.12f, 0.32f, 0.06f, 0.06f, 0.18f, Hex(0x3A2A20)); // mandibles
            B(m, m.Head, 0.12f, -0.12f, 0.32f, 0.06f, 0.06f, 0.18f, Hex(0x3A2A20));
            // Six legs, three per side.
            foreach (var zf in new[] { 0.30f, 0.05f, -0.22f })
            {
                foreach (var sx in new[] { -1, 1 })
                {
                    var pv = Pivot(m.Root, new Vector3(sx * 0.32f, 0.44f, zf));
                    var knee = Pivot(pv, Vector3.zero);
                    B(m, knee, sx * 0.30f, 0f, 0, 0.6f, 0.08f, 0.08f, limb); // femur, outward
                    B(m, knee, sx * 0.62f, -0.20f, 0, 0.08f, 0.44f, 0.08f, limb); // tibia down
                    m.Legs.Add(pv);
                }
            }
            m.Stride = 0.6f; // short legs, quick steps
        }

        /// <summary>
        /// All parts sit on the root with no pivots, so Animate only orients the root; the shaft
        /// runs along +z.
        /// </summary>
        private void Arrow(Model m)
        {
            var wood = Hex(0x9A7448); var tip = Hex(0x8A8C94); var fletch = Hex(0xEAE6DE);
            B(m, m.Root, 0, 0, 0, 0.035f, 0.035f, 0.62f, wood, 0, false);
            B(m, m.Root, 0, 0, 0.33f, 0.07f, 0.07f, 0.10f, tip, 0, false); // point
            B(m, m.Root, 0, 0, -0.26f, 0.12f, 0.01f, 0.12f, fletch, 0, false); // fletching,
            B(m, m.Root, 0, 0, -0.26f, 0.01f, 0.12f, 0.12f, fletch, 0, false); // crossed
        }

        /// <summary>
        /// Arms, head and wings hang from the body, so they bob with it; the legs are on the root.
        /// </summary>
        private void Imp(Model m)
        {
            var red = Hex(0xC8401C); var hot = Hex(0x3A1410); var claw = Hex(0x2A2220);
            foreach (var sx in new[] { -1, 1 })
            {
                var leg = Pivot(m.Root, new Vector3(sx * 0.12f, 0.55f, 0));
                B(m, leg, 0, -0.25f, 0, 0.14f, 0.5f, 0.16f, hot);
                m.Legs.Add(leg);
            }
            m.Body = Pivot(m.Root, new Vector3(0, 0.55f, 0));
            B(m, m.Body, 0, 0.25f, 0, 0.42f, 0.5f, 0.26f, red, 0.35f);
            B(m, m.Body, 0, 0.28f, 0.135f, 0.20f, 0.22f, 0.01f, Hex(0xFFB040), 1.8f, false); // ember belly
            m.Head = Pivot(m.Body, new Vector3(0, 0.52f, 0));
            B(m, m.Head, 0, 0.18f, 0, 0.40f, 0.36f, 0.38f, red, 0.35f);
            B(m, m.Head, -0.16f, 0.42f, -0.02f, 0.08f, 0.18f, 0.08f, claw); // horns
            B(m, m.Head, 0.16f, 0.42f, -0.02f, 0.08f, 0.18f, 0.08f, claw);
            Eyes(m, m.Head, 0.09f, 0.20f, 0.195f, 0.08f, Hex(0xFFF070), 3f); // white-hot
            m.ArmL = Pivot(m.Body, new Vector3(-0.28f, 0.44f, 0));
            B(m, m.ArmL, 0, -0.22f, 0, 0.12f, 0.44f, 0.12f, red, 0.3f);
            m.ArmR = Pivot(m.Body, new Vector3(0.28f, 0.44f, 0));
            B(m, m.ArmR, 0, -0.22f, 0, 0.12f, 0.44f, 0.12f, red, 0.3f);
            foreach (var sx in new[] { -1, 1 })
            {
                var wing = Pivot(m.Body, new Vector3(sx * 0.18f, 0.4f, -0.14f)); // wings from the back
                B(m, wing, sx * 0.25f, 0f, -0.04f, 0.5f, 0.3f, 0.03f, hot);
                m.Wings.Add(wing);
            }
        }

        /// <summary>
        /// Built for the GoldenBoar kind. Legs, body, head and arms use large offsets, with glowing
        /// crack strips on the front faces.
        /// </summary>
        private void Colossus(Model m)
        {
            var stone = Hex(0x2A2426); var deep = Hex(0x3A3234);
            foreach (var sx in new[] { -1, 1 })
            {
                var leg = Pivot(m.Root, new Vector3(sx * 0.5f, 1.8f, 0));
                B(m, leg, 0, -0.9f, 0, 0.8f, 1.8f, 0.85f, stone);
                B(m, leg, 0, -0.9f, 0.43f, 0.12f, 1.2f, 0.01f, Hex(0xFF7A20), 2.5f, false); // magma crack
                m.Legs.Add(leg);
            }
            m.Body = Pivot(m.Root, new Vector3(0, 1.8f, 0));
            B(m, m.Body, 0, 0.95f, 0, 2.2f, 1.9f, 1.2f, stone);
            B(m, m.Body, 0, 1.4f, 0.1f, 2.4f, 0.8f, 1.1f, deep);
            B(m, m.Body, 0, 1.0f, 0.61f, 0.6f, 0.6f, 0.02f, Hex(0xFF7A20), 3f, false); // core glow
            B(m, m.Body, -0.6f, 0.6f, 0.61f, 0.08f, 0.9f, 0.01f, Hex(0xFF7A20), 2.5f, false);
            B(m, m.Body, 0.7f, 1.3f, 0.61f, 0.5f, 0.08f, 0.01f, Hex(0xFF7A20), 2.5f, false);
            m.Head = Pivot(m.Body, new Vector3(0, 1.9f, 0.15f));
            B(m, m.Head, 0, 0.4f, 0, 1.0f, 0.9f, 0.9f, deep);
            B(m, m.Head, 0, 0.82f, -0.1f, 1.1f, 0.12f, 0.6f, stone); // brow ridge
            Eyes(m, m.Head, 0.24f, 0.45f, 0.455f, 0.18f, Hex(0xFFD060), 3.5f);
            B(m, m.Head, 0, 0.15f, 0.455f, 0.5f, 0.08f, 0.01f, Hex(0xFF7A20), 2f, false); // mouth
            m.ArmL = Pivot(m.Body, new Vector3(-1.3f, 1.55f, 0));
            B(m, m.ArmL, 0, -1.05f, 0, 0.7f, 2.2f, 0.7f, stone);
            B(m, m.ArmL, 0, -2.25f, 0.05f, 0.9f, 0.5f, 0.9f, deep); // fist
            m.ArmR = Pivot(m.Body, new Vector3(1.3f, 1.55f, 0));
            B(m, m.ArmR, 0, -1.05f, 0, 0.7f, 2.2f, 0.7f, stone);
            B(m, m.ArmR, 0, -2.25f, 0.05f, 0.9f, 0.5f, 0.9f, deep);
            m.Swing = 18f;
            m.Stride = 2.2f; // long, slow steps
        }

        /// <summary>
        /// Static hull on a body pivot; the oars sit on pivots but are not added to Legs or Wings,
        /// so nothing animates them.
        /// </summary>
        private void Boat(Model m)
        {
            var oak = Hex(0x9C7446); var oakDark = Hex(0x6E4E2E); var shade = Hex(0x5A3E24);
            m.Body = Pivot(m.Root, Vector3.zero);
            B(m, m.Body, 0, 0.06f, 0, 1.2f, 0.12f, 2.3f, oakDark); // floor
            foreach (var sx in new[] { -1, 1 })
                B(m, m.Body, sx * 0.64f, 0.30f, 0, 0.12f, 0.48f, 2.3f, oak); // sides
            foreach (var sz in new[] { -1, 1 })
                B(m, m.Body, 0, 0.30f, sz * 1.1f, 1.4f, 0.48f, 0.12f, oak); // bow and stern
            foreach (var sx in new[] { -1, 1 })
                B(m, m.Body, sx * 0.66f, 0.57f, 0, 0.16f, 0.06f, 2.34f, shade, 0, false); // rims
            foreach (var sz in new[] { -1, 1 })
                B(m, m.Body, 0, 0.57f, sz * 1.12f, 1.42f, 0.06f, 0.16f, shade, 0, false);
            B(m, m.Body, 0, 0.36f, -0.2f, 1.2f, 0.07f, 0.36f, oak); // back thwart
            foreach (var sx in new[] { -1, 1 }) // oar locks and oars
            {
                var l = Pivot(m.Body, new Vector3(sx * 0.72f, 0.52f, -0.1f));
                B(m, l, sx * 0.45f, -0.08f, 0, 0.9f, 0.06f, 0.06f, oak, 0, false);
                B(m, l, sx * 0.95f, -0.12f, 0, 0.32f, 0.04f, 0.18f, oakDark, 0, false); // paddle
            }
        }

        /// <summary>
        /// Static box on a body pivot; the wheels are plain boxes and do not turn.
        /// </summary>
        private void Cart(Model m)
        {
            var steel = Hex(0x6A6E76); var dark = Hex(0x3A3C42); var track = Hex(0x5A4A40);
            m.Body = Pivot(m.Root, Vector3.zero);
            B(m, m.Body, 0, 0.26f, 0, 0.96f, 0.10f, 1.24f, dark); // box floor
            foreach (var sx in new[] { -1, 1 })
                B(m, m.Body, sx * 0.48f, 0.52f, 0, 0.08f, 0.55f, 1.3f, steel); // sides
            foreach (var sz in new[] { -1, 1 })
                B(m, m.Body, 0, 0.52f, sz * 0.62f, 1.04f, 0.55f, 0.08f, steel); // ends
            foreach (var sx in new[] { -1, 1 })
                B(m, m.Body, sx * 0.50f, 0.80f, 0, 0.12f, 0.04f, 1.34f, track, 0, false); // rails
            foreach (var sz in new[] { -1, 1 })
                B(m, m.Body, 0, 0.80f, sz * 0.64f, 1.08f, 0.04f, 0.12f, track, 0, false);
            foreach (var sx in new[] { -1, 1 })
                foreach (var sz in new[] { -1, 1 })
                    B(m, m.Body, sx * 0.42f, 0.16f, sz * 0.40f, 0.10f, 0.30f, 0.30f, Hex(0x222326)); // wheels
        }

        /// <summary>
        /// The robe and collar use RobeBase, so Paint tints them by job; the hem, skin and legs use
        /// other colours and keep them.
        /// </summary>
        private void Villager(Model m)
        {
            var robe = RobeBase; var skin = Hex(0xC89A7A); var hem = Hex(0x2E6A4A);
            foreach (var sx in new[] { -1, 1 })
            {
                var leg = Pivot(m.Root, new Vector3(sx * 0.12f, 0.75f, 0));
                B(m, leg, 0, -0.375f, 0, 0.2f, 0.75f, 0.22f, Hex(0x4A3420));
                m.Legs.Add(leg);
            }
            m.Body = Pivot(m.Root, new Vector3(0, 0.75f, 0));
            B(m, m.Body, 0, 0.30f, 0, 0.50f, 0.90f, 0.32f, robe);
            B(m, m.Body, 0, 0.05f, 0, 0.52f, 0.10f, 0.34f, hem); // hem
            B(m, m.Body, 0, 0.45f, 0.20f, 0.56f, 0.16f, 0.16f, robe); // crossed collar
            B(m, m.Body, 0, 0.45f, 0.285f, 0.20f, 0.12f, 0.01f, skin, 0, false);
            m.Head = Pivot(m.Body, new Vector3(0, 0.76f, 0));
            B(m, m.Head, 0, 0.24f, 0, 0.42f, 0.48f, 0.42f, skin);
            B(m, m.Head, 0, 0.18f, 0.25f, 0.10f, 0.20f, 0.10f, Hex(0xB88A6A)); // nose
            B(m, m.Head, 0, 0.47f, 0, 0.44f, 0.06f, 0.44f, Hex(0x5A3A24)); // hat brim
            Eyes(m, m.Head, 0.10f, 0.30f, 0.212f, 0.07f, Hex(0x2A4A2A));
        }
    }
}

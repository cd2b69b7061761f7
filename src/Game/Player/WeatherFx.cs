/*
 * Drives ambient weather every frame from the sky's rain level. It samples how open the head is to
 * the sky and uses that to set the rain hiss volume. It puts out the player's burning when the
 * column above the feet is clear, and emits rain or snow particles whose lifetime ends at the
 * first blocking block below them. It also schedules lightning flashes, each followed by delayed
 * thunder. Use Create to build it, since Update does nothing until the world and camera are set.
 */
using UnityEngine;
using Stratum.Core;

namespace Stratum.Game
{
    // ambient weather: rain / snow streaks around the head that stop at the first roof, lightning with thunder,
    // and the player's burning goes out when standing open to the rain. streaks are only emitted while it's raining.
    public sealed class WeatherFx : MonoBehaviour
    {
        VoxelWorld _world; Sky _sky; Transform _cam; Player _player;
        ParticleSystem _rain, _snow;
        /// <summary>
        /// _carry holds the fractional particle count between frames, _thunderIn below zero means
        /// no thunder is pending, _coverCheck counts down to the next openness sample, and _open is
        /// the smoothed fraction of open sky from 0 to 1.
        /// </summary>
        float _carry, _nextFlash = 8f, _thunderIn = -1f, _coverCheck, _open;

        public static WeatherFx Create(VoxelWorld world, Sky sky, Transform cam, Player player)
        {
            // The two particle systems become children of this new object, so destroying it also
            // removes them.
            var w = new GameObject("Weather").AddComponent<WeatherFx>();
            w._world = world; w._sky = sky; w._cam = cam; w._player = player;
            w._rain = w.Make("Rain", new Color(0.70f, 0.78f, 0.90f, 0.55f), true);
            w._snow = w.Make("Snow", new Color(1f, 1f, 1f, 0.95f), false);
            return w;
        }

        ParticleSystem Make(string name, Color col, bool rain)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Looping and emission are off, so particles appear only through the Emit calls in
            // Update. Gravity is zero because each particle gets its own fall velocity.
            var m = ps.main; m.loop = false; m.playOnAwake = false; m.maxParticles = rain ? 3000 : 2500;
            // World space keeps emitted streaks in place while the camera moves.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startColor = col; m.startSize = rain ? 0.035f : 0.09f; m.gravityModifier = 0f;
            var em = ps.emission; em.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = rain ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // Rain is drawn stretched along its velocity, so faster drops give longer streaks,
            // while snow stays as round billboards.
            r.velocityScale = rain ? 0.045f : 0f; r.lengthScale = rain ? 1.2f : 1f;
            // The material is set up as alpha-blended and transparent, with no depth writes and a
            // white base, so the colour comes from startColor.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            mat.SetFloat("_Surface", 1); mat.SetFloat("_Blend", 0); mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0); mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); mat.renderQueue = 3000;
            mat.SetColor("_BaseColor", Color.white);
            r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            return ps;
        }

        // walk down from (fromY) until something that stops a falling drop; toY if nothing is found
        int Roof(int x, int z, int fromY, int toY)
        {
            // The loop never checks toY itself and returns toY when nothing blocks. Callers
            // therefore treat a result at or below toY as open sky. For example, fromY = top+30
            // and toY = top with a block at top+5 returns top+5, which counts as covered.
            for (int y = fromY; y > toY; y--)
            {
                var d = Blocks.Get(_world.Get(x, y, z));
                if (d.Solid || d.Fluid != FluidKind.None || d.Opaque) return y;
            }
            return toY;
        }

        bool Cold(Vector3 p)
        {
            var b = _world.Gen.BiomeAt(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
            return b == Biome.Glacier || b == Biome.Tundra || b == Biome.Taiga || p.y > 150f;
        }
        bool Dry(Vector3 p)
        {
            var b = _world.Gen.BiomeAt(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
            return b == Biome.Desert;
        }

        void Update()
        {
            if (_world == null || _cam == null) return;
            float dt = Time.deltaTime;
            float rain = _sky.Rain;
            Vector3 head = _cam.position;
            bool cold = Cold(head), dry = Dry(head);

            // how open to the sky the player is right now (re-sampled every 0.4 s)
            if ((_coverCheck -= dt) <= 0f)
            {
                _coverCheck = 0.4f;
                int cells = 0, open = 0;
                // The offsets -4, 0 and 4 give nine columns in a 3×3 grid around the head, each
                // scanned from 30 blocks above the head down to head level.
                for (int dz = -4; dz <= 4; dz += 4) for (int dx = -4; dx <= 4; dx += 4)
                    {
                        cells++;
                        int X = Mathf.FloorToInt(head.x) + dx, Z = Mathf.FloorToInt(head.z) + dz;
                        int top = Mathf.FloorToInt(head.y);
                        if (Roof(X, Z, top + 30, top) <= top) open++;
                    }
                float target = (float)open / cells;
                // This smooths the value toward the new fraction. Starting at 0 with all nine
                // columns open, it goes to 0.6 and then 0.84.
                _open = Mathf.Lerp(_open, target, 0.6f);
            }

            // hiss
            if (Sfx.I != null) Sfx.I.RainLevel = dry ? 0f : rain * (0.25f + 0.75f * _open) * (cold ? 0.3f : 1f);

            // the player's own fire goes out when nothing is overhead
            if (rain > 0.3f && !dry && _player != null && _player.Burning > 0f)
            {
                var f = _player.Feet; int fx = Mathf.FloorToInt(f.x), fz = Mathf.FloorToInt(f.z), fy = Mathf.FloorToInt(f.y);
                // The scan checks fy+40 down to fy+2, so exposed means nothing blocks from two
                // blocks above the feet upward.
                bool exposed = Roof(fx, fz, fy + 40, fy + 1) <= fy + 1;
                if (exposed) _player.Burning = 0f;
            }

            // streaks around the head, each living until it reaches the first roof below it
            if (rain > 0.02f && !dry && !_sky.Underwater)
            {
                float rate = (cold ? 700f : 1600f) * rain;
                _carry += rate * dt;
                // At most 200 particles are emitted per frame, and the remainder stays in _carry
                // for later frames. For example, rain 0.5 at dt 0.016 adds 12.8, so 12 are emitted
                // and 0.8 is kept.
                int emit = Mathf.Min(200, (int)_carry); _carry -= emit;
                float fall = cold ? 2.2f : 16f;
                for (int i = 0; i < emit; i++)
                {
                    // Taking the square root of the random radius spreads drops evenly over a disc
                    // of radius 22.
                    float a = Random.value * Mathf.PI * 2f, rr = Mathf.Sqrt(Random.value) * 22f;
                    float x = head.x + Mathf.Cos(a) * rr, z = head.z + Mathf.Sin(a) * rr, y = head.y + (cold ? 10 : 14);
                    // The +1 gives the top surface of the blocking block, and the scan stops 24
                    // blocks below the head. A roof near the spawn height means the spawn point is
                    // covered, so the drop is skipped.
                    int roof = Roof(Mathf.FloorToInt(x), Mathf.FloorToInt(z), Mathf.FloorToInt(y), Mathf.FloorToInt(head.y) - 24) + 1;
                    if (roof >= y - 0.5f) continue;
                    Vector3 drift = cold ? new Vector3(Mathf.Sin(Time.time + i) * 0.4f, 0f, 0.3f) : new Vector3(0.6f, 0f, 0.3f);
                    // The lifetime is distance divided by speed, so the particle dies at the roof.
                    // For example, y 114, roof 100 and fall 16 give 0.875 s.
                    var e = new ParticleSystem.EmitParams { position = new Vector3(x, y, z), velocity = new Vector3(drift.x, -fall, drift.z), startLifetime = (y - roof) / fall };
                    (cold ? _snow : _rain).Emit(e, 1);
                }
            }

            // lightning
            if (_sky.Weather == 2 && rain > 0.6f)
            {
                if ((_nextFlash -= dt) <= 0f)
                {
                    // The next flash comes 6 to 24 seconds later, with thunder due 0.4 to 2.9
                    // seconds after the flash.
                    _nextFlash = 6f + Random.value * 18f;
                    _sky.Flash = 0.6f + Random.value * 0.4f;
                    _thunderIn = 0.4f + Random.value * 2.5f;
                }
            }
            // After firing, _thunderIn stays negative, so thunder plays once per flash.
            if (_thunderIn > 0f && (_thunderIn -= dt) <= 0f)
                Sfx.I?.Play("thunder", 0.55f + Random.value * 0.35f, 0.8f + Random.value * 0.4f);
        }

        void OnDestroy()
        {
            // This clears the rain level so the hiss does not continue after the weather object is
            // gone.
            if (Sfx.I != null) Sfx.I.RainLevel = 0f;
        }
    }
}

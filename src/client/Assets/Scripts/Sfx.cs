using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stratum.Core;
using UnityEngine;

namespace Stratum.Game
{
    // Procedural sound. Every effect is synthesised from noise and sine
    // oscillators with envelopes, so there are no audio assets in the repo and
    // sounds can never be missing or mis-licensed. A surface's material
    // decides its timbre: digging stone, oak and sand should not sound alike.
    public sealed class Sfx : MonoBehaviour
    {
        public static Sfx I;

        // One-shots go through a small voice pool rather than AudioSource
        // per sound, which would fragment badly under heavy mining.
        AudioSource[] _pool;
        int _next;
        AudioSource _wind, _cave, _music, _rain;
        readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        // Positional one-shots, created on first use.
        readonly AudioSource[] _at = new AudioSource[16];
        int _nextAt;

        // How far underground the listener is, 0..1, whether a world is
        // running, and how hard it is raining.
        public float Depth;
        public bool InGame;
        public float RainLevel;

        // Bird and cricket calls, a few variants each.
        AudioClip[] _birds, _crickets;
        /// <summary>
        /// The first tune is requested 40 s after start.
        /// </summary>
        float _birdTimer = 4f, _cricketTimer = 2f, _musicTimer = 40f;

        /// <summary>
        /// Master scales everything. Music below 0.01 counts as muted, and no tune is compiled.
        /// </summary>
        public float Master = 1f, Music = 0.6f;

        // 1 in full daylight, 0 at night.
        public float Daylight = 1f;

        // Procedural tune held here and compiled off the main thread; the
        // PCM buffer is a plain array, only the AudioClip must be made here.
        AudioClip _tuneClip;
        Task<float[]> _tuneJob;

        /// <summary>
        /// Seeded so Build draws its noise in the same order on every launch, and every effect
        /// sounds identical from run to run. Inserting or reordering a noisy clip in Build changes
        /// every clip generated after it.
        /// </summary>
        System.Random _r = new System.Random(5);

        // Raised after the audio output has been rebuilt, so anything that
        // plays its own sources can start them again.
        public static event Action AudioRestarted;
        static bool _hooked;
        public static Sfx Create()
        {
            // Hooked before the object exists, so the handler is in place before any source is
            // created.
            HookDeviceChanges();
            var go = new GameObject("Sfx");
            DontDestroyOnLoad(go);
            I = go.AddComponent<Sfx>();
            // Build runs synchronously, so every clip and looping source exists before the first
            // Update.
            I.Build();
            return I;
        }

        void Build()
        {
            _pool = new AudioSource[24];
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = gameObject.AddComponent<AudioSource>();
                _pool[i].playOnAwake = false;
            }

            // Block interaction: one set of sounds per material.
            foreach (Sound s in Enum.GetValues(typeof(Sound)))
            {
                // Weight slows the decay: over its clip, weight 1.2 falls to e^-4.2 ≈ 0.015 of
                // peak and weight 0.55 to e^-9.1.
                _clips["dig_" + s] = Material(s, 0.16f, 1.0f);
                _clips["break_" + s] = Material(s, 0.32f, 1.2f);
                _clips["place_" + s] = Material(s, 0.12f, 0.8f);
                _clips["step_" + s] = Material(s, 0.09f, 0.55f);
            }
            // Interface and world events.
            _clips["click"] = Tone(880f, 0.05f, 0.25f, 3);
            _clips["craft"] = Chime(new float[] { 660f, 990f }, 0.35f);
            _clips["pickup"] = Chime(new float[] { 1200f }, 0.12f);
            _clips["xp"] = Chime(new float[] { 1760f, 2350f }, 0.09f);
            _clips["levelup"] = Chime(new float[] { 784f, 988f, 1175f, 1568f }, 0.7f);
            _clips["enchant"] = Chime(new float[] { 523f, 659f, 784f, 1046f, 1318f }, 1.1f);
            _clips["trade"] = Chime(new float[] { 880f, 1320f }, 0.25f);
            _clips["anvil"] = Chime(new float[] { 1900f, 2650f }, 0.35f);
            _clips["hurt"] = Hurt();
            _clips["splash"] = Splash();
            _clips["break_tool"] = Chime(new float[] { 300f, 210f }, 0.3f);
            _clips["levelup"] = Chime(new float[] { 523f, 659f, 784f }, 0.6f);
            // Character voices: recognisable pitched patterns rather than
            // noise, so each animal reads as one even without its sound.
            _clips["moo"] = Voice(0.9f, 140f, 95f, 0.9f, 2.2f, 0.5f);
            _clips["oink"] = Grunt(0.28f, 260f, 0.9f, 3);
            _clips["baa"] = Voice(0.7f, 330f, 300f, 0.6f, 18f, 0.35f);
            _clips["cluck"] = Grunt(0.12f, 900f, 0.55f, 2);
            _clips["groan"] = Voice(1.1f, 120f, 85f, 1.1f, 5f, 0.6f);
            _clips["rattle"] = Rattle();
            _clips["hiss"] = Hiss(0.6f);
            _clips["imp"] = Voice(0.5f, 420f, 600f, 0.5f, 25f, 0.3f);
            _clips["roar"] = Voice(1.8f, 70f, 50f, 1.6f, 7f, 0.9f);
            _clips["villager"] = Voice(0.35f, 210f, 180f, 0.6f, 4f, 0.2f);
            // Swings and shots.
            _clips["hit"] = Thud(0.18f, 120f, 0.9f);
            _clips["hit_hard"] = Thud(0.25f, 90f, 1.2f);
            _clips["swish"] = Swish(0.16f);
            _clips["bow"] = Twang();
            _clips["arrow"] = Thud(0.1f, 600f, 0.5f);
            _clips["eat"] = Crunch();
            _clips["burp"] = Grunt(0.3f, 140f, 0.6f, 1);
            _clips["chest_open"] = Creak(0.45f, true);
            _clips["chest_close"] = Creak(0.3f, false);
            _clips["sizzle"] = Hiss(0.9f);
            _clips["door_open"] = Creak(0.35f, true);
            _clips["door_close"] = Thud(0.18f, 180f, 0.9f);

            _birds = new AudioClip[8];
            for (int i = 0; i < _birds.Length; i++) _birds[i] = Bird();
            _crickets = new AudioClip[3];
            for (int i = 0; i < _crickets.Length; i++) _crickets[i] = Cricket();
            // Loops start playing at zero volume; Update fades them to their targets.
            _wind = Loop(Wind(), 0f);
            _cave = Loop(CaveDrone(), 0f);
            _rain = Loop(RainNoise(), 0f);
            _clips["thunder"] = Thunder();
            _clips["portal"] = PortalHum();

            _music = gameObject.AddComponent<AudioSource>();
            _music.playOnAwake = false;
        }

        // The default output device disappearing - a headset's speakers
        // powering off is the common case - rebuilds the native audio backend
        // with sources already attached, and those then never play again
        // until everything is recreated.
        static void HookDeviceChanges()
        {
            if (_hooked) return;
            _hooked = true;
            AudioSettings.OnAudioConfigurationChanged += wasRestarted =>
            {
                if (!wasRestarted) return;
                Debug.Log("[Stratum] sound output changed; switching to " +
                    AudioSettings.driverCapabilities);
                // Resetting with the current configuration rebuilds output on the new default
                // device.
                AudioSettings.Reset(AudioSettings.GetConfiguration());
                // Only looping sources that hold a clip are restarted, which covers wind, cave and
                // rain. One-shots in progress are lost, and the music source does not loop, so it
                // is not restarted here.
                if (I != null)
                    foreach (var src in I.GetComponents<AudioSource>())
                        if (src.loop && src.clip != null) src.Play();
                AudioRestarted?.Invoke();
            };
        }

        AudioSource Loop(AudioClip c, float vol)
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = c;
            src.loop = true;
            src.volume = vol;
            src.Play();
            return src;
        }

        public void Play(string name, float vol = 1f, float pitch = 1f)
        {
            // Unknown names play nothing.
            if (!_clips.TryGetValue(name, out var c)) return;
            // Round-robin over 24 sources. PlayOneShot layers sounds on a source, so reuse adds a
            // sound rather than cutting one off.
            var src = _pool[_next];
            _next = (_next + 1) % _pool.Length;
            // Random pitch from 0.92 to 1.08, so repeated hits do not sound identical.
            src.pitch = pitch * (0.92f + (float)_r.NextDouble() * 0.16f);
            src.PlayOneShot(c, vol * Master);
        }

        // "dig", "break" or "place" the block's material.
        public void Block(string kind, byte block, float vol = 1f)
        {
            // The key must match one built in Build: kind is dig, break, place or step, and the
            // suffix is the Sound value's name, e.g. "dig_Stone". Anything else plays nothing.
            Play(kind + "_" + Blocks.Get(block).Sound, vol);
        }

        void Update()
        {
            // Unscaled time keeps the ambience fading and the bird, cricket and music timers
            // running while the time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // Birdsong on the edges of daylight, crickets when it has gone.
            float outdoors = 1f - Depth;
            // In a world the wind target swings between 0.04 and 0.16 over about 48 s (2π/0.13),
            // scaled by how far above ground the listener is. Outside a world it holds at 0.06.
            float liveAmbience = InGame
                ? (0.1f + 0.06f * Mathf.Sin(Time.time * 0.13f)) * outdoors * Master : 0.06f * Master;
            // At 0.2 per second the wind needs 0.8 s to cross its full 0.16 range; rain fades at
            // 0.5 per second.
            _wind.volume = Mathf.MoveTowards(_wind.volume, liveAmbience, dt * 0.2f);
            _rain.volume = Mathf.MoveTowards(_rain.volume, InGame ? RainLevel * 0.42f * Master : 0f, dt * 0.5f);
            _cave.volume = Mathf.MoveTowards(_cave.volume, InGame ? 0.22f * Depth * Master : 0f, dt * 0.2f);
            // outdoors above 0.5 means Depth below 0.5.
            if (InGame && outdoors > 0.5f)
            {
                // The && skips the decrement, so the timer only counts while it is light enough.
                // Between Daylight 0.3 and 0.5 neither birds nor crickets call.
                if (Daylight > 0.5f && (_birdTimer -= dt) < 0)
                {
                    // The next call comes 3 to 12 s later.
                    _birdTimer = 3f + (float)_r.NextDouble() * 9f;
                    PlayClip(_birds[_r.Next(_birds.Length)], 0.16f);
                }
                if (Daylight < 0.3f && (_cricketTimer -= dt) < 0)
                {
                    // The next chirp comes 1.5 to 4.5 s later.
                    _cricketTimer = 1.5f + (float)_r.NextDouble() * 3f;
                    PlayClip(_crickets[_r.Next(_crickets.Length)], 0.08f);
                }
            }
            // Ambient tune: a fresh procedural melody every few minutes,
            // once the last one has finished.
            // A new tune is compiled off the main thread (it is about a
            // million samples of per-note envelope maths) and is then just
            // PCM.
            // Only compile when there is music to change to - a muted game
            // would otherwise recompile every few minutes for nothing at all.
            if (_tuneJob == null && (_musicTimer -= dt) < 0 && Music > 0.01f
                && !_music.isPlaying)
            {
                // The timer only ticks while no job is pending. It keeps ticking while muted, so
                // unmuting compiles at once if it has passed zero. It is reset when a job starts,
                // so a job that fails is dropped and the next try comes 150 to 330 s later.
                _musicTimer = 150f + (float)_r.NextDouble() * 180f;
                int seed = _r.Next();
                // The seed is drawn here on the main thread because Update also uses _r and
                // System.Random is not safe to share across threads; the task gets its own
                // generator.
                _tuneJob = Task.Run(() => TuneData(new System.Random(seed)));
            }
            if (_tuneJob != null && _tuneJob.IsCompleted)
            {
                var job = _tuneJob;
                _tuneJob = null;
                // A faulted or cancelled task is discarded without touching the current tune.
                if (job.Status == TaskStatus.RanToCompletion)
                {
                    _music.Stop();
                    // The previous clip is destroyed explicitly; dropping the reference alone
                    // would leave its sample data alive.
                    if (_tuneClip != null) Destroy(_tuneClip);
                    _tuneClip = Make("tune", job.Result);
                    _music.clip = _tuneClip;
                    _music.volume = 0.32f * Music * Master;
                    _music.Play();
                }
            }
            // Set every frame so changes to Music and Master reach a tune already playing.
            _music.volume = 0.32f * Music * Master;
        }

        // A one-shot placed in the world, fading out with distance.
        public void PlayAt(string name, Vector3 pos, float vol = 1f, float pitch = 1f)
        {
            if (!_clips.TryGetValue(name, out var c)) return;
            var src = _at[_nextAt];
            if (src == null)
            {
                var go = new GameObject("Sfx3D");
                // Parented to this object, so the sources survive scene loads along with it.
                go.transform.SetParent(transform, false);
                src = _at[_nextAt] = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                // Full volume within 3 units, silent from 40, falling linearly between.
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 3f;
                src.maxDistance = 40f;
                src.dopplerLevel = 0f;
            }
            // The 17th positional sound reuses the oldest source, and Play cuts off whatever that
            // source was still playing.
            _nextAt = (_nextAt + 1) % _at.Length;
            src.transform.position = pos;
            src.pitch = pitch * (0.92f + (float)_r.NextDouble() * 0.16f);
            src.volume = vol * Master;
            src.clip = c;
            src.Play();
        }

        void PlayClip(AudioClip c, float vol)
        {
            var src = _pool[_next];
            _next = (_next + 1) % _pool.Length;
            // Pool sources keep whatever random pitch Play last gave them, so it is reset here.
            src.pitch = 1f;
            src.PlayOneShot(c, vol * Master);
        }

        float Rand()
        {
            return (float)(_r.NextDouble() * 2.0 - 1.0);
        }

        AudioClip Make(string name, float[] d)
        {
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        const int Rate = 44100;

        // A surface's sound in three parts, the way a real strike works:
        //  - its own noise, cut to the material's colour (its surface when
        //    scratched),
        //  - a body sine at the material's pitch,
        //  - a band of partials for materials that ring.
        AudioClip Material(Sound s, float len, float weight)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            var lp = new Svf();
            var smooth = new Svf();
            float cutoff, q, body, ring, ringScale = 0f;
            switch (s)
            {
                case Sound.Stone: cutoff = 2400; q = 0.6f; ring = 0.6f; body = 160; break;
                case Sound.Earth: cutoff = 700;  q = 0.9f; ring = 0.5f; body = 90; break;
                case Sound.Wood:  cutoff = 1900; q = 1.2f; ring = 0.2f; body = 120; break;
                case Sound.Metal: cutoff = 4200; q = 1.4f; ring = 0.1f; body = 100; break;
                case Sound.Gravel:cutoff = 900;  q = 0.25f; ring = 0.9f; body = 210; break;
                case Sound.Snow:  cutoff = 3200; q = 1.5f; ring = 0f; body = 100; break;
                case Sound.Glass: cutoff = 5000; q = 0.3f; ring = 0.2f; body = 1800; ringScale = 1f; break;
                case Sound.Plant: cutoff = 1200; q = 1.3f; ring = 0.15f; body = 90; break;
                case Sound.Fabric:cutoff = 3000; q = 0.2f; ring = 0.6f; body = 620; ringScale = 0.7f; break;
                // Any other Sound value gets this dull default.
                default:          cutoff = 600;  q = 1.2f; ring = 0.3f; body = 110; break;
            }
            // Fibrous and soft materials, and metal, crackle as they are hit.
            bool crackles = s == Sound.Wood || s == Sound.Snow || s == Sound.Plant ||
                s == Sound.Metal;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                // Exponential decay, slower for heavier hits, after a short
                // attack.
                float env = Mathf.Exp(-prog * (5f / weight)) *
                    Mathf.Min(1f, t * 400f);

                float snd = Rand();
                // Granular crackle: break a continuous noise burst into short
                // randomized grains so the hit has a tactile, irregular texture
                // instead of one even hiss.
                if (crackles)
                {
                    float grain = 0.4f + 0.6f * Mathf.Abs(Mathf.Sin(t * 260f + Mathf.Sin(t * 47f) * 3f));
                    snd *= grain;
                }
                // The cutoff slides down 40% over the clip, e.g. stone goes from 2400 to 1440 Hz.
                lp.Step(snd, cutoff * (1f - prog * 0.4f), q);
                // Metal and snow keep the band around the cutoff, lifted.
                float surface = s == Sound.Metal || s == Sound.Snow ? lp.Band * 1.4f : lp.Low;
                // The body tone, dying away faster than the hit itself.
                float ringy = Mathf.Sin(2f * Mathf.PI * body * t * (1f - prog * 0.3f)) * Mathf.Exp(-prog * 9f) * ring;
                float note = surface + ringy;

                // Materials with ring partials (glass, cloth) get a real
                // second note: partials 2.76x (plate) and 5.4x (tube).
                if (ringScale > 0)
                {
                    float note2 = (Mathf.Sin(2f * Mathf.PI * body * 2.76f * t) * 0.5f
                        + Mathf.Sin(2f * Mathf.PI * body * 5.4f * t) * 0.3f)
                        * Mathf.Exp(-prog * 4f) * ringScale;
                    note += note2;
                }

                // Low-pass the mix to take the edge off the noise.
                smooth.Step(note, 6000, 0.7f);
                // Clamped to full scale; unlike most effects here, this one is not normalised.
                d[i] = Mathf.Clamp(smooth.Low * env * 0.8f, -1f, 1f);
            }
            return Make("mat_" + s, d);
        }

        AudioClip Tone(float hz, float len, float vol, float decay)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // decay is the number of e-folds over len: the click ends near e^-3 ≈ 5% of its
                // start, after a 0.5 ms attack.
                d[i] = Mathf.Sin(2f * Mathf.PI * hz * t) *
                    Mathf.Exp(-t / len * decay) * vol * Mathf.Min(1f, t * 2000f);
            }
            return Make("tone", d);
        }

        AudioClip Chime(float[] notes, float len)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            for (int k = 0; k < notes.Length; k++)
            {
                // Notes are staggered by 70 ms (3087 samples). The sum is not normalised, and a
                // note that would start past the end is not heard.
                int start = (int)(k * Rate * 0.07f);
                for (int i = start; i < n; i++)
                {
                    float t = (i - start) / (float)Rate;
                    // Each note peaks near 0.29 (0.22 times 1.3).
                    float env = Mathf.Exp(-t * 7f) * Mathf.Min(1f, t * 1500f);
                    // Add a second harmonic partial for a little bell-like sound
                    d[i] += (Mathf.Sin(2f * Mathf.PI * notes[k] * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * notes[k] * 2.01f * t)) * env * 0.22f;
                }
            }
            return Make("chime", d);
        }

        AudioClip Hurt()
        {
            // 11025 samples is a quarter second; the pitch falls from 220 to 110 Hz.
            const int n = 11025;
            var d = new float[n];
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                float f = 220f - prog * 110f;
                float v = Mathf.Sin(2f * Mathf.PI * f * t) * 0.6f + Rand() * 0.25f;
                lp.Step(v, 900f, 0.8f);
                d[i] = lp.Low * Mathf.Exp(-prog * 4f) *
                    Mathf.Min(1f, t * 300f) * 0.9f;
            }
            return Make("hurt", d);
        }

        AudioClip Splash()
        {
            // 26460 samples is 0.6 s.
            const int n = 26460;
            var d = new float[n];
            var bp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                bp.Step(Rand(), 400f + 2500f * Mathf.Exp(-prog * 3f), 1.1f);
                d[i] = bp.Band * Mathf.Exp(-prog * 4f) * Mathf.Min(1f, t * 200f) * 0.9f;
            }
            return Make("splash", d);
        }

        // Static noise from far away, rising and falling in gusts.
        AudioClip Wind()
        {
            const int n = Rate * 8;
            var d = new float[n];
            var bp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float gust = 0.55f + 0.45f * Mathf.Sin(t * 2f * Mathf.PI / 8f) * Mathf.Sin(t * 0.9f + 1f);
                bp.Step(Rand(), 300f + 500f * gust, 1.4f);
                d[i] = bp.Band * gust * 0.8f;
            }
            d = Crossfade(d, Rate / 2);
            return Make("wind", d);
        }

        AudioClip RainNoise()
        {
            const int n = Rate * 6;
            var d = new float[n];
            var hp = new Svf();
            var lp = new Svf();
            float drop = 0f, freq = 0f;
            for (int i = 0; i < n; i++)
            {
                hp.Step(Rand(), 2600f, 0.9f);
                lp.Step(Rand(), 700f, 1.2f);
                // About 70 drops a second (0.0016 × 44100). Each decays by 0.996 per sample,
                // halving in about 173 samples (4 ms).
                if (_r.NextDouble() < 0.0016)
                {
                    drop = 0.5f + (float)_r.NextDouble() * 0.5f;
                    freq = 1500f + (float)_r.NextDouble() * 2500f;
                }
                drop *= 0.996f;
                float t = i / (float)Rate;
                d[i] = hp.Band * 0.35f + lp.Band * 0.25f
                    + Mathf.Sin(2f * Mathf.PI * freq * t) * drop * 0.08f;
            }
            return Make("rain", Crossfade(d, Rate / 2));
        }

        AudioClip PortalHum()
        {
            const int n = Rate * 24 / 10;
            var d = new float[n];
            // Its own fixed generator, so the hum neither depends on nor shifts the draws from _r.
            var r = new System.Random(31);
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = t / 2.4f;
                // A swell in and out, and a rising hum as the charge builds.
                float env = Mathf.Sin(Mathf.PI * prog) * (1f - prog * 0.3f);
                float hum = Mathf.Sin(2f * Mathf.PI * (55f + 6f * Mathf.Sin(t * 3.1f)) * t) * 0.5f
                    + Mathf.Sin(2f * Mathf.PI * 82.5f * t + Mathf.Sin(t * 7f) * 2f) * 0.3f;
                lp.Step((float)r.NextDouble() * 2 - 1, 300f + 2600f * prog * prog, 4f);
                d[i] = (hum * 0.55f + lp.Band * 0.6f) * env * 0.6f;
            }
            return Make("portal", d);
        }

        AudioClip Thunder()
        {
            const int n = Rate * 5;
            var d = new float[n];
            var lp = new Svf();
            var hp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The rumble's cutoff wanders between 30 and 150 Hz.
                lp.Step(Rand(), 90f + 60f * Mathf.Sin(t * 3f), 1.8f);
                hp.Step(Rand(), 1800f, 1f);
                // A sharp crack at the start, then a long rumble that
                // breaks into rolling swells.
                float crack = t < 0.25f ? Mathf.Exp(-t * 18f) : 0;
                float rumble = Mathf.Exp(-t * 0.7f) *
                    (0.6f + 0.4f * Mathf.Sin(t * 5.3f) * Mathf.Sin(t * 2.1f));
                d[i] = hp.Band * crack * 0.9f + lp.Low * rumble * 2.6f;
            }
            return Make("thunder", d);
        }

        // An empty-cave bed: a low rumble with a distant drip and a
        // feedback-ish pad underneath.
        AudioClip CaveDrone()
        {
            const int n = Rate * 10;
            var d = new float[n];
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                lp.Step(Rand(), 120f, 1.6f);
                float pad = Mathf.Sin(2f * Mathf.PI * 55f * t) * 0.15f +
                    Mathf.Sin(2f * Mathf.PI * 82.5f * t) * 0.08f;
                float drip = 0f;
                // A drip every 1/0.37 ≈ 2.7 s, lasting 0.02/0.37 ≈ 54 ms and falling from 1800 to
                // 1200 Hz.
                float phase = (t * 0.37f) % 1f;
                if (phase < 0.02f)
                    drip = Mathf.Sin(2f * Mathf.PI * (1800f - phase * 30000f) * t) *
                        (1f - phase / 0.02f) * 0.4f;
                d[i] = lp.Low * 0.9f + pad * (0.6f + 0.4f * Mathf.Sin(t * 0.6f)) + drip;
            }
            // A full second of fade, so the cave loop plays 9 s.
            d = Crossfade(d, Rate);
            return Make("cave", d);
        }

        static float[] Crossfade(float[] d, int fade)
        {
            for (int i = 0; i < fade; i++)
            {
                float k = i / (float)fade;
                // At i = 0 the first sample becomes the one that followed the kept part, so the
                // loop's end flows straight into its start. fade must not exceed the buffer
                // length. d is changed in place and the returned array is shorter: wind's 8 s of
                // 352800 samples ends as 330750 (7.5 s).
                d[i] = d[i] * k + d[d.Length - fade + i] * (1f - k);
            }
            Array.Resize(ref d, d.Length - fade);
            return d;
        }

        AudioClip Bird()
        {
            // 2 to 6 notes (Next(5) yields 0 to 4), 110 ms apart, each 50 to 100 ms long. The
            // extra 0.1 s of buffer holds the last one.
            int notes = 2 + _r.Next(5);
            float f0 = 2200f + (float)_r.NextDouble() * 1800f;
            int n = (int)(Rate * (0.11f * notes + 0.1f));
            var d = new float[n];
            float phase = 0f;
            for (int k = 0; k < notes; k++)
            {
                int start = (int)(k * Rate * 0.11f);
                int len = (int)(Rate * (0.05f + (float)_r.NextDouble() * 0.05f));
                // The bend runs from -600 to +1000 Hz across a note.
                float bend = (float)_r.NextDouble() * 1600f - 600f;
                for (int i = 0; i < len && start + i < n; i++)
                {
                    float t = i / (float)len;
                    float freq = f0 + bend * t + Mathf.Sin(t * 40f) * 120f;
                    // Phase is accumulated rather than taken from freq*t, so the sliding pitch
                    // stays continuous, and it carries across notes.
                    phase += 2 * Mathf.PI * freq / Rate;
                    d[start + i] += Mathf.Sin(phase) * Mathf.Sin(t * Mathf.PI) * 0.5f;
                }
            }
            return Make("bird", d);
        }

        AudioClip Cricket()
        {
            const int n = Rate * 6 / 10;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // A 30 Hz pulse, switched on for 0.15 s and off for 0.15 s.
                float gate = Mathf.Max(0, Mathf.Sin(t * 2 * Mathf.PI * 30f));
                // Patterned on/off chirp groups.
                float pat = (t % 0.3f) < 0.15f ? 1f : 0f;
                d[i] = Mathf.Sin(2f * Mathf.PI * 4600f * t) * gate * pat * 0.4f * Mathf.Sin(t / 0.6f * Mathf.PI);
            }
            return Make("cricket", d);
        }

        // A spoken sound: a pitched source with the vowel's formant shaped in
        // by two resonators. Different pitch patterns and resonances are what
        // let a mooing and a roaring be told apart.
        AudioClip Voice(float len, float hz0, float hz1, float formant,
            float vibrato, float breath)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            var f1 = new Svf();
            var f2 = new Svf();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                float hz = Mathf.Lerp(hz0, hz1, prog) *
                    (1f + 0.04f * Mathf.Sin(t * vibrato * 6.283f));
                // Phase counts cycles and is wrapped to 0..1.
                phase += hz / Rate;
                phase -= Mathf.Floor(phase);
                // A saw rather than a sine: voices are the buzzy kind.
                float raw = (phase < 0.5f ? 1f - phase * 4f : -1f + (phase - 0.5f) * 4f)
                    + Rand() * breath;
                f1.Step(raw, 600f * formant + 200f * Mathf.Sin(prog * 3.1f), 0.5f);
                f2.Step(raw, 1500f * formant, 0.7f);
                // A 50 ms attack and a 125 ms release that ends exactly at len.
                float env = Mathf.Min(1f, t * 20f) * Mathf.Min(1f, (len - t) * 8f);
                d[i] = (f1.Band * 0.8f + f2.Band * 0.4f) * env * 0.7f;
            }
            return Make("voice", Norm(d, 0.8f));
        }

        // Short blips, for the pig and the hen and for grunts.
        AudioClip Grunt(float len, float hz, float formant, int bursts)
        {
            // Bursts start 1.15 len apart, so the last one ends inside the buffer: oink's three
            // 0.28 s bursts end at 0.924 s of 1.008 s. Filter and phase run on across bursts.
            int n = (int)(Rate * len * bursts * 1.2f);
            var d = new float[n];
            var f1 = new Svf();
            float phase = 0f;
            for (int b = 0; b < bursts; b++)
            {
                int start = (int)(b * Rate * len * 1.15f);
                int bn = (int)(Rate * len);
                for (int i = 0; i < bn && start + i < n; i++)
                {
                    float t = i / (float)Rate;
                    phase += hz * (1.1f - t / len * 0.3f) / Rate;
                    phase -= Mathf.Floor(phase);
                    float raw = phase * 2f - 1f + Rand() * 0.6f;
                    f1.Step(raw, 900f * formant, 0.6f);
                    d[start + i] += f1.Band * Mathf.Sin(t / len * Mathf.PI) * 0.8f;
                }
            }
            return Make("grunt", Norm(d, 0.75f));
        }

        // Bone on bone.
        AudioClip Rattle()
        {
            const int n = Rate / 2;
            var d = new float[n];
            var bp = new Svf();
            for (int k = 0; k < 9; k++)
            {
                // Nine clicks every 45 ms with up to 20 ms of jitter, 40 ms each. The latest
                // starts by 0.38 s, inside the half-second buffer.
                int start = (int)(Rate * (k * 0.045f + (float)_r.NextDouble() * 0.02f));
                float f = 1400f + (float)_r.NextDouble() * 900f;
                for (int i = 0; i < Rate * 0.04f && start + i < n; i++)
                {
                    float t = i / (float)Rate;
                    d[start + i] += (Mathf.Sin(2f * Mathf.PI * f * t) * 0.6f + Rand() * 0.5f) *
                        Mathf.Exp(-t * 90f);
                }
            }
            // Filtered after summing, so overlapping clicks share one band-pass.
            for (int i = 0; i < n; i++) { bp.Step(d[i], 3000f, 0.8f); d[i] = bp.Band; }
            return Make("rattle", Norm(d, 0.7f));
        }

        AudioClip Hiss(float len)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            var bp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                bp.Step(Rand(), 4200f + 1200f * Mathf.Sin(prog * 9f), 1.2f);
                d[i] = bp.Band * Mathf.Min(1f, t * 15f) * Mathf.Exp(-prog * 2.5f);
            }
            return Make("hiss", Norm(d, 0.6f));
        }

        // A struck body: a low thud that pitches down and rings.
        AudioClip Thud(float len, float hz, float weight)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            var lp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                lp.Step(Rand(), 1400f * weight, 0.9f);
                // Pitch halves over the clip, after a 1.1 ms attack.
                d[i] = (Mathf.Sin(2f * Mathf.PI * hz * (1f - prog * 0.5f) * t) * 0.9f
                    + lp.Low * 0.6f) * Mathf.Exp(-prog * 7f) * Mathf.Min(1f, t * 900f);
            }
            return Make("thud", Norm(d, 0.85f));
        }

        // A short filtered noise sweep, for missed swings.
        AudioClip Swish(float len)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            var bp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float prog = (float)i / n;
                // The centre sweeps from 900 up to 4400 Hz and back.
                bp.Step(Rand(), 900f + 3500f * Mathf.Sin(prog * Mathf.PI), 1.3f);
                d[i] = bp.Band * Mathf.Sin(prog * Mathf.PI);
            }
            return Make("swish", Norm(d, 0.45f));
        }

        // A drawn string: a low resonance that plucks about as it is fired.
        AudioClip Twang()
        {
            const int n = Rate * 45 / 100;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Pitch falls from 440 toward 180 Hz within a few tens of milliseconds, and the
                // noise burst dies in about 17 ms.
                float f = 180f + 260f * Mathf.Exp(-t * 30f);
                d[i] = (Mathf.Sin(2f * Mathf.PI * f * t) + 0.4f *
                    Mathf.Sin(2f * Mathf.PI * f * 2.02f * t)) *
                    Mathf.Exp(-t * 9f) * Mathf.Min(1f, t * 2000f) +
                    Rand() * 0.2f * Mathf.Exp(-t * 60f);
            }
            return Make("twang", Norm(d, 0.7f));
        }

        // Food going down: short percussive crunches under noise.
        AudioClip Crunch()
        {
            // 9702 samples, 0.22 s.
            int n = Rate * 22 / 100;
            var d = new float[n];
            var bp = new Svf();
            for (int i = 0; i < n; i++)
            {
                float prog = (float)i / n;
                float gate = Mathf.Abs(Mathf.Sin(prog * 70f + Mathf.Sin(prog * 13f) * 4f));
                bp.Step(Rand() * gate, 2200f, 0.9f);
                d[i] = bp.Band * Mathf.Sin(prog * Mathf.PI);
            }
            return Make("crunch", Norm(d, 0.6f));
        }

        // A slow creaking sweep, for chests and doors.
        AudioClip Creak(float len, bool rising)
        {
            int n = (int)(Rate * len);
            var d = new float[n];
            var bp = new Svf();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float prog = (float)i / n;
                // A ratchet: clicks spaced far enough apart for each to be a
                // notch opening rather than a buzz, and tuned low so the hinge
                // reads as wood moving.
                float f = rising ? 90f + 70f * prog : 150f - 70f * prog;
                phase += f / Rate;
                phase -= Mathf.Floor(phase);
                // Each cycle's first 8% is a click. The rising creak goes from 90 to 160 Hz, the
                // falling one from 150 to 80 Hz.
                float tick = phase < 0.08f ? 1f : 0f;
                bp.Step(tick + Rand() * 0.1f, 1300f, 0.4f);
                // Closing adds an 80 Hz thump over the last 15%, ramping up to 0.6.
                d[i] = bp.Band * Mathf.Sin(prog * Mathf.PI) +
                    (prog > 0.85f && !rising ? Mathf.Sin(2f * Mathf.PI * 80f * t) * (prog - 0.85f) * 4f : 0);
            }
            return Make("creak", Norm(d, 0.6f));
        }

        static float[] Norm(float[] d, float peak)
        {
            // The floor keeps an all-zero buffer from dividing by zero; otherwise the largest
            // magnitude becomes exactly peak. Works in place.
            float m = 0.0001f;
            foreach (float v in d) m = Mathf.Max(m, Mathf.Abs(v));
            for (int i = 0; i < d.Length; i++) d[i] = d[i] / m * peak;
            return d;
        }

        // ----- procedural music --------------------------------------

        // A short melody in a pentatonic scale, plucked over occasional low
        // notes, and echoed so the cave seems to repeat it. One buffer every
        // few minutes - a soundtrack assembled from grammar rather than
        // sampled, which is also why there is no track in the repository.
        // Pure maths, without allocating a clip - so it can run off the main
        // thread.
        static float[] TuneData(System.Random r)
        {
            // Pentatonic over an octave and a half, a key picked per tune
            // and a bass note under every eighth step.
            float[] scale = { 0, 2, 4, 7, 9, 12, 14, 16, 19 };
            // Next's upper bound is exclusive, so the key is -3 to +2 semitones from 220 Hz, about
            // 185 to 247 Hz.
            float root = 220f * Mathf.Pow(2, r.Next(-3, 3) / 12f);
            int steps = 8;
            float stepLen = 0.62f;
            // 32 steps of 0.62 s plus a 4 s tail make 23.84 s, or 1,051,344 samples.
            int totalSamples = (int)(Rate * (steps * 4 * stepLen + 4f));
            var d = new float[totalSamples];
            int pos = 4;
            for (int i = 0; i < steps * 4; i++)
            {
                // A rest also skips that step's bass note, since this check comes first.
                if (r.NextDouble() < 0.3f) continue;           // rests make phrases
                // The melody moves at most two scale degrees per step, starting at degree 4 and
                // kept within the nine.
                pos = Mathf.Clamp(pos + r.Next(-2, 3), 0, scale.Length - 1);
                float hz = root * Mathf.Pow(2, scale[pos] / 12f);
                Pluck(d, (int)(i * stepLen * Rate), hz, 0.22f);
                // Bass falls on steps 0, 8, 16 and 24, an octave below the root, using the lowest
                // four degrees.
                if (i % 8 == 0) Pluck(d, (int)(i * stepLen * Rate),
                    root / 2 * Mathf.Pow(2, scale[r.Next(0, 4)] / 12f), 0.16f);
            }
            // Echo: the melody back, quieter, in time.
            int delay = (int)(Rate * stepLen * 0.75f);
            // The loop runs forward in place, so it reads samples that already carry echo. This
            // makes a feedback echo whose repeats fall to 0.32, about 0.10, then about 0.033. The
            // delay is 0.465 s, 20506 samples.
            for (int i = delay; i < totalSamples; i++) d[i] += d[i - delay] * 0.32f;
            // Normalise to a fixed peak.
            float peak = 0.001f;
            // A floor of 0.001 leaves an all-rest tune silent instead of dividing by zero;
            // otherwise the result peaks at 0.7.
            foreach (float v in d) peak = Mathf.Max(peak, Mathf.Abs(v));
            for (int i = 0; i < totalSamples; i++) d[i] = d[i] / peak * 0.7f;
            return d;
        }

        static void Pluck(float[] d, int start, float hz, float vol)
        {
            // A 3 s ring, cut at the buffer end. The last possible pluck starts at 19.22 s and
            // fits inside the 4 s tail. Upper harmonics die faster than the fundamental.
            int n = (int)(Rate * 3f);
            for (int i = 0; i < n && start + i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 1.6f) * Mathf.Min(1f, t * 300f);
                float s = Mathf.Sin(2 * Mathf.PI * hz * t) +
                    0.35f * Mathf.Sin(2 * Mathf.PI * hz * 2f * t) * Mathf.Exp(-t * 3f) +
                    0.12f * Mathf.Sin(2 * Mathf.PI * hz * 3.01f * t) * Mathf.Exp(-t * 5f);
                d[start + i] += s * env * vol;
            }
        }

        // A simple state-variable filter for the sounds: point contact on
        // grass and on stone should not have the same spectrum.
        struct Svf
        {
            float _lp, _bp;
            public float Low, Band, High;
            public void Step(float x, float cutoff, float q)
            {
                // The cutoff is capped at a fifth of the sample rate (8820 Hz), which keeps the
                // coefficient at most 2·sin(π/5) ≈ 1.18; glass's 5000 Hz, for example, gives about
                // 0.70. q is damping, not resonance: lower q rings harder, so gravel's 0.25 is
                // sharper than snow's 1.5.
                float f = 2f * Mathf.Sin(Mathf.PI * Mathf.Min(cutoff, 8820f) / Rate);
                // The low-pass is advanced from the previous band value before the new high-pass
                // is formed; swapping these steps changes the filter's response.
                _lp += f * _bp;
                float hp = x - _lp - q * _bp;
                _bp += f * hp;
                Low = _lp; Band = _bp; High = hp;
            }
        }
    }
}

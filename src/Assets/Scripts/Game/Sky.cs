/*
 * Advances a day clock and a weather blend every frame and turns them into a sun direction, light
 * color and intensity, sky and cloud shader globals, fog, ambient light and a post-exposure value.
 * Create builds the component together with its Sun light, skybox and cloud materials, cloud plane
 * and a global post-processing volume. Update then eases Rain and Flash, advances Time01 and calls
 * Apply. Apply reads Weather, Underwater, Deep, Flash and ViewDistanceMeters as set from outside,
 * and writes shared shader globals and RenderSettings; the Deep branch overwrites several of them
 * and returns early.
 */
using Stratum.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Stratum.Game
{
    /// <summary>
    /// Time of day (0..1, 0.25 = sunrise, 0.5 = noon, 0.75 = sunset), the sun that lights the world and
    /// the sky dome (gradient zenith/horizon, sun disc, twilight palette).
    /// DayLength = 1200 s, a 20-minute day.
    /// </summary>
    public sealed class Sky : MonoBehaviour
    {
        public const float DayLength = 1200f;        // real seconds a full day lasts
        /// <summary>
        /// Update advances this by 1/DayLength per second, wraps it back into 0..1 and increments
        /// Day at each wrap; Clock shows 0.30 as 07:12.
        /// </summary>
        public float Time01 = 0.30f;                 // start mid-morning

        public Light Sun { get; private set; }
        /// <summary>0 = dry, 0.75 = rain, 1 = thunderstorm (eased over ~12 s transitions).</summary>
        public float Rain { get; private set; }
        /// <summary>
        /// Set from outside; Update eases Rain toward 0, 0.75 or 1 from it, and Deep forces that
        /// target to 0.
        /// </summary>
        public int Weather;                          // 0 clear, 1 rain, 2 storm
        /// <summary>
        /// Update drains it by 3.5 per second, so a value of 1 fades out in about 0.29 s; Apply
        /// adds it to the sky colors, ambient and post-exposure.
        /// </summary>
        public float Flash;                          // exposure spike on lightning
        public bool Underwater;
        public bool Deep;
        /// <summary>
        /// Fog ends 24 m short of this but never closer than 40 m, so the default 160 gives a 136 m
        /// fog end in clear weather.
        /// </summary>
        public float ViewDistanceMeters = 160f;      // fog budget for the sky

        private Material _sky;
        private Material _clouds;
        private Transform _cloudPlane;
        /// <summary>Pauses the clock.</summary>
        public bool Frozen;
        public int Day = 1;

        public static Sky Create()
        {
            // Build parents its children to this object's transform and creates Sun, which Apply
            // uses, so it runs right after AddComponent and before the first Update.
            var go = new GameObject("Sky");
            var sky = go.AddComponent<Sky>();
            sky.Build();
            return sky;
        }

        private void Build()
        {
            var sunObj = new GameObject("Sun");
            sunObj.transform.SetParent(transform, false);
            Sun = sunObj.AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.shadows = LightShadows.Soft;       // soft, not hard-edged
            Sun.shadowStrength = 0.92f;            // not inky black in the open
            Sun.shadowBias = 0.06f;
            Sun.shadowNormalBias = 0.5f;
            sunObj.AddComponent<UniversalAdditionalLightData>().usePipelineSettings = true;
            // Registers the light as RenderSettings.sun so the renderer treats it as the scene's
            // sun.
            RenderSettings.sun = Sun;

            _sky = new Material(Shader.Find("Stratum/Sky"));
            RenderSettings.skybox = _sky;
            // Sky/fog driven explicitly per frame — flat ambient, and linear fog.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;

            // clouds: a horizontal plane high up that follows the camera
            _clouds = new Material(Shader.Find("Stratum/Clouds"))
            {
                mainTexture = CloudMap()
            };
            var cloudObj = new GameObject("Clouds");
            cloudObj.transform.SetParent(transform, false);
            var cmf = cloudObj.AddComponent<MeshFilter>();
            var cmr = cloudObj.AddComponent<MeshRenderer>();
            // A 3200-unit quad; Apply recentres it under the camera every frame at height 196, so
            // its edges stay 1600 units away horizontally.
            cmf.sharedMesh = Quad(3200f);
            cmr.sharedMaterial = _clouds;
            cmr.shadowCastingMode = ShadowCastingMode.Off;
            cmr.receiveShadows = false;
            _cloudPlane = cloudObj.transform;

            // global color grade + bloom so the lit world has contrast and the lava glows
            var gradeObj = new GameObject("Grade");
            gradeObj.transform.SetParent(transform, false);
            _volume = gradeObj.AddComponent<Volume>();
            _volume.isGlobal = true;
            var grade = ScriptableObject.CreateInstance<VolumeProfile>();

            var tone = grade.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.ACES);

            var bloom = grade.Add<Bloom>(true);
            bloom.intensity.Override(0.55f);
            bloom.threshold.Override(1.05f);
            bloom.scatter.Override(0.65f);

            // Kept in _grade because Apply rewrites postExposure every frame; the 0.25 set here is
            // only a starting value.
            _grade = grade.Add<ColorAdjustments>(true);
            _grade.postExposure.Override(0.25f);
            _grade.saturation.Override(12f);
            _grade.contrast.Override(8f);

            var vig = grade.Add<Vignette>(true);
            vig.intensity.Override(0.18f);
            vig.smoothness.Override(0.5f);

            _volume.profile = grade;
        }
        private Volume _volume;
        private ColorAdjustments _grade;

        /// <summary>Flat quad on Y — built in code so no asset is needed for it.</summary>
        private static Mesh Quad(float size)
        {
            var m = new Mesh();
            float h = size / 2f;
            m.vertices = new[]
            {
                new Vector3(-h, 0, -h), new Vector3(-h, 0, h),
                new Vector3(h, 0, h), new Vector3(h, 0, -h)
            };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // The quad has no height of its own, so its bounds are given explicitly with 10 units
            // of height centred on the plane.
            m.bounds = new Bounds(Vector3.zero, new Vector3(size, 10, size));
            return m;
        }

        /// <summary>Tileable fbm cloud map (fixed seed — the same clouds every run).</summary>
        private static Texture2D CloudMap()
        {
            var paint = new Paint(4242);
            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.R8, true, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            var pixels = new Color[size * size];
            // With 256 pixels spanning 64 noise units, each pixel steps a quarter unit: pixel 100
            // samples u = 25.
            const float tile = 64f;                   // noise units across the whole map
            for (int z = 0; z < size; z++)
            for (int x = 0; x < size; x++)
            {
                float u = x * tile / size, v = z * tile / size;
                float f = paint.Fbm(u, v, 4, 5, 0.55f);
                // Row-major layout: pixel (x, z) goes to index x + z*256, the order SetPixels
                // reads.
                pixels[x + z * size] = new Color(f, f, f, 1f);
            }
            tex.SetPixels(pixels);
            // Rebuilds the mip chain that trilinear filtering samples, and drops the CPU-side copy
            // of the pixels.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>Night → dawn → day gradient by sun altitude.</summary>
        private static Color Grad(float t, Color night, Color dawn, Color day)
        {
            // Blends night to dawn across alt -0.10..0.15 and dawn to day across 0.15..0.40; t =
            // 0.025 gives the halfway mix of night and dawn, and t = 0.275 the halfway mix of dawn
            // and day.
            if (t < -0.10f) return night;
            if (t < 0.15f) return Color.Lerp(night, dawn, (t + 0.10f) / 0.25f);
            if (t < 0.40f) return Color.Lerp(dawn, day, (t - 0.15f) / 0.25f);
            return day;
        }

        private static readonly int CaveGlow = Shader.PropertyToID("_CaveGlow");
        private static readonly int SkyAmbient = Shader.PropertyToID("_SkyAmbient");
        private static readonly int TorchColor = Shader.PropertyToID("_TorchColor");
        private static readonly int SkyZenith = Shader.PropertyToID("_SkyZenith");
        private static readonly int SkyHorizon = Shader.PropertyToID("_SkyHorizon");
        private static readonly int SunGlow = Shader.PropertyToID("_SunGlow");
        private static readonly int SunDir = Shader.PropertyToID("_SunDir");
        private static readonly int Night = Shader.PropertyToID("_Night");
        private static readonly int CloudLit = Shader.PropertyToID("_CloudLit");
        private static readonly int CloudShade = Shader.PropertyToID("_CloudShade");
        private static readonly int CloudCover = Shader.PropertyToID("_CloudCover");
        private static readonly int Wind = Shader.PropertyToID("_Wind");
        /// <summary>
        /// Scales the torch color that Apply pushes to shaders; being static, it is shared by every
        /// Sky instance.
        /// </summary>
        public static float TorchStrength = 4f;
        private void Update()
        {
            // weather transitions over ~12 s
            float target = Weather == 0 || Deep ? 0f : (Weather == 2 ? 1f : 0.75f);
            // Rain moves by 1/12 per second, so clear to storm takes 12 s and clear to rain 9 s.
            Rain = Mathf.MoveTowards(Rain, target, Time.deltaTime / 12f);
            Flash = Mathf.Max(0f, Flash - Time.deltaTime * 3.5f);

            if (!Frozen)
            {
                Time01 += Time.deltaTime / DayLength;
                // Subtracting 1 instead of resetting to 0 keeps the overshoot from a long frame.
                if (Time01 >= 1f) { Time01 -= 1f; Day++; }
            }
            // Apply still runs while Frozen, so weather, flash and the camera-following clouds
            // keep updating.
            Apply();
        }

        /// <summary>0 night, 1 full day.</summary>
        public float DayFactor { get; private set; }

        public void Apply()
        {
            // One full turn per day: Time01 0.25 gives angle 0 and alt 0, and 0.5 gives angle π/2,
            // the top of the arc.
            float angle = (Time01 - 0.25f) * Mathf.PI * 2f; // 0.25 → sun at horizon (east)
            // The 0.32 on z tilts the arc off vertical; at noon dir is (0, 1, 0.32) normalized, so
            // alt peaks near 0.95 rather than 1.
            var dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0.32f).normalized;
            float alt = dir.y;

            // day factor with twilight; the sun keeps its sign so it can rise AND set
            float day = Mathf.Clamp01((alt + 0.08f) / 0.35f);
            // DayFactor rises from 0 at alt -0.08 to 1 at alt 0.27; at sunrise (alt 0) it is about
            // 0.23.
            DayFactor = day;
            // Night is 1 at alt -0.18 and below and 0 from alt 0.02 upward; at sunrise it is 0.1.
            float night = 1f - Mathf.Clamp01((alt + 0.18f) / 0.20f);

            bool below = alt < -0.02f;
            // Below the horizon the light flips to the opposite direction and acts as moonlight,
            // so it still shines down from above.
            var effDir = below ? -dir : dir;
            // LookRotation(-effDir) points the light's forward away from effDir, so the light
            // arrives from the effDir side.
            Sun.transform.rotation = Quaternion.LookRotation(-effDir);

            // sunlight by altitude
            float warmth = Mathf.Clamp01(alt / 0.25f);
            var noon = new Color(1f, 0.95f, 0.86f);
            var rise = new Color(1f, 0.55f, 0.30f);
            Sun.color = below ? new Color(0.55f, 0.65f, 0.9f) : Color.Lerp(rise, noon, warmth); // moon
            // The sun ramps from 0 at alt 0 to 1.25 by alt 0.08, and the moon from 0 at alt -0.02
            // to 0.22 by alt -0.22; between -0.02 and 0 the light is at 0.
            Sun.intensity = below
                ? Mathf.Clamp01((-alt - 0.02f) / 0.20f) * 0.22f
                : Mathf.Clamp01(alt / 0.08f) * 1.25f;

            var night0 = new Color(0.018f, 0.026f, 0.065f);
            var dawn0 = new Color(0.22f, 0.32f, 0.55f);
            var day0 = new Color(0.24f, 0.46f, 0.86f);
            Color zenith = Grad(alt, night0, dawn0, day0);

            var night1 = new Color(0.065f, 0.085f, 0.16f);
            var dawn1 = new Color(0.95f, 0.52f, 0.32f);
            var day1 = new Color(0.66f, 0.80f, 0.95f);
            Color horizon = Grad(alt, night1, dawn1, day1);

            var night2 = Color.black;
            var dawn2 = new Color(1f, 0.45f, 0.18f);
            var day2 = new Color(0.35f, 0.30f, 0.20f);
            Color glow = Grad(alt, night2, dawn2, day2);

            // Underwater replaces zenith and horizon with one blue scaled from 0.25 at night to 1
            // at full day, and the weather blend below still applies on top of it.
            if (Underwater)
            { float m = 0.25f + day * 0.75f; zenith = horizon = new Color(0.04f, 0.16f, 0.28f) * m; }

            // weather: clouds gather, the sky goes flat grey, light dies, the air thickens
            float rain = Rain * (Weather == 2 ? 1f : 0.8f);
            // Rain weather caps the blend at 0.6 (0.75 × 0.8) while a storm reaches 1, and the
            // storm sky is also 40% darker.
            var stormSky = new Color(0.36f, 0.39f, 0.44f) * (0.15f + day * 0.85f) * (Weather == 2 ? 0.6f : 1f);
            zenith = Color.Lerp(zenith, stormSky * 0.9f, rain * 0.85f);
            horizon = Color.Lerp(horizon, stormSky * 1.1f, rain * 0.85f);
            glow *= 1f - rain;
            // At full storm the sun keeps a quarter of its intensity and the sun glow is gone.
            Sun.intensity *= 1f - rain * 0.75f;

            // ambient: night → day, dimmed by rain
            var ambient = Color.Lerp(new Color(0.05f, 0.07f, 0.14f), new Color(0.62f, 0.68f, 0.78f), day);
            ambient *= 1f - rain * 0.35f;

            // lightning washes out the whole world for a few frames
            Color flash = new Color(0.9f, 0.92f, 1f) * Flash * 0.9f;
            zenith += new Color(0.5f, 0.52f, 0.6f) * Flash;
            horizon += new Color(0.5f, 0.52f, 0.6f) * Flash;
            ambient += flash;
            // Twilight warms the ambient: the weight peaks at 0.35 when alt is 0.05 and falls to 0
            // at alt -0.10 and 0.20.
            ambient = Color.Lerp(ambient, new Color(0.75f, 0.55f, 0.45f), Mathf.Clamp01(1f - Mathf.Abs(alt - 0.05f) / 0.15f) * 0.35f);

            Shader.SetGlobalColor(SkyZenith, zenith);
            Shader.SetGlobalColor(SkyHorizon, horizon);
            Shader.SetGlobalColor(SunGlow, glow);
            Shader.SetGlobalVector(SunDir, dir);
            Shader.SetGlobalFloat(Night, night);
            Shader.SetGlobalColor(SkyAmbient, ambient);
            Shader.SetGlobalColor(TorchColor, new Color(1f, 0.7f, 0.4f) * TorchStrength);
            Shader.SetGlobalFloat(Wind, 1f);

            // clouds: sun-lit bellies against shadowed undersides, by time and weather
            Shader.SetGlobalColor(CloudLit, Color.Lerp(new Color(0.08f, 0.09f, 0.13f),
                Color.Lerp(new Color(1f, 0.72f, 0.55f), Color.white, warmth), day));
            Shader.SetGlobalColor(CloudShade, Color.Lerp(new Color(0.04f, 0.05f, 0.08f), new Color(0.62f, 0.66f, 0.74f), day));
            Shader.SetGlobalFloat(CloudCover, Mathf.Lerp(0.52f, 0.95f, rain));

            RenderSettings.ambientLight = ambient;
            Color fog = Color.Lerp(horizon, zenith, 0.25f); // fog continues the horizon band, no seam
            RenderSettings.fogColor = fog;
            if (Underwater) { RenderSettings.fogStartDistance = 0f; RenderSettings.fogEndDistance = 28f; }
            else
            {
                // With the default 160 m, dist is 136, so clear fog runs from about 57 m to 136 m
                // and full storm from 13.6 m to 102 m.
                float dist = Mathf.Max(40f, ViewDistanceMeters - 24f);
                RenderSettings.fogStartDistance = dist * Mathf.Lerp(0.42f, 0.10f, rain);
                RenderSettings.fogEndDistance = dist * Mathf.Lerp(1f, 0.75f, rain);
            }
            // Exposure is 0.25 when clear, -0.05 at full rain (0.25 - 0.6 × 0.5) and -0.5 at full
            // storm, each lifted by 0.8 per unit of Flash; underwater it is 0.
            if (_grade != null) _grade.postExposure.value = Underwater ? 0f : 0.25f - rain * (Weather == 2 ? 0.75f : 0.5f) + Flash * 0.8f;

            // underground: a warm cave glow (Deep ~ under solid rock)
            Shader.SetGlobalColor(CaveGlow, Deep ? new Color(0.46f, 0.20f, 0.11f) : Color.black);

            // deep underground: a dark red void replaces sky, sun and clouds, with close fog
            if (Deep)
            {
                // Overwrites values already written above for this frame, then returns before the
                // cloud and camera code, so the cloud plane stays hidden while Deep holds.
                var void_ = new Color(0.20f, 0.06f, 0.035f);
                Shader.SetGlobalColor(SkyZenith, void_ * 0.6f);
                Shader.SetGlobalColor(SkyHorizon, void_);
                Shader.SetGlobalColor(SunGlow, Color.black);
                Shader.SetGlobalFloat(Night, 0f);
                Sun.intensity = 0f;
                RenderSettings.fogColor = void_;
                RenderSettings.fogStartDistance = 8f;
                // The fog end is the normal view-distance fog end, capped at 90 m.
                RenderSettings.fogEndDistance = Mathf.Min(90f, Mathf.Max(40f, ViewDistanceMeters - 24f));
                if (_grade != null) _grade.postExposure.value = 0.35f;
                if (_cloudPlane != null) _cloudPlane.gameObject.SetActive(false);
                var camD = Camera.main;
                if (camD != null) camD.backgroundColor = void_;
                return;
            }

            // clouds follow the camera; the background matches the fog
            if (_cloudPlane != null && !_cloudPlane.gameObject.activeSelf) _cloudPlane.gameObject.SetActive(true);
            // The cloud plane was switched back on just above once Deep cleared, since the Deep
            // branch hides it.
            var cam = Camera.main;
            if (cam != null && _cloudPlane != null)
            { var p = cam.transform.position; _cloudPlane.position = new Vector3(p.x, 196f, p.z); cam.backgroundColor = fog; }
        }

        // clock toolkit
        public string Clock()
        {
            // Maps Time01 0..1 to hours with 0 at midnight, so 0.25 reads 06:00 and the starting
            // 0.30 reads 07:12; adding 24 before the modulo keeps hours non-negative for Time01
            // down to -1.
            float hours = (Time01 * 24f + 24f) % 24f;
            int h = (int)hours, m = (int)((hours - h) * 60f);
            return $"Day {Day}, {h:00}:{m:00}";
        }
    }
}

/*
 * Mirrors remote players as characters built from cubes, keyed by player id. Create sets up the
 * shared material, cube mesh, property block and name-tag canvas that the other methods use. Add
 * builds a character and poses it at once, Moved only records new targets and flags, and Update
 * eases every character toward its targets each frame through Place, which also drives limb
 * animation, voxel lighting and the name tag. Rides exports mounted players into a mob list, and
 * Remove or Clear tear characters down.
 */
using System.Collections.Generic;
using Stratum.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Stratum.Game
{
    /// <summary>
    /// Every other player is a walking, turning, swinging character drawn as a
    /// handful of shaded blocks and lit from the voxel light, so they match the
    /// terrain. Their head follows their look, their legs cycle when they move (by
    /// speed, not by a flag, so running backwards looks right), and each body part
    /// is tinted through a property block without a material per player.
    /// </summary>
    public sealed class Avatars : MonoBehaviour
    {
        /// <summary>
        /// Place skips light sampling when World is null and skips tag placement when Cam is null.
        /// </summary>
        public VoxelWorld World;
        public Sky Sky;
        public Camera Cam;

        Material _mat;
        Mesh _cube;
        RectTransform _tags;
        /// <summary>
        /// One property block is reused for every part of every character; Place sets a part's
        /// colour and light on it just before SetPropertyBlock.
        /// </summary>
        MaterialPropertyBlock _mpb;
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int LightId = Shader.PropertyToID("_Light");
        const byte StillFlag = Wire.Flags.Still;

        sealed class Avatar
        {
            public int Id;
            public string Name;
            public Transform Root, Head, ArmL, ArmR, LegL, LegR, Body;
            public Renderer[] Parts;
            public Color[] Colors;
            public Vector3 Pos, Target;
            /// <summary>
            /// Pos, Yaw and Pitch are the drawn values; Target, TargetYaw and TargetPitch hold the
            /// latest network values they ease toward.
            /// </summary>
            public float Yaw, TargetYaw, Pitch, TargetPitch;
            public byte Flags;
            /// <summary>
            /// Phase is the leg cycle angle in radians, Speed the smoothed horizontal speed, and
            /// Swing the arm slash timer that counts down from 1 to 0.
            /// </summary>
            public float Phase, Speed, Swing;
            public RectTransform Tag;
            public Image Plate;
            public bool Talking;
            /// <summary>
            /// Sky light in x and block light in y, starting fully sky-lit until a sample arrives.
            /// </summary>
            public Vector2 Light = new Vector2(1f, 0f);
        }

        readonly Dictionary<int, Avatar> _all = new Dictionary<int, Avatar>();

        public static Avatars Create(VoxelWorld world, Sky sky, Camera cam)
        {
            var root = new GameObject("Avatars");
            var a = root.AddComponent<Avatars>();
            a.World = world;
            a.Sky = sky;
            a.Cam = cam;
            a._mat = new Material(Shader.Find("Stratum/Avatar")) { name = "Avatar" };
            a._cube = Cube();
          a.  _mpb = new MaterialPropertyBlock();
            var canvas = UIKit.Root("NameTags", 5);
            canvas.transform.SetParent(root.transform, false);
            a._tags = (RectTransform)canvas.transform;
            return a;
        }

        public int Count => _all.Count;
        /// <summary>
        /// Returns a copy of the keys, so a caller can Remove while iterating it.
        /// </summary>
        public IEnumerable<int> Ids => new List<int>(_all.Keys);
        /// <summary>
        /// Enumerates the live dictionary lazily, so adding or removing players during that
        /// enumeration throws.
        /// </summary>
        public IEnumerable<string> Names { get { foreach (var a in _all.Values) yield return a.Name; } }

        public bool TryGet(int id, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!_all.TryGetValue(id, out var a)) return false;
            pos = a.Pos;
            return true;
        }

        public string NameOf(int id) => _all.TryGetValue(id, out var a) ? a.Name : null;

        public void SetTalking(int id, bool on)
        {
            // Does nothing for unknown ids, an unchanged state or a missing plate; the off colour
            // matches the plate colour set in Build.
            if (!_all.TryGetValue(id, out var a) || a.Talking == on || a.Plate == null) return;
            a.Talking = on;
            a.Plate.color = on ? new Color(0.16f, 0.62f, 0.30f, 0.85f) : new Color(0f, 0f, 0f, 0.5f);
        }

        public void Add(int id, string name, Vector3 pos, float yaw)
        {
            // Removing first lets a repeated Add for the same id replace the old character instead
            // of leaving it in the scene.
            Remove(id);
            var a = Build(id, name);
            a.Pos = a.Target = pos;
            a.Yaw = a.TargetYaw = yaw;
            _all[id] = a;
            // With dt = 0 the easing factor is 0 and the light sample is taken directly, so the
            // character is posed and lit before its first frame.
            Place(a, 0f);
        }

        public void Remove(int id)
        {
            if (!_all.TryGetValue(id, out var a)) return;
            // The tag sits under the shared tag canvas, not under Root, so it has to be destroyed
            // separately.
            Destroy(a.Root.gameObject);
            if (a.Tag != null) Destroy(a.Tag.gameObject);
            _all.Remove(id);
        }

        public void Clear()
        {
            // Iterates a copy because Remove changes the dictionary.
            foreach (var id in new List<int>(_all.Keys)) Remove(id);
        }

        void OnDestroy()
        {
            // The material and mesh are shared by every character and were created in Create, so
            // they are released here.
            Destroy(_mat);
            Destroy(_cube);
        }

        public void Moved(int id, Vector3 pos, float yaw, float pitch, byte flags)
        {
            // Updates for ids not yet added are dropped.
            if (!_all.TryGetValue(id, out var a)) return;
            // A teleport (spawn, world switch a long way off) snaps instead of gliding.
            if ((pos - a.Pos).sqrMagnitude > 12f * 12f) a.Pos = pos;
            a.Target = pos;
            a.TargetYaw = yaw;
            a.TargetPitch = pitch;
            a.Flags = flags;
            // A swing flag restarts the arm slash, and Place decays it back to 0.
            if ((flags & Wire.Flags.Swing) != 0) a.Swing = 1f;
        }

        void Update()
        {
            // Unscaled time keeps remote players moving even when Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            foreach (var a in _all.Values) Place(a, dt);
        }

        /// <summary>
        /// Every player riding a boat or a cart gets a mount drawn under them. The
        /// mount's negative id keeps it apart from the ids of real mobs.
        /// </summary>
        public void Rides(List<MobState> into)
        {
            foreach (var a in _all.Values)
            {
                bool boat = (a.Flags & Wire.Flags.RidingBoat) != 0;
                bool cart = (a.Flags & Wire.Flags.RidingCart) != 0;
                if (!boat && !cart) continue;
                // The mount id comes from the player id, e.g. player 5 gets -1005; if both riding
                // flags are set, the boat wins.
                into.Add(new MobState
                {
                    Id = -1000 - a.Id,
                    Kind = boat ? MobKind.MountBoat : MobKind.MountPillar,
                    Pos = a.Pos,
                    Yaw = a.Yaw,
                    Health = 1f,
                });
            }
        }

        void Place(Avatar a, float dt)
        {
            // The server sends positions in steps, which on its own is visibly
            // steppy for everyone else. Smooth toward it here.
            var prev = a.Pos;
            // At 60 fps, dt = 1/60 and t = 1 - e^-0.2 ≈ 0.18, so about 18% of the remaining gap
            // closes per frame, and the rate per second is the same at any frame rate.
            float t = 1f - Mathf.Exp(-dt * 12f);   // frame-rate-independent pull
            a.Pos = Vector3.Lerp(a.Pos, a.Target, t);
            a.Yaw = Mathf.LerpAngle(a.Yaw, a.TargetYaw, t);
            a.Pitch = Mathf.Lerp(a.Pitch, a.TargetPitch, t);

            // Step by the distance actually moved, horizontally, so a climb or a
            // gravity drop doesn't pump the legs, and coasting at the end stops them.
            var step = a.Pos - prev;
            step.y = 0f;
            float speed = dt > 0f ? step.magnitude / dt : 0f;
            // Speed is smoothed again at rate 8, so a single uneven frame does not flicker the
            // legs.
            a.Speed = Mathf.Lerp(a.Speed, speed, 1f - Mathf.Exp(-dt * 8f));

            bool crouch = (a.Flags & Wire.Flags.Crouch) != 0;
            bool still = (a.Flags & StillFlag) != 0;
            bool mountBoat = (a.Flags & Wire.Flags.RidingBoat) != 0;
            bool mountCart = (a.Flags & Wire.Flags.RidingCart) != 0;
            bool mounted = mountBoat || mountCart;
            // A boat lowers the root by 0.25, and the mounted branch below raises it by 0.1, for a
            // net -0.15.
            a.Root.position = a.Pos + Vector3.up * (mountBoat ? -0.25f : mountCart ? 0f : 0f);
            a.Root.rotation = Quaternion.Euler(0f, a.Yaw, 0f);
            // Legs hang from Root, not Body, so the 22-degree crouch lean tilts the torso, arms
            // and head but not the legs.
            a.Body.localRotation = Quaternion.Euler(crouch ? 22 : 0, 0, 0);
            a.Head.localRotation = Quaternion.Euler(Mathf.Clamp(a.Pitch, -60, 60), 0, 0);

            // Legs: phase advances with ground covered, and only while actually
            // striding. On a mount the legs stop and fold instead.
            float stride = still ? 0f : Mathf.Clamp01(a.Speed / 4.3f);
            // stride reaches 1 at 4.3 units per second, and below 0.05 the phase stops advancing.
            // At Speed 4.3 the phase advances 4 + 9.46 = 13.46 radians per second, and leg angles
            // peak at ±38 degrees.
            a.Phase += dt * (4f + a.Speed * 2.2f) * (stride > 0.05f ? 1 : 0);
            float swing = Mathf.Sin(a.Phase) * 38f * stride;
            if (mounted)
            {
                swing = 0f;
                a.Root.position += Vector3.up * 0.1f;
            }
            // Legs swing opposite each other; when mounted, both fold forward to -80 degrees.
            a.LegL.localRotation = Quaternion.Euler(mounted ? -80f : swing, 0, 0);
            a.LegR.localRotation = Quaternion.Euler(mounted ? -80f : -swing, 0, 0);

            // Swing falls from 1 to 0 in about 0.29 s, and sin(Swing·π) raises the right arm's
            // slash to 75 degrees at Swing 0.5 and back, on top of the walking counter-swing.
            a.Swing = Mathf.Max(0f, a.Swing - dt * 3.5f);
            float slash = Mathf.Sin(a.Swing * Mathf.PI) * 75f;
            a.ArmL.localRotation = Quaternion.Euler(-swing * 0.8f, 0, 0);
            a.ArmR.localRotation = Quaternion.Euler(swing * 0.8f - slash, 0, 0);

            // Lit like terrain, sampled where the feet and torso actually are. Where
            // nothing is loaded the avatar keeps its last good light rather than
            // snapping to black and popping back.
            var target = a.Light;
            if (World != null)
            {
                bool any = false;
                float sky = 0f, block = 0f;
                // Samples at 0.5 and 1.5 above the feet and keeps the highest sky and block values
                // among the loaded samples.
                for (int i = 0; i < 2; i++)
                {
                    var at = a.Pos + Vector3.up * (i == 0 ? 0.5f : 1.5f);
                    if (World.LightAt(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y),
                                      Mathf.FloorToInt(at.z), out float s, out float b))
                    { any = true; sky = Mathf.Max(sky, s); block = Mathf.Max(block, b); }
                }
                if (any) target = new Vector2(sky, block);
            }
            // dt = 0 (a fresh Add) takes the target at once; otherwise light eases at rate 6, so
            // stepping under a roof fades rather than jumps.
            a.Light = dt <= 0f ? target : Vector2.Lerp(a.Light, target, 1f - Mathf.Exp(-dt * 6f));

            // Build fills Parts and Colors index for index, and every part shares one material, so
            // colour and light differ per part only through the property block.
            for (int i = 0; i < a.Parts.Length; i++)
            {
                _mpb.SetColor(BaseColor, a.Colors[i]);
                _mpb.SetVector(LightId, new Vector4(a.Light.x, a.Light.y, 0f, 0f));
                a.Parts[i].SetPropertyBlock(_mpb);
            }

            if (a.Tag != null && Cam != null)
            {
                var head = a.Pos + Vector3.up * 2.15f;
                var sp = Cam.WorldToScreenPoint(head);
                float dist = Vector3.Distance(Cam.transform.position, head);
                // A tag shows only when the point is in front of the camera, within 64 units, and
                // the player is not crouching.
                bool show = sp.z > 0.2f && dist < 64f && !crouch;
                a.Tag.gameObject.SetActive(show);
                if (show)
                {
                    // Tag anchors sit at the canvas's bottom-left, so screen pixels divided by the
                    // canvas scale factor give the anchored position directly.
                    var canvas = _tags.GetComponent<Canvas>();
                    float s = canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
                    a.Tag.anchoredPosition = new Vector2(sp.x / s, sp.y / s);
                    // Tags shrink with distance so a crowded area never buries you.
                    float k = Mathf.Clamp(14f / Mathf.Max(dist, 1f), 0.55f, 1.15f);
                    a.Tag.localScale = Vector3.one * k;
                }
            }
        }

        // ------------------------------------------------------------------
        Avatar Build(int id, string name)
        {
            // Builds the hierarchy under this component's transform and the tag under the tag
            // canvas; Add registers the result and sets its position.
            var a = new Avatar { Id = id, Name = name };

            // Body colours derive from the name, so the same friend looks the same on
            // every client and across sessions — no need to sync appearance.
            uint h = 2166136261;
            // FNV-1a over the name's UTF-16 chars; hue takes h mod 360, and the skin picks one of
            // four tones from h >> 9.
            foreach (char ch in name) h = (h ^ ch) * 16777619;
            float hue = (h % 360) / 360f;
            var shirt = Color.HSVToRGB(hue, 0.55f, 0.62f);
            var hair = Color.HSVToRGB(hue, 0.62f, 0.42f);
            // The accent hue is shifted a tenth of the wheel and wrapped back into [0, 1).
            var accent = Color.HSVToRGB((hue + 0.10f) % 1f, 0.35f, 0.85f);
            var skins = new[]
            {
                new Color(0.93f, 0.76f, 0.62f), new Color(0.80f, 0.60f, 0.45f),
                new Color(0.62f, 0.44f, 0.30f), new Color(0.42f, 0.29f, 0.20f),
            };
            var skin = skins[(h >> 9) % skins.Length];
            var dark = new Color(0.20f, 0.19f, 0.23f);
            var boot = new Color(0.30f, 0.20f, 0.13f);
            var eye = new Color(0.08f, 0.07f, 0.07f);

            // Box appends to both lists together, so each renderer's colour sits at the same
            // index.
            var parts = new List<Renderer>();
            var cols = new List<Color>();

            a.Root = new GameObject("Player " + name).transform;
            a.Root.SetParent(transform, false);

            // The body pivot sits at hip height 0.75, level with the leg pivots, so the crouch
            // rotation turns about the hips.
            a.Body = Pivot(a.Root, "Body", new Vector3(0, 0.75f, 0));
            //                  at position          size              colour
            Box(a.Body, new Vector3(0, 0.36f, 0), new Vector3(0.50f, 0.72f, 0.28f), shirt, parts, cols);
            Box(a.Body, new Vector3(0, 0.06f, 0), new Vector3(0.52f, 0.08f, 0.30f), boot, parts, cols); // belt
            Box(a.Body, new Vector3(0, 0.66f, -0.145f), new Vector3(0.20f, 0.10f, 0.02f), accent, parts, cols); // collar

            // The head is a child of Body, so it leans with a crouch on top of its own pitch.
            a.Head = Pivot(a.Body, "Head", new Vector3(0, 0.74f, 0));
            Box(a.Head, new Vector3(0, 0.24f, 0), new Vector3(0.44f, 0.44f, 0.44f), skin, parts, cols);
            Box(a.Head, new Vector3(0, 0.30f, 0.03f), new Vector3(0.50f, 0.38f, 0.44f), hair, parts, cols); // hair
            Box(a.Head, new Vector3(0, 0.50f, 0), new Vector3(0.50f, 0.08f, 0.50f), hair, parts, cols);
            Box(a.Head, new Vector3(-0.10f, 0.25f, -0.225f), new Vector3(0.07f, 0.07f, 0.01f), eye, parts, cols);
            Box(a.Head, new Vector3(0.10f, 0.25f, -0.225f), new Vector3(0.07f, 0.07f, 0.01f), eye, parts, cols);

            // Arm pivots sit at the shoulders, so rotating them swings the boxes hanging below.
            a.ArmL = Pivot(a.Body, "ArmL", new Vector3(-0.36f, 0.66f, 0));
            Box(a.ArmL, new Vector3(0, -0.30f, 0), new Vector3(0.20f, 0.66f, 0.22f), shirt * 0.9f, parts, cols);
            Box(a.ArmL, new Vector3(0, -0.60f, 0), new Vector3(0.18f, 0.14f, 0.20f), skin, parts, cols);
            a.ArmR = Pivot(a.Body, "ArmR", new Vector3(0.36f, 0.66f, 0));
            Box(a.ArmR, new Vector3(0, -0.30f, 0), new Vector3(0.20f, 0.66f, 0.22f), shirt * 0.9f, parts, cols);
            Box(a.ArmR, new Vector3(0, -0.60f, 0), new Vector3(0.18f, 0.14f, 0.20f), skin, parts, cols);

            a.LegL = Pivot(a.Root, "LegL", new Vector3(-0.13f, 0.75f, 0));
            Box(a.LegL, new Vector3(0, -0.32f, 0), new Vector3(0.23f, 0.64f, 0.25f), dark, parts, cols);
            Box(a.LegL, new Vector3(0, -0.68f, -0.02f), new Vector3(0.25f, 0.14f, 0.30f), boot, parts, cols);
            a.LegR = Pivot(a.Root, "LegR", new Vector3(0.13f, 0.75f, 0));
            Box(a.LegR, new Vector3(0, -0.32f, 0), new Vector3(0.23f, 0.64f, 0.25f), dark, parts, cols);
            Box(a.LegR, new Vector3(0, -0.68f, -0.02f), new Vector3(0.25f, 0.14f, 0.30f), boot, parts, cols);

            a.Parts = parts.ToArray();
            a.Colors = cols.ToArray();

            a.Tag = UIKit.Rect(_tags, "Tag " + name);
            // Bottom-left anchors let Place write screen coordinates straight into
            // anchoredPosition, and the bottom-centre pivot puts the tag's lower edge on the point
            // above the head.
            a.Tag.anchorMin = a.Tag.anchorMax = Vector2.zero;
            a.Tag.pivot = new Vector2(0.5f, 0f);
            var label = UIKit.Label(a.Tag, name, 26, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            // Adds 13 units of padding on each side of the label text; the height is fixed at 38.
            float w = label.preferredWidth + 26;
            a.Tag.sizeDelta = new Vector2(w, 38);
            var plate = UIKit.Panel(a.Tag, "Plate", new Color(0f, 0f, 0f, 0.5f), UIKit.RoundSmall);
            UIKit.Fill(plate.rectTransform);
            // As first sibling, the plate draws behind the label; neither takes raycasts, so tags
            // do not catch pointer events.
            plate.transform.SetAsFirstSibling();
            UIKit.Fill(label.rectTransform);
            plate.raycastTarget = false;
            label.raycastTarget = false;
            a.Plate = plate;
            return a;
        }

        static Transform Pivot(Transform parent, string name, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        void Box(Transform parent, Vector3 at, Vector3 size, Color c, List<Renderer> parts, List<Color> cols)
        {
            var go = new GameObject("Box");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            // Every box shares the one mesh and material, so per-part colour comes only from the
            // property block set in Place.
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            parts.Add(mr);
            cols.Add(c);
        }

        /// <summary>
        /// A unit cube with per-face shade (the vertex colour's RGB) so even an
        /// untextured block reads as 3D: top bright, underside dark, sides stepped.
        /// </summary>
        internal static Mesh Cube()
        {
            var v = new List<Vector3>();
            var col = new List<Color>();
            var tri = new List<int>();
            // Each face is a quad centred at n/2 and spanned by u and w, with its own four
            // vertices, so the recalculated normals stay flat per face.
            void Face(Vector3 n, Vector3 u, Vector3 w, float shade)
            {
                int b = v.Count;
                var c = n * 0.5f;
                v.Add(c - u * 0.5f - w * 0.5f);
                v.Add(c + u * 0.5f - w * 0.5f);
                v.Add(c + u * 0.5f + w * 0.5f);
                v.Add(c - u * 0.5f + w * 0.5f);
                for (int i = 0; i < 4; i++) col.Add(new Color(shade, shade, shade, 1f));
                tri.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            // Six faces give 24 vertices and 36 indices; shade is 1 on top, 0.55 underneath, 0.82
            // on the x sides and 0.72 on the z sides.
            Face(Vector3.up, Vector3.right, Vector3.forward, 1.0f);
            Face(Vector3.down, Vector3.forward, Vector3.right, 0.55f);
            Face(Vector3.right, Vector3.forward, Vector3.up, 0.82f);
            Face(Vector3.left, Vector3.up, Vector3.forward, 0.82f);
            Face(Vector3.forward, Vector3.up, Vector3.right, 0.72f);
            Face(Vector3.back, Vector3.right, Vector3.up, 0.72f);
            var m = new Mesh { name = "AvatarCube" };
            m.SetVertices(v);
            m.SetColors(col);
            m.SetTriangles(tri, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}

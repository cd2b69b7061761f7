/*
 * Builds and runs the in-game overlay as a single MonoBehaviour. Create wires in the player,
 * interaction, sky and world and then calls Build, which lays out the screen tints, hotbar, stat
 * bars and labels, then the backpack window and the chat. Each Update shows or hides the root's
 * children, refreshes the bars and labels from the player, drives the compass, clock and map
 * readouts, and ends with the backpack (while it is open) and the chat. The backpack shares one
 * mouse-held stack, _cursor, among the pack, armour, chest and bench slots, and a plain click on
 * any of them goes through CursorClick on a ref to that slot. The right-hand panel depends on the
 * _station string, which OpenInventory must set before it lays out slots and rebuilds recipes;
 * chest and bench contents live in _box and _work until the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

namespace Stratum.Game
{
    using Stratum.Core;
    using static UIKit;

    /// <summary>
    /// The in-game overlay: bars, hotbar, chat, held tools, the backpack and the work stations.
    /// </summary>
    public sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// Read every frame for inventory, health, air, food and experience. Build also subscribes
        /// to its Hurt event, so it must be set before Build runs, as Create does.
        /// </summary>
        public Player P;
        /// <summary>
        /// Supplies the eat, draw and attack progress and the targeted mob and block. Build hands
        /// it Toast as its message sink.
        /// </summary>
        public Interaction Act;
        public Sky Sky;
        public VoxelWorld World;
        /// <summary>
        /// _root is the canvas's own rect. Update walks its direct children each frame to show or
        /// hide them, so every top-level piece built on it takes part in that pass.
        /// </summary>
        Canvas _canvas; RectTransform _root;
        RectTransform _select;
        /// <summary>
        /// Each fill is a child image stretched across its back. A bar shows its value by setting
        /// the fill's anchorMax.x to a fraction between 0.001 and 1.
        /// </summary>
        Image _health, _healthBack, _air, _airBack, _water, _hurt, _food, _foodBack,
              _armour, _armourBack, _use, _useBack, _mobBar, _mobBack, _bossBar, _bossBack, _sleep;
        Text _mobName, _bossName, _sleepText;
        /// <summary>
        /// When set, supplies the mob list for the boss bar and the debug count, and receives chest
        /// slot changes.
        /// </summary>
        public Link Link;
        /// <summary>
        /// How much of the sleep veil shows, from 0 to 1. Update moves it toward the state set by
        /// Sleeping.
        /// </summary>
        float _sleepFade;
        bool _sleeping;
        string _sleepLine = "";

        Text _name, _debug, _fps, _toast;
        /// <summary>
        /// Seconds left on the held-item name and on the current toast, plus the hurt flash
        /// strength from 0 to 1. Each counts down in Update by unscaled time.
        /// </summary>
        float _nameTimer, _toastTimer, _hurtFlash;
        /// <summary>
        /// Together with _lastSel, remembers what the name label last announced, so the name
        /// reappears only when the selection or the held item changes.
        /// </summary>
        string _lastHeld;
        readonly Queue<string> _toasts = new Queue<string>();
        readonly SlotView[] _hot = new SlotView[9];
        /// <summary>
        /// Starts at -1, an index no hotbar slot uses, so the first Update treats the selection as
        /// changed and shows the name.
        /// </summary>
        int _lastSel = -1;
        /// <summary>
        /// Set from outside to hide the HUD. The backpack, the sign editor and the four full-screen
        /// tints are left out of that hiding pass.
        /// </summary>
        public bool Hidden;

        /// <summary>Debug overlay.</summary>
        public bool ShowDebug;

        /// <summary>Extra lines for the debug overlay.</summary>
        public System.Func<string> OnlineInfo;

        /// <summary>Where the compass points.</summary>
        public System.Func<Vector3> SpawnPoint;

        // Held tools that carry their own readout. The compass swings to the spawn point.
        RectTransform _compass, _needle, _clockDial;
        /// <summary>
        /// The clock's outer ring. The dial inside it turns with the time of day while a fixed mark
        /// at the top reads it.
        /// </summary>
        Image _clockFace;

        // Map. A square of ground, sampled around the player and painted into one texture, which
        // goes into a RawImage scaled to fill the parchment. The texture is redrawn six rows a
        // frame rather than 16384 pixels at once.
        const int MapSize = 128, MapScale = 2;
        /// <summary>
        /// Base colour for water on the map; MapColour darkens it with depth. With MapSize 128 and
        /// MapScale 2, the map spans 256 by 256 blocks, one pixel per two blocks each way.
        /// </summary>
        static readonly Color32 Sea = new Color32(64, 104, 190, 255);
        RectTransform _map, _mapMarks;
        RawImage _mapImage;
        Texture2D _mapTex;
        Color32[] _mapPx;
        /// <summary>
        /// The world position the map is centred on, snapped to a multiple of 64 in DrawMap.
        /// _mapRow is the next texture row to repaint, and _mapFresh is cleared whenever the map is
        /// shown or hidden so that drawing restarts from row 0.
        /// </summary>
        Vector2Int _mapCentre;
        int _mapRow;
        bool _mapFresh;
        RectTransform _mapYou;

        /// <summary>
        /// Builds all three held-tool readouts at once and leaves them hidden. UpdateHeld calls it
        /// the first time it runs, while _compass is still null. The compass and the clock share
        /// one spot left of the hotbar, since only one item is held at a time; the map hangs from
        /// the top-right corner.
        /// </summary>
        void BuildHeld()
        {
            _compass = Panel(_root, "Compass", new Color(0.78f, 0.8f, 0.84f), UIKit.Circle).rectTransform;
            Place(_compass, 0.5f, 0, -520, 70, 110, 110);
            // The needle turns; the N stays where it is.
            var face = Panel(_compass, "Face", new Color(0.96f, 0.94f, 0.88f), UIKit.Circle);
            Fill(face.rectTransform, 8);
            Fill(Label(face.transform, "N", 18, new Color(0.6f, 0.15f, 0.1f), TextAnchor.UpperCenter, FontStyle.Bold).rectTransform, 2);
            _needle = Rect(face.transform, "Needle"); Fill(_needle, 0);
            Place(Panel(_needle, "Red", new Color(0.85f, 0.2f, 0.15f), UIKit.White).rectTransform, 0.5f, 0.5f, 0, 18, 8, 38);
            Place(Panel(_needle, "Grey", new Color(0.3f, 0.32f, 0.36f), UIKit.White).rectTransform, 0.5f, 0.5f, 0, -18, 8, 38);
            _compass.gameObject.SetActive(false);

            _clockFace = Panel(_root, "Clock", new Color(0.86f, 0.68f, 0.2f), UIKit.Circle);
            Place(_clockFace.rectTransform, 0.5f, 0, -520, 70, 110, 110);
            var clockWin = Panel(_clockFace.transform, "Window", Color.white, UIKit.Circle);
            // The mask clips the turning dial to the round window. Setting showMaskGraphic to
            // false keeps the white window itself from drawing.
            Fill(clockWin.rectTransform, 8); clockWin.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            _clockDial = Rect(clockWin.transform, "Dial"); Place(_clockDial, 0.5f, 0.5f, 0, 0, 94, 94);
            // The dial is a 94-pixel square: the top half is day blue with the sun, the bottom
            // half is night with the moon. Rotating it brings one or the other under the mark.
            Place(Panel(_clockDial, "Day", new Color(0.42f, 0.7f, 1f), UIKit.White).rectTransform, 0.5f, 1, 0, -23.5f, 94, 47);
            Place(Panel(_clockDial, "Night", new Color(0.07f, 0.1f, 0.2f), UIKit.White).rectTransform, 0.5f, 0, 0, 23.5f, 94, 47);
            Place(Panel(_clockDial, "Sun", new Color(1f, 0.85f, 0.3f), UIKit.Circle).rectTransform, 0.5f, 1, 0, -20, 22, 22);
            Place(Panel(_clockDial, "Moon", new Color(0.9f, 0.92f, 0.98f), UIKit.Circle).rectTransform, 0.5f, 0, 0, 20, 16, 16);
            // The mark is a child of the face, not of the dial, so it stays at the top while the
            // dial turns beneath it.
            Place(Panel(_clockFace.transform, "Mark", new Color(0.25f, 0.18f, 0.05f), UIKit.White).rectTransform, 0.5f, 1, 0, -10, 4, 18);
            _clockFace.gameObject.SetActive(false);

            _map = Panel(_root, "Map", new Color(0.82f, 0.74f, 0.56f), UIKit.RoundSmall).rectTransform;
            Place(_map, 1, 1, -24, -60, 420, 420);
            // After Place, switching the pivot to the top-right and setting the position again
            // measures the 24, -60 offset from the map's own top-right corner. The square then
            // hangs down and to the left of the screen corner.
            _map.pivot = new Vector2(1, 1);
            _map.anchoredPosition = new Vector2(-24, -60);
            // Point filtering keeps each sampled pixel a hard-edged square when the 128-pixel
            // texture is stretched over the parchment. Clamping stops the edges from sampling the
            // opposite side.
            _mapTex = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            _mapPx = new Color32[MapSize * MapSize];
            // Starts as blank parchment, the same colour MapColour gives a column with no top
            // block, until rows are painted in.
            for (int i = 0; i < _mapPx.Length; i++) _mapPx[i] = new Color32(214, 200, 160, 255);
            _mapTex.SetPixels32(_mapPx); _mapTex.Apply();
            var land = new GameObject("Land", typeof(RectTransform), typeof(RawImage));
            land.transform.SetParent(_map, false);
            _mapImage = land.GetComponent<RawImage>();
            _mapImage.texture = _mapTex; _mapImage.raycastTarget = false;
            Fill((RectTransform)land.transform, 14);                  // inset: it's a parchment, not a mirror
            // The marks layer fills the painted land exactly. Marker positions that DrawMap
            // computes from the land's world span therefore line up with its pixels, measured from
            // its centre.
            _mapMarks = Rect(land.transform, "Marks"); Fill(_mapMarks, 0);
            // A red tip pointing at the way you're looking, which is more use than a dot.
            _mapYou = Panel(_mapMarks, "You", Color.white, UIKit.White).rectTransform; _mapYou.sizeDelta = new Vector2(12, 18);
            // The tip sits at the top edge of the marker, so rotating the marker swings the red
            // end toward the way the player faces.
            Place(Panel(_mapYou, "Tip", new Color(0.9f, 0.2f, 0.15f), UIKit.White).rectTransform, 0.5f, 1, 0, -3, 12, 6);
            _map.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs every frame from Update with the held item's base id. At most one readout is shown,
        /// each is toggled only when its state differs, and only the visible one is updated.
        /// </summary>
        void UpdateHeld(float dt, string held, bool show)
        {
            if (_compass == null) BuildHeld();
            // held comes from Enchants.BaseOf, so an enchanted compass, clock or map still matches
            // its plain id. show is false while the HUD is hidden or the backpack is open.
            bool compass = show && held == "compass", clock = show && held == "clock", map = show && held == "map";
            if (_compass.gameObject.activeSelf != compass) _compass.gameObject.SetActive(compass);
            if (_clockFace.gameObject.activeSelf != clock) _clockFace.gameObject.SetActive(clock);
            // Clearing _mapFresh when the map appears or disappears makes DrawMap start over from
            // row 0 the next time it draws.
            if (_map.gameObject.activeSelf != map) { _map.gameObject.SetActive(map); _mapFresh = false; }

            // Yaw is the camera's heading in degrees. With no main camera, the needle and the map
            // marker act as if the player faces 0.
            float yaw = Camera.main != null ? Camera.main.transform.eulerAngles.y : 0;
            if (compass)
            {
                // Direction to spawn, measured against the direction you're looking, so it always
                // points at something no matter which way north is. X is east here (N up, E right).
                Vector3 to = (SpawnPoint?.Invoke() ?? Vector3.zero) - P.Feet;
                // Atan2(x, z) gives the spawn's bearing from +Z, clockwise toward +X; subtracting
                // the yaw makes it relative to the view. Example: spawn due east while looking
                // along +Z gives 90, and the needle turns by -90, a quarter turn clockwise to the
                // right. Without a SpawnPoint, the needle points at the world origin.
                float deg = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg - yaw;
                deg += Mathf.Sin(Time.time * 2.3f) * 2f;          // it never quite settles
                // Slerping by 1 - exp(-8 dt) eases toward the target at the same rate whatever the
                // frame rate, about an eighth of the way per frame at 60 fps.
                _needle.localRotation = Quaternion.Slerp(_needle.localRotation, Quaternion.Euler(0, 0, -deg), 1 - Mathf.Exp(-dt * 8));
            }
            // At Time01 0.5 the dial sits as built, with the sun under the mark. At 0 or 1 it has
            // turned half round and shows the moon.
            if (clock) _clockDial.localRotation = Quaternion.Euler(0, 0, (Sky.Time01 - 0.5f) * 360f);
            // Passes the yaw on so that the player's marker turns with the view.
            if (map) DrawMap(yaw);
        }

        // One block's colour. Grass and leaves get colours of their own, chosen for what a
        // parchment does at a glance; everything else its top face's average.
        Color32 MapColour(int wx, int wz, out int h)
        {
            // h is -1 where the world has no top block. DrawMap reads that as "don't shade", and
            // the pixel stays parchment.
            if (!World.Top(wx, wz, out h, out byte id)) { h = -1; return new Color32(214, 200, 160, 255); }
            var def = Blocks.Get(id);
            if (def.Fluid == FluidKind.Water)
            {
                // Counts water blocks below the surface, up to 12, to darken deeper water.
                int depth = 0;
                while (depth < 12 && Blocks.IsWater(World.Get(wx, h - depth - 1, wz))) depth++;
                float k = 1 - depth / 16f;                 // shallows pale, deeps dark
                // k runs from 1 at depth 0 down to 0.25 at depth 12, and the added 20, 30 and 40
                // keep the deepest water from going black. Example: depth 12 gives (36, 56, 87); a
                // single layer of water over dry ground gives (84, 134, 230).
                return new Color32((byte)(Sea.r * k + 20), (byte)(Sea.g * k + 30), (byte)(Sea.b * k + 40), 255);
            }
            if (id == Blocks.Grass) return new Color(0.42f, 0.6f, 0.26f);
            if (def.Sway && def.Shape == Shape.Cube) return new Color(0.25f, 0.45f, 0.18f);
            // Any other block takes the average colour of its top face's texture, indexed by the
            // def's Top.
            return BlockTextures.Average[(int)def.Top];
        }

        /// <summary>
        /// Repaints six texture rows per call around a centre that moves in 64-block steps. It then
        /// places the player's marker and one dot for each other player given by Others.
        /// </summary>
        void DrawMap(float yaw)
        {
            int px0 = Mathf.FloorToInt(P.Feet.x), pz0 = Mathf.FloorToInt(P.Feet.z);
            // Snapping to 64 keeps the texture still while the player walks about. Feet at x = 95
            // give 95 / 64 = 1.48, so the centre is 64; at x = 100 the ratio 1.56 rounds to 2, the
            // centre becomes 128, and the map starts over around it.
            var centre = new Vector2Int(Mathf.RoundToInt(px0 / 64f) * 64, Mathf.RoundToInt(pz0 / 64f) * 64);
            if (centre != _mapCentre || !_mapFresh) { _mapCentre = centre; _mapRow = 0; _mapFresh = true; }
            // x0, z0 is the map's south-west world corner. Subtracting MapSize gives half the
            // 256-block span, because each pixel covers MapScale = 2 blocks.
            int x0 = _mapCentre.x - MapSize, z0 = _mapCentre.y - MapSize;
            for (int rows = 0; rows < 6; rows++)           // six rows a frame is ample
            {
                // The row counter wraps. After 128 rows, about 22 frames at six a frame, the whole
                // map has been redrawn, and the sweep carries on from the bottom to keep the
                // picture current.
                int row = _mapRow; _mapRow = (_mapRow + 1) % MapSize;
                // Texture row 0 is the bottom of a Unity texture, so increasing z runs up the map,
                // and pixel column i stands for world x0 + 2i.
                int wz = z0 + row * MapScale;
                for (int i = 0; i < MapSize; i++)
                {
                    int wx = x0 + i * MapScale;
                    Color32 c = MapColour(wx, wz, out int h);
                    if (h >= 0)
                    {
                        // Compares the height with the column one pixel to the south. Ground
                        // higher than that neighbour is brightened by 12% and lower ground is
                        // darkened by 18%, which shades slopes.
                        World.Top(wx, wz - MapScale, out int south, out _);
                        float shade = h > south ? 1.12f : h < south ? 0.82f : 1;
                        // Min clamps the brightened channels: 240 × 1.12 = 268.8 becomes 255.
                        c = new Color32((byte)Mathf.Min(255, c.r * shade), (byte)Mathf.Min(255, c.g * shade), (byte)Mathf.Min(255, c.b * shade), 255);
                    }
                    _mapPx[i + row * MapSize] = c;
                }
            }
            // The whole pixel array is uploaded on each call, even though only six rows changed.
            _mapTex.SetPixels32(_mapPx); _mapTex.Apply();
            // Your marker, turned to face where you're looking, and everyone else.
            Vector2 area = _mapMarks.rect.size;
            // Turns a world position into an offset from the centre of the marks layer. x0 maps to
            // -area.x / 2 and x0 + 256 maps to +area.x / 2, so a point 128 blocks east of x0 lands
            // in the middle.
            Vector2 ToMap(Vector3 w) => new Vector2((w.x - x0) / (MapSize * MapScale) * area.x - area.x / 2,
                                                    (w.z - z0) / (MapSize * MapScale) * area.y - area.y / 2);
            _mapYou.anchoredPosition = ToMap(P.Feet);
            // Rotating by -yaw follows the compass needle's convention, turning clockwise as the
            // view turns toward +X.
            _mapYou.localRotation = Quaternion.Euler(0, 0, -yaw);

            // _mapNames is a pool of labels, each the child of its cyan dot. The pool grows when
            // there are more other players than ever before, and the surplus is hidden below.
            int n = 0;
            if (Others != null) foreach (var (otherName, pos) in Others())
            {
                if (n >= _mapNames.Count)
                {
                    var dot = Panel(_mapMarks, "Friend", new Color(0.2f, 0.85f, 1), UIKit.Circle);
                    dot.rectTransform.sizeDelta = new Vector2(12, 12);
                    var lab = Shadowed(Label(dot.transform, "", 16, Color.white, TextAnchor.LowerCenter, FontStyle.Bold), 1.5f);
                    Place(lab.rectTransform, 0.5f, 1, 0, 14, 200, 22);
                    _mapNames.Add(lab);
                }
                var t = _mapNames[n++];
                var at = ToMap(pos);
                // A player off the map is clamped to the nearest edge and gets an arrow after
                // their name. A player inside keeps the plain name.
                bool inside = Mathf.Abs(at.x) < area.x / 2 && Mathf.Abs(at.y) < area.y / 2;
                var m = (RectTransform)t.transform.parent; m.gameObject.SetActive(true);
                m.anchoredPosition = new Vector2(Mathf.Clamp(at.x, -area.x / 2, area.x / 2), Mathf.Clamp(at.y, -area.y / 2, area.y / 2));
                t.text = inside ? otherName : otherName + " →";   // off the edge: still there, straight ahead
            }
            // Hides pooled dots left over from frames that had more players.
            for (; n < _mapNames.Count; n++) _mapNames[n].transform.parent.gameObject.SetActive(false);
        }

        Image _xpBack, _xp;
        Text _xpLevel;

        /// <summary>Builds the HUD for a player.</summary>
        public static Hud Create(Player p, Interaction act, Sky sky, VoxelWorld world)
        {
            // The new GameObject carries only the Hud; Build creates the canvas under it.
            var h = new GameObject("Hud").AddComponent<Hud>();
            // The references are assigned before Build, because Build reads P and Act to hook up
            // the hurt flash and the toasts.
            h.P = p; h.Act = act; h.Sky = sky; h.World = world;
            h.Build();
            return h;
        }

        private void Build()
        {
            _canvas = UIKit.Root("HudCanvas", 10);
            // Parenting the canvas under the Hud's object means destroying the Hud takes the whole
            // overlay with it.
            _canvas.transform.SetParent(transform, false);
            _root = (RectTransform)_canvas.transform;
            // The full-screen tints are created first, so later siblings draw over them.
            // raycastTarget false on each lets clicks pass through.
            _water = Panel(_root, "Underwater", new Color(0.05f, 0.25f, 0.45f, 0.35f), UIKit.White);
            Fill(_water.rectTransform, 0); _water.raycastTarget = false;
            // The portal tint starts fully transparent; PortalGlow sets its colour and alpha.
            _portal = Panel(_root, "Portal", new Color(1f, 0.38f, 0.12f, 0f), UIKit.White);
            Fill(_portal.rectTransform, 0); _portal.raycastTarget = false;
            _hurt = Panel(_root, "Hurt", new Color(0.7f, 0.05f, 0.02f, 0f), UIKit.White);
            Fill(_hurt.rectTransform, 0); _hurt.raycastTarget = false;

            // Crosshair: a plus, white with a dark outline so it reads on snow and sky alike.
            var cross = Place(UIKit.Rect(_root, "Crosshair"), 0.5f, 0.5f, 0, 0, 26, 26);
            var hx = Panel(cross, "h", new Color(1, 1, 1, 0.85f), UIKit.White);
            Place(hx.rectTransform, 0.5f, 0.5f, 0, 0, 22, 2.5f); hx.raycastTarget = false;
            var vx = Panel(cross, "v", new Color(1, 1, 1, 0.85f), UIKit.White);
            Place(vx.rectTransform, 0.5f, 0.5f, 0, 0, 2.5f, 22); vx.raycastTarget = false;
            hx.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.5f);
            vx.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.5f);

            // Hotbar: nine cells on a dark plinth, the selected one outlined in the accent colour.
            var bar = Panel(_root, "Hotbar", new Color(0.05f, 0.06f, 0.08f, 0.6f), null);
            // The plinth is 9 × 90 + 14 = 824 pixels wide and holds nine 84-pixel cells on a
            // 90-pixel step, starting 7 pixels in.
            Place(bar.rectTransform, 0.5f, 0, 0, 18, 9 * 90 + 14, 98);
            for (int i = 0; i < 9; i++)
            {
                var cell = SlotView.Make(bar.transform, 84);
                cell.Back.raycastTarget = false;
                Place(cell.GetComponent<RectTransform>(), 0, 0.5f, 7 + i * 90, 0, 84, 84);
                _hot[i] = cell;
                // number is i + 1, so the labels read 1 to 9.
                int number = i + 1;
                Fill(Label(cell.transform, number.ToString(), 16, new Color(1, 1, 1, 0.45f), TextAnchor.UpperLeft, FontStyle.Normal).rectTransform, 6);
            }
            var sel = Panel(bar.transform, "Selected", new Color(0, 0, 0, 0), UIKit.RoundSmall);
            // The selection frame is 92 pixels, 8 more than a cell, and starts 4 pixels before the
            // first cell. Update moves it to 3 + Selected × 90.
            Place(sel.rectTransform, 0, 0.5f, 3, 0, 92, 92);
            // Two outlines offset in opposite directions give the transparent frame a 3-pixel
            // accent border on all four sides.
            var a1 = sel.gameObject.AddComponent<Outline>(); a1.effectColor = UIKit.Accent; a1.effectDistance = new Vector2(3, -3);
            var a2 = sel.gameObject.AddComponent<Outline>(); a2.effectColor = UIKit.Accent; a2.effectDistance = new Vector2(-3, 3);
            sel.raycastTarget = false;
            _select = sel.rectTransform;

            // Bars above the hotbar: health and breath.
            float w = 402f;
            _healthBack = Panel(_root, "HealthBack", new Color(0.05f, 0.05f, 0.06f, 0.7f), UIKit.RoundSmall);
            Place(_healthBack.rectTransform, 0.5f, 0, -w / 2 - 5, 142, w, 18);
            _health = Panel(_healthBack.transform, "Health", new Color(0.86f, 0.22f, 0.2f), UIKit.RoundSmall);
            _health.rectTransform.anchorMin = Vector2.zero; _health.rectTransform.anchorMax = new Vector2(1, 1);
            _health.rectTransform.offsetMin = new Vector2(3, 3); _health.rectTransform.offsetMax = new Vector2(-3, -3);

            _airBack = Panel(_root, "AirBack", new Color(0.05f, 0.05f, 0.06f, 0.7f), UIKit.RoundSmall);
            Place(_airBack.rectTransform, 0.5f, 0, w / 2 + 5, 142, w, 18);
            _air = Panel(_airBack.transform, "Air", new Color(0.45f, 0.75f, 1f), UIKit.RoundSmall);
            _air.rectTransform.anchorMin = Vector2.zero; _air.rectTransform.anchorMax = new Vector2(1, 1);
            _air.rectTransform.offsetMin = new Vector2(3, 3); _air.rectTransform.offsetMax = new Vector2(-3, -3);
            // The air bar is raised to 168 so it stacks above the food bar, which takes the 142
            // spot on the right. Armour likewise sits above health on the left.
            _airBack.rectTransform.anchoredPosition = new Vector2(w / 2 + 5, 168);

            _foodBack = Bar("Food", new Color(0.86f, 0.58f, 0.22f), w / 2 + 5, 142, w, out _food);
            _armourBack = Bar("Armour", new Color(0.78f, 0.8f, 0.86f), -w / 2 - 5, 168, w, out _armour);
            _xpBack = Bar("Xp", new Color(0.45f, 0.9f, 0.25f), 0, 122, w * 2 + 10, out _xp);
            // Bar builds 18-pixel bars; the experience bar is then thinned to 12.
            _xpBack.rectTransform.sizeDelta = new Vector2(w * 2 + 10, 12);
            _xpLevel = Shadowed(Label(_xpBack.transform, "", 22, new Color(0.6f, 1f, 0.35f), TextAnchor.MiddleCenter, FontStyle.Bold), 2);
            Place(_xpLevel.rectTransform, 0.5f, 0.5f, 0, 2, 120, 30);
            _useBack = Bar("Use", new Color(1f, 1f, 1f, 0.9f), 0, 0, 120, out _use);
            // Re-anchoring at the screen centre puts the 120-wide progress bar just below the
            // crosshair instead of near the hotbar.
            _useBack.rectTransform.anchorMin = _useBack.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _useBack.rectTransform.anchoredPosition = new Vector2(0, -34);              // under the crosshair
            _useBack.rectTransform.sizeDelta = new Vector2(120, 12);

            // What you're fighting, above all this.
            _mobName = Shadowed(Label(_root, "", 24, UIKit.Ink, TextAnchor.MiddleCenter, FontStyle.Bold), 2);
            Place(_mobName.rectTransform, 0.5f, 0.5f, 0, 70, 500, 32);
            _mobBack = Bar("MobHealth", new Color(0.86f, 0.22f, 0.2f), 0, 0, 200, out _mobBar);
            // The targeted mob's bar is anchored the same way, 48 pixels above the crosshair and
            // under the mob's name at 70.
            _mobBack.rectTransform.anchorMin = _mobBack.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _mobBack.rectTransform.anchoredPosition = new Vector2(0, 48);
            _mobBack.rectTransform.sizeDelta = new Vector2(200, 12);

            // The boss, when it's near: a bar along the top.
            _bossName = Shadowed(Label(_root, "", 28, new Color(1f, 0.8f, 0.6f), TextAnchor.MiddleCenter, FontStyle.Bold), 2);
            Place(_bossName.rectTransform, 0.5f, 1, 0, -6, 900, 40);
            _bossBack = Bar("Boss", new Color(0.9f, 0.35f, 0.1f), 0, 0, 900, out _bossBar);
            // The boss bar hangs from the top edge, 74 pixels down, under its name.
            _bossBack.rectTransform.anchorMin = _bossBack.rectTransform.anchorMax = new Vector2(0.5f, 1);
            _bossBack.rectTransform.anchoredPosition = new Vector2(0, -74);
            _bossBack.rectTransform.sizeDelta = new Vector2(900, 20);

            // A veil for sleeping, with the words when there are some.
            _sleep = Panel(_root, "Sleep", new Color(0.01f, 0.01f, 0.04f, 0), UIKit.White);
            Fill(_sleep.rectTransform, 0); _sleep.raycastTarget = false;
            _sleepText = Shadowed(Label(_sleep.transform, "", 34, new Color(0.85f, 0.88f, 1f), TextAnchor.MiddleCenter, FontStyle.Bold), 2);
            Fill(_sleepText.rectTransform, 0);

            _name = Shadowed(Label(_root, "", 30, UIKit.Ink, TextAnchor.MiddleCenter, FontStyle.Bold), 2);
            Place(_name.rectTransform, 0.5f, 0, 0, 174, 800, 40);
            _toast = Shadowed(Label(_root, "", 28, UIKit.Accent, TextAnchor.MiddleCenter, FontStyle.Bold), 2);
            Place(_toast.rectTransform, 0.5f, 0, 0, 218, 900, 40);

            _debug = Shadowed(Label(_root, "", 20, Color.white, TextAnchor.UpperLeft, FontStyle.Normal), 1.5f);
            Place(_debug.rectTransform, 0, 1, 16, -12, 900, 400);

            _fps = Shadowed(Label(_root, "", 20, Color.white, TextAnchor.UpperRight, FontStyle.Normal), 1.5f);
            Place(_fps.rectTransform, 1, 1, -16, -12, 300, 30);

            // The backpack and chat are built last, so they draw on top of the bars and labels.
            BuildInventory();
            BuildChat();
            // Each hit sets the flash to 0.25 plus 0.06 per point of damage, clamped to 1. A
            // 5-point hit gives 0.55, and anything over 12.5 gives the full 1; Update fades it and
            // draws it at up to 45% red.
            P.Hurt += amt => _hurtFlash = Mathf.Clamp01(0.25f + amt * 0.06f);
            Act.Toast = Toast;
        }

        // ---------------- Chat ----------------

        readonly List<Line> _lines = new List<Line>();

        /// <summary>
        /// One chat entry: the finished rich-text line and its age in seconds of unscaled time.
        /// </summary>
        sealed class Line { public string Text; public float Age; }
        /// <summary>
        /// A hash of what the log last drew. Setting it to -1 forces the next UpdateChat to rebuild
        /// the text.
        /// </summary>
        int _chatKey = -1;
        readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();

        /// <summary>Where a typed line goes.</summary>
        public System.Action<string> SendChat;

        /// <summary>Whether there is anywhere to send a line to. Without it the chat stays hidden.</summary>
        public bool CanChat => SendChat != null;

        /// <summary>True between OpenChat and send/cancel.</summary>
        public bool ChatOpen { get; private set; }
        /// <summary>
        /// Set by CloseChat to the Time.frameCount on which the chat closed.
        /// </summary>
        public int ChatClosedFrame = -1;     // the frame the chat last closed on
        /// <summary>
        /// The chat column. It is hidden along with the rest of the HUD and while the backpack is
        /// open.
        /// </summary>
        RectTransform _chat;
        Text _chatText;
        Image _chatBack;
        InputField _chatField;
        /// <summary>
        /// During the first two frames after opening, the field is reset to this text.
        /// </summary>
        string _chatPrefill;                 // what the field opened with
        /// <summary>
        /// Frames since the chat opened, counted up in UpdateChat.
        /// </summary>
        int _chatOpenFrames;
        const int ShowLines = 9;
        /// <summary>
        /// After these 10 seconds, Alpha fades a line out over another 1.5 seconds.
        /// </summary>
        const float Fade = 10f;              // lines fade after 10s

        void BuildChat()
        {
            // The chat column hangs from the bottom-left corner, 560 by 520. Its pivot is at its
            // own bottom-left, so it grows upward.
            _chat = Place(UIKit.Rect(_root, "Chat"), 0, 0, 16, 112, 560, 520);
            _chat.pivot = new Vector2(0, 0);
            // A soft bar behind the writing while the chat is open.
            _chatBack = UIKit.Panel(_chat, "Back", new Color(0, 0, 0, 0.38f), UIKit.RoundSmall);
            // The backing bar is anchored along the bottom edge and stretched across the width;
            // UpdateChat sets its height to fit the text.
            _chatBack.rectTransform.anchorMin = Vector2.zero;
            _chatBack.rectTransform.anchorMax = new Vector2(1, 0);
            _chatBack.rectTransform.pivot = Vector2.zero;
            _chatBack.raycastTarget = false;
            _chatText = Shadowed(Label(_chat, "", 24, Color.white, TextAnchor.LowerLeft, FontStyle.Normal), 1.5f);
            var ct = _chatText.rectTransform;
            ct.anchorMin = Vector2.zero; ct.anchorMax = new Vector2(1, 0); ct.pivot = Vector2.zero;
            // Stretching across the width with a width offset of -24 leaves 12 pixels on each
            // side. The text starts 64 up, clear of the 52-pixel input field at the bottom.
            ct.anchoredPosition = new Vector2(12, 64); ct.sizeDelta = new Vector2(-24, 400);
            _chatText.lineSpacing = 1.05f;

            _chatField = UIKit.Field(_chat, "Say something (Enter to send, Esc to close)", "", 24);
            var fr = _chatField.GetComponent<RectTransform>();
            fr.anchorMin = Vector2.zero; fr.anchorMax = new Vector2(1, 0); fr.pivot = Vector2.zero;
            fr.anchoredPosition = new Vector2(0, 0); fr.sizeDelta = new Vector2(0, 52);
            // Input is capped at 200 characters on a single line; sending on Enter is handled in
            // UpdateChat.
            _chatField.characterLimit = 200;
            _chatField.lineType = InputField.LineType.SingleLine;
            _chatField.gameObject.SetActive(false);
        }

        /// <summary>Add one line to the chat log. From may be null for a system line: yellow,
        /// in italics.</summary>
        public void AddChat(string from, string text)
        {
            text = text.Replace('<', '‹');   // the colour tags below are theirs, not the player's
            // Names and system lines are wrapped in colour tags whose alpha ends in FF, which
            // Faded later rewrites to fade the whole line.
            string line = string.IsNullOrEmpty(from)
                ? "<color=#F5D58AFF><i>" + text + "</i></color>"
                : "<color=#F5B54AFF><b>" + from.Replace('<', '‹') + "</b></color>  " + text;
            _lines.Add(new Line { Text = line });
            if (_lines.Count > 60) _lines.RemoveAt(0);   // keep the last 60
            _chatKey = -1;                               // force a redraw even if nothing has faded yet
        }

        public void OpenChat(string prefill = "")
        {
            // Does nothing without a SendChat sink or when the chat is already open.
            if (!CanChat || ChatOpen) return;
            ChatOpen = true; _chatPrefill = prefill; _chatOpenFrames = 0;
            _chatField.gameObject.SetActive(true);
            _chatField.text = prefill;
            // Selecting the field in the EventSystem and then activating it puts the caret there,
            // so typing goes straight in.
            EventSystem.current?.SetSelectedGameObject(_chatField.gameObject);
            _chatField.ActivateInputField();
            _chatKey = -1;
        }

        public void CloseChat()
        {
            if (!ChatOpen) return;
            // Records the closing frame before tearing down the field.
            ChatOpen = false; ChatClosedFrame = Time.frameCount;
            _chatField.DeactivateInputField();
            _chatField.text = "";
            _chatField.gameObject.SetActive(false);
            // Without this, the field keeps its EventSystem selection after deactivation, and the
            // next click anywhere first "deselects" it.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _chatField.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            _chatKey = -1;
        }

        /// <summary>
        /// Runs every frame from Update. It ages the lines, hides the log along with the HUD, sends
        /// on Enter, and rebuilds the text only when the visible state changes.
        /// </summary>
        void UpdateChat()
        {
            if (_chat == null) return;
            float dt = Time.unscaledDeltaTime;
            // Ageing uses unscaled time, so lines still fade when the game's time scale is zero.
            foreach (var l in _lines) l.Age += dt;

            bool show = CanChat && !Hidden && !InventoryOpen;
            _chat.gameObject.SetActive(show);
            // Hiding the HUD or opening the backpack also closes an open chat, dropping whatever
            // was typed.
            if (!show) { if (ChatOpen) CloseChat(); return; }

            if (ChatOpen)
            {
                // For the first two frames the field holds what it opened with.
                if (++_chatOpenFrames <= 2 && _chatField.text != _chatPrefill)
                {
                    _chatField.text = _chatPrefill; _chatField.MoveTextEnd(false);
                }
                // After those two frames, a field that has lost focus is focused again, so typing
                // carries on after a click elsewhere.
                if (!_chatField.isFocused && _chatOpenFrames > 2) _chatField.ActivateInputField();
                var kb = Keyboard.current;
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                {
                    // Whitespace-only input is not sent, but Enter still closes the chat.
                    string said = _chatField.text.Trim();
                    if (said.Length > 0) SendChat?.Invoke(said);
                    CloseChat();
                }
            }

            // Only rebuild the text when what's shown changes: the newest lines' alpha steps,
            // whether the chat is open, and how many lines there are.
            int shown = 0; int key = ChatOpen ? 1 : 0;
            // Folds the alpha step of up to nine of the newest lines into the key, newest first,
            // starting from 1 when open or 0 when closed, and then adds the line count. While the
            // chat is open every line counts as 255, so the key changes only with the count.
            for (int i = _lines.Count - 1; i >= 0 && shown < ShowLines; i--, shown++)
                key = key * 31 + (ChatOpen ? 255 : Alpha(_lines[i].Age));
            key = key * 31 + _lines.Count;
            if (key == _chatKey) return;
            _chatKey = key;

            _sb.Clear();
            // Draws up to the last nine lines, oldest first. Lines whose alpha has reached 0 are
            // left out entirely.
            int from = Mathf.Max(0, _lines.Count - ShowLines), n = 0;
            for (int i = from; i < _lines.Count; i++)
            {
                int a = ChatOpen ? 255 : Alpha(_lines[i].Age);
                if (a <= 0) continue;
                if (_sb.Length > 0) _sb.Append('\n');
                _sb.Append(Faded(_lines[i].Text, a));
                n++;
            }
            _chatText.text = _sb.ToString();
            // The backing bar shows only while the chat is open and the log has at least one line.
            _chatBack.gameObject.SetActive(ChatOpen && _lines.Count > 0);
            // The bar sits behind whatever the log is worth, not behind nine fixed rows of nothing.
            if (_chatBack.gameObject.activeSelf)
            {
                // The height follows the text, capped at 400 like the text box, plus an 18-pixel
                // margin, starting 58 up just above the field.
                float height = Mathf.Min(_chatText.preferredHeight, 400);
                _chatBack.rectTransform.anchoredPosition = new Vector2(0, 58);
                _chatBack.rectTransform.sizeDelta = new Vector2(0, height + 18);
            }
        }

        /// <summary>
        /// Gives full alpha for the first 10 seconds, then steps down to 0 over 1.5 seconds in
        /// multiples of 16, so UpdateChat's key changes only a few times per line. Example: at
        /// 10.75 seconds, (1 - 0.5) × 16 = 8, and 8 × 16 = 128; at exactly 10 seconds, 256 is
        /// clamped to 255; at 11.5 seconds it reaches 0.
        /// </summary>
        static int Alpha(float age)
        {
            const int AlphaSteps = 16;
            if (age < Fade) return 255;
            return Mathf.Clamp(Mathf.RoundToInt((1 - (age - Fade) / 1.5f) * AlphaSteps) * AlphaSteps, 0, 255);
        }

        /// <summary>
        /// Full-alpha lines are wrapped in plain white. Otherwise the alpha goes into the outer
        /// white tag and also replaces the "FF&gt;" ending of the line's own colour tags, so the
        /// name or system colour fades with the text. Example: alpha 128 turns "#F5B54AFF&gt;" into
        /// "#F5B54A80&gt;".
        /// </summary>
        static string Faded(string line, int a) =>
            a >= 255 ? "<color=#FFFFFFFF>" + line + "</color>"
                     : "<color=#FFFFFF" + a.ToString("X2") + ">" + line.Replace("FF>", a.ToString("X2") + ">") + "</color>";

        /// <summary>
        /// Builds a dark 18-pixel back anchored at bottom centre, with a coloured fill inset 3
        /// pixels inside it. It returns the back and hands out the fill; callers re-anchor or
        /// resize the back as needed, and neither piece takes raycasts.
        /// </summary>
        private Image Bar(string name, Color col, float x, float y, float w, out Image fill)
        {
            var back = Panel(_root, name + "Back", new Color(0.05f, 0.05f, 0.06f, 0.7f), UIKit.RoundSmall);
            Place(back.rectTransform, 0.5f, 0, x, y, w, 18);
            back.raycastTarget = false;
            fill = Panel(back.transform, name, col, UIKit.RoundSmall);
            fill.rectTransform.anchorMin = Vector2.zero; fill.rectTransform.anchorMax = new Vector2(1, 1);
            fill.rectTransform.offsetMin = new Vector2(3, 3); fill.rectTransform.offsetMax = new Vector2(-3, -3);
            fill.raycastTarget = false;
            return back;
        }

        /// <summary>The sleeping veil, with an optional line over it.</summary>
        public void Sleeping(bool on, string line = "") { _sleeping = on; _sleepLine = line; }

        /// <summary>
        /// True while the sign editor has been built and is shown.
        /// </summary>
        public bool SignOpen => _signPanel != null && _signPanel.activeSelf;

        /// <summary>Whether a transform is one of the held-tool readouts, which show themselves.</summary>
        bool Held(Transform t) => _compass != null && (t == _compass || t == _clockFace.transform || t == _map);

        /// <summary>Portal flash, in orange.</summary>
        public void PortalGlow(float k)
        {
            // Does nothing until Build has made the tint.
            if (_portal == null) return;
            k = Mathf.Clamp01(k);
            // The alpha is k² × 0.75, so the glow builds slowly at first: k = 0.5 gives about
            // 0.19. The green channel wobbles by 0.06 to make it flicker.
            _portal.color = new Color(1f, 0.38f + Mathf.Sin(Time.time * 5f) * 0.06f, 0.12f, k * k * 0.75f);
            _portal.gameObject.SetActive(k > 0.001f);
        }

        Image _portal;

        /// <summary>
        /// At most four messages wait, and a message already waiting is not queued twice. The
        /// message on screen has left the queue, so it can be queued again.
        /// </summary>
        public void Toast(string s) { if (_toasts.Count < 4 && !_toasts.Contains(s)) _toasts.Enqueue(s); }

        /// <summary>
        /// Runs once a frame in unscaled time, so the HUD keeps animating when the game's time
        /// scale is zero.
        /// </summary>
        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            _root.gameObject.SetActive(true);
            bool show = !Hidden && !InventoryOpen;
            // Every top-level child except the backpack, the sign editor and the held-tool
            // readouts follows show. The hurt, water, sleep and portal tints are kept active
            // regardless, and their alpha or the later lines decide what they show.
            foreach (Transform t in _root) if (t.gameObject != _inv && t.gameObject != _signPanel && !Held(t))
                t.gameObject.SetActive(show || t == _hurt.transform || t == _water.transform || t == _sleep.transform || t == _portal.transform);
            // The held tool's readout, by its base item.
            UpdateHeld(dt, Enchants.BaseOf(P.Inv.Held.Item), show);

            // Hotbar.
            for (int i = 0; i < 9; i++) _hot[i].Show(P.Inv.Slots[i]);
            // Moves the selection frame by 90 pixels per hotbar index, matching the cell spacing.
            _select.anchoredPosition = new Vector2(3 + P.Inv.Selected * 90, 0);
            var held = P.Inv.Held;
            if (P.Inv.Selected != _lastSel || held.Item != _lastHeld)
            {
                _lastSel = P.Inv.Selected; _lastHeld = held.Item;
                _name.text = held.Empty ? "" : Items.Get(held.Item)?.Name ?? "";
                // The name stays fully visible for one second and fades over the next, since its
                // alpha is the remaining time clamped to 1.
                _nameTimer = 2f;
            }
            _nameTimer -= dt;
            _name.color = new Color(UIKit.Ink.r, UIKit.Ink.g, UIKit.Ink.b, Mathf.Clamp01(_nameTimer));

            // A new toast shows only once the current one's 2.6 seconds have run out. Its alpha is
            // twice the remaining time, so it fades over the last half second.
            if (_toastTimer <= 0f && _toasts.Count > 0) { _toast.text = _toasts.Dequeue(); _toastTimer = 2.6f; }
            _toastTimer -= dt;
            _toast.color = new Color(UIKit.Accent.r, UIKit.Accent.g, UIKit.Accent.b, Mathf.Clamp01(_toastTimer * 2));

            // Health, breath, hunger.
            bool survival = !P.Creative;
            _healthBack.gameObject.SetActive(survival && show);
            // Max with 0.001 keeps the fill from collapsing to nothing. For example, 7 health out
            // of 20 fills 35%.
            _health.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, P.Health / P.MaxHealth), 1);
            // Breath shows while the head is under water, and stays until the air has refilled to
            // within 0.01 of full.
            bool drowning = survival && show && (P.HeadInWater || P.Air < P.MaxAir - 0.01f);
            _airBack.gameObject.SetActive(drowning);
            _air.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, P.Air / P.MaxAir), 1);
            _foodBack.gameObject.SetActive(survival && show);
            _food.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, P.Food / 20f), 1);
            _xpBack.gameObject.SetActive(survival && show);
            // Experience is shown as points toward Xp.Next of the current level; the level number
            // appears only above 0.
            _xp.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, (float)P.XpPoints / Xp.Next(P.XpLevel)), 1);
            _xpLevel.text = P.XpLevel > 0 ? P.XpLevel.ToString() : "";
            // At 6 food or less, the bar pulses between orange and brown, one full cycle a second.
            _food.color = P.Food <= 6 ? Color.Lerp(new Color(0.86f, 0.58f, 0.22f), new Color(0.5f, 0.3f, 0.1f), Mathf.PingPong(Time.time * 2, 1)) : new Color(0.86f, 0.58f, 0.22f);

            int armour = P.Inv.ArmourPoints;
            _armourBack.gameObject.SetActive(survival && show && armour > 0);
            _armour.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, armour / 20f), 1);

            // What you're doing, under the crosshair.
            float use = Act.EatProgress > 0 ? Act.EatProgress : Act.DrawProgress > 0 ? Act.DrawProgress
                : Act.AttackReady < 1 && Act.HasMob ? Act.AttackReady : 0;
            _useBack.gameObject.SetActive(show && use > 0);
            _use.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, use), 1);

            MobInfo(show);

            // The veil fades in at 0.6 a second, taking about 1.7 seconds, and out at 2 a second.
            // It darkens to 92%, and its words appear once it passes 0.3.
            _sleepFade = Mathf.MoveTowards(_sleepFade, _sleeping ? 1 : 0, dt * (_sleeping ? 0.6f : 2f));
            _sleep.color = new Color(0.01f, 0.01f, 0.04f, _sleepFade * 0.92f);
            _sleepText.text = _sleepFade > 0.3f ? _sleepLine : "";


            _water.gameObject.SetActive(P.HeadInWater);
            // The hurt flash decays by 1.2 a second, so even a full flash is gone in under a
            // second.
            _hurtFlash = Mathf.MoveTowards(_hurtFlash, 0, dt * 1.2f);
            _hurt.color = new Color(0.7f, 0.05f, 0.02f, _hurtFlash * 0.45f);

            _fps.gameObject.SetActive(Settings.ShowFps && show && !ShowDebug);
            // The frame rate comes from Unity's smoothed frame time; the 0.0001 floor keeps the
            // division away from zero.
            if (_fps.gameObject.activeSelf) _fps.text = Mathf.RoundToInt(1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)) + " fps";
            _debug.gameObject.SetActive(ShowDebug && show);
            if (ShowDebug) _debug.text = DebugText();

            // The backpack refreshes only while it is open. The chat updates every frame, since it
            // also closes itself when hidden.
            if (InventoryOpen) UpdateInventory(dt);
            UpdateChat();
        }

        void MobInfo(bool show)
        {
            // The target counts only when the creature list has it. The first TryGet is only the
            // test; the second fetches the state.
            bool on = show && Act.HasMob && Act.Creatures != null && Act.Creatures.TryGet(Act.TargetMob, out _);
            MobState mob = default;
            if (on) Act.Creatures.TryGet(Act.TargetMob, out mob);
            _mobName.gameObject.SetActive(on);
            _mobBack.gameObject.SetActive(on);
            if (on)
            {
                _mobName.text = MobSim.Def(mob.Kind).Name;
                // The mob's Health is used directly as the bar's fill fraction.
                _mobBar.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, mob.Health), 1);
            }

            // The boss, if one is within 80 blocks.
            MobState wormState = default; bool worm = false;
            // Takes the first Wormling in the linked mob list within 80 blocks, comparing squared
            // distance against 6400.
            if (Link != null) foreach (var m in Link.Mobs)
                if (m.Kind == MobKind.Wormling && (m.Pos - P.Feet).sqrMagnitude < 80 * 80) { wormState = m; worm = true; break; }
            _bossName.gameObject.SetActive(show && worm);
            _bossBack.gameObject.SetActive(show && worm);
            if (worm)
            {
                _bossName.text = MobSim.Def(wormState.Kind).Name;
                _bossBar.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, wormState.Health), 1);
            }
        }

        /// <summary>
        /// Builds the debug text shown at the top left while ShowDebug is set; it is rebuilt every
        /// frame while shown.
        /// </summary>
        private string DebugText()
        {
            var p = P.Feet;
            // Flooring puts negative positions in the right block. The chunk shown is the block
            // shifted right by 4 (16-block chunks), which also floors: x = -1 is in chunk -1.
            int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
            var biome = World.Gen.BiomeAt(x, z);
            // Adding 45 and wrapping to 0–360 splits the heading into quarters centred on each
            // axis. Yaw 30 gives 75, north; yaw 100 gives 145, east.
            float a = Mathf.Repeat(P.Yaw + 45, 360);
            string facing = a < 90 ? "north (+Z)" : a < 180 ? "east (+X)" : a < 270 ? "south (-Z)" : "west (-X)";
            string looking = Act.HasTarget
                ? $"{Blocks.Get(World.Get(Act.Target.x, Act.Target.y, Act.Target.z)).Name} at {Act.Target.x} {Act.Target.y} {Act.Target.z}"
                : "nothing";
            return
                $"Stratum {Application.version}   {Mathf.RoundToInt(1f / Mathf.Max(0.0001f, Time.smoothDeltaTime))} fps\n" +
                $"XYZ {p.x:0.0} {p.y:0.0} {p.z:0.0}   chunk {x >> 4} {z >> 4}\n" +
                $"Facing {facing}\n" +
                $"Biome {WorldGen.BiomeNames[(int)biome]}\n" +
                $"Looking at {looking}\n" +
                $"{Sky.Clock()}   seed {World.Gen.Seed}\n" +
                $"Chunks {World.LoadedChunks}  jobs {World.PendingJobs}   view {World.ViewDistance}\n" +
                $"Creatures {(Link != null ? Link.Mobs.Count : 0)}   food {P.Food:0}/{P.Saturation:0.0}   armour {P.Inv.ArmourPoints}\n" +
                (P.Creative ? "Creative" + (P.Flying ? " (flying)" : "") : "Survival") +
                (OnlineInfo != null ? "\n" + OnlineInfo() : "");
        }

        // ---------------- Inventory ----------------

        GameObject _inv;
        RectTransform _invGrid, _craftList, _palette;
        Text _craftTitle, _craftSub;
        Image _cursorIcon;
        Text _cursorCount;
        Text _tip;                     // bottom-left description
        /// <summary>
        /// The stack held on the mouse, shared by every kind of slot; CursorClick swaps and splits
        /// against it.
        /// </summary>
        Stack _cursor;                 // what's on the mouse
        /// <summary>
        /// Which window the backpack was opened as. The code checks for "chest", "workbench",
        /// "furnace", "enchant", "anvil" and "trade"; any other value shows the crafting list.
        /// </summary>
        string _station;
        Vector3Int _boxAt;
        /// <summary>
        /// A copy of the open chest's slots, at least 27 of them. It is null when no chest is open.
        /// </summary>
        Stack[] _box;                  // the open chest's contents
        RectTransform _boxGrid;
        GameObject _craftArea;
        Text _armText;
        /// <summary>
        /// Counts down to a crafting-list rebuild in UpdateInventory.
        /// </summary>
        float _rebuildTimer;
        /// <summary>
        /// Views for the pack slots, in the order UpdateInventory fills them: in survival, the 27
        /// main slots and then the hotbar; in creative, only the hotbar.
        /// </summary>
        readonly List<SlotView> _invSlots = new();
        readonly List<SlotView> _boxSlots = new();
        readonly List<SlotView> _armSlots = new();

        /// <summary>Called when the open chest closes.</summary>
        public System.Action CloseBoxed;

        GameObject _signPanel;
        InputField _signField;
        System.Action<string> _signDone;
        /// <summary>
        /// Pool of name labels for other players on the map, each the child of its dot.
        /// </summary>
        readonly List<Text> _mapNames = new();

        /// <summary>Marks on the map: you're the red tip; the rest come from here, with their
        /// names under a cyan dot.</summary>
        public System.Func<System.Collections.Generic.IEnumerable<(string, Vector3)>> Others;

        /// <summary>
        /// The backpack counts as open while its root object is active.
        /// </summary>
        public bool InventoryOpen => _inv != null && _inv.activeSelf;
        public bool BoxOpen => InventoryOpen && _station == "chest";
        public Vector3Int BoxAt => _boxAt;

        /// <summary>
        /// Builds the backpack window once and leaves it hidden. It has a dimmed full-screen
        /// backdrop and a main panel, with the pack grid on the left and the crafting list and
        /// chest grid on the right; LayoutWork later adds the bench area there. The slots
        /// themselves are made on each opening by LayoutSlots.
        /// </summary>
        void BuildInventory()
        {
            _inv = new GameObject("Backpack", typeof(RectTransform));
            _inv.transform.SetParent(_root, false);
            var inv = (RectTransform)_inv.transform;
            Fill(inv, 0);
            _inv.AddComponent<Image>().color = new Color(0, 0, 0, 0.5f);
            var panel = Panel(inv, "Panel", UIKit.PanelCol, null);
            Place(panel.rectTransform, 0.5f, 0.5f, 0, 0, 1560, 860);
            Place(Label(panel.transform, "Backpack", 40, UIKit.Ink, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, 0, 1, 44, -24, 600, 50);
            _tip = Label(panel.transform, "", 22, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal);
            Place(_tip.rectTransform, 0, 0, 44, 18, 800, 30);
            _invGrid = Place(Rect(panel.transform, "Grid"), 0, 1, 44, -96, 800, 700);
            // The creative palette takes the same top-left spot as the pack grid. Only creative
            // shows it, with the hotbar pushed below it.
            _palette = Place(Rect(panel.transform, "PaletteArea"), 0, 1, 44, -96, 800, 520);

            // The right-hand side: recipes, or the chest, or a work station.
            var craft = Panel(panel.transform, "Crafting", new Color(0.11f, 0.12f, 0.15f, 0.9f), null);
            Place(craft.rectTransform, 1, 1, -40, -30, 640, 800);
            _craftTitle = Label(craft.transform, "Crafting", 34, UIKit.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            Place(_craftTitle.rectTransform, 0, 1, 28, -16, 600, 46);
            _craftSub = Label(craft.transform, "", 19, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal);
            Place(_craftSub.rectTransform, 0, 1, 28, -60, 600, 28);
            // The chest grid sits under the title and subtitle; LayoutWork later places the bench
            // grid at this same position.
            _boxGrid = Place(Rect(craft.transform, "Chest"), 0, 1, 26, -110, 600, 260);
            var scroll = UIKit.Scroll(craft.transform, out _craftList);
            _craftArea = scroll.gameObject;
            var sr = (RectTransform)scroll.transform;
            Fill(sr, 0);
            // The scroll list fills the panel except for 100 pixels at the top, kept for the title
            // and subtitle, and 14 on the other sides.
            sr.offsetMax = new Vector2(-14, -100);
            sr.offsetMin = new Vector2(14, 14);
            var list = _craftList.gameObject.AddComponent<VerticalLayoutGroup>();
            list.spacing = 8;
            // The layout sets row widths but leaves heights alone, so recipe rows keep 84 pixels
            // and headings keep 34.
            list.childControlHeight = false;
            list.childControlWidth = true;
            list.childForceExpandHeight = false;
            list.padding = new RectOffset(6, 6, 6, 6);

            // What's on the mouse.
            _cursorIcon = Icon(inv, null);
            // The mouse icon is 72 pixels. UpdateInventory moves it with the pointer and keeps it
            // as the last sibling so it draws over the slots.
            _cursorIcon.rectTransform.sizeDelta = new Vector2(72, 72);
            _cursorCount = Shadowed(Label(_cursorIcon.transform, "", 24, Color.white, TextAnchor.LowerRight, FontStyle.Bold), 2);
            Fill(_cursorCount.rectTransform, -4);
            _inv.SetActive(false);
        }

        public void OpenBox(Vector3Int at, Stack[] contents)
        {
            // Works on a copy of the given array, padded with empty entries up to 27 if it is
            // shorter.
            _boxAt = at;
            _box = (Stack[])contents.Clone();
            if (_box.Length < 27) System.Array.Resize(ref _box, 27);
            // Reopening a chest while a chest window is already open only swaps in the new
            // contents, which UpdateInventory shows on the next frame without a relayout.
            if (InventoryOpen && _station == "chest") return;
            OpenInventory("chest");
            Sfx.I?.Play("chest_open", 0.7f, 1f);
        }

        public void BoxChanged(Vector3Int at, int slot, Stack s)
        {
            // Ignores the update when no chest is open, when it is for another chest, or when the
            // slot is out of range. The uint cast turns a negative slot into a huge one, so one
            // test covers both ends.
            if (_box == null || at != _boxAt || (uint)slot >= (uint)_box.Length) return;
            _box[slot] = s;
        }

        public void OpenInventory(string station)
        {
            // The station has to be set first, because LayoutSlots and RebuildCrafting both read
            // it.
            _station = station;
            _inv.SetActive(true);
            LayoutSlots();
            RebuildCrafting();
        }

        public void CloseInventory()
        {
            // Whatever is on the mouse goes back to the pack when the window closes; in creative
            // it is simply dropped, since left is 0.
            if (!_cursor.Empty)
            {
                var s = _cursor;   // worn or enchanted, it goes back as it is; what doesn't fit stays on the mouse
                // Worn items and enchanted ones, whose id contains "@", go whole into an empty
                // slot through Put. Other items merge through Inv.Add, which returns how many
                // didn't fit.
                int left = P.Creative ? 0 : s.Wear > 0 || s.Item.Contains("@") ? Put(s) : P.Inv.Add(s.Item, s.Count);
                if (left > 0) Toast("Your pack is full");
                _cursor = left > 0 ? new Stack(s.Item, left) { Wear = s.Wear } : Stack.None;
            }
            // Closing a chest window drops the local copy and tells the owner through CloseBoxed.
            if (_station == "chest") { _box = null; Sfx.I?.Play("chest_close", 0.6f, 1f); CloseBoxed?.Invoke(); }
            if (WorkStation) ReturnWork();          // anything left on the bench comes back to the pack, as far as it fits
            _inv.SetActive(false);
        }

        /// <summary>
        /// Tears down and rebuilds every slot view for the current mode and station. Destroyed
        /// views only go at the end of the frame, so the lists are cleared now and refilled with
        /// the new views.
        /// </summary>
        void LayoutSlots()
        {
            foreach (Transform c in _invGrid) Destroy(c.gameObject);
            _invSlots.Clear();
            foreach (Transform c in _palette) Destroy(c.gameObject);

            bool creative = P.Creative;
            _palette.gameObject.SetActive(creative);
            // Survival: the 27 main slots first, then the hotbar.
            if (!creative) for (int i = 9; i < 36; i++)
            {
                int idx = i;   // the lambda must capture this iteration's value, not the loop's
                var v = SlotView.Make(_invGrid, 80);
                // Main slots 9 to 35 form three rows of nine on an 88-pixel step: slot 9 is row 0,
                // column 0, and slot 35 is row 2, column 8.
                int row = (i - 9) / 9, col = (i - 9) % 9;
                Place(v.GetComponent<RectTransform>(), 0, 1, col * 88, -row * 88, 80, 80);
                v.Click = b => SlotClick(idx, b);
                v.Hover = on => Tip(on ? P.Inv.Slots[idx] : Stack.None);
                _invSlots.Add(v);
            }
            // The hotbar heading sits below the 520-pixel palette in creative, or below the three
            // main rows in survival.
            float y0 = creative ? 548 : 290;
            Place(Label(_invGrid, "Hotbar", 22, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform, 0, 1, 0, -y0, 300, 30);
            for (int i = 0; i < 9; i++)
            {
                int idx = i;
                var v = SlotView.Make(_invGrid, 80);
                Place(v.GetComponent<RectTransform>(), 0, 1, i * 88, -(creative ? 584 : 326), 80, 80);
                v.Click = b => SlotClick(idx, b);
                v.Hover = on => Tip(on ? P.Inv.Slots[idx] : Stack.None);
                _invSlots.Add(v);
            }
            // Worn gear, in survival.
            _armSlots.Clear();
            if (!creative)
            {
                Place(Label(_invGrid, "Armour", 22, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform, 0, 1, 0, -432, 300, 30);
                string[] names = { "Head", "Body", "Legs", "Feet" };
                for (int s = 0; s < 4; s++)
                {
                    // Armour slots are 36 to 39, from head to feet. slotType is the ArmourSlot
                    // value an item needs in order to go in that slot.
                    int idx = 36 + s; int slotType = s;
                    var v = SlotView.Make(_invGrid, 80);
                    Place(v.GetComponent<RectTransform>(), 0, 1, s * 88, -468, 80, 80);
                    v.Click = b => ArmourClick(idx, slotType, b);
                    // Hovering an empty armour slot says what belongs there.
                    v.Hover = on => { if (on && P.Inv.Slots[idx].Empty) _tip.text = names[slotType] + " armour goes here"; else Tip(on ? P.Inv.Slots[idx] : Stack.None); };
                    _armSlots.Add(v);
                }
                _armText = Label(_invGrid, "", 22, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal);
                Place(_armText.rectTransform, 0, 1, 362, -490, 400, 40);
            }

            // The open chest, on the right.
            foreach (Transform c in _boxGrid) Destroy(c.gameObject);
            _boxSlots.Clear();
            // The chest grid needs both the chest station and contents from OpenBox.
            bool chest = _station == "chest" && _box != null;
            _boxGrid.gameObject.SetActive(chest);
            // The recipe list shows only when neither the chest nor a work bench takes the right
            // side; LayoutWork shows or hides the bench.
            _craftArea.SetActive(!chest && !WorkStation);
            LayoutWork();
            if (chest)
            {
                for (int i = 0; i < 27; i++)
                {
                    int idx = i;
                    var v = SlotView.Make(_boxGrid, 62);
                    // 27 chest cells, nine across on a 67-pixel step.
                    Place(v.GetComponent<RectTransform>(), 0, 1, (i % 9) * 67, -(i / 9) * 67, 62, 62);
                    v.Click = b => BoxClick(idx, b);
                    v.Hover = on => Tip(on && _box != null ? _box[idx] : Stack.None);
                    _boxSlots.Add(v);
                }
                Place(Label(_boxGrid, "Shift-click moves a stack between the chest and your pack.", 19, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform, 0, 1, 0, -211, 600, 30);
            }

            // Creative palette: every creative item, 9 across, all free.
            if (creative)
            {
                var list = UIKit.Scroll(_palette, out var content);
                UIKit.Fill(list.transform as RectTransform, 0);
                var grid = content.gameObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(80, 80); grid.spacing = new Vector2(8, 8);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 9;
                // Clicking a palette item with an empty mouse picks up a full stack, or just one
                // with the right button. Clicking while something is held clears the mouse, so the
                // palette also serves to throw things away.
                foreach (var it in Items.Order) if (it.Creative)
                {
                    var v = SlotView.Make(content, 80);
                    var st = new Stack(it.Id, 1);
                    v.Show(st);
                    v.Click = b => { _cursor = _cursor.Empty ? new Stack(it.Id, b == PointerEventData.InputButton.Right ? 1 : it.MaxStack) : Stack.None; Sfx.I?.Play("click", 0.3f, 1f); };
                    v.Hover = on => Tip(on ? st : Stack.None);
                }
            }
        }

        /// <summary>
        /// Shows the hovered stack's name, count and remaining uses in the bottom-left line. An
        /// empty stack shows creative help or clears the line.
        /// </summary>
        void Tip(Stack s)
        {
            if (s.Empty) { _tip.text = P.Creative ? "Pick anything up from the palette. Click empty space to clear." : ""; return; }
            var d = Items.Get(s.Item);
            string wear = d.Durability > 0 ? $"  ·  {d.Durability - s.Wear} uses left" : d.Tool != Tool.None ? "" : "";
            _tip.text = d.Name + (s.Count > 1 ? $" × {s.Count}" : "") + wear;
        }

        /// <summary>
        /// The shared click rule for every slot. It works on whatever slot the caller passes by
        /// ref, with the mouse stack as the other side. Left click picks up, puts down, merges or
        /// swaps; right click picks up half or drops one.
        /// </summary>
        void CursorClick(ref Stack slot, PointerEventData.InputButton button)
        {
            if (button == PointerEventData.InputButton.Left)
            {
                if (_cursor.Empty) { _cursor = slot; slot = Stack.None; }
                else if (slot.Empty) { slot = _cursor; _cursor = Stack.None; }
                else if (slot.Item == _cursor.Item && slot.Wear == 0 && _cursor.Wear == 0)
                {
                    // Merging needs the same item with neither stack worn, and moves as many as
                    // fit. Example: a slot holding 50 of 64 and a mouse holding 20 means 14 move
                    // and 6 stay on the mouse.
                    int move = Mathf.Min(Items.Get(slot.Item).MaxStack - slot.Count, _cursor.Count);
                    slot.Count += move; _cursor.Count -= move;
                    if (_cursor.Count <= 0) _cursor = Stack.None;
                }
                else { var t = slot; slot = _cursor; _cursor = t; }
            }
            else if (button == PointerEventData.InputButton.Right)
            {
                if (_cursor.Empty && !slot.Empty)
                {
                    // Takes the larger half: 5 in the slot puts 3 on the mouse and leaves 2, and a
                    // single item moves whole.
                    int take = (slot.Count + 1) / 2;
                    _cursor = slot; _cursor.Count = take;
                    slot.Count -= take; if (slot.Count <= 0) slot = Stack.None;
                }
                else if (!_cursor.Empty && (slot.Empty || (slot.Item == _cursor.Item && slot.Count < Items.Get(slot.Item).MaxStack)))
                {
                    // Drops one item into an empty slot, or onto a matching stack that has room.
                    if (slot.Empty) { slot = _cursor; slot.Count = 1; } else slot.Count++;
                    _cursor.Count--; if (_cursor.Count <= 0) _cursor = Stack.None;
                }
            }
            Sfx.I?.Play("click", 0.25f, 1f);
        }

        void ArmourClick(int i, int type, PointerEventData.InputButton button)
        {
            // Works directly on the pack's armour slot through a ref.
            ref var worn = ref P.Inv.Slots[i];
            if (!_cursor.Empty)
            {
                var d = Items.Get(_cursor.Item);
                // Items not meant for this armour slot are refused before anything moves.
                if (d == null || d.ArmourSlot != type) { Toast("That doesn't go there"); return; }
                // With an item on the mouse, a right click acts as a left click so the whole piece
                // goes on. With an empty mouse, a right click still splits.
                if (button == PointerEventData.InputButton.Right) button = PointerEventData.InputButton.Left;
            }
            CursorClick(ref worn, button);
        }

        void BoxClick(int i, PointerEventData.InputButton button)
        {
            // Does nothing without an open chest.
            if (_box == null) return;
            var kb = Keyboard.current;
            if (kb != null && kb.leftShiftKey.isPressed && button == PointerEventData.InputButton.Left && !_box[i].Empty)
            {
                // Shift-click goes straight across: into the pack as far as it fits, anything left
                // stays in the chest.
                var s = _box[i];
                int left;
                if (s.Wear > 0)          // worn tools have their own slot each
                {
                    left = s.Count;
                    // Worn tools go whole into the first empty pack slot, hotbar included; if
                    // there is none, they stay in the chest.
                    for (int k = 0; k < 36; k++) if (P.Inv.Slots[k].Empty) { P.Inv.Slots[k] = s; left = 0; break; }
                }
                else left = P.Inv.Add(s.Item, s.Count);
                // The chest slot keeps whatever didn't fit, with its wear.
                _box[i] = left > 0 ? new Stack(s.Item, left) { Wear = s.Wear } : Stack.None;
                Sfx.I?.Play("click", 0.3f, 1f);
            }
            else CursorClick(ref _box[i], button);
            // Every click sends the slot's new state through Link, changed or not, and schedules a
            // recipe rebuild.
            Link?.BoxSlot(_boxAt, i, _box[i]);
            RebuildCraftingSoon();
        }

        /// <summary>Shift-left moves the pack stack into the open chest: it fills matching
        /// stacks first, then empty slots. Whatever doesn't fit stays where it was.</summary>
        bool ToBox(int i)
        {
            // Returns false when no chest is open, so SlotClick goes on to its other shift-click
            // rules.
            if (_box == null || _station != "chest") return false;
            ref var src = ref P.Inv.Slots[i];
            var s = src; int max = Items.Get(s.Item).MaxStack;
            // The first pass tops up matching unworn stacks below their maximum; the second puts
            // the rest into the first empty slot. Each changed chest slot is sent through Link.
            // Example: 40 cobble into a chest holding 50 of 64 moves 14 onto that stack and 26
            // into the first empty slot.
            for (int k = 0; k < _box.Length && s.Count > 0; k++)
                if (!_box[k].Empty && _box[k].Item == s.Item && _box[k].Wear == 0 && s.Wear == 0 && _box[k].Count < max)
                { int m = Mathf.Min(max - _box[k].Count, s.Count); _box[k].Count += m; s.Count -= m; Link?.BoxSlot(_boxAt, k, _box[k]); }
            for (int k = 0; k < _box.Length && s.Count > 0; k++)
                if (_box[k].Empty) { _box[k] = s; s.Count = 0; Link?.BoxSlot(_boxAt, k, _box[k]); }
            // The pack slot keeps what didn't fit, or empties.
            src = s.Count > 0 ? s : Stack.None;
            Sfx.I?.Play("click", 0.3f, 1f);
            return true;
        }

        /// <summary>
        /// Handles a click on pack slot i. Shift-left tries, in order, the open chest, the matching
        /// empty armour slot, and then the other part of the pack; any other click is an ordinary
        /// cursor click.
        /// </summary>
        void SlotClick(int i, PointerEventData.InputButton button)
        {
            var kb = Keyboard.current;
            bool shift = kb != null && kb.leftShiftKey.isPressed;
            ref var s = ref P.Inv.Slots[i];
            if (shift && button == PointerEventData.InputButton.Left && !s.Empty && ToBox(i))
            {
                RebuildCraftingSoon();
                return;
            }
            // Items with an ArmourSlot of 0 or more jump to their worn slot, 36 plus that value,
            // but only if it is empty.
            if (shift && button == PointerEventData.InputButton.Left && !s.Empty && Items.Get(s.Item).ArmourSlot >= 0
                     && P.Inv.Slots[36 + Items.Get(s.Item).ArmourSlot].Empty)
            {
                P.Inv.Slots[36 + Items.Get(s.Item).ArmourSlot] = s; s = Stack.None;
                Sfx.I?.Play("click", 0.3f, 1f);
                return;
            }
            if (shift && button == PointerEventData.InputButton.Left && !s.Empty)
            {
                // Shift-click ferries between hotbar and main inventory:
                // first into matching stacks, then empty slots.
                var stack = s; s = Stack.None;
                // Hotbar slots 0 to 8 send to main slots 9 to 35, and main slots send to the
                // hotbar.
                int from0 = i < 9 ? 9 : 0, to0 = i < 9 ? 36 : 9;
                for (int k = from0; k < to0 && stack.Count > 0; k++)
                {
                    ref var d = ref P.Inv.Slots[k];
                    int max = Items.Get(stack.Item).MaxStack;
                    if (!d.Empty && d.Item == stack.Item && d.Count < max)
                    {
                        int move = Mathf.Min(max - d.Count, stack.Count);
                        d.Count += move; stack.Count -= move;
                    }
                }
                for (int k = from0; k < to0 && stack.Count > 0; k++)
                {
                    ref var d = ref P.Inv.Slots[k];
                    if (d.Empty) { d = stack; stack.Count = 0; }
                }
                // Anything that didn't fit goes back to the clicked slot.
                if (stack.Count > 0) s = stack;
                Sfx.I?.Play("click", 0.3f, 1f);
                return;
            }
            CursorClick(ref s, button);
            RebuildCraftingSoon();
        }

        /// <summary>
        /// Recipes read the pack, so each change restarts a 0.05-second delay, and several quick
        /// clicks lead to one rebuild.
        /// </summary>
        void RebuildCraftingSoon() => _rebuildTimer = 0.05f;

        /// <summary>Whether a block (or one based on it) is within reach of the player.</summary>
        bool Near(byte block, int radius)
        {
            // Scans from 2 blocks below the feet to 3 above and radius blocks each way, so radius
            // 4 reads 9 × 9 × 6 = 486 blocks. Variants count through their BaseId.
            var p = P.Feet; int bx = Mathf.FloorToInt(p.x), by = Mathf.FloorToInt(p.y), bz = Mathf.FloorToInt(p.z);
            for (int y = -2; y <= 3; y++) for (int dz = -radius; dz <= radius; dz++) for (int dx = -radius; dx <= radius; dx++)
            {
                byte b = World.Get(bx + dx, by + y, bz + dz);
                if (b == block || (Blocks.Get(b).BaseId == block)) return true;
            }
            return false;
        }

        void RebuildCrafting()
        {
            // Clears the previous rows first; in creative, only help text follows.
            foreach (Transform c in _craftList) Destroy(c.gameObject);
            if (P.Creative)
            {
                _craftTitle.text = "Creative";
                Label(_craftList, "Every block and tool is in the palette.\n\n" +
                    "Double-tap Space to fly, Space and Ctrl to rise and sink.\nMiddle-click a block to pick it.",
                    24, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform.sizeDelta = new Vector2(560, 300);
                return;
            }
            // A workbench or furnace counts if the window was opened at one or one is within 4
            // blocks.
            bool bench = _station == "workbench" || Near(Blocks.Workbench, 4);
            bool furnace = _station == "furnace" || Near(Blocks.Furnace, 4);
            _craftSub.text = _station == "enchant" ? "Each offer costs levels and sunstone shards." :
                _station == "anvil" ? "Mend tools and add enchanted books, for levels." :
                _station == "trade" ? "Jade is what villagers count in." :
                _station == "chest" ? "" :
                "Click to make one, Shift-click to make as many as you can.";
            // Work stations show only a title here, since their panel comes from LayoutWork. A
            // trade's title is the job name, with the index clamped into Jobs.
            if (WorkStation) { _craftTitle.text = _station == "enchant" ? "Enchanting Table" : _station == "anvil" ? "Anvil" : Trades.Jobs[Mathf.Clamp(_tradeJob, 0, Trades.Jobs.Length - 1)]; return; }
            // A chest's title depends on the block at its position.
            _craftTitle.text = _station == "chest" ? (World.Get(_boxAt.x, _boxAt.y, _boxAt.z) == Blocks.Satchel ? "Satchel" : "Chest")
                : furnace && _station == "furnace" ? "Furnace" : bench ? "Workbench" : "Crafting";

            // Sorted by where they can be made, makeable ones first in each; headings only where
            // there are two sections or more.
            var rows = Items.Recipes.Select(r => (r, ok: P.Inv.CanCraft(r), sta: r.Station == null || (r.Station == "workbench" && bench) || (r.Station == "furnace" && furnace)))
                .Select(x => (x.r, x.ok, x.sta, sec: Section(x.r, x.sta)))
                .OrderBy(x => x.sec).ThenByDescending(x => x.ok).ToList();
            // Headings appear only when there are at least two sections.
            int last = -1; bool two = rows.Select(x => x.sec).Distinct().Count() > 1;
            foreach (var (r, ok, sta, sec) in rows)
            {
                if (two && sec != last)
                {
                    last = sec;
                    // Sections 0 to 2 are named after the recipe's station, so the current
                    // station's own section reads "Workbench" or "Furnace".
                    string head = sec == 4 ? "Needs a station nearby" : sec == 3 ? "By hand" : r.Station == "furnace" ? "Furnace" : "Workbench";
                    Label(_craftList, head, 20, UIKit.Accent, TextAnchor.LowerLeft, FontStyle.Bold)
                        .rectTransform.sizeDelta = new Vector2(0, 34);
                }
                // Recipes whose station is out of reach are drawn faded, show where to go instead
                // of their ingredients, and get no MAKE button.
                var row = Panel(_craftList, "Recipe", new Color(0.16f, 0.17f, 0.21f, sta ? 0.95f : 0.5f), UIKit.RoundSmall);
                row.rectTransform.sizeDelta = new Vector2(0, 84);
                var icon = Icon(row.transform, Icons.Get(r.Out));
                Place(icon.rectTransform, 0, 0.5f, 10, 0, 64, 64);
                if (!sta) icon.color = new Color(1, 1, 1, 0.45f);
                Place(Label(row.transform, Items.Get(r.Out).Name + (r.Count > 1 ? $"  ×{r.Count}" : ""), 26, sta ? UIKit.Ink : UIKit.Dim, TextAnchor.UpperLeft, FontStyle.Bold).rectTransform,
                    0, 1, 88, -10, 360, 34);
                string needs = string.Join("   ", r.In.Select(x =>
                {
                    // Each ingredient is coloured by whether the pack holds enough of it.
                    bool have = P.Inv.Count(x.Item1) >= x.Item2;
                    return $"<color=#{ColorUtility.ToHtmlStringRGB(have ? UIKit.Good : UIKit.Bad)}>{x.Item2} {Items.DisplayName(x.Item1)}</color>";
                }));
                if (!sta) needs = r.Station == "furnace" ? "at a Furnace" : "at a Workbench";
                var req = Label(row.transform, needs, 20, UIKit.Dim, TextAnchor.UpperLeft, FontStyle.Normal);
                req.supportRichText = true;
                Place(req.rectTransform, 0, 1, 88, -46, 380, 30);
                if (sta)
                {
                    // The button is enabled only when the pack can pay.
                    var make = UIKit.Button(row.transform, "MAKE", () => Craft(r), 22, ok);
                    make.interactable = ok;
                    Place(make.transform as RectTransform, 1, 0.5f, -12, 0, 110, 52);
                }
            }
        }

        /// <summary>Which heading a recipe goes under: this station's first, then the
        /// workbench's, the furnace's, by hand, and last those needing a station you're not near.</summary>
        int Section(Recipe r, bool here)
        {
            if (!here) return 4;
            if (r.Station == null) return 3;
            if (r.Station == _station) return 0;
            if (r.Station == "workbench") return 1;
            return 2;
        }

        private void Craft(Recipe r)
        {
            var kb = Keyboard.current;
            // Shift crafts repeatedly, up to 64 times, stopping at the first failure.
            bool all = kb != null && kb.leftShiftKey.isPressed;
            int made = 0;
            do { if (!P.Inv.Craft(r)) break; made++; } while (all && made < 64);
            if (made > 0) Sfx.I?.Play("craft", 0.6f, 1f);
            // Smelting gives experience of (made + 0 or 1) / 2 in integers, so 3 smelts give 1 or
            // 2 and a single smelt gives 0 or 1.
            if (made > 0 && r.Station == "furnace") P.AddXp((made + UnityEngine.Random.Range(0, 2)) / 2);
            else if (made <= 0) Toast("No room for it");
            RebuildCraftingSoon();
        }

        void UpdateInventory(float dt)
        {
            // k walks _invSlots in the order LayoutSlots added them: in survival the main slots
            // first, then the hotbar.
            int k = 0;
            if (!P.Creative) for (int i = 9; i < 36; i++) _invSlots[k++].Show(P.Inv.Slots[i]);
            for (int i = 0; i < 9; i++) _invSlots[k++].Show(P.Inv.Slots[i]);
            for (int i = 0; i < _armSlots.Count; i++) _armSlots[i].Show(P.Inv.Slots[36 + i]);
            // Each armour point counts as 4% protection, so 5 points read 20%.
            if (_armText != null) _armText.text = P.Inv.ArmourPoints > 0 ? $"Protection {P.Inv.ArmourPoints * 4}%" : "";
            if (_box != null) for (int i = 0; i < _boxSlots.Count; i++) _boxSlots[i].Show(_box[i]);
            // Refreshes the bench slots and offers or trade buttons.
            UpdateWork();

            // What's on the mouse follows it.
            var sprite = _cursor.Empty ? null : Icons.Get(_cursor.Item);
            _cursorIcon.sprite = sprite;
            _cursorIcon.enabled = sprite != null;
            _cursorCount.text = !_cursor.Empty && _cursor.Count > 1 ? _cursor.Count.ToString() : "";
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // Converts the mouse position into the backpack's local space, with no camera, and
                // puts the icon there, anchored at the centre.
                RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_inv.transform, mouse.position.ReadValue(), null, out var at);
                _cursorIcon.rectTransform.anchoredPosition = at;
                _cursorIcon.rectTransform.anchorMin = _cursorIcon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _cursorIcon.transform.SetAsLastSibling();
                // Creative: a click on empty space clears the cursor.
                if (P.Creative && mouse.leftButton.wasPressedThisFrame && !_cursor.Empty && EventSystem.current != null && !EventSystem.current.IsPointerOverGameObject())
                    _cursor = Stack.None;
            }

            // Runs a pending recipe rebuild once its delay has passed.
            if (_rebuildTimer > 0)
            {
                _rebuildTimer -= dt;
                if (_rebuildTimer <= 0) RebuildCrafting();
            }
        }

        // ---------------- Work stations ----------------

        RectTransform _workGrid;
        /// <summary>
        /// Text beside the bench slots: the player's level and instructions, or why the anvil has
        /// no result.
        /// </summary>
        Text _workInfo;
        string _workShown;
        /// <summary>
        /// The villager's job index and seed, set by SetTrade and read when the trade list is laid
        /// out.
        /// </summary>
        int _tradeJob, _tradeSeed;
        /// <summary>
        /// The bench's two slots: the item, and the shards or the thing to add. They keep their
        /// contents across layouts until ReturnWork empties them on close.
        /// </summary>
        readonly Stack[] _work = new Stack[2];
        readonly List<SlotView> _workSlots = new();
        readonly List<Button> _offers = new();
        /// <summary>
        /// Seed for the enchanting offers, masked to a non-negative value at start and replaced
        /// after each enchantment.
        /// </summary>
        int _enchSeed = System.Environment.TickCount & 0x7FFFFFF;
        /// <summary>
        /// Minimum level for each of the three offer rows. Row k also costs k + 1 levels and k + 1
        /// shards.
        /// </summary>
        static readonly int[] OfferNeeds = { 5, 15, 30 };

        /// <summary>Work stations: the inventory window gains a small grid to work with:
        /// enchanting table and anvil, and a villager's trades. Whatever is on the bench comes
        /// back to the pack when the window closes.</summary>
        bool WorkStation => _station == "enchant" || _station == "anvil" || _station == "trade";

        /// <summary>Which villager's trades the next trade window shows.</summary>
        public void SetTrade(int job, int seed) { _tradeJob = job; _tradeSeed = seed; }

        /// <summary>
        /// Rebuilds the bench area for the current station. Stations without a bench get nothing,
        /// "trade" gets the trade list, and the rest get two slots, an info label and one button
        /// per offer.
        /// </summary>
        void LayoutWork()
        {
            if (_workGrid == null)
            {
                // Created once, in the crafting panel at the chest grid's position, and reused
                // afterwards.
                _workGrid = UIKit.Place(UIKit.Rect(_boxGrid.parent, "Work"), 0, 1, 26, -110, 600, 660);
            }
            // Tear down the previous station's bench.
            foreach (Transform c in _workGrid) Destroy(c.gameObject);
            // Clearing _workShown makes UpdateWork refresh the offers on the next frame.
            _workSlots.Clear(); _offers.Clear(); _workShown = null;
            _workGrid.gameObject.SetActive(WorkStation);
            _tradeRows.Clear();
            if (!WorkStation) return;
            if (_station == "trade") { LayoutTrade(); return; }

            bool ench = _station == "enchant";
            string[] labels = ench ? new[] { "Item", "Sunstone" } : new[] { "Item", "Add" };
            for (int i = 0; i < 2; i++)
            {
                int idx = i;
                var v = SlotView.Make(_workGrid, 88);
                Place(v.GetComponent<RectTransform>(), 0, 1, 20 + i * 130, -40, 88, 88);
                v.Click = b => WorkClick(idx, b);
                v.Hover = on => Tip(on ? _work[idx] : Stack.None);
                _workSlots.Add(v);
                Place(Label(_workGrid, labels[i], 20, UIKit.Dim, TextAnchor.MiddleCenter, FontStyle.Normal).rectTransform, 0, 1, 20 + i * 130 - 10, -8, 108, 28);
            }
            _workInfo = Label(_workGrid, "", 21, UIKit.Dim, TextAnchor.UpperLeft, FontStyle.Normal);
            Place(_workInfo.rectTransform, 0, 1, 290, -40, 300, 120);
            _workInfo.supportRichText = true;

            // The enchanting offers, or the anvil's one result.
            int rows = ench ? 3 : 1;
            for (int i = 0; i < rows; i++)
            {
                int n = i;
                // n copies i, so each button acts on its own row.
                var b = UIKit.Button(_workGrid, "", () => { if (ench) Enchant(n); else Combine(); }, 21, true);
                Place(b.transform as RectTransform, 0, 1, 0, -170 - i * 112, 600, 100);
                var t = b.GetComponentInChildren<Text>();
                t.alignment = TextAnchor.MiddleLeft;
                t.supportRichText = true;
                t.rectTransform.offsetMin = new Vector2(20, 0);
                _offers.Add(b);
            }
        }

        void WorkClick(int i, PointerEventData.InputButton button)
        {
            // Only items placed from the mouse are checked; taking items out always goes through.
            if (!_cursor.Empty)
            {
                var d = Items.Get(_cursor.Item);
                // At the enchanting table, the second slot takes only sunstone shards and the
                // first only items that Enchants allows.
                if (_station == "enchant" && i == 1 && _cursor.Item != "sunstone_shard") { Toast("Sunstone shards go there"); return; }
                if (_station == "enchant" && i == 0 && !Enchants.CanEnchant(d))
                {
                    Toast(d.Enchants != null ? "That's enchanted already" : "That can't be enchanted");
                    return;
                }
            }
            CursorClick(ref _work[i], button);
            // Forces the offer text to refresh.
            _workShown = null;
        }

        /// <summary>
        /// Empties both bench slots into the pack by the same rules as the mouse stack on close;
        /// whatever doesn't fit stays on the bench.
        /// </summary>
        void ReturnWork()
        {
            for (int i = 0; i < _work.Length; i++)
            {
                if (_work[i].Empty) continue;
                var s = _work[i];
                int left = s.Wear > 0 || s.Item.Contains("@") ? Put(s) : P.Inv.Add(s.Item, s.Count);
                if (left > 0) Toast("Your pack is full");
                _work[i] = left > 0 ? new Stack(s.Item, left) { Wear = s.Wear } : Stack.None;
            }
        }

        /// <summary>Into the first empty pack slot as it is; returns how many didn't fit.</summary>
        int Put(Stack s)
        {
            // Scans only the 36 pack slots, not the armour ones, and takes the stack whole or not
            // at all.
            for (int i = 0; i < 36; i++)
                if (P.Inv.Slots[i].Empty) { P.Inv.Slots[i] = s; return 0; }
            return s.Count;
        }

        void UpdateWork()
        {
            // Called every frame while the backpack is open.
            if (!WorkStation || _workGrid == null) return;
            if (_station == "trade")
            {
                // Each trade button is enabled every frame according to whether the pack can pay.
                foreach (var (o, b) in _tradeRows) b.interactable = CanTrade(o);
                return;
            }
            for (int i = 0; i < _workSlots.Count; i++) _workSlots[i].Show(_work[i]);
            // The offers depend only on these values, so their text and buttons are rebuilt only
            // when one of them changes.
            string key = _work[0].Item + "|" + _work[0].Wear + "|" + _work[1].Item + "|" + _work[1].Count + "|" + P.XpLevel + "|" + _enchSeed;
            if (key == _workShown) return;
            _workShown = key;
            if (_station == "enchant") ShowOffers();
            else ShowCombine();
        }

        /// <summary>A villager's price list: click a trade when your pack can pay.</summary>
        readonly List<(Trades.Offer o, Button b)> _tradeRows = new();

        /// <summary>
        /// Lays out one row per offer from Trades.For, with input icons, an arrow and the output;
        /// the job index is clamped into Jobs.
        /// </summary>
        void LayoutTrade()
        {
            var title = Label(_workGrid, "The " + Trades.Jobs[Mathf.Clamp(_tradeJob, 0, Trades.Jobs.Length - 1)].ToLowerInvariant() + " will trade:",
                22, UIKit.Dim, TextAnchor.MiddleLeft, FontStyle.Normal);
            Place(title.rectTransform, 0, 1, 0, -6, 600, 30);
            int row = 0;
            foreach (var o in Trades.For(_tradeJob, _tradeSeed))
            {
                var bar = Panel(_workGrid, "Offer", new Color(0.16f, 0.17f, 0.21f, 0.95f), UIKit.RoundSmall);
                Place(bar.rectTransform, 0, 1, 0, -44 - row * 86, 600, 78);
                // x advances 64 per icon and 48 past the arrow. With two inputs, the icons sit at
                // 12 and 76, the arrow at 140 and the output at 188.
                float x = 12;
                void ShowGood(string item, int n)
                {
                    var icon = Icon(bar.transform, Icons.Get(item)); Place(icon.rectTransform, 0, 0.5f, x, 0, 56, 56);
                    Fill(Shadowed(Label(icon.transform, n > 1 ? n.ToString() : "", 20, Color.white, TextAnchor.LowerRight, FontStyle.Bold), 2).rectTransform, -2);
                    // Hovering an icon describes that good in the tip line.
                    icon.gameObject.AddComponent<SlotHover>().Hover = on => Tip(on ? new Stack(item, n) : Stack.None);
                    x += 64;
                }
                ShowGood(o.In, o.InN);
                if (o.In2 != null) ShowGood(o.In2, o.In2N);
                Place(Label(bar.transform, "\u2192", 34, UIKit.Accent, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0.5f, x, 0, 40, 56);
                x += 48;
                ShowGood(o.Out, o.OutN);
                var b = UIKit.Button(bar.transform, "TRADE", () => Trade(o), 22, true);
                Place(b.transform as RectTransform, 1, 0.5f, -12, 0, 130, 54);
                _tradeRows.Add((o, b));
                row++;
            }
        }

        /// <summary>
        /// Checks both inputs against the pack.
        /// </summary>
        bool CanTrade(Trades.Offer o)
            => P.Inv.Count(o.In) >= o.InN && (o.In2 == null || P.Inv.Count(o.In2) >= o.In2N);

        void Trade(Trades.Offer o)
        {
            if (!CanTrade(o) || Items.Get(o.Out) == null) return;
            // A copy of the pack is taken before paying. If the goods don't fit, the copy is
            // written back so the pack is left as it was before the trade.
            var pack = (Stack[])P.Inv.Slots.Clone();
            P.Inv.Take(o.In, o.InN);
            if (o.In2 != null) P.Inv.Take(o.In2, o.In2N);
            // Enchanted goods go into one empty slot as a single stack; other goods merge.
            int left = o.Out.Contains("@") ? Put(new Stack(o.Out, 1)) : P.Inv.Add(o.Out, o.OutN);
            if (left > 0) { System.Array.Copy(pack, P.Inv.Slots, pack.Length); Toast("Your pack is full"); return; }
            // Each trade gives 1 or 2 experience.
            P.AddXp(1 + UnityEngine.Random.Range(0, 2));
            Sfx.I?.Play("trade", 0.6f, 1f);
        }

        /// <summary>
        /// Null reads as empty, and writing null stores empty.
        /// </summary>
        public string SignText { get => _signField.text ?? ""; set => _signField.text = value ?? ""; }

        public void EditSign(Vector3Int at, string current, System.Action<string> done)
        {
            // The editor is built the first time it is needed. done is called with the cleaned
            // text when the sign closes.
            if (_signPanel == null) BuildSign();
            _signDone = done;
            _signField.text = current ?? "";
            _signPanel.SetActive(true);
            EventSystem.current?.SetSelectedGameObject(_signField.gameObject);
            _signField.ActivateInputField();
        }

        public void CloseSign()
        {
            if (!SignOpen) return;
            // The callback runs after the panel is hidden and is then cleared, so a second close
            // does nothing.
            _signPanel.SetActive(false);
            _signDone?.Invoke(Containers.CleanSign(_signField.text));
            _signDone = null;
        }

        void BuildSign()
        {
            var panel = Panel(_root, "SignEditor", new Color(0, 0, 0, 0.45f), UIKit.White);
            Fill(panel.rectTransform, 0);
            _signPanel = panel.gameObject;
            var card = Panel(panel.transform, "Board", new Color(0.62f, 0.46f, 0.28f, 1), UIKit.RoundSmall);
            Place(card.rectTransform, 0.5f, 0.5f, 0, 40, 720, 330);
            Place(Shadowed(Label(panel.transform, "Write on the sign", 30, UIKit.Ink, TextAnchor.MiddleCenter, FontStyle.Bold), 2).rectTransform, 0.5f, 0.5f, 0, 250, 720, 44);
            _signField = UIKit.Field(card.transform, "Four lines, Enter for a new one", "", 34);
            _signField.lineType = InputField.LineType.MultiLineNewline;   // Enter is a line break here
            // Up to 90 characters in all.
            _signField.characterLimit = 90;
            Place(_signField.transform as RectTransform, 0.5f, 0.5f, 0, 0, 660, 270);
            _signField.textComponent.alignment = TextAnchor.MiddleCenter;
            // Done finishes through CloseSign, the same path used when the sign is closed from
            // outside.
            Place(UIKit.Button(panel.transform, "Done", CloseSign, 30).transform as RectTransform, 0.5f, 0.5f, 0, -190, 320, 72);
            _signPanel.SetActive(false);
        }

        /// <summary>The enchantments offered in row k, the same until the seed is rolled again.</summary>
        Dictionary<char, int> Offer(int k, ItemDef d)
            => Enchants.Roll(d, OfferNeeds[k], _enchSeed + k * 7919 + d.Id.GetHashCode());

        /// <summary>
        /// Fills the three offer buttons for the item on the bench.
        /// </summary>
        void ShowOffers()
        {
            var id = Items.Get(_work[0].Item);
            _workInfo.text = $"Your level: <b>{P.XpLevel}</b>\nPut in something to enchant and sunstone shards to pay with.";
            for (int i = 0; i < _offers.Count; i++)
            {
                var t = _offers[i].GetComponentInChildren<Text>();
                // Without an enchantable item, the rows list only their costs and stay disabled.
                if (id == null || !Enchants.CanEnchant(id))
                {
                    t.text = $"<b>{i + 1} level{(i > 0 ? "s" : "")}, {i + 1} shard{(i > 0 ? "s" : "")}</b>  ·  needs level {OfferNeeds[i]}";
                    _offers[i].interactable = false;
                    continue;
                }
                var ench = Offer(i, id);
                // A row is usable with the level and shards it needs, or in creative. A roll with
                // no enchantments keeps it disabled.
                bool can = (P.XpLevel >= OfferNeeds[i] && _work[1].Count >= i + 1) || P.Creative;
                string col = can ? "#FFFFFF" : "#8A8F99";
                t.text = $"<color={col}><b>{Enchants.Describe(ench)}</b>\n{i + 1} level{(i > 0 ? "s" : "")} and {i + 1} shard{(i > 0 ? "s" : "")}  ·  needs level {OfferNeeds[i]}</color>";
                _offers[i].interactable = can && ench.Count > 0;
            }
        }

        void Enchant(int k)
        {
            var id = Items.Get(_work[0].Item);
            if (id == null || !Enchants.CanEnchant(id)) return;
            // Rechecks what ShowOffers checked, because the click runs the offer from scratch.
            if (!P.Creative && (P.XpLevel < OfferNeeds[k] || _work[1].Count < k + 1)) return;
            var ench = Offer(k, id);
            if (ench.Count == 0) return;
            string item = Enchants.Make(id.Id, ench);
            if (Items.Get(item) == null) return;
            if (!P.Creative)
            {
                // Paying drops k + 1 levels and caps the points below the new level's threshold.
                // Example: at level 20, taking the second row drops the player to 18 and uses 2
                // shards.
                P.XpLevel -= k + 1; P.XpPoints = Mathf.Min(P.XpPoints, Xp.Next(P.XpLevel) - 1);
                _work[1].Count -= k + 1;
                if (_work[1].Count <= 0) _work[1] = Stack.None;
            }
            // The enchanted item keeps its wear.
            _work[0] = new Stack(item, 1) { Wear = _work[0].Wear };
            _enchSeed = UnityEngine.Random.Range(1, int.MaxValue);    // rolled again after each one
            Sfx.I?.Play("enchant", 0.7f, 1f);
            _workShown = null;   // rebuild the offers
        }

        /// <summary>The anvil's one result, or false with why: a worn tool mended by its own craft
        /// material (one piece per quarter of the tool) or combined with the same tool; a tool
        /// with an enchanted book worth its enchantments.</summary>
        bool AnvilResult(out Stack result, out int cost, out string why)
        {
            result = Stack.None; cost = 0; why = "";
            var id = Items.Get(_work[0].Item);   // the worn (or enchanted) tool
            var od = Items.Get(_work[1].Item);   // the fix, or the book
            if (id == null || od == null)
            {
                why = "Put a worn or plain tool in the first slot, and in the second the same tool, an enchanted book, or what it's made of.";
                return false;
            }
            // A copy of the tool's enchantments, which Merge can add to.
            var ench = id.Enchants != null ? new Dictionary<char, int>(id.Enchants) : new Dictionary<char, int>();
            string baseId = id.Base ?? id.Id, other = od.Base ?? od.Id;
            int wear = _work[0].Wear;
            if (baseId == other && id.Durability > 0)        // combine: both halves, plus 12%
            {
                // The remaining uses of both tools are added, and 12% of full durability comes off
                // the wear as a bonus. Example: durability 250 with wear 200 and 150 gives 50 +
                // 100 = 150 left, so the wear becomes 250 - 150 - 30 = 70.
                int left = (id.Durability - _work[0].Wear) + (od.Durability - _work[1].Wear);
                wear = Mathf.Max(0, id.Durability - left - id.Durability * 12 / 100);
                cost = 2 + Merge(ench, od.Enchants, id);
            }
            else if (other == "book" && od.Enchants != null)  // onto the tool
            {
                // Only enchantments that fit the tool count; the cost is 1 plus the levels gained.
                int added = Merge(ench, od.Enchants, id);
                if (added == 0) { why = "None of the book's enchantments fit that."; return false; }
                cost = 1 + added;
            }
            else if (id.Durability > 0 && Mends(baseId) == other)   // with its own stuff: mend it
            {
                if (_work[0].Wear == 0) { why = "That isn't worn."; return false; }
                // Each piece mends a quarter of full durability, and no more pieces are used than
                // the wear needs. Example: durability 250 and wear 140 give 140 / 62.5 = 2.24, so
                // 3 pieces bring the wear to 0; with only 2 pieces it falls to 140 - 125 = 15.
                int parts = Mathf.Min(_work[1].Count, Mathf.CeilToInt(_work[0].Wear / (id.Durability / 4f)));
                wear = Mathf.Max(0, _work[0].Wear - parts * id.Durability / 4);
                cost = parts;
            }
            else { why = "Those don't go together."; return false; }
            cost += ench.Count;                              // each enchantment costs a level
            // Outside creative, costs of 40 or more are refused.
            if (cost >= 40 && !P.Creative) { why = "Too costly: the anvil won't take it."; return false; }
            result = new Stack(Enchants.Make(baseId, ench), 1) { Wear = wear };
            // A combination whose resulting id is unknown is refused.
            if (Items.Get(result.Item) == null) { why = "Those don't go together."; return false; }
            return true;
        }

        /// <summary>
        /// Merges b's enchantments into a and returns the sum of the levels it raised them to.
        /// Equal levels go up by one, capped at the enchantment's maximum; otherwise the higher
        /// level wins. Example: 2 and 2 with a maximum of 3 become 3, costing 3; 3 and 1 stay at 3
        /// and cost nothing.
        /// </summary>
        static int Merge(Dictionary<char, int> a, Dictionary<char, int> b, ItemDef target)
        {
            if (b == null) return 0;
            int cost = 0;
            var kind = Items.Get(target.Base ?? target.Id);
            foreach (var (ch, lv) in b)
            {
                var k = Enchants.Find(ch);
                // Letters that Enchants doesn't know are skipped.
                if (k == null) continue;
                // A book takes any enchantment; anything else takes only those that fit its kind.
                if (kind.Id != "book" && !k.Fits(kind)) continue;
                a.TryGetValue(ch, out int have);
                int to = have == lv ? Mathf.Min(k.Max, have + 1) : Mathf.Max(have, lv);
                if (to > have) { cost += to; a[ch] = to; }
            }
            return cost;
        }

        /// <summary>What mends a tool of this family, a quarter per piece; null if nothing does.</summary>
        static string Mends(string id)
            => id.StartsWith("iron_") ? "iron_ingot" : id.StartsWith("copper_") ? "copper_ingot" : id.StartsWith("gold_") ? "gold_ingot"
             : id.StartsWith("stone_") ? "cobble" : id.StartsWith("wood_") ? "oak_planks" : id.StartsWith("hide_") ? "hide" : id.StartsWith("leather_") ? "hide" : null;

        /// <summary>
        /// Shows the anvil's result and its cost, or the reason there is none. The button works
        /// only when the player's level covers the cost, or in creative.
        /// </summary>
        void ShowCombine()
        {
            var t = _offers[0].GetComponentInChildren<Text>();
            if (AnvilResult(out var res, out int cost, out var why))
            {
                bool can = P.Creative || P.XpLevel >= cost;
                _workInfo.text = $"Your level: <b>{P.XpLevel}</b>";
                t.text = $"<b>{Items.Get(res.Item).Name}</b>\n<color={(can ? "#FFFFFF" : "#E06A5A")}>{cost} level{(cost == 1 ? "" : "s")}</color>";
                _offers[0].interactable = can;
                return;
            }
            _workInfo.text = $"Your level: <b>{P.XpLevel}</b>\n{why}";
            t.text = "<b>Combine</b>";
            _offers[0].interactable = false;
        }

        /// <summary>
        /// Applies the result AnvilResult gives, after checking the level again.
        /// </summary>
        void Combine()
        {
            if (!AnvilResult(out var res, out int cost, out _)) return;
            if (!P.Creative && P.XpLevel < cost) return;
            var id = Items.Get(_work[0].Item);
            var od = Items.Get(_work[1].Item);
            string baseId = id.Base ?? id.Id, other = od.Base ?? od.Id;
            // Combining or adding a book uses up one item from the second slot. Mending uses as
            // many pieces as the repair needs, counted as in AnvilResult.
            int take = 1;
            if (id.Durability > 0 && Mends(baseId) == other && baseId != other)
                take = Mathf.Min(_work[1].Count, Mathf.CeilToInt(_work[0].Wear / (id.Durability / 4f)));
            // Paying levels caps the points the same way Enchant does.
            if (!P.Creative) { P.XpLevel -= cost; P.XpPoints = Mathf.Min(P.XpPoints, Xp.Next(P.XpLevel) - 1); }
            _work[1].Count -= take;
            if (_work[1].Count <= 0) _work[1] = Stack.None;
            _work[0] = res;
            Sfx.I?.Play("anvil", 0.7f, 1f);
            _workShown = null;
        }
    }
}

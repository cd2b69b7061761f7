using System.Collections.Generic;
using UnityEngine;
using Stratum.Core;

namespace Stratum.Game
{
    /// <summary>
    /// The words on signs, shown in the world as a TextMesh in front of each sign.
    /// Which block is there is what decides when they are shown: while no sign stands
    /// at a place, its words are not drawn.
    /// </summary>
    public sealed class SignView : MonoBehaviour
    {
        /// <summary>
        /// _texts keeps the words even while their block is gone, so a sign placed again shows them
        /// once more. _shown holds only what is drawn.
        /// </summary>
        readonly Dictionary<Vector3Int, string> _texts = new Dictionary<Vector3Int, string>();
        readonly Dictionary<Vector3Int, GameObject> _shown = new Dictionary<Vector3Int, GameObject>();
        VoxelWorld _world;
        float _check;

        public static SignView Create(VoxelWorld world)
        {
            var view = new GameObject("Signs").AddComponent<SignView>();
            view._world = world;
            return view;
        }

        /// <summary>What is on the sign at this place, or nothing when there is none. The UI
        /// uses this to open the editor pre-filled with what is already written there.</summary>
        public string TextAt(Vector3Int at) => _texts.TryGetValue(at, out var t) ? t : "";
        /// <summary>Replaces (or removes, when the text is blank) what is shown at this place.</summary>
        public void Set(Vector3Int at, string text)
        {
            // The old object is destroyed first, so each place has at most one drawn text.
            if (_shown.TryGetValue(at, out var old)) { Destroy(old); _shown.Remove(at); }
            if (string.IsNullOrWhiteSpace(text)) { _texts.Remove(at); return; }
            _texts[at] = text; Build(at);
        }

        void Update()
        {
            // Runs at most every 0.5 s. Blocks changing in between show up late.
            if ((_check -= Time.deltaTime) > 0) return;   // cheap: a few blocks look-ups, only a few times a second
            _check = 0.5f;
            foreach (var pair in _texts)
            {
                var at = pair.Key;
                var b = Blocks.Get(_world.Get(at.x, at.y, at.z));
                bool sign = b.BaseId == Blocks.Sign, wall = b.BaseId == Blocks.WallSign;
                bool had = _shown.ContainsKey(at);
                if ((sign || wall) && !had) Build(at);          // appeared: draw it
                // Destroying it only hides it. The words stay in _texts.
                if (!(sign || wall) && had) { Destroy(_shown[at]); _shown.Remove(at); }   // gone: hide it
            }
        }

        void Build(Vector3Int at)
        {
            // Build can be asked for a place whose words were removed. Then there is nothing to
            // draw.
            if (!_texts.TryGetValue(at, out var text)) return;
            var b = Blocks.Get(_world.Get(at.x, at.y, at.z));
            bool sign = b.BaseId == Blocks.Sign;
            if (!sign && b.BaseId != Blocks.WallSign) return;     // nothing sign-like here right now
            var go = new GameObject("Sign text");
            go.transform.SetParent(transform, false);
            // Facing 0 to 3 gives a turn of 0, 90, 180 or 270 degrees.
            var rot = Quaternion.Euler(0, b.Facing * 90, 0);
            // A floor sign's words sit across its face, just in front (its Facing says which way
            // that face looks). A wall sign's lie on the plank standing out from the wall.
            var local = sign ? new Vector3(0f, 0.75f, -0.0665f) : new Vector3(0f, 0.5f, 0.371f);
            // The offset turns with the sign. A floor sign at facing 1 sits at x + 0.5 - 0.0665,
            // 0.75 above the block base.
            go.transform.position = new Vector3(at.x + 0.5f, at.y, at.z + 0.5f) + rot * local;
            go.transform.rotation = rot;
            var tm = go.AddComponent<TextMesh>();
            tm.font = UIKit.Font;
            tm.fontSize = 48;
            tm.characterSize = 0.021f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.lineSpacing = 0.9f;
            tm.color = new Color(0.16f, 0.10f, 0.05f);
            tm.text = text;
            // The text is drawn with the font's own material.
            tm.GetComponent<MeshRenderer>().sharedMaterial = UIKit.Font.material;
            _shown[at] = go;
        }
    }
}

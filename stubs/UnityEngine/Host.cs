// Stands in for the Unity player itself (not Unity API): it boots the game and runs its frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Plays the Unity player's part for the game. Boot runs every static method marked
    /// [RuntimeInitializeOnLoadMethod] in this assembly and in those that reference UnityEngine.
    /// Each Frame advances time, latches input edges, sends Start then Update, destroys what
    /// Destroy queued (including whatever gets queued while destroying) and lays out the enabled
    /// layout groups. Unlike Unity's player, Frame sends no FixedUpdate or LateUpdate and has no
    /// rendering step.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<Object> _doomed = new List<Object>();
        static Vector2 _move, _scroll;

        // Set when the game calls Application.Quit.
        public static bool QuitAsked { get; internal set; }

        // Runs every [RuntimeInitializeOnLoadMethod], as Unity's player does when it starts a game with no scenes.
        public static void Boot()
        {
            if (File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "Stratum.dll"))) Assembly.Load("Stratum");
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a == typeof(Host).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine"))
                    foreach (var t in a.GetTypes())
                        foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
        }

        public static void Frame(float seconds)
        {
            Time.Advance(seconds);
            Keyboard.current.Edges();
            var mouse = Mouse.current;
            mouse.Edges();
            mouse.delta.Value = _move;
            mouse.scroll.Value = _scroll;
            _move = _scroll = Vector2.zero;

            // behaviours added during this frame's Updates start on the next frame
            var live = Objects.ToArray().SelectMany(g => g._comps).OfType<MonoBehaviour>().ToArray();
            foreach (var b in live) if (b.Live && !b._started) { b._started = true; MonoBehaviour.Send(b, "Start"); }
            foreach (var b in live) if (b.Live) MonoBehaviour.Send(b, "Update");
            Flush();
            foreach (var l in Object.FindObjectsOfType<UI.LayoutGroup>()) if (l.enabled) l.Lay();
        }

        // Destroys every object and starts time, input and PlayerPrefs over (for tests, run one at a time).
        public static void Reset()
        {
            foreach (var g in Objects.ToArray()) Kill(g);
            Flush();
            Time.Zero();
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            _move = _scroll = Vector2.zero;
            Cursor.lockState = CursorLockMode.None;
            QuitAsked = false;
            PlayerPrefs.Forget();
        }

        public static void Key(Key k, bool down)
        {
            var kb = Keyboard.current;
            kb[k].Set(down);
            if (k == InputSystem.Key.LeftShift || k == InputSystem.Key.RightShift)
                kb.shiftKey.Set(kb[InputSystem.Key.LeftShift].isPressed || kb[InputSystem.Key.RightShift].isPressed);
        }

        // 0 left, 1 right, 2 middle.
        public static void MouseButton(int b, bool down)
        {
            var m = Mouse.current;
            (b == 0 ? m.leftButton : b == 1 ? m.rightButton : m.middleButton).Set(down);
        }

        public static void MouseMove(Vector2 delta) => _move += delta;
        public static void MouseAt(Vector2 screenPos) => Mouse.current.position.Value = screenPos;
        public static void Scroll(float y) => _scroll += new Vector2(0f, y);

        internal static void Doom(Object o) => _doomed.Add(o);

        static void Flush()
        {
            while (_doomed.Count > 0)
            {
                var doomed = _doomed.ToArray();
                _doomed.Clear();
                foreach (var o in doomed) Kill(o);
            }
        }

        static void Kill(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform c in g.transform) Kill(c.gameObject);
                foreach (var c in g._comps.ToArray()) End(c);
                g.transform._parent?._children.Remove(g.transform);
                Objects.Remove(g);
            }
            else if (o is Component c)
            {
                // a Transform goes only with its GameObject
                if (c is Transform) return;
                End(c);
                c.gameObject._comps.Remove(c);
                return;
            }
            o._destroyed = true;
        }

        static void End(Component c)
        {
            if (c is MonoBehaviour m && m._awake)
            {
                if (m.enabled && m.gameObject.activeInHierarchy) MonoBehaviour.Send(m, "OnDisable");
                MonoBehaviour.Send(m, "OnDestroy");
            }
            c._destroyed = true;
        }
    }
}

// Stand-in for Unity's Input System package: keyboard and mouse states that the Host sets between frames.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds keyboard and mouse state that Host.Key, Host.MouseButton and the mouse methods set.
    /// Host.Frame calls Edges, so a press made between frames shows in wasPressedThisFrame for one
    /// frame.
    /// </summary>
    public enum Key { Space, Enter, Tab, A, C, D, S, V, W, LeftShift, RightShift, LeftCtrl, NumpadEnter, Escape, E, F1, F3,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, T, Slash }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();

        internal void Edges() { leftButton.Edge(); rightButton.Edge(); middleButton.Edge(); }
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var c) ? c : _keys[key] = new KeyControl();

        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl cKey => this[Key.C];
        public KeyControl vKey => this[Key.V];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];

        // Either shift key.
        public ButtonControl shiftKey { get; } = new ButtonControl();

        internal void Edges()
        {
            foreach (var c in _keys.Values) c.Edge();
            shiftKey.Edge();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool _pressed;

        public bool isPressed { get; private set; }

        // A press counts during the first frame after it.
        public bool wasPressedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            if (down && !isPressed) _pressed = true;
            // isPressed changes as soon as the Host sets it, rather than at the next frame's input
            // update as in Unity.
            isPressed = down;
        }

        internal void Edge()
        {
            wasPressedThisFrame = _pressed;
            _pressed = false;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 Value;

        public Vector2 ReadValue() => Value;
    }
}

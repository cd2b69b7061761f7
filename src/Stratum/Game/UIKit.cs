/*
 * Builds the game's uGUI elements from code with one shared palette, font and set of generated
 * rounded sprites. Root makes the canvas a screen hangs from. Rect makes the bare child
 * RectTransform that Panel, Label and Icon add a graphic to, and Field, Scroll, Button and Slider
 * are in turn assembled from Panel and Label. Place and Fill lay out any RectTransform against its
 * parent. Each builder returns the component it made so the caller can keep configuring it, and
 * SetText relabels a Button made here.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stratum.Game
{
    /// <summary>
    /// The uGUI pieces every screen is built from, in code: one look for the whole game.
    /// </summary>
    public static class UIKit
    {
        /// <summary>
        /// Accent fills primary buttons and slider fills, Ink colours text on dark backgrounds, and
        /// Dim, scaled down, tints field placeholders.
        /// </summary>
        public static readonly Color Accent = new Color(0.96f, 0.71f, 0.29f), Ink = new Color(0.95f, 0.94f, 0.9f), Dim = new Color(0.64f, 0.66f, 0.7f),
            Good = new Color(0.5f, 0.86f, 0.45f), Bad = new Color(0.88f, 0.42f, 0.35f), PanelCol = new Color(0.08f, 0.09f, 0.11f, 0.94f);
        /// <summary>
        /// Secondary backs non-primary buttons; OnAccent is the dark text drawn on Accent.
        /// </summary>
        static readonly Color Secondary = new Color(0.15f, 0.16f, 0.19f, 0.95f), OnAccent = new Color(0.12f, 0.08f, 0.04f);

        /// <summary>
        /// White has radius 0, so every pixel is opaque; Circle's radius is half its 64-pixel size,
        /// so the whole sprite is a disc; RoundSmall keeps 10-pixel corners.
        /// </summary>
        public static readonly Sprite White = Rounded(4, 0), Circle = Rounded(64, 32), RoundSmall = Rounded(32, 10);
        /// <summary>
        /// One dynamic font from the operating system at size 32, given to every Label made here.
        /// </summary>
        public static readonly Font Font = Font.CreateDynamicFontFromOSFont("Arial", 32);

        // A white square with corners of radius r, sliced so the corners keep their size however big the panel.
        static Sprite Rounded(int size, float r)
        {
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are how far the pixel centre lies past the straight inner square
                    // of half-width size/2 - r, and both are 0 away from the corners. Example for
                    // size 32 and r 10: pixel (0,0) gets 15.5 - 6 = 9.5 on each axis.
                    float dx = Mathf.Max(0, Mathf.Abs(x + 0.5f - size / 2f) - (size / 2f - r)), dy = Mathf.Max(0, Mathf.Abs(y + 0.5f - size / 2f) - (size / 2f - r));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Inside the corner arc alpha is 1, and across the edge it falls off over
                    // about one pixel: in the example d is about 13.4, and 10 - 13.4 + 0.5 clamps
                    // to 0, so the pixel is fully transparent.
                    px[x + y * size] = new Color(1, 1, 1, d <= 0 ? 1 : Mathf.Clamp01(r - d + 0.5f));
                }
            // Clamped edges stop sampling from wrapping around to the opposite side when the
            // sprite is scaled.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels(px); tex.Apply();
            // The border of r on every side is the nine-slice margin that Image.Type.Sliced keeps
            // unstretched; the pivot is at the centre, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(r, r, r, r));
        }

        public static Canvas Root(string name, int sortOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // sortOrder decides which overlay canvas draws over which; a higher value draws on
            // top.
            canvas.sortingOrder = sortOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            // Scaled against a 1920 by 1080 reference, weighing width and height equally, so the
            // sizes passed to the other builders are in those reference units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            Fill((RectTransform)go.transform);
            // Buttons, sliders and fields need an EventSystem for pointer input; one is made only
            // if none is current, so several Roots share it.
            if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // false keeps the new rect's local position, scale and rotation instead of preserving
            // its world placement.
            rt.SetParent(parent, false);
            return rt;
        }

        // The pivot sits on the anchor, so x and y measure from the same corner the anchor names.
        public static RectTransform Place(RectTransform rt, float ax, float ay, float x, float y, float w, float h)
        {
            // Example: ax 1, ay 0, x -20, y 20 puts the rect's bottom-right corner 20 units left
            // of and 20 units above the parent's bottom-right corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        public static void Fill(RectTransform rt, float inset = 0)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // offsetMax is negated so that a positive inset moves every edge inward by the same
            // amount.
            rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, -inset);
        }

        public static Image Panel(Transform parent, string name, Color col, Sprite sprite)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.color = col;
            img.sprite = sprite;
            // Sliced only when there is a sprite, so rounded corners keep their size; without one
            // the Image is a plain coloured rectangle.
            img.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            return img;
        }

        // Words never catch the pointer: it belongs to whatever they are written on.
        public static Text Label(Transform parent, string text, int size, Color col, TextAnchor anchor = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
        {
            var t = Rect(parent, "Label").gameObject.AddComponent<Text>();
            t.font = Font; t.text = text; t.fontSize = size; t.color = col; t.alignment = anchor; t.fontStyle = style;
            t.raycastTarget = false;
            return t;
        }

        public static Text Shadowed(Text t, float dist = 1.5f)
        {
            var s = t.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0, 0, 0, 0.6f);
            s.effectDistance = new Vector2(dist, -dist);
            return t;
        }

        // An empty icon (what the mouse carries) must not stand between the pointer and the slots under it.
        public static Image Icon(Transform parent, Sprite s)
        {
            var img = Rect(parent, "Icon").gameObject.AddComponent<Image>();
            img.sprite = s;
            img.raycastTarget = s != null;
            return img;
        }

        public static InputField Field(Transform parent, string placeholder, string text, int size)
        {
            var back = Panel(parent, "Field", new Color(0.04f, 0.045f, 0.06f, 0.9f), RoundSmall);
            var f = back.gameObject.AddComponent<InputField>();
            f.targetGraphic = back;
            // Multiplying Dim by 0.7 darkens it and also lowers its alpha to 0.7, since a Color
            // times a float scales all four channels.
            var ph = Label(back.transform, placeholder, size, Dim * 0.7f, TextAnchor.MiddleLeft, FontStyle.Italic);
            var tx = Label(back.transform, "", size, Ink, TextAnchor.MiddleLeft);
            // Both texts fill the field less 16 units at the sides and 4 at the top and bottom, so
            // the typed text and the placeholder line up.
            foreach (var l in new[] { ph, tx }) { Fill(l.rectTransform); l.rectTransform.offsetMin = new Vector2(16, 4); l.rectTransform.offsetMax = new Vector2(-16, -4); }
            f.placeholder = ph;
            f.textComponent = tx;
            f.text = text;
            return f;
        }

        // Vertical only; the content hangs from the top and grows with what is put in it.
        public static ScrollRect Scroll(Transform parent, out RectTransform content)
        {
            var view = Panel(parent, "Scroll", Color.white, null);
            // The white viewport image serves only as the Mask's shape: with showMaskGraphic false
            // it clips the children without being drawn itself.
            view.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var sr = view.gameObject.AddComponent<ScrollRect>();
            content = Rect(view.transform, "Content");
            // Content stretches across the full width, sits at the top and pivots on its top edge,
            // so when the size fitter makes it taller the extra height goes downward.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(0.5f, 1);
            content.anchoredPosition = Vector2.zero; content.sizeDelta = Vector2.zero;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.content = content; sr.viewport = view.rectTransform;
            // Clamped stops dragging past either end; a sensitivity of 40 sets how far one wheel
            // step scrolls.
            sr.horizontal = false; sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 40;
            return sr;
        }

        public static Button Button(Transform parent, string text, Action onClick, int size = 30, bool primary = true)
        {
            // The GameObject takes the button's text as its name; primary buttons use Accent with
            // OnAccent text, the others Secondary with Ink.
            var img = Panel(parent, text, primary ? Accent : Secondary, RoundSmall);
            var b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            b.onClick.AddListener(() => onClick());
            Fill(Label(img.transform, text, size, primary ? OnAccent : Ink, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 4);
            return b;
        }

        public static Slider Slider(Transform parent, float min, float max, float value, bool whole, Action<float> onChange)
        {
            var rt = Rect(parent, "Slider");
            var s = rt.gameObject.AddComponent<Slider>();
            var track = Panel(rt, "Track", new Color(0.05f, 0.05f, 0.06f, 0.8f), RoundSmall).rectTransform;
            // The track is a 10-unit-high bar stretched across the slider and centred vertically;
            // the fill stretches over the track, and the handle is a 28-unit circle.
            track.anchorMin = new Vector2(0, 0.5f); track.anchorMax = new Vector2(1, 0.5f); track.sizeDelta = new Vector2(0, 10);
            var fill = Panel(track, "Fill", Accent, RoundSmall).rectTransform;
            Fill(fill);
            var handle = Panel(rt, "Handle", Ink, Circle);
            handle.rectTransform.sizeDelta = new Vector2(28, 28);
            s.fillRect = fill; s.handleRect = handle.rectTransform; s.targetGraphic = handle;
            // value is set after the range so it is clamped into it, and the listener is added
            // only afterwards, so setting the starting value does not call onChange.
            s.wholeNumbers = whole; s.maxValue = max; s.minValue = min; s.value = value;
            s.onValueChanged.AddListener(v => onChange(v));
            return s;
        }

        /// <summary>
        /// Takes the first Text under the button, inactive ones included; Button gives it exactly
        /// one, its label.
        /// </summary>
        public static void SetText(Button b, string text) => b.GetComponentInChildren<Text>(true).text = text;
    }
}

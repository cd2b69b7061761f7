/*
 * Builds and refreshes one slot. Make puts an icon, a wear bar and a count label inside a back
 * panel, and Show redraws them from whatever Stack the caller passes. A click goes to Click with
 * the pointer button; hover comes from SlotHover.
 */
using System;
using Stratum.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stratum.Game
{
    /// <summary>
    /// One square slot: its back, the item's icon, the count and how worn it is. It shows a stack; what
    /// a click does is up to whoever made it.
    /// </summary>
    public sealed class SlotView : SlotHover, IPointerClickHandler
    {
        public Image Back;
        public Action<PointerEventData.InputButton> Click;
        Image _icon, _wear;
        Text _count;
        float _size;

        public static SlotView Make(Transform parent, float size)
        {
            var back = UIKit.Panel(parent, "Slot", new Color(0.2f, 0.21f, 0.25f, 0.9f), UIKit.RoundSmall);
            back.rectTransform.sizeDelta = new Vector2(size, size);
            var v = back.gameObject.AddComponent<SlotView>();
            v.Back = back; v._size = size;
            v._icon = UIKit.Icon(back.transform, null);
            UIKit.Fill(v._icon.rectTransform, size * 0.14f);
            v._wear = UIKit.Panel(back.transform, "Wear", UIKit.Good, UIKit.White);
            // The bar ignores pointer raycasts, so it takes no clicks or hover meant for the slot
            // beneath it.
            v._wear.raycastTarget = false;
            v._count = UIKit.Shadowed(UIKit.Label(back.transform, "", (int)(size * 0.3f), Color.white, TextAnchor.LowerRight, FontStyle.Bold), 2);
            UIKit.Fill(v._count.rectTransform, 5);
            v.Show(Stack.None);
            return v;
        }

        public void Show(Stack s)
        {
            var sprite = s.Empty ? null : Icons.Get(s.Item);
            _icon.sprite = sprite;
            _icon.enabled = sprite != null;
            _count.text = !s.Empty && s.Count > 1 ? s.Count.ToString() : "";
            int uses = s.Empty ? 0 : Items.Get(s.Item)?.Durability ?? 0;
            bool worn = uses > 0 && s.Wear > 0;
            _wear.gameObject.SetActive(worn);
            if (!worn) return;
            // left is the share of uses remaining. Durability 100 and Wear 25 give 0.75, so the
            // length passed to Place is three quarters of the inner width between the insets. The
            // colour then sits three quarters of the way from Bad to Good.
            float left = Mathf.Clamp01(1 - (float)s.Wear / uses), inset = _size * 0.14f;
            UIKit.Place(_wear.rectTransform, 0, 0, inset, inset * 0.6f, (_size - 2 * inset) * left, 5);
            _wear.color = Color.Lerp(UIKit.Bad, UIKit.Good, left);
        }

        public void OnPointerClick(PointerEventData eventData) => Click?.Invoke(eventData.button);
    }
}

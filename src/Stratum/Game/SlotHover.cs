using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Stratum.Game
{
    /// <summary>Tells when the pointer comes onto a thing and leaves it (for the tips under a slot or an icon).</summary>
    public class SlotHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Action<bool> Hover;

        public void OnPointerEnter(PointerEventData eventData) => Hover?.Invoke(true);
        public void OnPointerExit(PointerEventData eventData) => Hover?.Invoke(false);
    }
}

/*
 * Builds a SlotView under a fresh UI root. It shows a stack's count as text, leaves the text empty
 * for a count of one, and reports the pressed pointer button through its Click callback.
 * Host.Reset clears the global engine state before building.
 */
using System.Linq;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Stratum.Tests
{
    public class SlotViewTests
    {
        [Fact]
        public void ShowsTheCountAndPassesOnTheButtonPressed()
        {
            Host.Reset();
            var slot = SlotView.Make(UIKit.Root("Test", 0).transform, 80);
            PointerEventData.InputButton? pressed = null;
            slot.Click = b => pressed = b;

            slot.Show(new Stack("coal", 12));
            Assert.Contains(slot.GetComponentsInChildren<Text>(), t => t.text == "12");
            slot.Show(new Stack("coal", 1));   // a single one shows no number
            Assert.All(slot.GetComponentsInChildren<Text>(), t => Assert.Equal("", t.text));

            // Calling OnPointerClick directly stands in for a real click. The button arrives at
            // Click unchanged.
            slot.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right });
            Assert.Equal(PointerEventData.InputButton.Right, pressed);
        }
    }
}

/*
 * Tests digging, placing, striking, mounting, eating, chests and signs through Joined, which
 * builds a small stone floor with the player at (0.5, 200, 0.5) and ticks the link, creatures and
 * HUD every frame. Each test aims with LookAt, which sets yaw and pitch from the eye to a point.
 * It then holds a mouse button with Press for a given time and reads world cells, the inventory or
 * the HUD. Dispose resets the host after every test.
 */
using System;
using System.Linq;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Stratum.Tests
{
    public class HandsTests : IDisposable
    {
        public void Dispose() => Host.Reset();

        [Fact]
        public void StoneDugWithAPickGivesCobbleAndLeavesAirButByHandGivesNothing()
        {
            var g = new Joined();
            // Two stone blocks at z 2, just ahead of the player.
            g.World.Set(0, 200, 2, Blocks.Stone);
            g.World.Set(1, 200, 2, Blocks.Stone);
            g.Hold("wood_pickaxe", 1);
            g.LookAt(0.5f, 200.5f, 2.5f);
            g.Press(0, 1.3f);                          // 1.5 x 1.5 / 2 seconds with a wooden pick
            Assert.Equal(Blocks.Air, g.World.Get(0, 200, 2));
            Assert.Equal(1, g.Player.Inv.Count("cobble"));
            // One block dug wears the pick by 1.
            Assert.Equal(1, g.Player.Inv.Held.Wear);

            // Switching to slot 1 leaves the pick behind, so the next block is dug by hand.
            g.Player.Inv.Selected = 1;
            g.LookAt(1.5f, 200.5f, 2.5f);
            Host.MouseButton(0, true);
            g.Run(6);
            // After six seconds the stone still stands, because 7.5 are needed. At eight seconds
            // it is gone.
            Assert.Equal(Blocks.Stone, g.World.Get(1, 200, 2));   // 1.5 x 5 seconds by hand
            g.Run(2);
            Host.MouseButton(0, false);
            Assert.Equal(Blocks.Air, g.World.Get(1, 200, 2));
            // The count is still 1, so digging by hand gave no cobble.
            Assert.Equal(1, g.Player.Inv.Count("cobble"));
        }

        [Fact]
        public void APlacedBlockIsSetAndTakenFromTheStackButNeverInsideThePlayer()
        {
            var g = new Joined();
            g.Hold("cobble", 5);
            // Aiming at y 199.9 hits the top face of floor cell (0, 199, 2), so the block goes
            // into (0, 200, 2) above it.
            g.LookAt(0.5f, 199.9f, 2.5f);
            g.Press(1);
            Assert.Equal(Blocks.Cobble, g.World.Get(0, 200, 2));
            Assert.Equal(4, g.Player.Inv.Held.Count);

            // The player occupies (0, 200, 0), so placing there is refused and the stack stays at
            // 4.
            g.LookAt(0.5f, 199.9f, 0.5f);             // the floor under the player's feet
            g.Press(1);
            Assert.Equal(Blocks.Air, g.World.Get(0, 200, 0));
            Assert.Equal(4, g.Player.Inv.Held.Count);
        }

        [Fact]
        public void AStruckCreatureIsHurtOnceTheArmIsBack()
        {
            var g = new Joined();
            foreach (var (x, z) in new[] { (-1, 2), (1, 2), (0, 3) })
                for (int y = 200; y < 202; y++) g.World.Set(x, y, z, Blocks.Stone);   // a pen, so it stays where it is struck
            g.Link.Sim.Park(MobKind.Cow, 0.5f, 200, 2.5f, 0);
            var cow = g.Link.Sim.All.Last();
            g.Hold("wood_sword", 1);
            g.LookAt(0.5f, 200.7f, 2.5f);
            // The first strike takes 4 of the cow's 10 health, and the second, pressed right
            // after, does nothing.
            g.Press(0);
            g.Press(0);                                // too soon
            Assert.Equal(10f - 4f, cow.Health);
            // After 0.6 seconds the arm is back, and a fresh strike takes 6 down to 2.
            g.Run(0.6f);
            g.LookAt(cow.X, cow.Y + 0.7f, cow.Z);
            g.Press(0);
            Assert.Equal(2f, cow.Health);
        }

        [Fact]
        public void ACartOnARailIsAimedAtAboveTheRailAndGotInto()
        {
            var g = new Joined();
            g.Link.Mounted += g.Player.GetIn;
            g.World.Set(0, 200, 1, Blocks.Rail);
            g.Link.Sim.Park(MobKind.Minecart, 0.5f, 200, 1.5f, 0);
            // The player stands at z 0.6, close to the cart at z 1.5.
            g.Player.Feet = new Vector3(0.5f, 200, 0.6f);
            g.Run(0.1f);
            g.LookAt(0.5f, 200.5f, 1.5f);             // steeply down: into the rail's cell through its top, then the cart's
            g.Press(1);
            Assert.Equal(MobKind.Minecart, g.Player.Riding);
        }

        [Fact]
        public void FoodHeldLongEnoughIsEatenOneAtATime()
        {
            var g = new Joined();
            g.Player.Food = 10;
            g.Hold("bread", 2);
            g.LookAt(0.5f, 230, 3);
            // Food starts at 10. Letting go after 0.8 seconds eats nothing; holding 1.8 seconds
            // eats one bread, adds 5 and leaves one.
            g.Press(1, 0.8f);                          // let go half way
            Assert.Equal(10f, g.Player.Food);
            g.Press(1, 1.8f);
            Assert.Equal(15f, g.Player.Food);
            Assert.Equal(1, g.Player.Inv.Held.Count);
        }

        [Fact]
        public void AChestOpenedFilledAndClosedKeepsItsStacks()
        {
            var g = new Joined();
            g.Hold("chest", 1);
            g.Player.Inv.Slots[9] = new Stack("cobble", 10);
            g.LookAt(0.5f, 199.9f, 2.5f);
            // The chest is placed like a block at (0, 200, 2), and a second right press on it
            // opens it.
            g.Press(1);
            g.LookAt(0.5f, 200.5f, 2.5f);
            g.Press(1);
            Assert.True(g.Hud.BoxOpen);
            Host.Key(Key.LeftShift, true);
            // A shift-click on the first Grid slot moves that stack across. No cobble left in the
            // pack after closing means all ten went into the chest.
            Click(Slot(g, "Grid"));
            Host.Key(Key.LeftShift, false);
            g.Hud.CloseInventory();
            Assert.Equal(0, g.Player.Inv.Count("cobble"));

            // Still aimed at the chest, so pressing again reopens it, and "10" must be among its
            // slot texts.
            g.Press(1);
            Assert.Contains(Slot(g, "Crafting/Chest").GetComponentsInChildren<Text>(), t => t.text == "10");
        }

        /// <summary>
        /// Follows the HUD's path to a grid panel and takes its i-th SlotView.
        /// </summary>
        static SlotView Slot(Joined g, string grid, int i = 0) => g.Hud.transform.Find("HudCanvas/Backpack/Panel/" + grid).GetComponentsInChildren<SlotView>()[i];

        static void Click(SlotView slot) => slot.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

        [Fact]
        public void ClosingThePackPutsBackAWornToolAsItIsAndKeepsWhatDoesNotFitOnTheMouseAndTheBench()
        {
            var g = new Joined();
            var inv = g.Player.Inv;
            var pick = new Stack("iron_pickaxe", 1) { Wear = 40 };
            inv.Slots[9] = pick;
            g.Hud.OpenInventory("anvil");
            g.Run(0.1f);
            // Picks the pick onto the mouse. Closing must return it with its wear of 40 unchanged.
            Click(Slot(g, "Grid"));
            g.Hud.CloseInventory();
            Assert.Equal(pick, inv.Slots.Single(s => s.Item == "iron_pickaxe"));

            // Fills the first 36 slots with full cobble stacks; the pick then takes slot 9,
            // leaving 35 stacks.
            Array.Fill(inv.Slots, new Stack("cobble", 64), 0, 36);
            inv.Slots[9] = pick;
            g.Hud.OpenInventory("anvil");
            g.Run(0.1f);
            Click(Slot(g, "Grid"));
            Click(Slot(g, "Crafting/Work"));   // the pick on the anvil
            Click(Slot(g, "Grid", 1));         // cobble on the mouse
            // Dirt in slots 9 and 10 leaves no room when the pack closes. Once they are emptied,
            // reopening and closing the anvil must bring both the pick and the cobble back.
            inv.Slots[9] = inv.Slots[10] = new Stack("dirt", 64);
            g.Hud.CloseInventory();            // the pack is full
            inv.Slots[9] = inv.Slots[10] = Stack.None;
            g.Hud.OpenInventory("anvil");
            g.Run(0.1f);
            g.Hud.CloseInventory();
            // 35 full stacks: none of the cobble held on the mouse was lost.
            Assert.Equal(35 * 64, inv.Count("cobble"));
            Assert.Equal(pick, inv.Slots.Single(s => s.Item == "iron_pickaxe"));
        }

        [Fact]
        public void WordsWrittenOnAPlacedSignAreShownAndOnAWallItHangsFacingOut()
        {
            var g = new Joined();
            g.Hold("sign", 2);
            g.LookAt(0.5f, 199.9f, 2.5f);
            // A sign placed on the floor opens the sign editor. The text set there is shown by
            // SignView's TextMesh once the editor closes.
            g.Press(1);
            Assert.True(g.Hud.SignOpen);
            g.Hud.SignText = "Keep\nout";
            g.Hud.CloseSign();
            g.Run(0.1f);
            Assert.Equal("Keep\nout", g.Signs.GetComponentInChildren<TextMesh>().text);

            g.World.Set(1, 200, 3, Blocks.Stone);
            g.LookAt(1.5f, 200.5f, 3f);
            // Stone at (1, 200, 3). Aiming at its face at z 3 puts a wall sign in the cell in
            // front of it, (1, 200, 2).
            g.Press(1);
            Assert.Equal(Blocks.WallSign, g.World.Get(1, 200, 2));   // its front to the -z the wall's face looks to
        }
    }
}

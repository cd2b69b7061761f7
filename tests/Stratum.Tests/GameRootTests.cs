/*
 * Plays the whole game through Driver, which boots it in a data folder of its own. Driver clicks
 * buttons and types into fields found by their visible text. Settings, the world list, the
 * new-world mode, walking, the backpack, save and quit, and death are judged by what the screens
 * show and what the running game's objects hold afterwards. Driver.One fetches the single live
 * instance of a type.
 */
using System.Linq;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Stratum.Tests
{
    public class GameRootTests
    {
        [Fact]
        public void SettingsChangedAreKeptAndAppliedAfterARestart()
        {
            using var d = new Driver();
            // The toggles show their current value, so on first boot they read On and one click
            // turns each Off.
            d.Click("Settings");
            d.Click("V-Sync: On");
            d.Click("Fullscreen: On");
            d.Click("Done");

            // a new run starts with the engine's own values
            QualitySettings.vSyncCount = 1;
            // Both are set back to on before Boot, so the Off values read afterwards can only come
            // from what the game kept.
            Screen.fullScreen = true;
            d.Boot();
            // The master volume is not touched here, so 0.8 is its value after a boot.
            Assert.Equal((0, false, 0.8f), (QualitySettings.vSyncCount, Screen.fullScreen, Sfx.I.Master));
            d.Click("Settings");
            Assert.Contains("V-Sync: Off", d.Texts);
            Assert.Contains("Fullscreen: Off", d.Texts);
        }

        [Fact]
        public void ADeletedWorldIsGoneFromTheList()
        {
            using var d = new Driver();
            // The worlds are made through WorldStore before the list is opened, so Play shows
            // both.
            foreach (var name in new[] { "Alpha", "Beta" }) WorldStore.Create(name, 1, false);
            d.Click("Play");
            // WorldStore.List's order decides which one counts as first, the one the first Delete
            // button belongs to.
            var (first, second) = (WorldStore.List()[0].name, WorldStore.List()[1].name);

            d.Click("Delete");   // the first tap only arms it
            Assert.Equal(2, WorldStore.List().Count);
            d.Click("Sure?");
            // Only the second world is left, both in the store and on screen.
            Assert.Equal(new[] { second }, WorldStore.List().Select(m => m.name));
            Assert.DoesNotContain(first, d.Texts);
            Assert.Contains(second, d.Texts);
        }

        [Fact]
        public void ModeClickedTwiceMakesASurvivalWorldAgain()
        {
            using var d = new Driver();
            d.Click("Play");
            d.Click("New World");
            // Mode toggles to Creative, and the Difficulty button goes with it. A second click
            // brings back Survival and Normal.
            d.Click("Mode: Survival");
            Assert.DoesNotContain("Difficulty: Normal", d.Texts);
            d.Click("Mode: Creative");
            Assert.Contains("Mode: Survival", d.Texts);
            Assert.Contains("Difficulty: Normal", d.Texts);
            d.Click("Create World");
            // Exactly one world was made, and it is not creative.
            Assert.False(WorldStore.List().Single().creative);
        }

        [Fact]
        public void ANewWorldIsMadeAndThePlayerStandsWalksAndOpensThePack()
        {
            using var d = new Driver();
            d.NewWorld();
            var p = Driver.One<Player>();
            var world = Driver.One<VoxelWorld>();
            Assert.True(p.OnGround);
            // The cell one below the floored feet must be solid: the player stands on ground.
            Assert.True(Blocks.Get(world.Get(Mathf.FloorToInt(p.Feet.x), Mathf.FloorToInt(p.Feet.y) - 1, Mathf.FloorToInt(p.Feet.z))).Solid);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            var from = p.Feet;
            d.Press(Key.W, 0.5f);
            // Half a second of W moves the player more than a block.
            Assert.True((p.Feet - from).magnitude > 1);

            // E opens the backpack, turns input off and frees the cursor. E again closes it and
            // turns input back on.
            d.Press(Key.E);
            Assert.Contains("Backpack", d.Texts);
            Assert.False(p.InputEnabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            d.Press(Key.E);
            Assert.DoesNotContain("Backpack", d.Texts);
            Assert.True(p.InputEnabled);
        }

        [Fact]
        public void ASavedWorldComesBackWithThePlayerPackTimeAndWeather()
        {
            using var d = new Driver();
            d.NewWorld();
            var p = Driver.One<Player>();
            d.Press(Key.W, 0.5f);
            // Digit3 selects slot index 2, which is checked after the reload.
            d.Press(Key.Digit3);
            p.Inv.Slots[4] = new Stack("iron_pickaxe", 1) { Wear = 7 };
            ((LocalLink)Driver.One<Hud>().Link).Weather.State = 2;
            Driver.One<Sky>().Time01 = 0.6f;
            // Escape pauses the game, and the sky freezes.
            d.Press(Key.Escape);
            Assert.True(Driver.One<Sky>().Frozen);
            var feet = p.Feet;
            d.Click("Save and Quit to Title");
            Assert.Contains("STRATUM", d.Texts);

            // Play once on the title screen and once more on the list that opens; Click takes the
            // first button with that text.
            d.Click("Play");
            d.Click("Play");
            d.Loaded();
            p = Driver.One<Player>();
            // The feet come back within 0.01 of where they were saved.
            Assert.True((p.Feet - feet).magnitude < 0.01f);
            Assert.Equal((2, "iron_pickaxe", 7), (p.Inv.Selected, p.Inv.Slots[4].Item, p.Inv.Slots[4].Wear));
            Assert.Equal(0.6f, Driver.One<Sky>().Time01, 2);
            Assert.Equal(2, Driver.One<Sky>().Weather);
        }

        [Fact]
        public void ThePackGoesIntoASatchelWhereThePlayerDiedAndTheRespawnIsAtTheSpawn()
        {
            using var d = new Driver();
            d.NewWorld();
            var p = Driver.One<Player>();
            var spawn = p.Feet;
            p.Inv.Slots[0] = new Stack("cobble", 5);
            // Walks 0.6 seconds away from spawn, so the satchel lands off the spawn cell.
            d.Press(Key.W, 0.6f);
            var at = Vector3Int.FloorToInt(p.Feet);
            // 50 damage is well over the 20 health the player has after respawn.
            p.Damage(50);
            d.Wait(0.1f);
            Assert.Contains("You died!", d.Texts);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // The pack is emptied, and a Satchel block fills the cell of the floored feet.
            Assert.True(p.Inv.Slots.All(s => s.Empty));
            Assert.Equal(Blocks.Satchel, Driver.One<VoxelWorld>().Get(at.x, at.y, at.z));
            d.Wait(10);   // a dead player neither heals nor dies again behind the screen
            Assert.Equal(0f, p.Health);
            Assert.Contains($"Everything you carried is in a satchel where you fell, at {at.x} {at.y} {at.z}.", d.Texts);

            d.Click("Respawn");
            // Respawn gives full health at the exact spawn position, not where the player fell.
            Assert.Equal((20f, spawn), (p.Health, p.Feet));
            Assert.DoesNotContain("You died!", d.Texts);
            // the satchel, a few steps ahead and a little down, opened by the right button
            p.Pitch = 15;
            d.Wait(0.1f);
            // The right button is held for 0.1 seconds, then let go.
            Host.MouseButton(1, true);
            d.Wait(0.1f);
            Host.MouseButton(1, false);
            d.Wait(0.1f);
            Assert.Contains("Satchel", d.Texts);
            // "5" is the cobble count, shown in the satchel's slot.
            Assert.Contains("5", d.Texts);
        }
    }
}

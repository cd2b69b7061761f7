/*
 * Tests the voxel world end to end: seeded column generation, block edits that survive save and
 * reload, an edited column kept when it cannot be written, sky and torch light, a lever signal
 * through red dust, and bone meal growth. Most tests build their world through Ready, which drives
 * the static Host frame by frame until the columns near the origin are loaded. Host is static, so
 * it is reset both before each world is made and when each test is disposed. Tests that reload use
 * Folder from DataFolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
using Xunit;

namespace Stratum.Tests
{
    public class WorldTests : DataFolder
    {
        /// <summary>
        /// Resetting Host here keeps frames and state from one test out of the next.
        /// </summary>
        public override void Dispose()
        {
            Host.Reset();
            base.Dispose();
        }

        // A world around the origin, run by frames as the game runs it, until the near columns are drawn.
        static VoxelWorld Ready(string folder = null)
        {
            Host.Reset();
            var w = VoxelWorld.Create(11, folder);
            w.ViewDistance = 2;
            var clock = Stopwatch.StartNew();
            while (w.Progress(Vector3.zero, 1) < 1 && clock.Elapsed.TotalSeconds < 30) Host.Frame(0.02f);
            Assert.True(w.IsReady(0, 0));
            return w;
        }

        [Fact]
        public void ASeedAlwaysGivesTheSameWorldAndBiomeNamesLineUp()
        {
            // Two generators with seed 42 must fill identical columns, and seed 43 must differ.
            byte[] a = new byte[WorldGen.Size], b = new byte[WorldGen.Size], c = new byte[WorldGen.Size];
            new WorldGen(42).Column(3, -2, a);
            new WorldGen(42).Column(3, -2, b);
            new WorldGen(43).Column(3, -2, c);
            Assert.Equal(a, b);
            Assert.NotEqual(a, c);
            // With spaces removed, the display names must match the Biome enum names in the same
            // order, so an index into one lines up with the other.
            Assert.Equal(Enum.GetNames(typeof(Biome)), WorldGen.BiomeNames.Select(n => n.Replace(" ", "")));
        }

        [Fact]
        public void ABlockSetAndSavedIsThereWhenTheWorldIsLoadedAgain()
        {
            var w = Ready(Folder);
            var seen = new List<(int, int, int, byte, byte)>();
            // Changed reports the old and new id, and one Set must raise it exactly once.
            w.Changed += (x, y, z, old, id) => seen.Add((x, y, z, old, id));
            w.Set(3, 200, -4, Blocks.Bricks);
            Assert.Equal((3, 200, -4, Blocks.Air, Blocks.Bricks), Assert.Single(seen));
            w.Save();

            // A second Ready on the same folder loads the saved columns from disk.
            w = Ready(Folder);
            Assert.Equal(Blocks.Bricks, w.Get(3, 200, -4));
            // Bricks at 200 is the highest block in that column, so Top reports it.
            Assert.True(w.Top(3, -4, out int h, out byte top));
            Assert.Equal((200, Blocks.Bricks), (h, top));
        }

        [Fact]
        public void AnEditedColumnThatCannotBeWrittenStaysUntilItIsSaved()
        {
            var w = Ready(Folder);
            string chunks = Path.Combine(Folder, "chunks");
            Directory.CreateDirectory(Folder);
            File.WriteAllText(chunks, "");   // a file where the folder goes: no column can be written
            w.Set(3, 200, -4, Blocks.Bricks);
            // Moving the focus far away and running a frame lets the world drop the edited column.
            // Its write fails because the chunks path is a file. Save after the delete must still
            // write the kept edit.
            w.Focus = new GameObject("Far away").transform;
            w.Focus.position = new Vector3(2000, 0, 2000);
            Host.Frame(0.02f);
            File.Delete(chunks);
            w.Save();

            w = Ready(Folder);
            Assert.Equal(Blocks.Bricks, w.Get(3, 200, -4));
        }

        [Fact]
        public void LightIsDarkUnderARoofAndBrightBesideATorch()
        {
            var w = Ready();
            Assert.True(w.LightAt(0, 200, 0, out float sky, out float block));
            Assert.Equal((1f, 0f), (sky, block));
            // A 33 by 33 stone roof above the test block shuts out the sky.
            for (int x = -16; x <= 16; x++)
                for (int z = -16; z <= 16; z++) w.Set(x, 201, z, Blocks.Stone);
            w.LightAt(0, 200, 0, out sky, out block);
            Assert.Equal((0f, 0f), (sky, block));
            w.Set(1, 200, 0, Blocks.Torch);
            w.LightAt(0, 200, 0, out sky, out block);
            Assert.Equal(13 / 15f, block, 1e-4f);
        }

        [Fact]
        public void ALeverLightsALampThroughRedDustAndPutsItOut()
        {
            var w = Ready();
            var bodies = new List<(float, float, float)>();
            w.Set(0, 200, 0, Blocks.Lever);
            for (int x = 1; x <= 3; x++) w.Set(x, 200, 0, Blocks.RedDust);
            w.Set(4, 200, 0, Blocks.Lamp);

            w.Set(0, 200, 0, Blocks.LeverOn);      // what a hand does to a lever
            // Three ticks at Signal.Step carry the signal from the lever through the three dust
            // blocks to the lamp. The empty bodies list is only passed along.
            for (int i = 0; i < 3; i++) w.Signal.Tick(Signal.Step, bodies);
            Assert.Equal(Blocks.RedDustOn, w.Get(3, 200, 0));
            Assert.Equal(Blocks.LampOn, w.Get(4, 200, 0));

            w.Set(0, 200, 0, Blocks.Lever);
            for (int i = 0; i < 3; i++) w.Signal.Tick(Signal.Step, bodies);
            Assert.Equal(Blocks.RedDust, w.Get(1, 200, 0));
            Assert.Equal(Blocks.Lamp, w.Get(4, 200, 0));
        }

        [Fact]
        public void BoneMealGrowsWheatAndSaplings()
        {
            var w = Ready();
            w.Set(0, 199, 0, Blocks.WetFarmland);
            w.Set(0, 200, 0, Blocks.Wheat);
            w.Growth.BoneMeal(0, 200, 0);
            // One dose moves wheat two stages. The second stops at Wheat + 3.
            Assert.Equal(Blocks.Wheat + 2, w.Get(0, 200, 0));
            w.Growth.BoneMeal(0, 200, 0);
            Assert.Equal(Blocks.Wheat + 3, w.Get(0, 200, 0));    // ripe, and no further

            w.Set(5, 199, 5, Blocks.Dirt);
            w.Set(5, 200, 5, Blocks.BirchSapling);
            w.Growth.BoneMeal(5, 200, 5);
            Assert.Equal(Blocks.BirchLog, w.Get(5, 200, 5));
            // The grown tree must have leaves somewhere from y 204 to 208.
            Assert.Contains(Blocks.BirchLeaves, Enumerable.Range(204, 5).Select(y => w.Get(5, y, 5)));
        }
    }
}

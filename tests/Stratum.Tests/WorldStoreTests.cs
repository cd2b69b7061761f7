/*
 * Tests WorldStore inside a DataFolder. It creates worlds, lists them most recently played first,
 * saves and deletes them, and turns any world name into a folder name under WorldStore.Root. It
 * also reads broken and older saves tolerantly and turns seed text into a number.
 */
using System.IO;
using System.Linq;
using Stratum.Game;
using Xunit;

namespace Stratum.Tests
{
    public class WorldStoreTests : DataFolder
    {
        [Fact]
        public void CreatesListsNewestFirstSavesAndDeletes()
        {
            var a = WorldStore.Create("Alpha", 42, false, 1);
            // Difficulty is left out here and comes back as 2.
            var b = WorldStore.Create("Beta", 7, true);
            // Alpha gets the later play time, so the list puts it first.
            a.lastPlayed = b.lastPlayed + 10;
            a.day = 5;
            a.slots.Add(new SlotSave { item = "stone", count = 3 });
            WorldStore.Save(a);

            var list = WorldStore.List();
            Assert.Equal(new[] { "Alpha", "Beta" }, list.Select(m => m.name));
            Assert.Equal((42, false, 1, 5, "stone", 3), (list[0].seed, list[0].creative, list[0].difficulty, list[0].day, list[0].slots[0].item, list[0].slots[0].count));
            Assert.Equal((7, true, 2), (list[1].seed, list[1].creative, list[1].difficulty));
            Assert.Equal(a.Folder, list[0].Folder);
            // Folder is not saved in world.json. It comes from where the save was found.
            Assert.DoesNotContain("Folder", File.ReadAllText(Path.Combine(a.Folder, "world.json")));

            WorldStore.Delete(list[0]);
            Assert.False(Directory.Exists(a.Folder));
            Assert.Equal(new[] { "Beta" }, WorldStore.List().Select(m => m.name));

            // nothing outside the worlds folder is ever deleted
            var outside = Directory.CreateDirectory(Path.Combine(Folder, "keep")).FullName;
            // Deleting a folder outside the worlds root, or passing null, does nothing.
            WorldStore.Delete(new WorldMeta { Folder = outside });
            WorldStore.Delete(null);
            Assert.True(Directory.Exists(outside));
        }

        [Fact]
        public void KeepsFolderNamesSafeAndNumbersClashingOnes()
        {
            var a = WorldStore.Create("../Home?", 1, false);
            var b = WorldStore.Create("Home", 2, false);
            var c = WorldStore.Create("  ", 3, false);
            var d = WorldStore.Create("///", 4, false);

            // Characters unsafe in a path are dropped, and a clashing folder name gets " 2". A
            // name left blank after that becomes "World".
            Assert.Equal(new[] { "Home", "Home 2", "World", "World 2" }, new[] { a, b, c, d }.Select(m => Path.GetFileName(m.Folder)));
            Assert.All(new[] { a, b, c, d }, m => Assert.Equal(WorldStore.Root, Path.GetDirectoryName(m.Folder)));
            // The name shown keeps its text, except that a blank name becomes "New World".
            Assert.Equal(new[] { "../Home?", "Home", "New World", "///" }, new[] { a, b, c, d }.Select(m => m.name));
        }

        [Fact]
        public void ListSkipsBrokenWorldsAndKeepsDefaultsMissingFromOlderSaves()
        {
            Directory.CreateDirectory(Path.Combine(WorldStore.Root, "Empty"));
            Directory.CreateDirectory(Path.Combine(WorldStore.Root, "Broken"));
            File.WriteAllText(Path.Combine(WorldStore.Root, "Broken", "world.json"), "{ not json");
            Directory.CreateDirectory(Path.Combine(WorldStore.Root, "Old"));
            // This older save has only a name and a seed. A folder with no world.json, or one with
            // unreadable JSON, is skipped.
            File.WriteAllText(Path.Combine(WorldStore.Root, "Old", "world.json"), "{\"name\":\"Old\",\"seed\":9}");

            var old = Assert.Single(WorldStore.List());
            // Missing fields keep their defaults: difficulty 2, weatherLeft 900, day 1, time 0.30.
            Assert.Equal(("Old", 9, 2, 900f, 1, 0.30f), (old.name, old.seed, old.difficulty, old.weatherLeft, old.day, old.time));
        }

        [Fact]
        public void SeedFromUsesANumberAsItIsAndHashesText()
        {
            Assert.Equal(-123, WorldStore.SeedFrom(" -123 "));
            // Text is trimmed, then hashed from 23, multiplying by 31 and adding each character in
            // turn.
            Assert.Equal(((23 * 31 + 'a') * 31 + 'b') * 31 + 'c', WorldStore.SeedFrom(" abc "));
            Assert.NotEqual(WorldStore.SeedFrom("abc"), WorldStore.SeedFrom("acb"));
            // Even blank text gives a seed, kept within about half of the int range.
            Assert.InRange(WorldStore.SeedFrom(""), int.MinValue / 2, int.MaxValue / 2 - 1);
        }
    }
}

using System.Linq;
using Stratum.Game;
using UnityEngine;
using Xunit;

namespace Stratum.Tests
{
    public class GameRootTests
    {
        [Fact]
        public void SettingsChangedAreKeptAndAppliedAfterARestart()
        {
            using var d = new Driver();
            d.Click("Settings");
            d.Click("V-Sync: On");
            d.Click("Fullscreen: On");
            d.Click("Done");

            // a new run starts with the engine's own values
            QualitySettings.vSyncCount = 1;
            Screen.fullScreen = true;
            d.Boot();
            Assert.Equal((0, false, 0.8f), (QualitySettings.vSyncCount, Screen.fullScreen, Sfx.I.Master));
            d.Click("Settings");
            Assert.Contains("V-Sync: Off", d.Texts);
            Assert.Contains("Fullscreen: Off", d.Texts);
        }

        [Fact]
        public void ADeletedWorldIsGoneFromTheList()
        {
            using var d = new Driver();
            d.Click("Play");
            foreach (var name in new[] { "Alpha", "Beta" })
            {
                d.Click("New World");
                d.Type("New World", name);
                d.Click("Create World");
            }
            var (first, second) = (WorldStore.List()[0].name, WorldStore.List()[1].name);

            d.Click("Delete");   // the first tap only arms it
            Assert.Equal(2, WorldStore.List().Count);
            d.Click("Sure?");
            Assert.Equal(new[] { second }, WorldStore.List().Select(m => m.name));
            Assert.DoesNotContain(first, d.Texts);
            Assert.Contains(second, d.Texts);
        }
    }
}

/*
 * Drives the single-player creature simulation through a LocalLink on a generated world. Start
 * lays a stone floor, puts the player on it and fixes the sky's clock. Link makes a link whose
 * Hurt and Gave events fill two lists, and a Ticker object ticks that link every frame while
 * Host.Frame advances time. Put parks a mob on the floor and returns it from Sim.All. The tests
 * cover night spawns against difficulty, loot and shearing, breeding, boats and carts, falls and
 * walls, and creatures saved to the test's data folder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Stratum.Tests
{
    /// <summary>
    /// DataFolder points STRATUM_DATA at a fresh temporary folder for as long as the test lives.
    /// </summary>
    public class CreaturesTests : DataFolder
    {
        readonly List<MobKind> _hurtBy = new();
        readonly List<(string item, int count)> _gave = new();
        VoxelWorld _world;
        Player _player;
        Sky _sky;
        LocalLink _link;

        /// <summary>
        /// Resets the host first, then restores STRATUM_DATA and deletes the folder.
        /// </summary>
        public override void Dispose()
        {
            Host.Reset();
            base.Dispose();
        }

        // A stone floor at y 199 over the land round the origin, the player on it, the clock held, and a link ticked every frame.
        void Start(int difficulty, float time01 = 0.4f)
        {
            // Start can run twice in one test, so the host is reset before each new world is made.
            Host.Reset();
            _world = VoxelWorld.Create(11, null);
            _world.ViewDistance = 2;
            var clock = Stopwatch.StartNew();
            while (_world.Progress(Vector3.zero, 2) < 1 && clock.Elapsed.TotalSeconds < 30) Host.Frame(0.02f);
            // The floor spans x and z from -40 to 40 at y 199, so feet at y 200 stand on its top.
            for (int x = -40; x <= 40; x++)
                for (int z = -40; z <= 40; z++) _world.Set(x, 199, z, Blocks.Stone);
            _sky = Sky.Create();
            _sky.Frozen = true; _sky.Time01 = time01;
            _player = Player.Create(_world, new GameObject("Camera").AddComponent<Camera>());
            // Coordinates 0.5 put the feet in the middle of cell (0, 0).
            _player.Feet = new Vector3(0.5f, 200, 0.5f);
            Link(difficulty, null);
        }

        void Link(int difficulty, string folder)
        {
            _hurtBy.Clear(); _gave.Clear();
            // Each call clears both lists and replaces _link. The handlers capture the local link,
            // so each Ticker ticks the link made with it.
            var link = _link = new LocalLink(_world, _player, _sky, folder, 11, difficulty);
            link.Hurt += (dmg, from, kind) => _hurtBy.Add(kind);
            link.Gave += (item, count, wear) => _gave.Add((item, count));
            new GameObject("Link").AddComponent<Joined.Ticker>().Tick = () => link.Tick(Time.deltaTime);
        }

        void Run(float seconds)
        {
            // Steps of 0.05 seconds, so Run(10) is about 200 frames.
            for (float t = 0; t < seconds; t += 0.05f) Host.Frame(0.05f);
        }

        Mob Put(MobKind kind, float x, float z)
        {
            // y 200 puts the mob on the floor, and since All is read right after parking, Last is
            // the mob just parked.
            _link.Sim.Park(kind, x, 200, z, 0);
            return _link.Sim.All.Last();
        }

        [Fact]
        public void AtNightAGhoulBesideThePlayerHurtsItAndMoreComeButNoneOnPeaceful()
        {
            // Difficulty 2 with the clock at 0.9. The ghoul at x 2 stands 1.5 blocks from the
            // player at x 0.5.
            Start(2, 0.9f);
            var ghoul = Put(MobKind.Ghoul, 2, 0.5f);
            Run(10);
            Assert.Contains(MobKind.Ghoul, _hurtBy);
            // To pass, a hostile other than the parked ghoul must also be present, so at least one
            // more must have spawned.
            Assert.Contains(_link.Sim.All, m => m.Def.Hostile && m.Id != ghoul.Id);

            // On difficulty 0 the parked ghoul must neither hurt the player nor remain among the
            // mobs.
            Start(0, 0.9f);
            Put(MobKind.Ghoul, 2, 0.5f);
            Run(10);
            Assert.Empty(_hurtBy);
            Assert.DoesNotContain(_link.Sim.All, m => m.Def.Hostile);
        }

        [Fact]
        public void ACowStruckUntilItDiesGivesItsLootAndAShornSheepGivesWoolOnce()
        {
            Start(2);
            var cow = Put(MobKind.Cow, 2, 0.5f);
            // Up to ten strikes of 4 each, 0.3 seconds apart, stopping as soon as Dead turns
            // positive.
            for (int i = 0; i < 10 && cow.Dead <= 0; i++) { _link.Strike(cow.Id, 4); Run(0.3f); }
            Assert.Contains(_gave, g => g.item == "beef" && g.count > 0);
            // Two more seconds let the dead cow drop out of the link's Mobs.
            Run(2);
            Assert.DoesNotContain(_link.Mobs, s => s.Id == cow.Id);

            _gave.Clear();
            var sheep = Put(MobKind.Sheep, -2, 0.5f);
            // Shearing twice must give wool only once: a single Gave entry, with the Shorn flag
            // set on the sheep.
            _link.UseMob(sheep.Id, "shears");
            _link.UseMob(sheep.Id, "shears");
            Run(0.1f);
            Assert.Equal("white_wool", Assert.Single(_gave).item);
            Assert.NotEqual(0, _link.Mobs.Single(s => s.Id == sheep.Id).Flags & MobFlags.Shorn);
        }

        [Fact]
        public void TwoSheepFedWheatBreedAndAParentFedAgainTakesTheWheatItIsGiven()
        {
            // Joined plays at difficulty 0, and its Gave handler puts items straight into the
            // pack. Hold puts 10 wheat in the selected slot.
            var g = new Joined();
            g.Hold("wheat", 10);
            var sheep = new List<Mob>();
            // Two sheep four blocks apart at z 3.5.
            foreach (var x in new[] { -1.5f, 2.5f }) { g.Link.Sim.Park(MobKind.Sheep, x, 200, 3.5f, 0); sheep.Add(g.Link.Sim.All.Last()); }
            // Aims 0.7 above the mob's feet and presses the right button, as a player feeding it
            // would.
            void Feed(Mob m) { g.LookAt(m.X, m.Y + 0.7f, m.Z); g.Press(1); }
            foreach (var m in sheep) Feed(m);
            // One wheat per sheep: 10 becomes 8.
            Assert.Equal(8, g.Player.Inv.Held.Count);
            // Waits up to 100 steps of 0.1 seconds for any baby to appear.
            for (int i = 0; i < 100 && !g.Link.Mobs.Any(s => (s.More & MobMore.Baby) != 0); i++) g.Run(0.1f);
            Assert.Single(g.Link.Mobs, s => s.Kind == MobKind.Sheep && (s.More & MobMore.Baby) != 0);

            // Feeding a parent again still takes a wheat, 8 to 7, and sets InLove on it.
            Feed(sheep[0]);
            Assert.Equal(7, g.Player.Inv.Held.Count);
            Assert.NotEqual(0, g.Link.Mobs.Single(s => s.Id == sheep[0].Id).More & MobMore.InLove);
        }

        [Fact]
        public void MountingAParkedBoatTakesItOutAndGettingOutParksItAgain()
        {
            Start(2);
            // Mounted hands the boat to Player.GetIn, and GotOut hands it back to the link's Park,
            // so leaving parks the boat in the simulation again.
            _link.Mounted += _player.GetIn;
            _player.GotOut = _link.Park;
            var boat = Put(MobKind.Boat, 2, 0.5f);
            Run(0.2f);
            _link.Mount(boat.Id);
            Run(0.2f);
            Assert.Equal(MobKind.Boat, _player.Riding);
            // The player is moved onto the boat at x 2, checked to one decimal place.
            Assert.Equal(2f, _player.Feet.x, 1);
            // While ridden, the boat is not among the link's mobs.
            Assert.DoesNotContain(_link.Mobs, s => s.Kind == MobKind.Boat);

            _player.GetOut();
            Run(0.2f);
            Assert.Null(_player.Riding);
            Assert.Single(_link.Mobs, s => s.Kind == MobKind.Boat);
        }

        [Fact]
        public void CreaturesComeBackFromTheirFile()
        {
            Start(2);
            // Replaces the link from Start with one that uses Folder, which is created before
            // anything is saved into it.
            Link(2, Folder);
            Directory.CreateDirectory(Folder);
            Put(MobKind.Cow, 3, 3);
            _link.UseMob(Put(MobKind.Sheep, -3, 3).Id, "shears");
            Put(MobKind.Boat, 3, -3);
            Run(0.5f);
            // Kind and Shorn bit pairs, sorted, so the order the mobs are loaded in does not
            // matter.
            var before = _link.Sim.All.Select(m => (m.Kind, m.Flags & MobFlags.Shorn)).OrderBy(k => k).ToList();
            _link.Save();

            // A new link on the same folder must load exactly what Save wrote.
            Link(2, Folder);
            Assert.Equal(before, _link.Sim.All.Select(m => (m.Kind, m.Flags & MobFlags.Shorn)).OrderBy(k => k).ToList());
        }

        [Fact]
        public void ThePlayerIsHurtByAFallStopsAtAWallAndRidesACartAlongARail()
        {
            Start(2);
            float hurt = 0;
            _player.Hurt += a => hurt += a;
            _player.Feet = new Vector3(0.5f, 210, 0.5f);
            // ResetFall after the feet are moved to y 210, so the fall is measured from there.
            _player.ResetFall();
            Run(2);
            Assert.Equal(200f, _player.Feet.y, 3);
            Assert.Equal(7f, hurt);                                 // ten blocks down, three of them free

            // A stone wall three high at x 4, spanning z -3 to 3.
            for (int y = 200; y < 203; y++)
                for (int z = -3; z <= 3; z++) _world.Set(4, y, z, Blocks.Stone);
            _player.Yaw = 90;
            Host.Key(Key.W, true); Run(2); Host.Key(Key.W, false);
            // Yaw 90 walks toward +x, and the feet stop at 3.7, 0.3 short of the wall's face at x
            // 4.
            Assert.Equal(3.7f, _player.Feet.x, 3);

            // A rail along x 0 at y 200 from z -6 to 6.
            for (int z = -6; z <= 6; z++) _world.Set(0, 200, z, Blocks.Rail);
            _player.Yaw = 0;
            _player.GetIn(MobKind.Minecart, new Vector3(0.5f, 200, -5.5f), 0);
            Host.Key(Key.W, true); Run(2); Host.Key(Key.W, false);
            Assert.Equal((0.5f, 200f), (_player.Feet.x, _player.Feet.y));
            // After two seconds with W held, the cart must have moved past z -2, more than 3.5
            // blocks from -5.5, while x and y stay on the rail.
            Assert.True(_player.Feet.z > -2, $"the cart got to z {_player.Feet.z}");
        }
    }
}

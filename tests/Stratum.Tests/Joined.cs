using System;
using System.Diagnostics;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;

namespace Stratum.Tests
{
    // A world joined for play as the game joins it: a stone floor at y 199 round the origin with the player on it,
    // the single-player link, creatures, signs, hands and HUD wired together and ticked, and the cursor locked.
    sealed class Joined
    {
        public readonly VoxelWorld World;
        public readonly Player Player;
        public readonly LocalLink Link;
        public readonly Hud Hud;
        public readonly SignView Signs;

        // Test code run every frame, as a behaviour of the game would be.
        public sealed class Ticker : MonoBehaviour
        {
            public Action Tick;
            void Update() => Tick();
        }

        public Joined()
        {
            Host.Reset();
            // A view distance of 2 keeps the loading short.
            World = VoxelWorld.Create(11, null);
            World.ViewDistance = 2;
            var clock = Stopwatch.StartNew();
            while (World.Progress(Vector3.zero, 2) < 1 && clock.Elapsed.TotalSeconds < 30) Host.Frame(0.02f);
            // A 17 x 17 floor at y 199, whatever the seed made there.
            for (int x = -8; x <= 8; x++)
                for (int z = -8; z <= 8; z++) World.Set(x, 199, z, Blocks.Stone);
            var sky = Sky.Create();
            // The time of day stands still during tests.
            sky.Frozen = true;
            var cam = new GameObject("Camera").AddComponent<Camera>();
            Player = Player.Create(World, cam);
            Player.Feet = new Vector3(0.5f, 200, 0.5f);
            Link = new LocalLink(World, Player, sky, null, 11, 0);
            var creatures = Creatures.Create(World, cam.transform);
            Signs = SignView.Create(World);
            var hands = Interaction.Create(Player, creatures, sky, Signs, Link);
            Hud = Hud.Create(Player, hands, sky, World);
            // Hands and HUD refer to each other, so the HUD is set on the hands once both exist.
            hands.Hud = Hud;
            Hud.Link = Link;
            Hud.CloseBoxed = Link.CloseBox;
            Link.BoxOpened += Hud.OpenBox;
            Link.BoxChanged += Hud.BoxChanged;
            Link.SignChanged += Signs.Set;
            // The wear passed with a gift is dropped here.
            Link.Gave += (item, count, wear) => Player.Inv.Add(item, count);
            new GameObject("Ticker").AddComponent<Ticker>().Tick = () => { Link.Tick(Time.deltaTime); creatures.Show(Link.Mobs, Time.deltaTime); };
            // A locked cursor marks the game as in play.
            Cursor.lockState = CursorLockMode.Locked;
            Run(0.1f);
        }

        public void Run(float seconds)
        {
            // Whole 0.05 s frames, at least seconds / 0.05 of them; Run(0.1f) is two frames.
            for (float t = 0; t < seconds; t += 0.05f) Host.Frame(0.05f);
        }

        public void Hold(string item, int count) => Player.Inv.Slots[Player.Inv.Selected] = new Stack(item, count);

        public void LookAt(float x, float y, float z)
        {
            var d = new Vector3(x, y, z) - Player.EyePos;
            // Yaw 0 faces +z and 90 faces +x; a positive pitch looks down.
            Player.Yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            Player.Pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            // One frame, so the new view is in use before any press.
            Run(0.05f);
        }

        // A mouse button (0 left, 1 right) held for a while, then let go.
        public void Press(int button, float seconds = 0.05f)
        {
            Host.MouseButton(button, true);
            Run(seconds);
            Host.MouseButton(button, false);
            // A frame after release, so what the release does has happened before the test checks.
            Run(0.05f);
        }
    }
}

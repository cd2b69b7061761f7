/*
 * Tests views that advance through Host.Frame. Covered are sign text that follows its block, other
 * players easing toward reported positions with their mounts drawn, voice played at the speaker
 * with a talking label, microphone choice cycling, and creature drawing with ray picking. Host is
 * reset before and after each test, and the DataFolder base keeps prefs in the test's own folder.
 * Run steps in 0.05 s frames. Children lists the direct child names, which is how tests see what
 * is drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Stratum.Core;
using Stratum.Game;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Stratum.Tests
{
    // The prefs the views read (voice mode, volume, microphone) go to a folder of the test's own.
    public class ViewsTests : DataFolder
    {
        public ViewsTests() => Host.Reset();

        public override void Dispose()
        {
            Host.Reset();
            // Clears the fake microphone the microphone test points at a file.
            Environment.SetEnvironmentVariable("STRATUM_MIC", null);
            base.Dispose();
        }

        static void Run(float seconds)
        {
            // Run(1) is twenty frames of 0.05 s.
            for (float t = 0; t < seconds; t += 0.05f) Host.Frame(0.05f);
        }

        static string[] Children(Component c) => c.transform.Cast<Transform>().Select(t => t.name).ToArray();

        [Fact]
        public void ASignsWordsShowWhileItsBlockStandsThere()
        {
            // Seed 11 with view distance 1 keeps generation small. Frames run until the area
            // around the origin reports fully built, or thirty seconds pass.
            var world = VoxelWorld.Create(11, null);
            world.ViewDistance = 1;
            var clock = Stopwatch.StartNew();
            while (world.Progress(Vector3.zero, 1) < 1 && clock.Elapsed.TotalSeconds < 30) Host.Frame(0.02f);
            var signs = SignView.Create(world);
            var at = new Vector3Int(2, 200, 3);
            string Shown() => signs.GetComponentsInChildren<TextMesh>().SingleOrDefault()?.text;

            world.Set(at.x, at.y, at.z, Blocks.Sign);
            signs.Set(at, "Keep\nout");
            Assert.Equal("Keep\nout", Shown());
            // Removing the block hides the text on a later frame, but the text is still stored for
            // that position.
            world.Set(at.x, at.y, at.z, Blocks.Air);
            Run(1);
            Assert.Null(Shown());
            Assert.Equal("Keep\nout", signs.TextAt(at));
            // A wall sign counts as a sign too, so the stored text shows again.
            world.Set(at.x, at.y, at.z, Blocks.WallSign);
            Run(1);
            Assert.Equal("Keep\nout", Shown());
        }

        [Fact]
        public void AnotherPlayerGlidesToWhereItMovedAndItsMountIsDrawnUnderIt()
        {
            var cam = new GameObject("Camera").AddComponent<Camera>();
            var avatars = Avatars.Create(null, null, cam);
            var creatures = Creatures.Create(null, cam.transform);
            // Each frame the Ticker gathers the avatars' mounts as MobState entries and hands them
            // to Creatures to draw.
            new GameObject("Draw").AddComponent<Joined.Ticker>().Tick = () =>
            {
                var list = new List<MobState>();
                avatars.Rides(list);
                creatures.Show(list, Time.deltaTime);
            };
            avatars.Add(3, "Ann", new Vector3(0, 70, 0), 0);
            avatars.Moved(3, new Vector3(4, 70, 0), 90, 0, 0);
            Host.Frame(0.05f);
            Assert.True(avatars.TryGet(3, out var p));
            // After one 0.05 s frame the avatar is partway along, not jumped to the end.
            Assert.InRange(p.x, 0.5f, 3.5f);
            Run(1.5f);
            avatars.TryGet(3, out p);
            // After 1.5 s more it has reached x 4, to two decimals.
            Assert.Equal(4f, p.x, 2);

            avatars.Moved(3, p, 90, 0, Wire.Flags.RidingBoat);
            Host.Frame(0.05f);
            Assert.Contains("MountBoat", Children(creatures));
            // For avatar 3 the mount is found under id -1003, at the avatar's position.
            Assert.True(creatures.TryGet(-1003, out var mount));
            Assert.Equal(p, mount.Pos);
            avatars.Moved(3, p, 90, 0, 0);
            Run(0.1f);
            // Clearing the flag removes the mount, and only Flames is left.
            Assert.Equal(new[] { "Flames" }, Children(creatures));
            avatars.Moved(3, p, 90, 0, Wire.Flags.RidingCart);
            Run(0.1f);
            Assert.Equal(new[] { "Flames", "MountPillar" }, Children(creatures));
        }

        [Fact]
        public void AVoiceFrameHeardFromAPlayerPlaysWhereTheyAreAndNamesThem()
        {
            var cam = new GameObject("Camera").AddComponent<Camera>();
            var avatars = Avatars.Create(null, null, cam);
            avatars.Add(7, "Ann", new Vector3(10, 70, 0), 0);
            var voice = VoiceChat.Create(avatars, cam.transform);
            // Three frames of tone are encoded and only the last is sent. The earlier ones give
            // the encoder some history first.
            var pcm = new float[640 * 3];
            for (int i = 0; i < pcm.Length; i++) pcm[i] = 0.3f * MathF.Sin(i * 0.12f);
            var enc = new Voice.Encoder();
            byte[] frame = null;
            for (int f = 0; f < 3; f++) frame = enc.Encode(pcm, f * 640);

            voice.Heard(7, frame);
            Host.Frame(0.02f);
            var src = voice.GetComponentsInChildren<AudioSource>().Single();
            var played = new float[src.clip.samples];
            src.clip.GetData(played, 0);
            Assert.True(Voice.Rms(played, 0, played.Length) > 0.01f);
            // Sound comes from 1.6 above the avatar's position.
            Assert.Equal(new Vector3(10, 71.6f, 0), src.transform.position);
            Assert.Contains(voice.GetComponentsInChildren<Text>(), t => t.text == "• Ann is talking");
            Run(0.5f);
            // Half a second with no new frame clears the talking label.
            Assert.DoesNotContain(voice.GetComponentsInChildren<Text>(), t => t.text.Contains("Ann"));
        }

        [Fact]
        public void TheMicrophoneChoiceStepsThroughTheDevicesAndBackToTheDefault()
        {
            Directory.CreateDirectory(Folder);
            var wav = Path.Combine(Folder, "Desk mic.wav");
            File.WriteAllBytes(wav, new byte[44]);    // only its name is listed until it is opened
            Environment.SetEnvironmentVariable("STRATUM_MIC", wav);
            // With nothing chosen yet the label reads Default.
            Assert.Equal("Default", MicChoice.Label());
            MicChoice.Next();
            // A device is listed by its file name without the extension.
            Assert.Equal(("Desk mic", "Desk mic"), (MicChoice.Device(), MicChoice.Label()));
            MicChoice.Next();
            // Stepping past the last device goes back to the default, which is null.
            Assert.Equal((null, "Default"), (MicChoice.Device(), MicChoice.Label()));

            MicChoice.Next();
            Environment.SetEnvironmentVariable("STRATUM_MIC", null);   // unplugged
            // The step lands on the device again, but once the device is gone it reports null and
            // "none found".
            Assert.Equal((null, "none found"), (MicChoice.Device(), MicChoice.Label()));
        }

        [Fact]
        public void CreaturesAreDrawnUntilGoneAndTheRayFindsTheNearestLivingOne()
        {
            var creatures = Creatures.Create(null, new GameObject("Camera").transform);
            var mobs = new List<MobState>
            {
                new MobState { Id = 1, Kind = MobKind.Cow, Pos = new Vector3(0, 70, 0), Health = 1 },
                new MobState { Id = 2, Kind = MobKind.Pig, Pos = new Vector3(4, 70, 0), Health = 1 },
                new MobState { Id = 3, Kind = MobKind.Arrow, Pos = new Vector3(-2, 70.5f, 0), Health = 1 },
            };
            new GameObject("Draw").AddComponent<Joined.Ticker>().Tick = () => creatures.Show(mobs, Time.deltaTime);
            Host.Frame(0.05f);
            // Flames is the first child, followed by one object for each mob in list order.
            Assert.Equal(new[] { "Flames", "Cow", "Pig", "Arrow" }, Children(creatures));

            Assert.True(creatures.Raycast(new Vector3(-5, 70.5f, 0), Vector3.right, 6, out int id, out float dist));
            // The ray passes the arrow and meets the cow's side about 0.53 before its centre, at
            // 4.47 along the ray.
            Assert.Equal((1, 4.47f), (id, MathF.Round(dist, 2)));       // past the arrow, to the cow's side
            // A range of 4 ends short of that side.
            Assert.False(creatures.Raycast(new Vector3(-5, 70.5f, 0), Vector3.right, 4, out _, out _));
            mobs[0] = new MobState { Id = 1, Kind = MobKind.Cow, Pos = new Vector3(0, 70, 0), Flags = MobFlags.Dying };
            Host.Frame(0.05f);
            // A dying cow no longer counts, so a longer ray reaches the pig.
            Assert.True(creatures.Raycast(new Vector3(-5, 70.5f, 0), Vector3.right, 10, out id, out _));
            Assert.Equal(2, id);

            mobs.RemoveAt(0);
            Host.Frame(0.05f);
            // A mob missing from the list loses its drawn object.
            Assert.Equal(new[] { "Flames", "Pig", "Arrow" }, Children(creatures));

            // An imp hovers about where its body hangs, however long it is drawn.
            mobs.Add(new MobState { Id = 4, Kind = MobKind.Imp, Pos = new Vector3(0, 70, 4), Health = 1 });
            for (int i = 0; i < 60; i++)
            {
                Host.Frame(0.05f);
                // The Imp's third child is checked every frame for three seconds. Its local height
                // must stay between 0.48 and 0.62.
                Assert.InRange(creatures.transform.Find("Imp").Cast<Transform>().ElementAt(2).localPosition.y, 0.48f, 0.62f);
            }
        }
    }
}

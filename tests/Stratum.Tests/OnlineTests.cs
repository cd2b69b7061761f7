/*
 * Plays the real game client through a Driver against a separate server process. The server is
 * started with dotnet on a free loopback port, with a fixed seed and a fresh temporary data
 * folder. The constructor waits for the server's first output line before making the Driver, and
 * Dispose stops both and deletes the folder. Join fills in the Multiplayer form, and Left reads
 * the server's output until it reports the player gone. Bob logs in a bare NetClient, and Hear
 * steps game frames while draining that client's packets for one matching message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stratum.Core;
using Stratum.Core.Net;
using Stratum.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Stratum.Tests
{
    // The game as the example plays it, against the server stand-in run as its own process on a free port;
    // a second player, where one is needed, is a plain client speaking the protocol.
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, so accounts and worlds from one test never reach
        /// the next.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "stratum-server-" + Guid.NewGuid().ToString("N"));
        readonly Process _server;
        readonly int _port;
        readonly Driver _d;

        public OnlineTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // Arguments: the assembly to run, the chosen port, a fixed world seed and the data
            // folder.
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Server.dll"), _port.ToString(), "--seed", "12345", "--data", _data }) start.ArgumentList.Add(a);
            _server = Process.Start(start);
            // Reading one line blocks until the server prints it, which it does once it is
            // listening. Joining earlier could be refused.
            _server.StandardOutput.ReadLine();   // it listens once it has said where
            _d = new Driver();
        }

        public void Dispose()
        {
            _d.Dispose();
            // Clears the fake microphone set by the voice test so it can't leak into later tests.
            Environment.SetEnvironmentVariable("STRATUM_MIC", null);
            _server.Kill();
            _server.WaitForExit();
            // The data folder only exists if the server or a test created it, so it is checked
            // first.
            if (Directory.Exists(_data)) Directory.Delete(_data, true);
        }

        string Address => "127.0.0.1:" + _port;

        void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Each turn runs one 1/60 s game frame, so replies are handled by the game's own
            // update loop. Thirty seconds without success fails the test.
            while (!done()) { Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out"); _d.Wait(1 / 60f); Thread.Sleep(1); }
        }

        /// <summary>
        /// The game locks the cursor while play is running, so a locked cursor signals that joining
        /// finished.
        /// </summary>
        static bool Playing() => Cursor.lockState == CursorLockMode.Locked;

        // The Multiplayer form filled and sent with Enter. Ada's account is made first; after that a login is
        // remembered, which an empty password field uses.
        void Join(string password, bool create = false)
        {
            _d.Click("Multiplayer");
            if (create) _d.Click("Create Account");
            _d.Type("host:port", Address);
            _d.Type("Username", "Ada");
            // With an empty password nothing is typed, leaving the field blank so the remembered
            // login is used. Typing a password there replaces it.
            if (password != "") _d.Type(create ? "Password" : "Remembered on this computer", password);
            if (create) _d.Type("Password again", password);
            _d.Press(Key.Enter);
        }

        // Until the server has seen the player go.
        void Left() { while (_server.StandardOutput.ReadLine() is string line && !line.StartsWith("Ada left")) { } }

        NetClient Bob()
        {
            var bob = new NetClient("127.0.0.1", _port);
            // Asks for a new account, so each test may call this only once against its fresh
            // server.
            bob.Send(new Packet(Msg.Login).U8(Menus.ModeCreate).Str("Bob").Str("secret2").Str(""));
            return bob;
        }

        // Frames of the game until the plain client hears a message of that kind (that passes the test).
        Reader Hear(NetClient c, Msg m, Func<Reader, bool> ok = null)
        {
            Reader got = null;
            Until(() =>
            {
                // Poll isn't called until the client reports it is connected.
                if (c.Connected != true) return false;
                // Every queued frame is drained on each step, and frames of other kinds are thrown
                // away. The returned Reader sits just after the last field the ok callback read,
                // or after the type byte when there is no callback.
                for (Reader r; (r = c.Poll()) != null;) if ((Msg)r.U8() == m && (ok == null || ok(r))) { got = r; return true; }
                return false;
            });
            return got;
        }

        [Fact]
        public void AnAccountIsMadeThenLoggedIntoByTheRememberedTokenAndAWrongPasswordIsRefused()
        {
            Join("secret1", create: true);
            Until(Playing);
            // Making the account stored a login token under this exact address.
            Assert.NotEqual("", Logins.Token(Address, "Ada"));
            _d.Press(Key.Escape);
            Assert.False(Driver.One<Sky>().Frozen);   // the server's world goes on while paused
            _d.Click("Disconnect");
            // Disconnecting goes back to the title screen.
            Assert.Contains("STRATUM", _d.Texts);
            // Waits for the server to drop the player before the same name logs in again.
            Left();

            Join("");
            Until(Playing);
            _d.Press(Key.Escape);
            _d.Click("Disconnect");
            Left();

            // A typed wrong password is used in place of the remembered token and is refused.
            Join("secret9");
            Until(() => _d.Texts.Contains("Wrong password."));
            Assert.Contains("Server address", _d.Texts);
            // A refused login leaves no Player in the scene.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Player>());
        }

        [Fact]
        public void TwoPlayersSeeEachOthersEditsAndMovesAndReadEachOthersChat()
        {
            using var bob = Bob();
            // The first field of Welcome is the plain client's own player id.
            int bobId = Hear(bob, Msg.Welcome).I32();
            // Sent before the game joins, so the block has to reach it as part of the world it is
            // given on joining.
            bob.Send(new Packet(Msg.Block).I32(2).I32(86).I32(2).U8(Blocks.Stone));   // told to Ada before her world is made
            Join("secret1", create: true);
            Until(Playing);
            Assert.Equal(Blocks.Stone, Driver.One<VoxelWorld>().Get(2, 86, 2));
            // Joined carries the id of the player who came in.
            int ada = Hear(bob, Msg.Joined).I32();

            var others = Driver.One<Avatars>();
            var to = new Vector3(3.5f, 86, 2.5f);
            bob.Send(new Packet(Msg.Move).F32(to.x).F32(to.y).F32(to.z).F32(90).F32(0).U8(0));
            // The avatar moves toward the reported position until it is within 5 cm of it.
            Until(() => others.TryGet(bobId, out var at) && (at - to).magnitude < 0.05f);
            Assert.Equal("Bob", others.NameOf(bobId));

            var p = Driver.One<Player>();
            var spawn = p.Feet;
            _d.Press(Key.W, 0.5f);
            // Waits for a Move from the game's player whose position is within 1 cm of where that
            // player now stands, meaning sending has caught up with walking.
            Hear(bob, Msg.Move, r => r.I32() == ada && (new Vector3(r.F32(), r.F32(), r.F32()) - p.Feet).magnitude < 0.01f);
            // Half a second of W moved the player more than a block.
            Assert.True((p.Feet - spawn).magnitude > 1);

            bob.Send(new Packet(Msg.Chat).Str("hello Ada"));
            Until(() => _d.Texts.Any(t => t.Contains("Bob") && t.Contains("hello Ada")));
            // T opens the chat box, and the short wait lets it appear before typing into it.
            _d.Press(Key.T);
            _d.Wait(0.1f);
            _d.Type("Say something (Enter to send, Esc to close)", "hi Bob");
            _d.Press(Key.Enter);
            // The server relays chat as the sender's name followed by the text.
            Hear(bob, Msg.Chat, r => r.Str() == "Ada" && r.Str() == "hi Bob");
        }

        [Fact]
        public void AVoiceFrameSentByOneIsHeardByTheOther()
        {
            // a second of a loud tone is the microphone
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            // Standard WAV header: PCM, one channel, 16000 samples a second, 16 bits each, 32000
            // data bytes.
            w.Write("RIFF"u8); w.Write(36 + 32000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(32000);
            // 16000 samples make one second. A step of 0.17 radians per sample is a tone of about
            // 433 Hz.
            for (int i = 0; i < 16000; i++) w.Write((short)(12000 * Math.Sin(i * 0.17)));
            Directory.CreateDirectory(_data);
            File.WriteAllBytes(Path.Combine(_data, "mic.wav"), wav.ToArray());
            Environment.SetEnvironmentVariable("STRATUM_MIC", Path.Combine(_data, "mic.wav"));

            Join("secret1", create: true);
            Until(Playing);
            using var bob = Bob();
            int ada = Hear(bob, Msg.Joined).I32();
            // V is held for half a second, and the game sends what the fake microphone plays.
            _d.Press(Key.V, 0.5f);   // held to talk
            // A Voice frame comes with the speaker's id and a nonzero length.
            Hear(bob, Msg.Voice, r => r.I32() == ada && r.U16() > 0);

            // 640 samples are one frame at 16 kHz. The frame is written as a two-byte length
            // followed by its bytes.
            var frame = new Voice.Encoder().Encode(Enumerable.Range(0, 640).Select(i => 0.4f * MathF.Sin(i * 0.17f)).ToArray(), 0);
            var v = new Packet(Msg.Voice).U16(frame.Length);
            foreach (var b in frame) v.U8(b);
            bob.Send(v);
            Until(() => _d.Texts.Contains("• Bob is talking"));
        }

        [Fact]
        public void ALostServerBringsTheJoinScreenBackWithTheReason()
        {
            Join("secret1", create: true);
            Until(Playing);
            // Kills the server mid-game.
            _server.Kill();
            // Either message is accepted, since the client may see the loss as a closed stream or
            // as a failed read or write.
            Until(() => _d.Texts.Contains("The server closed the connection.") || _d.Texts.Contains("Lost the connection to the server."));
            Assert.Contains("Server address", _d.Texts);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Player>());
        }
    }
}

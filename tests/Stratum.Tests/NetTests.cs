/*
 * Tests the networking layer. Packet builds bytes, Framer cuts a byte stream back into frames, and
 * Reader reads a frame field by field. NetClient is run against a real loopback TcpListener to
 * check sending, polling, disconnect and refusal messages, and address parsing. Logins keeps a
 * token for each server and user pair, and Net.ValidName checks player names. Until polls a
 * condition every 10 ms and fails the test after five seconds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stratum.Core;
using Stratum.Core.Net;
using Stratum.Game;
using Xunit;

namespace Stratum.Tests
{
    public class NetTests
    {
        [Fact]
        public void PacketsReadBackAfterTheStreamArrivesInOddPieces()
        {
            var sword = new Stack("iron_sword@s2", 1) { Wear = 31 };
            var a = new Packet(Msg.Drop).U8(200).U16(60000).I32(-7).F32(1.5f).Bool(true).Str("Hé, you").Slot(sword).Stacks(new[] { new Stack("dirt", 64), Stack.None }).Bytes();
            var b = new Packet(Msg.BoxClose).Bytes();
            var stream = new byte[a.Length + b.Length];
            a.CopyTo(stream, 0); b.CopyTo(stream, a.Length);

            var framer = new Framer();
            var frames = new List<byte[]>();
            // Chunk sizes run 1, 3, 5, 3, 5, and so on (n % 4 + 2), so length prefixes and field
            // boundaries fall in the middle of a feed. The count passed is clipped where the
            // stream ends.
            for (int at = 0, n = 1; at < stream.Length; at += n, n = n % 4 + 2)
                framer.Feed(stream[at..Math.Min(at + n, stream.Length)], Math.Min(n, stream.Length - at), frames);

            // Both packets come out whole and in order, however the bytes were split.
            Assert.Equal(2, frames.Count);
            var r = new Reader(frames[0]);
            Assert.Equal((byte)Msg.Drop, r.U8());
            Assert.Equal((200, 60000, -7, 1.5f, true, "Hé, you"), (r.U8(), r.U16(), r.I32(), r.F32(), r.Bool(), r.Str()));
            var s = r.Slot();
            Assert.Equal(("iron_sword@s2", 1, 31), (s.Item, s.Count, s.Wear));
            var st = r.Stacks();
            Assert.Equal(("dirt", 64, true), (st[0].Item, st[0].Count, st[1].Empty));
            // A frame holds only the payload, so a packet with no fields comes back as its single
            // type byte.
            Assert.Equal(new[] { (byte)Msg.BoxClose }, frames[1]);
            Assert.ThrowsAny<Exception>(() => new Framer().Feed(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 4, frames));   // a length below zero is unreadable
        }

        /// <summary>
        /// Waits on wall-clock time. A condition still false after five seconds fails the test
        /// instead of hanging it.
        /// </summary>
        static void Until(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(5);
            while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(10); }
        }

        [Fact]
        public void ClientSendsAPacketAndPollsTheReply()
        {
            // Port 0 makes the operating system pick a free port, which is then read back from
            // LocalEndpoint.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using var net = new NetClient("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            using var peer = server.AcceptTcpClient();
            // The client connects in the background, so sending has to wait until it reports being
            // connected.
            Until(() => net.Connected == true);

            net.Send(new Packet(Msg.Mount).I32(7));
            // Nine bytes is the whole framed packet: a four-byte length, then five bytes of
            // payload (the type byte and an Int32).
            var got = new byte[9];
            peer.GetStream().ReadExactly(got);
            peer.GetStream().Write(got);                    // echoed back
            Reader r = null;
            // Poll gives null until a complete frame has arrived, so the test keeps polling.
            Until(() => (r = net.Poll()) != null);
            Assert.Equal(((byte)Msg.Mount, 7), (r.U8(), r.I32()));

            peer.Close();
            // Closing the peer is noticed by the client's own reading, which reports it through
            // Error.
            Until(() => net.Error != null);
            Assert.Equal("The server closed the connection.", net.Error);
            server.Stop();
        }

        [Fact]
        public void ClientSaysPlainlyWhenNothingListens()
        {
            // A port is taken and released at once, leaving a port where nothing listens, so the
            // connection is refused.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var net = new NetClient("127.0.0.1", port);
            Until(() => net.Connected == false);
            Assert.Equal("The server isn't running at that address (connection refused).", net.Error);
            // After a failed connect the client is no longer open.
            Assert.False(net.Open);
        }

        [Fact]
        public void AddressesParseInEveryFormAndNonsenseIsRefused()
        {
            foreach (var (text, host, port) in new[] { ("example.org", "example.org", 25600), (" example.org:25601 ", "example.org", 25601),
                         ("203.0.113.4:25600", "203.0.113.4", 25600), ("[::1]:25602", "::1", 25602), ("[::1]", "::1", 25600), ("stratum://Example.org:1234/", "Example.org", 1234) })
            {
                Assert.True(NetClient.ParseAddress(text, out var h, out var p), text);
                Assert.Equal((host, port), (h, p));
            }
            // Refused: blank text, a port that isn't a number, a port above 65535 or equal to 0,
            // an unclosed bracket, and a scheme with no host.
            foreach (var text in new[] { "", "   ", "example.org:abc", "example.org:70000", "example.org:0", "[::1", "[::1]:x", "stratum://" })
                Assert.False(NetClient.ParseAddress(text, out _, out _), text);
        }

        [Fact]
        public void LoginsAreRememberedPerServerAndUserUntilForgotten()
        {
            // Disposing the DataFolder ends the test's use of that folder.
            using var data = new DataFolder();     // the prefs file goes there, not into the player's own
            Logins.Remember("play.example:25600", "Ada", "t1");
            Assert.Equal("t1", Logins.Token(" play.example:25600 ", "Ada "));     // the join form passes its text untrimmed
            // A token is found only for the exact server and user it was stored under.
            Assert.Equal(("", ""), (Logins.Token("play.example:25600", "Bob"), Logins.Token("other.example:25600", "Ada")));
            Logins.Forget("play.example:25600", "Ada");
            Assert.Equal("", Logins.Token("play.example:25600", "Ada"));
        }

        [Fact]
        public void NamesAreUpTo16LettersNumbersSpacesDashesOrUnderscores()
        {
            // Sixteen characters pass and seventeen fail. A non-ASCII letter and a tab are refused
            // like punctuation.
            Assert.True(Net.ValidName("Ada Lovelace_-42"));
            Assert.False(Net.ValidName("Ada Lovelace_-421"));
            foreach (var bad in new[] { "ada!", "a/b", "zoë", "tab\there" }) Assert.False(Net.ValidName(bad), bad);
        }
    }
}

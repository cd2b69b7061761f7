// Stand-in for the game's server: logs players in, then relays them, their chat, voice, block edits and signs, and keeps chests and parked boats and carts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Stratum.Core;
using Stratum.Core.Net;

namespace Stratum.Server
{
    sealed class Player
    {
        public int Id;                      // 0 until logged in
        public string Name;
        public TcpClient Tcp;
        public float X, Y, Z, Yaw, Pitch;
        public byte Flags;
        public bool Asleep, Gone;
        public long? Box;                   // the chest it has open

        public void Send(Packet p)
        {
            var b = p.Bytes();
            lock (this) try { Tcp.GetStream().Write(b); } catch (Exception) { }   // its reader notices a dead connection
        }
    }

    static class Server
    {
        const int Difficulty = 2;           // normal; a plain server sets nothing else
        static readonly object _gate = new();   // one message at a time, from whichever connection
        static readonly List<Player> _players = new();
        static readonly Dictionary<long, byte> _edits = new();
        static readonly Dictionary<(int, int), byte[]> _cols = new();
        static readonly Containers _boxes = new();
        static readonly List<(int id, MobKind kind, float x, float y, float z, float yaw)> _parked = new();
        static Accounts _accounts;
        static WorldGen _gen;
        static (int x, int y, int z) _spawn;
        static string _invite = "";
        static int _nextId = 1, _nextMob = 1;

        static void Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: Server PORT [--seed N] [--invite CODE] [--data DIR]");
                return;
            }
            int seed = new Random().Next();
            string data = "server-data";
            for (int i = 1; i + 1 < args.Length; i += 2)
                if (args[i] == "--seed") seed = int.Parse(args[i + 1]);
                else if (args[i] == "--invite") _invite = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
            _accounts = new Accounts(data);
            _gen = new WorldGen(seed);
            _spawn = _gen.Spawn();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Stratum server on 127.0.0.1:{port}, seed {seed}, spawn {_spawn}" + (_invite != "" ? ", invite only" : ""));
            while (true)
            {
                var tcp = listener.AcceptTcpClient();
                tcp.NoDelay = true;
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient tcp)
        {
            var p = new Player { Tcp = tcp };
            var framer = new Framer();
            var frames = new List<byte[]>();
            var buf = new byte[1 << 16];
            try
            {
                for (int n; (n = tcp.GetStream().Read(buf, 0, buf.Length)) > 0;)
                {
                    frames.Clear();
                    framer.Feed(buf, n, frames);
                    lock (_gate) foreach (var f in frames) if (!p.Gone) Handle(p, new Reader(f));
                }
            }
            catch (Exception) { }           // a broken or unreadable connection ends as a closed one does
            lock (_gate) Leave(p);
            tcp.Close();
        }

        static void Handle(Player p, Reader r)
        {
            var m = (Msg)r.U8();
            if (p.Id == 0)
            {
                if (m == Msg.Login) Login(p, r.U8(), r.Str(), r.Str(), r.Str());
                return;
            }
            switch (m)
            {
                case Msg.Move:
                    (p.X, p.Y, p.Z, p.Yaw, p.Pitch, p.Flags) = (r.F32(), r.F32(), r.F32(), r.F32(), r.F32(), r.U8());
                    Others(p, Moved(p));
                    break;
                case Msg.Chat:
                    All(Chat(p.Name, r.Str()));
                    break;
                case Msg.Voice:
                {
                    int n = r.U16();
                    var v = new Packet(Msg.Voice).I32(p.Id).U16(n);
                    for (int i = 0; i < n; i++) v.U8(r.U8());
                    Others(p, v);
                    break;
                }
                case Msg.Block:
                {
                    int x = r.I32(), y = r.I32(), z = r.I32();
                    byte id = r.U8();
                    SetBlock(x, y, z, id, p);
                    Others(p, Block(x, y, z, id));
                    break;
                }
                case Msg.SetSign:
                {
                    int x = r.I32(), y = r.I32(), z = r.I32();
                    string text = Containers.CleanSign(r.Str());
                    _boxes.SetSign(x, y, z, text);
                    All(Sign(x, y, z, text));
                    break;
                }
                case Msg.OpenBox:
                {
                    int x = r.I32(), y = r.I32(), z = r.I32();
                    p.Box = Containers.Key(x, y, z);
                    p.Send(new Packet(Msg.BoxOpened).I32(x).I32(y).I32(z).Stacks(_boxes.At(x, y, z, 27)));
                    break;
                }
                case Msg.BoxSlot:
                {
                    int x = r.I32(), y = r.I32(), z = r.I32(), slot = r.U8();
                    var s = r.Slot();
                    long key = Containers.Key(x, y, z);
                    if (p.Box != key) break;
                    _boxes.Set(x, y, z, slot, s);
                    foreach (var q in _players) if (q != p && q.Box == key) q.Send(new Packet(Msg.BoxChanged).I32(x).I32(y).I32(z).U8((byte)slot).Slot(s));
                    break;
                }
                case Msg.BoxClose: p.Box = null; break;
                case Msg.Sleep: p.Asleep = r.Bool(); Sleepers(); break;
                case Msg.Drop: Drop(p, r.F32(), r.F32(), r.F32(), r.Stacks()); break;
                case Msg.Mount:
                {
                    int id = r.I32(), i = _parked.FindIndex(v => v.id == id);
                    if (i < 0) break;
                    var v = _parked[i];
                    _parked.RemoveAt(i);
                    p.Send(new Packet(Msg.Mounted).U8((byte)v.kind).F32(v.x).F32(v.y).F32(v.z).F32(v.yaw));
                    All(Mobs());
                    break;
                }
                case Msg.Park:
                    _parked.Add((_nextMob++, (MobKind)r.U8(), r.F32(), r.F32(), r.F32(), r.F32()));
                    All(Mobs());
                    break;
                // Strike, Shoot, UseMob, Fertilize: there are no creatures or crops here to act on
            }
        }

        static void Login(Player p, byte mode, string name, string secret, string invite)
        {
            var (why, settled, token) = _accounts.Check(mode, name, secret, invite, _invite);
            if (why == null && _players.Any(q => q.Name == settled)) why = "That player is already on this server.";
            if (why != null)
            {
                // the reason goes first, then this side closes and waits for the client to let go
                p.Send(Bye(why));
                p.Gone = true;
                try { p.Tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
                return;
            }
            p.Id = _nextId++;
            p.Name = settled;
            (p.X, p.Y, p.Z) = (_spawn.x + 0.5f, _spawn.y, _spawn.z + 0.5f);
            p.Send(new Packet(Msg.Welcome).I32(p.Id).Str(settled).Str(token).I32(_gen.Seed)
                .I32(_spawn.x).I32(_spawn.y).I32(_spawn.z).U8(Difficulty));
            foreach (var q in _players) p.Send(Joined(q));
            foreach (var (k, id) in _edits) { var (x, y, z) = Containers.Unkey(k); p.Send(Block(x, y, z, id)); }
            foreach (var (k, t) in _boxes.Signs) { var (x, y, z) = Containers.Unkey(k); p.Send(Sign(x, y, z, t)); }
            p.Send(Mobs());
            All(Joined(p));
            _players.Add(p);
            All(Chat("", settled + " joined."));
            if (_players.Any(q => q.Asleep)) Sleepers();
            Console.WriteLine($"{settled} joined ({_players.Count} on)");
        }

        static void Leave(Player p)
        {
            if (!_players.Remove(p)) return;
            All(new Packet(Msg.Left).I32(p.Id));
            All(Chat("", p.Name + " left."));
            if (p.Asleep || _players.Any(q => q.Asleep)) Sleepers();
            Console.WriteLine($"{p.Name} left ({_players.Count} on)");
        }

        /// <summary>How many sleep of how many are on; once all do, a moment later it is morning for everyone.</summary>
        static void Sleepers()
        {
            int n = _players.Count(q => q.Asleep);
            All(new Packet(Msg.Sleepers).U8((byte)n).U8((byte)_players.Count));
            if (n == 0 || n < _players.Count) return;
            Task.Delay(2200).ContinueWith(_ =>
            {
                lock (_gate)
                {
                    if (_players.Count == 0 || _players.Any(q => !q.Asleep)) return;
                    foreach (var q in _players) q.Asleep = false;
                    All(new Packet(Msg.Sleepers).U8(0).U8((byte)_players.Count));
                    All(Chat("", "Good morning!"));
                }
            });
        }

        /// <summary>What an edit does to what the server keeps there: a sign goes with its block, a broken chest's contents go to whoever broke it.</summary>
        static void SetBlock(int x, int y, int z, byte id, Player by)
        {
            _edits[Containers.Key(x, y, z)] = id;
            if (_boxes.Signs.Remove(Containers.Key(x, y, z))) All(Sign(x, y, z, ""));
            if (!Blocks.Get(id).Container) foreach (var s in _boxes.Remove(x, y, z)) if (!s.Empty) by.Send(new Packet(Msg.Gave).Slot(s));
        }

        /// <summary>As LocalLink.Drop: a satchel near where the player fell, added to one already there.</summary>
        static void Drop(Player p, float fx, float fy, float fz, Stack[] stacks)
        {
            if (stacks.All(s => s.Empty)) return;
            var (x, y, z) = Containers.SpotFor(Get, (int)MathF.Floor(fx), (int)MathF.Floor(fy), (int)MathF.Floor(fz));
            var all = new List<Stack>();
            if (Blocks.Get(Get(x, y, z)).Container) all.AddRange(_boxes.At(x, y, z, 27).Where(s => !s.Empty));
            all.AddRange(stacks.Where(s => !s.Empty));
            _boxes.Put(x, y, z, all.ToArray());
            SetBlock(x, y, z, Blocks.Satchel, p);
            All(Block(x, y, z, Blocks.Satchel));
        }

        /// <summary>The world as the players have left it: their edits over what the seed grows.</summary>
        static byte Get(int x, int y, int z)
        {
            if (_edits.TryGetValue(Containers.Key(x, y, z), out var id)) return id;
            if (!_cols.TryGetValue((x >> 4, z >> 4), out var c)) _gen.Column(x >> 4, z >> 4, c = _cols[(x >> 4, z >> 4)] = new byte[WorldGen.Size]);
            return c[WorldGen.At(x & 15, y, z & 15)];
        }

        static void All(Packet m) { foreach (var q in _players) q.Send(m); }
        static void Others(Player p, Packet m) { foreach (var q in _players) if (q != p) q.Send(m); }

        static Packet Bye(string why) => new Packet(Msg.Bye).Str(why);
        static Packet Chat(string from, string text) => new Packet(Msg.Chat).Str(from).Str(text);
        static Packet Joined(Player q) => new Packet(Msg.Joined).I32(q.Id).Str(q.Name).F32(q.X).F32(q.Y).F32(q.Z).F32(q.Yaw);
        static Packet Moved(Player q) => new Packet(Msg.Move).I32(q.Id).F32(q.X).F32(q.Y).F32(q.Z).F32(q.Yaw).F32(q.Pitch).U8(q.Flags);
        static Packet Block(int x, int y, int z, byte id) => new Packet(Msg.Block).I32(x).I32(y).I32(z).U8(id);
        static Packet Sign(int x, int y, int z, string text) => new Packet(Msg.SignChanged).I32(x).I32(y).I32(z).Str(text);

        /// <summary>The parked boats and carts, laid out as RemoteLink.Received reads creatures.</summary>
        static Packet Mobs()
        {
            var m = new Packet(Msg.Mobs).U16(_parked.Count);
            foreach (var v in _parked)
                m.I32(v.id).U8((byte)v.kind).F32(v.x).F32(v.y).F32(v.z).U8((byte)(int)MathF.Round(v.yaw / 360f * 256f)).U8(0).U8(0).U8(255).U8(0);
            return m;
        }
    }
}

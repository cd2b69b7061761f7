/*
 * Boots one root object when the runtime loads, builds sound, block textures, the camera and the
 * menus, and points each menu action at a method here. Play puts a world together around one link,
 * a local simulation offline or a remote one fed from the connection, and copies the meta into the
 * player, pack, sky and weather. Update drives each frame: it waits for the ground round the
 * player, ticks the link unless paused offline, shows mobs, autosaves offline, applies queued
 * server block edits once their columns are ready, and routes keys to the HUD and menus. Online,
 * Receive drains the connection into avatars, voice, HUD and link, and SendMove reports the player
 * every tenth of a second. Leave tears the world down; Save writes it back and is reached only
 * offline, since it casts the link to LocalLink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stratum.Core;
using Stratum.Core.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Stratum.Game
{
    /// <summary>
    /// The start. There are no scenes: this makes what the game always has (sound, textures, the camera and
    /// the menus), answers the menus, and applies the settings. A world, once open, runs its frame in Update.
    /// Online the world is the server's: grown from its seed, with its link, the other players and their voices.
    /// </summary>
    public sealed class GameRoot : MonoBehaviour
    {
        public static string[] DifficultyNames = { "Peaceful", "Easy", "Normal", "Hard" };
        /// <summary>
        /// Seconds between autosaves; the countdown runs on frame time offline even while paused,
        /// and a save falling due while the player is dead or riding waits for the first frame it
        /// is allowed.
        /// </summary>
        const float AutosaveEvery = 300f;

        Camera _cam;
        Menus _menus;
        // The open world's parts; _world is null on the title screens.
        WorldMeta _meta;
        VoxelWorld _world;
        Sky _sky;
        Player _player;
        Link _link;
        Creatures _creatures;
        SignView _signs;
        Interaction _hands;
        Hud _hud;
        WeatherFx _fx;
        /// <summary>
        /// _loading is true from Play until the ground is made; _heard is true only while a server
        /// edit is applied, so the Changed handler does not send it back; _swing gathers
        /// left-button presses between move packets.
        /// </summary>
        bool _loading, _heard, _swing;
        /// <summary>
        /// Seconds left before the next move packet.
        /// </summary>
        float _autosave, _moveIn;
        // Online: the connection, where to, the others, and the server's edits waiting for their columns.
        NetClient _net;
        string _address;
        Avatars _avatars;
        VoiceChat _voice;
        /// <summary>
        /// Keyed by block position, so a later server edit to the same block replaces an earlier
        /// one still waiting.
        /// </summary>
        readonly Dictionary<Vector3Int, byte> _edits = new Dictionary<Vector3Int, byte>();
        /// <summary>
        /// Cleared and refilled every frame rather than made anew.
        /// </summary>
        readonly List<MobState> _shown = new List<MobState>();

        /// <summary>
        /// Unity calls this once after the first scene loads, so the game needs no scene of its
        /// own.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Boot() => new GameObject("Game").AddComponent<GameRoot>().Build();

        void Build()
        {
            // Sound and the camera come before Apply, which sets the camera's field of view and
            // the Sfx volumes.
            Sfx.Create();
            BlockTextures.Build();
            _cam = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.GetComponent<Camera>();

            _menus = Menus.Create_();
            _menus.ListWorlds = WorldStore.List;
            // The typed seed text is turned into a number by SeedFrom, and the new world opens at
            // once.
            _menus.Create = (name, seed, creative, difficulty) => Play(WorldStore.Create(name, WorldStore.SeedFrom(seed), creative, difficulty));
            _menus.Play = Play;
            _menus.Delete = WorldStore.Delete;
            _menus.Resume = _menus.HideAll;
            // Online nothing is written locally; Leave runs before the main menu so no world is
            // left behind it.
            _menus.SaveAndQuit = () => { if (_net == null) Save(); Leave(); _menus.ShowMain(); };
            // With a bed, the player stands centred on top of it: +.5 on x and z, +1 on y.
            _menus.Respawn = () => { _player.Respawn(_hands.Bed is { } b ? new Vector3(b.x + .5f, b.y + 1, b.z + .5f) : Spawn); _menus.HideAll(); };
            _menus.Quit = Application.Quit;
            _menus.SettingsChanged = Apply;
            _menus.Join = (address, mode, name, secret, invite) =>
            {
                // A bad address keeps the join screen up with a hint and opens no connection.
                if (!NetClient.ParseAddress(address, out var host, out int port)) { _menus.ShowJoin("Type the server's address, like play.example.com:25600."); return; }
                (_address, _net) = (address, new NetClient(host, port));
                _net.Send(new Packet(Msg.Login).U8(mode).Str(name).Str(secret).Str(invite));
            };
            // With no world yet, Leave only drops the connection and any queued edits.
            _menus.CancelJoin = Leave;
            // Run before any world exists, so only the camera, sound and screen settings take
            // effect now.
            Apply();
            _menus.ShowMain();
        }

        Vector3 Spawn => new Vector3(_meta.sx, _meta.sy, _meta.sz);

        // The world, made and joined; its player, pack, sky and weather as the meta left them. It shows once the
        // ground round the player is made.
        void Play(WorldMeta meta)
        {
            _meta = meta;
            _menus.ShowLoading();
            _world = VoxelWorld.Create(meta.seed, meta.Folder);
            // An all-zero spawn is taken as not yet chosen; the generator picks one, centred on
            // its block, so (10, 64, -3) becomes (10.5, 64, -3.5).
            if (meta.sx == 0 && meta.sy == 0 && meta.sz == 0) { var (x, y, z) = _world.Gen.Spawn(); (meta.sx, meta.sy, meta.sz) = (x + .5f, y, z + .5f); }
            _sky = Sky.Create();
            _player = Player.Create(_world, _cam);
            _world.Focus = _player.transform;
            // The remote link gets a function, not the connection, so it reads _net as it stands
            // at each call.
            _link = _net == null ? new LocalLink(_world, _player, _sky, meta.Folder, meta.seed, meta.difficulty) : new RemoteLink(() => _net, meta.difficulty);
            _creatures = Creatures.Create(_world, _cam.transform);
            _signs = SignView.Create(_world);
            _hands = Interaction.Create(_player, _creatures, _sky, _signs, _link);
            _hud = Hud.Create(_player, _hands, _sky, _world);
            _fx = WeatherFx.Create(_world, _sky, _cam.transform, _player);
            _hands.Hud = _hud;
            _hud.Link = _link;
            _hud.CloseBoxed = _link.CloseBox;
            _hud.SpawnPoint = () => Spawn;

            var inv = _player.Inv;
            _link.Mounted = _player.GetIn;
            _link.SignChanged = _signs.Set;
            _link.BoxOpened = _hud.OpenBox;
            _link.BoxChanged = _hud.BoxChanged;
            _link.Gave = (item, count, wear) =>
            {
                bool whole = wear > 0 || item.Contains('@');   // a worn or enchanted stack keeps its own slot
                // Only the first 36 slots are searched; -1 means none is empty.
                int free = Array.FindIndex(inv.Slots, 0, 36, s => s.Empty);
                // A worn or enchanted stack with no free slot is not placed and the toast is
                // shown; otherwise a nonzero result from Add is taken as items left over.
                if (whole && free >= 0) inv.Slots[free] = new Stack(item, count) { Wear = wear };
                else if (whole || inv.Add(item, count) > 0) _hud.Toast("Your pack is full");
            };
            _link.Hurt = (dmg, from, kind) => _player.Hit(dmg, from);
            // The count line shows only with more than one player; when nobody is asleep the
            // player is woken.
            _link.Sleepers = (asleep, all) => { _hud.Sleeping(asleep > 0, all > 1 ? $"{asleep} of {all} asleep" : ""); if (asleep == 0) _player.Asleep = false; };
            _link.MobSound = (kind, what, at) => Sfx.I.PlayAt(what, at);
            _link.Said = _hud.Toast;   // offline there is no chat to show it in

            _player.Toast = _hud.Toast;
            _player.Died = () =>
            {
                if (_hud.InventoryOpen) _hud.CloseInventory();
                var at = Vector3Int.FloorToInt(_player.Feet);
                // Offline, a death with anything in the pack drops it.
                bool carried = _net == null && inv.Slots.Any(s => !s.Empty);   // online the pack stays with the player
                // The pack is cleared after the drop so the items are not both in the satchel and
                // the pack.
                if (carried) { _link.Drop(_player.Feet, inv.Slots); Array.Clear(inv.Slots); }
                _menus.ShowDeath();
                _menus.SetDeathText(carried ? $"Everything you carried is in a satchel where you fell, at {at.x} {at.y} {at.z}." : "");
            };
            _player.LevelledUp = level => _hud.Toast($"Level {level}!");
            _player.GotOut = _link.Park;
            _player.Powered = _world.Signal.Powered;
            _player.Difficulty = _link.Difficulty;
            _player.Creative = meta.creative;

            // With no saved player, as on a new world or an online Welcome, the player starts at
            // the spawn point.
            _player.Feet = meta.hasPlayer ? new Vector3(meta.px, meta.py, meta.pz) : Spawn;
            (_player.Yaw, _player.Pitch, _player.Flying) = (meta.yaw, meta.pitch, meta.flying);
            (_player.Health, _player.Food, _player.Saturation) = (meta.health, meta.food, meta.saturation);
            (_player.XpLevel, _player.XpPoints, inv.Selected) = (meta.xpLevel, meta.xpPoints, meta.selected);
            // Slots are copied by index, so the meta may hold no more slots than the pack has.
            for (int i = 0; i < meta.slots.Count; i++)
                inv.Slots[i] = new Stack(meta.slots[i].item, meta.slots[i].count) { Wear = meta.slots[i].wear };
            (_sky.Time01, _sky.Day) = (meta.time, meta.day);
            if (meta.hasBed) _hands.Bed = new Vector3Int(meta.bx, meta.by, meta.bz);
            // Signs and weather come from the meta only offline.
            if (_link is LocalLink local)
            {
                local.ShowSigns();
                _sky.Weather = local.Weather.State = meta.weather;
                local.Weather.Left = meta.weatherLeft;
            }
            else
            {
                // what the HUD asks of them may come in the frame they are let go
                var (net, others) = (_net, _avatars = Avatars.Create(_world, _sky, _cam));
                _voice = VoiceChat.Create(others, _cam.transform);
                // A frame goes out as a 16-bit length and then its bytes, the order Receive's
                // Voice case reads.
                _voice.Send = frame => { var p = new Packet(Msg.Voice).U16(frame.Length); foreach (var b in frame) p.U8(b); net.Send(p); };
                _voice.CanTalk = () => _player.InputEnabled;   // no menu, pack, chat or sign open
                _hud.SendChat = text => net.Send(new Packet(Msg.Chat).Str(text));
                // The +1 counts this player; byte counts are shown in whole KB, rounded down.
                _hud.OnlineInfo = () => $"Online at {_address}: {others.Count + 1} players   in {net.BytesIn / 1024} KB   out {net.BytesOut / 1024} KB";
                _hud.Others = () => others.Ids.Select(id => { others.TryGet(id, out var at); return (others.NameOf(id), at); });
                // Every block change is sent to the server unless _heard is set, which Update does
                // while applying the server's own edits.
                _world.Changed += (x, y, z, old, id) => { if (!_heard) net.Send(new Packet(Msg.Block).I32(x).I32(y).I32(z).U8(id)); };
            }
            _loading = true;
            _autosave = AutosaveEvery;
            // Run again now that _world and _sky exist, so view distance and shadows apply.
            Apply();
        }

        // Every field of the meta from the running game, then the world, the link and a picture.
        void Save()
        {
            _player.GetOut();   // a ridden boat or cart is not in the sim: parked, it is saved with the rest
            var m = _meta; var p = _player; var feet = p.Feet;
            (m.hasPlayer, m.px, m.py, m.pz, m.yaw, m.pitch, m.flying) = (true, feet.x, feet.y, feet.z, p.Yaw, p.Pitch, p.Flying);
            (m.health, m.food, m.saturation, m.xpLevel, m.xpPoints) = (p.Health, p.Food, p.Saturation, p.XpLevel, p.XpPoints);
            m.selected = p.Inv.Selected;
            m.slots = p.Inv.Slots.Select(s => new SlotSave { item = s.Item, count = s.Count, wear = s.Wear }).ToList();
            // Safe to cast only because Save runs offline, where Play made a LocalLink.
            var weather = ((LocalLink)_link).Weather;
            (m.time, m.day, m.weather, m.weatherLeft) = (_sky.Time01, _sky.Day, weather.State, weather.Left);
            // With no bed this gives zeros, and hasBed false marks them as unused.
            var bed = _hands.Bed.GetValueOrDefault();
            (m.hasBed, m.bx, m.by, m.bz) = (_hands.Bed.HasValue, bed.x, bed.y, bed.z);
            m.lastPlayed = DateTime.UtcNow.Ticks;
            WorldStore.Save(m);
            _world.Save();
            _link.Save();

            // The thumbnail: one frame rendered into a 320 by 180 texture and read back into a CPU
            // texture.
            var rt = new RenderTexture(320, 180, 24);
            _cam.targetTexture = rt;
            _cam.Render();
            RenderTexture.active = rt;
            var shot = new Texture2D(320, 180, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, 320, 180), 0, 0);
            // The camera's target and the active texture are reset, or the camera would keep
            // drawing off screen.
            _cam.targetTexture = null;
            RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(m.Folder, "thumb.jpg"), shot.EncodeToJPG());
            Destroy(rt); Destroy(shot);
        }

        void Leave()
        {
            // Leave works with or without a connection and with or without a world.
            _net?.Dispose();
            _net = null;
            _edits.Clear();
            if (_world == null) return;
            _cam.transform.SetParent(null);   // the camera outlives the player it rode with
            // Avatars and voice exist only online, hence the null check.
            foreach (var c in new Component[] { _world, _sky, _player, _creatures, _signs, _hands, _hud, _fx, _avatars, _voice }) if (c != null) Destroy(c.gameObject);
            // A null _world is what Update checks to stay on the menus.
            _world = null; _sky = null; _avatars = null; _voice = null;
            Sfx.I.InGame = false;
            Cursor.lockState = CursorLockMode.None;
        }

        void Apply()
        {
            _cam.fieldOfView = Settings.Fov;
            Sfx.I.Master = Settings.Volume;
            Sfx.I.Music = Settings.Music;
            QualitySettings.vSyncCount = Settings.VSync ? 1 : 0;
            Screen.fullScreen = Settings.Fullscreen;
            if (_world != null) _world.ViewDistance = Settings.ViewDistance;
            if (_sky == null) return;
            // View distance in chunks times 16 gives metres: 8 becomes 128.
            _sky.ViewDistanceMeters = Settings.ViewDistance * 16;
            _sky.Sun.shadows = (LightShadows)Settings.Shadows;   // off, low, high: none, hard, soft
        }

        void Update()
        {
            var kb = Keyboard.current;
            bool esc = kb != null && kb.escapeKey.wasPressedThisFrame;
            // Received before the world check, so Welcome and refusals are handled while on the
            // menus.
            if (_net != null) Receive();
            if (_world == null) { if (esc && _menus.AnyOpen) _menus.Back(); return; }
            float dt = Time.deltaTime;
            if (_loading)
            {
                // Loading ends when the ground within at most 3 of the view distance is made: a
                // view of 10 waits on 3.
                float done = _world.Progress(_player.Feet, Mathf.Min(_world.ViewDistance, 3));
                _menus.SetLoading(done, null);
                if (done >= 1) { _loading = false; _menus.HideAll(); Sfx.I.InGame = true; }
            }

            // Loading, or paused offline, the world holds still; a server's world goes on. A dead player waits for Respawn.
            bool still = _loading || _net == null && _menus.PauseOpen;
            _sky.Frozen = still;
            // The player is also held while dead, until Respawn restores health.
            _player.enabled = !still && _player.Health > 0;
            if (!still) _link.Tick(dt);
            _shown.Clear();
            _shown.AddRange(_link.Mobs);
            _avatars?.Rides(_shown);
            _creatures.Show(_shown, dt);
            if (!still) _meta.minutesPlayed += dt / 60;
            // Offline only, and not while dead or riding, since Save makes the player get out.
            if (_net == null && (_autosave -= dt) < 0 && _player.Health > 0 && !_player.Riding.HasValue) { _autosave = AutosaveEvery; Save(); }
            // ToList copies the ready edits, so the dictionary can be changed inside the loop.
            foreach (var (at, id) in _edits.Where(e => _world.IsReady(e.Key.x, e.Key.z)).ToList())
            {
                _edits.Remove(at);
                _heard = true;
                _world.Set(at.x, at.y, at.z, id);
                _heard = false;
            }
            // |= keeps a press seen in any frame until SendMove sends and clears it.
            _swing |= _player.InputEnabled && Mouse.current?.leftButton.isPressed == true;
            if (_net != null && (_moveIn -= dt) < 0) SendMove();

            // Underwater, and how far under the ground (all of it 20 blocks down).
            var eye = _player.EyePos;
            int ex = Mathf.FloorToInt(eye.x), ey = Mathf.FloorToInt(eye.y), ez = Mathf.FloorToInt(eye.z);
            _world.Top(ex, ez, out int top, out _);
            // Depth runs 0 to 1 over 20 blocks under the column's top: top 64 with the eye at 54
            // gives 0.5, at 44 or lower gives 1; above the top it clamps to 0.
            float depth = Mathf.Clamp01((top - eye.y) / 20);
            _sky.Underwater = _player.HeadInWater;
            _sky.Deep = depth >= 1;
            Sfx.I.Depth = depth;
            Sfx.I.Daylight = _sky.DayFactor;
            float glow = 0;
            // The 125 cells are a 5 by 5 by 5 cube round the eye, offsets -2 to 2 each: i = 37
            // gives x 0, y 0, z -1.
            for (int i = 0; i < 125; i++)
            {
                int x = ex + i % 5 - 2, y = ey + i / 5 % 5 - 2, z = ez + i / 25 - 2;
                // Glow is 1 at a portal cell's centre, falling to 0 three blocks away; the nearest
                // portal cell wins.
                if (_world.Get(x, y, z) == Blocks.Portal) glow = Mathf.Max(glow, 1 - Vector3.Distance(new Vector3(x + .5f, y + .5f, z + .5f), eye) / 3);
            }
            _hud.PortalGlow(glow);

            bool typing = _hud.SignOpen || _hud.ChatOpen;
            if (esc)
            {
                // Escape closes the innermost thing open: sign, chat, inventory, then a menu; only
                // with nothing open does it pause.
                if (_hud.SignOpen) _hud.CloseSign();
                else if (_hud.ChatOpen) _hud.CloseChat();
                else if (_hud.InventoryOpen) _hud.CloseInventory();
                else if (_menus.AnyOpen) _menus.Back();
                else
                {
                    _menus.ShowPause();
                    _menus.SetOnline(_net != null, _net != null ? $"{_address}  ·  {_avatars.Count + 1} playing" : null);
                }
            }
            else if (kb != null && kb[Key.E].wasPressedThisFrame && !typing && !_menus.AnyOpen)
            {
                if (_hud.InventoryOpen) _hud.CloseInventory();
                else _hud.OpenInventory(null);
            }
            bool playing = !_menus.AnyOpen && !_hud.InventoryOpen && !typing;
            if (playing && kb != null)
            {
                var inv = _player.Inv;
                // Relies on Digit1 to Digit9 being consecutive in Key.
                for (int i = 0; i < 9; i++) if (kb[Key.Digit1 + i].wasPressedThisFrame) inv.Selected = i;
                float wheel = Mouse.current?.scroll.ReadValue().y ?? 0;
                // Down adds 1, up adds 8, which is -1 modulo 9: slot 0 scrolled up goes to 8.
                if (wheel != 0) inv.Selected = (inv.Selected + (wheel < 0 ? 1 : 8)) % 9;
                if (kb[Key.F1].wasPressedThisFrame) _hud.Hidden = !_hud.Hidden;
                if (kb[Key.F3].wasPressedThisFrame) _hud.ShowDebug = !_hud.ShowDebug;
                if (kb[Key.T].wasPressedThisFrame) _hud.OpenChat();
                if (kb[Key.Slash].wasPressedThisFrame) _hud.OpenChat("/");
            }
            _player.InputEnabled = playing;
            // The cursor is locked exactly when input reaches the player.
            Cursor.lockState = playing ? CursorLockMode.Locked : CursorLockMode.None;
        }

        // Where the player is, how it looks and what it does, several times a second.
        void SendMove()
        {
            var p = _player;
            var (feet, v) = (p.Feet, p.Velocity);
            // Still means a horizontal speed under 0.1 (squared under .01), or flying.
            int flags = (_swing ? Wire.Flags.Swing : 0) | (v.x * v.x + v.z * v.z < .01f || p.Flying ? Wire.Flags.Still : 0) | (p.Sneaking ? Wire.Flags.Crouch : 0)
                | (p.Riding == MobKind.Boat ? Wire.Flags.RidingBoat : p.Riding == MobKind.Minecart ? Wire.Flags.RidingCart : 0);
            _net.Send(new Packet(Msg.Move).F32(feet.x).F32(feet.y).F32(feet.z).F32(p.Yaw).F32(p.Pitch).U8((byte)flags));
            (_moveIn, _swing) = (0.1f, false);
        }

        // What the server said since the last frame, each to its place. A refusal comes as a Bye before the
        // connection closes, so its reason is read before the connection's own error.
        void Receive()
        {
            // Connected is null only while still connecting.
            if (_net.Connected == null) return;   // still connecting; once connected this starts its reading
            // _net is checked each time round, since Bye leads to Leave, which nulls it mid-loop.
            for (Reader r; _net != null && (r = _net.Poll()) != null;)
                switch ((Msg)r.U8())
                {
                    case Msg.Welcome:
                        // The first number of Welcome is read and not used.
                        r.I32();
                        string name = r.Str();
                        _menus.JoinedAs(name);
                        Logins.Remember(_address, name, r.Str());
                        // C# evaluates initializers left to right, so seed, spawn and difficulty
                        // are read in packet order.
                        Play(new WorldMeta { seed = r.I32(), sx = r.I32() + .5f, sy = r.I32(), sz = r.I32() + .5f, difficulty = r.U8() });
                        break;
                    case Msg.Bye: Lost(r.Str()); break;
                    case Msg.Joined: _avatars.Add(r.I32(), r.Str(), new Vector3(r.F32(), r.F32(), r.F32()), r.F32()); break;
                    case Msg.Left: { int id = r.I32(); _avatars.Remove(id); _voice.Remove(id); break; }
                    case Msg.Move: _avatars.Moved(r.I32(), new Vector3(r.F32(), r.F32(), r.F32()), r.F32(), r.F32(), r.U8()); break;
                    // An empty sender is passed as null.
                    case Msg.Chat: { string from = r.Str(); _hud.AddChat(from == "" ? null : from, r.Str()); break; }
                    case Msg.Voice:
                    {
                        int id = r.I32();
                        var frame = new byte[r.U16()];
                        for (int i = 0; i < frame.Length; i++) frame[i] = r.U8();
                        _voice.Heard(id, frame);
                        break;
                    }
                    // Queued rather than set, since the column may not be made yet; Update applies
                    // it when it is.
                    case Msg.Block: _edits[At(r)] = r.U8(); break;
                    case Msg.SignChanged: _link.SignChanged(At(r), r.Str()); break;
                    // At reads the position before the stacks, again in argument order.
                    case Msg.BoxOpened: _link.BoxOpened(At(r), r.Stacks()); break;
                    case Msg.BoxChanged: _link.BoxChanged(At(r), r.U8(), r.Slot()); break;
                    case Msg.Mobs: ((RemoteLink)_link).Received(r); break;
                    case Msg.Mounted: _link.Mounted((MobKind)r.U8(), new Vector3(r.F32(), r.F32(), r.F32()), r.F32()); break;
                    case Msg.Sleepers: _link.Sleepers(r.U8(), r.U8()); break;
                    case Msg.Gave: { var s = r.Slot(); _link.Gave(s.Item, s.Count, s.Wear); break; }
                }
            // Checked after draining, so a Bye's reason is shown first and this does not run again
            // once Lost has nulled _net.
            if (_net != null && !_net.Open) Lost(_net.Error);
        }

        /// <summary>
        /// Reads x, y and z in that order.
        /// </summary>
        static Vector3Int At(Reader r) => new Vector3Int(r.I32(), r.I32(), r.I32());

        // Back to the join screen, saying why.
        void Lost(string why)
        {
            // Leave drops the connection and any open world before the join screen shows.
            Leave();
            _menus.ShowJoin(why);
        }
    }
}

/*
 * RemoteLink turns each game action into a Packet of fields written in a fixed order and sends it
 * through whichever NetClient the supplied function returns at that moment. Received replaces the
 * Mobs list with the entries read from one snapshot. Settings stores each option in PlayerPrefs
 * under its own key, with a default for reads and a clamp or a 0/1 encoding for writes.
 */
using System.Collections.Generic;
using Stratum.Core;
using Stratum.Core.Net;
using UnityEngine;

namespace Stratum.Game
{
    public sealed class RemoteLink : Link
    {
        /// <summary>
        /// This is called on every send rather than read once, so the client can change or be
        /// absent between calls.
        /// </summary>
        readonly System.Func<NetClient> _net;
        readonly int _difficulty;

        public RemoteLink(System.Func<NetClient> net, int difficulty) { _net = net; _difficulty = difficulty; }

        public override int Difficulty => _difficulty;
        /// <summary>
        /// When the function returns null, the packet is built and then dropped without error.
        /// </summary>
        void Send(Packet p) { NetClient n = _net(); if (n != null) n.Send(p); }

        public override void Strike(int mob, float damage) => Send(new Packet(Msg.Strike).I32(mob).F32(damage));
        public override void Shoot(Vector3 o, Vector3 v, float damage)
            => Send(new Packet(Msg.Shoot).F32(o.x).F32(o.y).F32(o.z).F32(v.x).F32(v.y).F32(v.z).F32(damage));
        /// <summary>
        /// A null item is sent as an empty string, so the packet still carries the string field.
        /// </summary>
        public override void UseMob(int mob, string item) => Send(new Packet(Msg.UseMob).I32(mob).Str(item ?? ""));
        public override void OpenBox(Vector3Int at) => Send(new Packet(Msg.OpenBox).I32(at.x).I32(at.y).I32(at.z));
        public override void BoxSlot(Vector3Int at, int slot, Stack s)
            => Send(new Packet(Msg.BoxSlot).I32(at.x).I32(at.y).I32(at.z).U8((byte)slot).Slot(s));
        public override void CloseBox() => Send(new Packet(Msg.BoxClose));
        public override void Sleep(bool on) => Send(new Packet(Msg.Sleep).Bool(on));
        public override void Drop(Vector3 at, Stack[] stacks)
            => Send(new Packet(Msg.Drop).F32(at.x).F32(at.y).F32(at.z).Stacks(stacks));
        public override void Fertilize(Vector3Int at) => Send(new Packet(Msg.Fertilize).I32(at.x).I32(at.y).I32(at.z));
        public override void Mount(int mob) => Send(new Packet(Msg.Mount).I32(mob));
        public override void Park(MobKind kind, Vector3 at, float yaw)
            => Send(new Packet(Msg.Park).U8((byte)kind).F32(at.x).F32(at.y).F32(at.z).F32(yaw));
        /// <summary>
        /// The text is passed through Containers.CleanSign before it is written.
        /// </summary>
        public override void SetSign(Vector3Int at, string text)
            => Send(new Packet(Msg.SetSign).I32(at.x).I32(at.y).I32(at.z).Str(Containers.CleanSign(text)));

        public void Received(Reader r)
        {
            // Clearing first means Mobs holds only this snapshot, never leftovers from earlier
            // ones.
            Mobs.Clear();
            int n = r.U16();
            for (int i = 0; i < n; i++)
            {
                int id = r.I32(); MobKind k = (MobKind)r.U8();
                Vector3 pos = new Vector3(r.F32(), r.F32(), r.F32());
                // Yaw packs a full turn into a byte, so 64 gives 64 / 256 * 360 = 90 degrees;
                // pitch reads the byte as signed, so 200 becomes -56.
                float yaw = r.U8() / 256f * 360f; float pitch = (sbyte)r.U8();
                // Health is scaled from a byte, so 255 gives 1.0 and 0 gives 0.
                byte flags = r.U8(); float hp = r.U8() / 255f; byte more = r.U8();
                // Entries whose kind is 13 or higher are still read in full, which keeps the
                // reader aligned for the next entry, but they are not added.
                if ((int)k < 13) Mobs.Add(new MobState { Id = id, Kind = k, Pos = pos, Yaw = yaw, Pitch = pitch, Flags = flags, Health = hp, More = more });
            }
        }
    }

    public static class Settings
    {
        /// <summary>
        /// The clamp runs only in the setter, so a getter returns whatever was stored, or the
        /// default when the key is absent.
        /// </summary>
        public static int ViewDistance { get => PlayerPrefs.GetInt("st_view", 10); set => PlayerPrefs.SetInt("st_view", Mathf.Clamp(value, 4, 20)); }
        public static float Fov { get => PlayerPrefs.GetFloat("st_fov", 75); set => PlayerPrefs.SetFloat("st_fov", Mathf.Clamp(value, 55, 110)); }
        public static float Sensitivity { get => PlayerPrefs.GetFloat("st_sens", 1); set => PlayerPrefs.SetFloat("st_sens", Mathf.Clamp(value, 0.1f, 4)); }
        public static bool InvertY { get => PlayerPrefs.GetInt("st_invert", 0) == 1; set => PlayerPrefs.SetInt("st_invert", value ? 1 : 0); }
        public static float Volume { get => PlayerPrefs.GetFloat("st_vol", 0.8f); set => PlayerPrefs.SetFloat("st_vol", Mathf.Clamp01(value)); }
        public static float Music { get => PlayerPrefs.GetFloat("st_music", 0.6f); set => PlayerPrefs.SetFloat("st_music", Mathf.Clamp01(value)); }
        public static int Shadows { get => PlayerPrefs.GetInt("st_shadows", 2); set => PlayerPrefs.SetInt("st_shadows", Mathf.Clamp(value, 0, 2)); }
        public static bool VSync { get => PlayerPrefs.GetInt("st_vsync", 1) == 1; set => PlayerPrefs.SetInt("st_vsync", value ? 1 : 0); }
        public static bool Fullscreen { get => PlayerPrefs.GetInt("st_full", 1) == 1; set => PlayerPrefs.SetInt("st_full", value ? 1 : 0); }
        public static bool ShowFps { get => PlayerPrefs.GetInt("st_fps", 0) == 1; set => PlayerPrefs.SetInt("st_fps", value ? 1 : 0); }
        public static int VoiceMode { get => PlayerPrefs.GetInt("st_voice", 1); set => PlayerPrefs.SetInt("st_voice", Mathf.Clamp(value, 0, 2)); }
        public static float VoiceVolume { get => PlayerPrefs.GetFloat("st_voicevol", 1f); set => PlayerPrefs.SetFloat("st_voicevol", Mathf.Clamp(value, 0f, 2f)); }
        public static string MicDevice { get => PlayerPrefs.GetString("st_micdev", ""); set => PlayerPrefs.SetString("st_micdev", value ?? ""); }
        public static float MicGain { get => PlayerPrefs.GetFloat("st_micgain", 1f); set => PlayerPrefs.SetFloat("st_micgain", Mathf.Clamp(value, 0.25f, 4f)); }
        public static bool ViewBob { get => PlayerPrefs.GetInt("st_bob", 1) == 1; set => PlayerPrefs.SetInt("st_bob", value ? 1 : 0); }
    }
}

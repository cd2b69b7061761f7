using System;
using System.Collections.Generic;
using Stratum.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Voice = Stratum.Core.Voice;

namespace Stratum.Game;

/// <summary>
/// Talking. The microphone is read as it comes in, cut into 40ms frames,
/// encoded and handed out; voice received from each person plays
/// in their place, where their avatar is, drifting off into the distance.
///
/// The playback path is the same for remote voices and the little tone that
/// lets you set the microphone gain: decode into a looping 16kHz clip per
/// person, with silence always written after what has arrived so an early or
/// late frame can't replay old audio, and a keeper that throws the backlog
/// away if latency ever climbs.
///
/// Three modes live in Settings.VoiceMode:
///  0: off
///  1: push to talk, V held
///  2: open gate, the microphone opens above the sensitivity threshold and
///     closes after just under half a second of quiet so the end of a word isn't clipped
/// </summary>
public sealed class VoiceChat : MonoBehaviour
{
    // ---- wiring ----
    public Action<byte[]> Send;                     // send an encoded frame
    public Func<bool> CanTalk;                      // false while a screen is open, the world is frozen, etc
    public Avatars Avatars;                         // where people are
    public Transform Listener;                      // whose ears you hear others from

    public int FramesSent;
    public int FramesHeard;
    public float HeardLevel;                        // loudness of the last voice received, for the test screen
    public bool Transmitting { get; private set; }
    public static bool TestTone;                    // while the volume screen is open: the computer reads to itself
    public static bool Active;                      // any voice behaviour running; the volume screen lets go of the mic then
    public static float MicLevel;                   // how loud the microphone is right now (0 to 1), whatever is using it: the volume screen or talking

    // ---- engine ----
    const float SpatialBlend = 0.6f;                 // most of the volume comes from direction and distance, not the panning: close on the right is louder than far in the middle
    /// <summary>
    /// 1280 samples at 16kHz is 80ms.
    /// </summary>
    const int Jitter = 1280;                        // where writing starts, 80ms ahead of the playhead
    string _device;                                 // which one of Microphone.devices is in use
    AudioClip _mic;
    int _micRate, _readPos;      // capture rate, where up to
    double _rsPos;                     // fractional position in the source, for resampling to 16kHz
    float _rsPrev;
    int _mode = -1;
    float _gate, _level;           // open-gate state
    float[] _chunk = Array.Empty<float>();
    readonly List<float> _pending = new(4096);      // captured, not yet cut into frames
    readonly Voice.Encoder _enc = new();
    /// <summary>
    /// 640 samples at 16kHz is one 40ms frame.
    /// </summary>
    readonly float[] _frame = new float[640];
    float _deviceCheck = 1.5f;                      // how often to look for a change of microphone; the enumeration is too slow to do every frame
    int _deviceCount = -1;
    float _tonePhase, _toneTime;
    /// <summary>
    /// 2560 samples at 16kHz is 160ms.
    /// </summary>
    static readonly float[] Silence = new float[2560];   // 160ms of nothing, trails every frame and covers the clip for the keeper

    string _micProblem;                             // why the microphone can't be used, if it can't
    float _problemShown;                            // seconds left to keep the notice up

    readonly Dictionary<int, Speaker> _speakers = new();
    readonly float[] _decoded = new float[640];

    sealed class Speaker
    {
        public int Id;
        public AudioSource Src;
        public AudioClip Clip;
        public long Played;                 // total samples heard
        public long Write;                  // absolute position clear for writing
        public long Cleared;                // absolute position already wiped of old laps
        public int LastPos;                 // playhead on the previous frame
        public float LastHeard = -10f;
    }

    public static VoiceChat Create(Avatars avatars, Transform listener)
    {
        var v = new GameObject("Voice Chat").AddComponent<VoiceChat>();
        v.Avatars = avatars;
        v.Listener = listener;
        v.BuildUi();
        return v;
    }

    // ---------------- UI ----------------

    RectTransform _ui;
    Image _dot;
    Text _status;
    Text _talkers;

    void BuildUi()
    {
        var cv = UIKit.Root("VoiceCanvas", 6);
        cv.transform.SetParent(transform, false);
        _ui = UIKit.Place(UIKit.Rect(cv.transform, "Voice"), 0, 1, 16, -16, 420, 300);

        var pill = UIKit.Panel(_ui, "Pill", new Color(0, 0, 0, 0.45f), UIKit.RoundSmall);
        UIKit.Place(pill.rectTransform, 0, 1, 0, 0, 230, 44);
        _dot = UIKit.Panel(pill.transform, "Dot", new Color(0.95f, 0.3f, 0.25f), UIKit.Circle);
        UIKit.Place(_dot.rectTransform, 0, 0.5f, 14, 0, 18, 18);
        _status = UIKit.Shadowed(UIKit.Label(pill.transform, "Talking", 24, Color.white,
            TextAnchor.MiddleLeft, FontStyle.Bold), 1f);
        UIKit.Place(_status.rectTransform, 0, 0.5f, 42, 0, 180, 40);

        _talkers = UIKit.Shadowed(UIKit.Label(_ui, "", 23, new Color(0.62f, 0.95f, 0.66f),
            TextAnchor.UpperLeft, FontStyle.Bold), 1.5f);
        UIKit.Place(_talkers.rectTransform, 0, 1, 4, -(52), 420, 240);
        // Names are shown exactly as typed, with no markup tags applied.
        _talkers.supportRichText = false;

        // The overlay never takes clicks meant for the game.
        foreach (var g in _ui.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
    }

    void OnEnable()
    {
        Sfx.AudioRestarted += RestartSpeakers;
        // While this is set, MicChoice.TestLevel reports MicLevel instead of opening the
        // microphone itself.
        Active = true;
        // the volume screen's own test lets go of the microphone so this can use it
        MicChoice.StopTest();
    }

    /// <summary>The audio device was rebuilt: start every speaker's source again and its timeline over.</summary>
    void RestartSpeakers()
    {
        foreach (var s in _speakers.Values)
        {
            if (s.Src == null) continue;
            s.Src.Play();
            s.LastPos = 0; s.Played = 0; s.Cleared = 0;
            // Played was just reset to 0, so this puts writing 80ms ahead of the new playhead.
            s.Write = Jitter;                        // a little ahead of the playhead
        }
    }

    void OnDisable() { Sfx.AudioRestarted -= RestartSpeakers; Active = false; }

    void OnDestroy()
    {
        StopMic();
        foreach (var s in _speakers.Values) if (s.Clip != null) Destroy(s.Clip);
    }

    // ---------------- capture ----------------

    void Update()
    {
        // The test tone uses the open gate and never opens the microphone.
        int mode = TestTone ? 2 : Settings.VoiceMode;       // the volume screen hears itself regardless
        if (mode != _mode)
        {
            _mode = mode;
            if (mode == 0) StopMic(); else if (!TestTone) StartMic();
        }

        // Microphone.devices is slow to read every frame, so a change of microphone is looked for every second and a half.
        if (_mode > 0 && !TestTone && (_deviceCheck -= Time.unscaledDeltaTime) <= 0f)
        {
            _deviceCheck = 1.5f;
            string now = MicChoice.Device();
            bool any = Microphone.devices.Length > 0;
            if (now != _device || Microphone.devices.Length != _deviceCount
                || (_mic != null && !Microphone.IsRecording(_device))
                || (_mic == null && any))
            {
                if (Microphone.devices.Length != _deviceCount && _deviceCount >= 0)
                    Debug.Log("[Stratum] microphones now: " + string.Join(", ", Microphone.devices));
                _deviceCount = Microphone.devices.Length;
                StartMic();
            }
        }

        PumpMic();
        UpdateSpeakers();
        UpdateUi();
    }

    void StartMic()
    {
        StopMic();
        _micProblem = null;
        try
        {
            _deviceCount = Microphone.devices.Length;
            if (Microphone.devices.Length == 0) { _micProblem = "No microphone found: plug in a headset"; return; }
            _device = MicChoice.Device();
            // Ask for 16kHz, or the nearest rate the device offers.

            Microphone.GetDeviceCaps(_device, out int min, out int max);   // both come back 0 when any rate will do
            // Otherwise 16000 is clamped to the device's range, e.g. min 44100 and max 48000 give
            // 44100.
            _micRate = (min == 0 && max == 0) ? 16000 : Mathf.Clamp(16000, min, max);
            // A looping one-second clip, so the position wraps every second. PumpMic has to read
            // more often than that, because a full lap looks the same as no progress.
            _mic = Microphone.Start(_device, true, 1, _micRate);
            if (_mic == null) { _micProblem = "Couldn't open the microphone"; return; }
            // The rate actually given is what drives the resampler.
            _micRate = _mic.frequency;
            Debug.Log($"[Stratum] microphone: {_device ?? "default"} at {_micRate} Hz");
            // a new recording starts its position at 0
            _readPos = 0; _rsPos = 0; _rsPrev = 0;
            _pending.Clear();
        }
        catch (Exception e) { _micProblem = "Couldn't open the microphone"; Debug.LogWarning("[Stratum] microphone: " + e.Message); }
    }

    void StopMic()
    {
        if (_mic != null)
        {
            try { Microphone.End(_device); } catch { }
            Destroy(_mic);
        }
        _mic = null;
        MicLevel = 0;
        Transmitting = false;
    }

    void PumpMic()
    {
        bool ptt = _mode == 1 && Keyboard.current != null
                   && Keyboard.current.vKey.isPressed && (CanTalk == null || CanTalk());

        // Holding the talk key while the microphone can't be used brings the notice up.
        if (_mode == 1 && ptt && _micProblem != null) _problemShown = 3f;

        float gain = Settings.MicGain;

        // ---- get audio in, or make it up ----
        if (TestTone)
        {
            MakeTone();
        }
        else
        {
            if (_mic == null) { Transmitting = false; return; }
            int pos = Microphone.GetPosition(_device);        // where the microphone has got to; when the capture buffer goes full it wraps
            int n = _mic.samples;
            if (pos < 0 || pos >= n) return;                  // no microphone connected, or moved
            // With n 16000, _readPos 15800 and pos 200, this gives 400, read in two pieces across
            // the wrap.
            int avail = (pos - _readPos + n) % n;
            if (avail == 0) return;

            if (_chunk.Length != avail) _chunk = new float[avail];
            if (_readPos + avail <= n) _mic.GetData(_chunk, _readPos);
            else { var a = new float[n - _readPos]; var b = new float[avail - a.Length];
                   _mic.GetData(a, _readPos); _mic.GetData(b, 0);
                   Array.Copy(a, _chunk, a.Length); Array.Copy(b, 0, _chunk, a.Length, b.Length); }
            _readPos = pos;
            Resample(_chunk, avail);
        }

        // ---- cut into frames ----
        while (_pending.Count >= 640)
        {
            for (int i = 0; i < 640; i++)
                _frame[i] = Mathf.Clamp(_pending[i] * gain, -1f, 1f);
            _pending.RemoveRange(0, 640);

            float rms = Voice.Rms(_frame, 0, 640);
            // Rises at once and falls by 0.85 per 40ms frame.
            _level = Mathf.Max(rms * 4f, _level * 0.85f);
            MicLevel = Mathf.Clamp01(_level);

            bool send;
            if (_mode == 1) send = ptt;
            else            // open gate
            {
                // The gate counts down 0.04 per frame, so it stays open for 11 frames (440ms)
                // after the last loud one.
                if (rms > 0.012f) _gate = 0.45f;
                send = _gate > 0 && (CanTalk == null || CanTalk());
                _gate -= 0.04f;
            }

            Transmitting = send;

            // Encode even when not sending, so the encoder keeps following the microphone.
            var wire = _enc.Encode(_frame, 0);
            if (send) { Send?.Invoke(wire); FramesSent++; }
        }
    }

    /// <summary>Resample the microphone's data to 16k by linear interpolation.</summary>
    void Resample(float[] x, int n)
    {
        if (_micRate == 16000) { for (int i = 0; i < n; i++) _pending.Add(x[i]); return; }
        // For example, 48000 Hz gives a step of 3 source samples per output sample.
        double step = (double)_micRate / 16000;
        while (_rsPos <= n - 1)
        {
            int i = (int)Math.Floor(_rsPos);
            float f = (float)(_rsPos - i);
            // The carried position can fall between -1 and 0, which interpolates from the last
            // sample of the previous chunk.
            float a = i < 0 ? _rsPrev : x[i];
            float b = x[Math.Min(i + 1, n - 1)];
            _pending.Add(a + (b - a) * f);
            _rsPos += step;
        }
        // Carries the fractional position into the next chunk so no sample is skipped or doubled
        // at the seam.
        _rsPos -= n;
        _rsPrev = x[n - 1];
    }

    /// <summary>A low, wobbling tone that comes and goes in puffs, so the level bar jumps with it the way it does with speech.</summary>
    void MakeTone()
    {
        _toneTime += Time.unscaledDeltaTime;
        int want = Mathf.FloorToInt(_toneTime * 16000) - _pending.Count;
        _toneTime -= want / 16000f;
        for (int i = 0; i < want; i++)
        {
            _tonePhase += 1f / 16000;
            // an on and off of air and near silence, so there's something to judge the level and cut-off by
            float puff = Mathf.Clamp01(Mathf.Sin(_tonePhase * Mathf.PI * 0.8f) * 3f);
            // The pitch swings between 150 and 210 Hz.
            float w = 180 + 30f * Mathf.Sin(_tonePhase * 2f);        // wobbles a little, like a person trying to sing a note
            float v = Mathf.Sin(_tonePhase * w * Mathf.PI * 2) + 0.4f * Mathf.Sin(_tonePhase * w * 2 * Mathf.PI * 2) + 0.2f * Mathf.Sin(_tonePhase * w * 3 * Mathf.PI * 2);
            _pending.Add(0.18f * puff * v);
        }
    }

    // ---------------- playback ----------------

    /// <summary>A voice frame arrived from <paramref name="id"/>.</summary>
    public void Heard(int id, byte[] frame)
    {
        // An undecodable frame is dropped without moving the speaker's timeline.
        if (!Voice.Decode(frame, _decoded, 0)) return;
        FramesHeard++;
        HeardLevel = Voice.Rms(_decoded, 0, 640);

        var s = SpeakerFor(id);
        SyncPlayhead(s);
        long late = s.Write - s.Played;          // how much is still waiting to be heard
        // Under 320 samples (20ms) or over 6400 (400ms) waiting, writing starts again 80ms ahead.
        if (late < 640 / 2 || late > 6400)   // too dry, or too deep
            s.Write = s.Played + Jitter;

        Put(s, _decoded, 640, s.Write);
        s.Write += 640;
        Put(s, Silence, Silence.Length, s.Write);
        // Positions are absolute sample counts; Put folds them into the one-second clip.
        s.Cleared = s.Write + Silence.Length;
        s.LastHeard = Time.unscaledTime;
    }

    public void Remove(int id)
    {
        if (!_speakers.TryGetValue(id, out var s)) return;
        _speakers.Remove(id);
        if (s.Src != null) Destroy(s.Src.gameObject);
        if (s.Clip != null) Destroy(s.Clip);
    }

    Speaker SpeakerFor(int id)
    {
        if (_speakers.TryGetValue(id, out var s)) return s;
        var go = new GameObject("Voice " + id);
        go.transform.SetParent(transform, false);
        s = new Speaker { Id = id };
        // One looping second at 16kHz; Put wraps writes that cross its end.
        s.Clip = AudioClip.Create("voice " + id, 16000, 1, 16000, false);
        s.Src = go.AddComponent<AudioSource>();
        s.Src.clip = s.Clip;
        s.Src.loop = true;
        s.Src.playOnAwake = false;
        s.Src.spatialBlend = SpatialBlend;
        s.Src.rolloffMode = AudioRolloffMode.Linear;
        s.Src.minDistance = 8f; s.Src.maxDistance = 90f;
        // With no Doppler shift, moving avatars don't bend the pitch.
        s.Src.dopplerLevel = 0f;
        s.Src.priority = 16;
        s.Src.volume = Settings.VoiceVolume;
        s.Src.Play();
        s.LastPos = 0; s.Played = 0; s.Write = Jitter;
        _speakers[id] = s;
        return s;
    }

    /// <summary>How far the looping clip's playhead has moved since it was last looked at, in whole samples, allowing for the wrap.</summary>
    static int Elapsed(Speaker s, int now)
    {
        int d = now - s.LastPos;
        // LastPos 15900 and now 100 give 200. This assumes less than one lap passed between looks.
        return (d + s.Clip.samples) % s.Clip.samples;
    }

    static void SyncPlayhead(Speaker s)
    {
        int now = s.Src.timeSamples;
        s.Played += Elapsed(s, now);
        s.LastPos = now;
    }

    static void Put(Speaker s, float[] data, int count, long at)
    {
        int n = s.Clip.samples;
        int p = (int)(at % n);
        if (p + count <= n) { Set(s.Clip, data, 0, count, p); return; }
        int first = n - p;
        Set(s.Clip, data, 0, first, p);
        Set(s.Clip, data, first, count - first, 0);
    }

    static readonly Dictionary<int, float[]> Scratch = new();
    static void Set(AudioClip clip, float[] data, int from, int count, int at)
    {
        if (count <= 0) return;
        // SetData writes the whole array it is given, so a partial range goes through a buffer of
        // exactly that length, cached per length.
        if (from == 0 && count == data.Length) { clip.SetData(data, at); return; }
        if (!Scratch.TryGetValue(count, out var buf)) Scratch[count] = buf = new float[count];
        Array.Copy(data, from, buf, 0, count);
        clip.SetData(buf, at);
    }

    void UpdateSpeakers()
    {
        float vol = Settings.VoiceVolume;
        foreach (var s in _speakers.Values)
        {
            SyncPlayhead(s);
            // Keep a third of a second of silence ahead of the playhead, so it never plays an old lap of the clip again.
            while (s.Cleared < s.Played + 16000 / 3)
            {
                // If the playhead has already passed the cleared mark, clearing starts at the
                // playhead.
                long at = Math.Max(s.Cleared, s.Played);
                Put(s, Silence, Silence.Length, at);
                s.Cleared = at + Silence.Length;
            }

            // Counts as talking for 0.3s after the last frame.
            bool fresh = Time.unscaledTime - s.LastHeard < 0.3f;
            Avatars?.SetTalking(s.Id, fresh);
            s.Src.volume = vol;

            // sit them in the room where their avatar is, or with you if we don't know where that is.
            if (Avatars != null && Avatars.TryGet(s.Id, out var p))
            {
                s.Src.transform.position = p + Vector3.up * 1.6f;
                s.Src.spatialBlend = SpatialBlend;
            }
            else if (Listener != null)
            {
                s.Src.transform.position = Listener.position;
                // With no position known, the voice plays flat, without distance or direction.
                s.Src.spatialBlend = 0f;
            }
        }
    }

    // ---------------- the microphone meter ----------------

    void UpdateUi()
    {
        if (_ui == null) return;

        // The pill shows while talking, or while a microphone problem is being pointed out.
        _problemShown -= Time.unscaledDeltaTime;
        bool notice = _problemShown > 0f && _micProblem != null;
        var pill = _dot.transform.parent.gameObject;
        pill.SetActive(Transmitting || notice);

        if (Transmitting)
        {
            _status.text = "Talking";
            float pulse = 0.55f + 0.45f * Mathf.Clamp01(_level * 3f);
            _dot.color = new Color(0.95f, 0.3f, 0.25f, pulse);
        }
        else if (notice)
        {
            _status.text = _micProblem;
            _dot.color = new Color(0.5f, 0.5f, 0.5f);
        }
        ((RectTransform)pill.transform).sizeDelta = new Vector2(_status.preferredWidth + 60, 44);

        // anyone else talking gets a name, smaller, under it, so it's obvious who is talking
        var who = "";
        foreach (var s in _speakers.Values)
            if (Time.unscaledTime - s.LastHeard < 0.3f)
                who += (who == "" ? "" : "\n") + "• " + (Avatars?.NameOf(s.Id) ?? "Someone") + " is talking";
        _talkers.text = who;
        // The list moves up into the pill's place when the pill is hidden.
        _talkers.rectTransform.anchoredPosition = new Vector2(4, pill.activeSelf ? -52 : 0);
    }
}

/// <summary>Which of the computer's microphones to use, and a way of hearing it before bothering anyone else.</summary>
public static class MicChoice
{
    /// <summary>The saved choice, or null for whichever the machine defaults to.</summary>
    public static string Device()
    {
        var saved = Settings.MicDevice;
        if (string.IsNullOrEmpty(saved)) return null;
        foreach (var d in Microphone.devices) if (d == saved) return d;
        return null;   // the one that was chosen isn't there any more (say, a headset got unplugged) so it goes back to the default
    }

    public static string Label()
    {
        if (Microphone.devices.Length == 0) return "none found";
        var d = Device();
        return d == null ? "Default" : Short(d);
    }

    /// <summary>
    /// 25 characters plus the ellipsis keeps the label to 26.
    /// </summary>
    static string Short(string d) => d.Length <= 26 ? d : d[..25] + "…";

    /// <summary>Steps to the next microphone in the list, going back to the default after the last one.</summary>
    public static void Next()
    {
        var devs = Microphone.devices;
        if (devs.Length == 0) { Settings.MicDevice = ""; return; }
        // The default gives -1 here, so Next moves from it to the first device.
        int i = Array.IndexOf(devs, Device());
        Settings.MicDevice = i + 1 < devs.Length ? devs[i + 1] : "";   // "" means the default, below the last one
        StopTest();
    }

    // ---- the microphone test line under the dial ----

    static AudioClip _clip;
    static string _dev;
    static float _level;
    static int _rate;

    /// <summary>How loud the microphone is right now, 0 to 1. Reads the last 50ms each frame;
    /// while voice chat has the microphone, its level is used instead.</summary>
    public static float TestLevel()
    {
        if (VoiceChat.Active)
            return VoiceChat.MicLevel;      // the real thing is listening and booked the microphone

        string dev = Device();
        if (_clip == null || dev != _dev || !Microphone.IsRecording(_dev))
        {
            StopTest();
            if (Microphone.devices.Length == 0) return 0;
            _dev = dev;
            Microphone.GetDeviceCaps(_dev, out int min, out int max);    // both come back 0 when any rate will do
            _rate = (min == 0 && max == 0) ? 16000 : Mathf.Clamp(16000, min, max);
            // opening can throw; that counts as no microphone
            try { _clip = Microphone.Start(_dev, true, 1, _rate); } catch { _clip = null; }
            if (_clip == null) return 0;
        }

        int pos = Microphone.GetPosition(_dev);
        // For example, 48000 Hz gives 2400 samples.
        int n = Mathf.Min(_rate / 20, _clip.samples);                    // 50ms's worth at this microphone's own rate
        // The window would cross the clip's start, so the last level is kept.
        if (pos < n) return _level;

        var buf = new float[n];
        _clip.GetData(buf, pos - n);
        float sum = 0;
        foreach (float s in buf) sum += s * s;
        float rms = Mathf.Sqrt(sum / n);
        // Uses the same ×4 scale and 0.85 decay as the talking meter, so both screens read alike.
        _level = Mathf.Max(Mathf.Clamp01(rms * Settings.MicGain * 4f), _level * 0.85f);
        return _level;
    }

    public static void StopTest()
    {
        if (_clip != null) { try { Microphone.End(_dev); } catch { } UnityEngine.Object.Destroy(_clip); }
        _clip = null; _level = 0;
    }
}

// Stand-in for Unity's Microphone: the one device is a 16-bit PCM WAV file named by the environment variable STRATUM_MIC, recorded into the looping clip as time passes; with none named there is no microphone.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public sealed class Microphone
    {
        static AudioClip _clip;
        static short[] _wav;
        static int _wavRate, _wavChannels;
        static bool _loop, _recording;
        static float _startedAt;
        static long _written;

        static string Wav => Environment.GetEnvironmentVariable("STRATUM_MIC");

        public static string[] devices => File.Exists(Wav) ? new[] { Path.GetFileNameWithoutExtension(Wav) } : new string[0];

        // Any rate will do: the file is resampled to the one asked for.
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0) return null;
            Load(File.ReadAllBytes(Wav));
            _clip = AudioClip.Create(devices[0], lengthSec * frequency, 1, frequency, false);
            _loop = loop; _recording = true; _written = 0; _startedAt = Time.unscaledTime;
            return _clip;
        }

        public static void End(string deviceName) => _recording = false;

        public static bool IsRecording(string deviceName)
        {
            Pump();
            return _recording;
        }

        public static int GetPosition(string deviceName)
        {
            Pump();
            return _recording ? (int)(_written % _clip.samples) : 0;
        }

        // Writes what the file holds up to now (silence once it runs out), taking the nearest earlier sample of its first channel.
        static void Pump()
        {
            if (_recording && _clip == null) _recording = false;
            if (!_recording) return;
            int n = _clip.samples;
            long now = Math.Max(_written, (long)((Time.unscaledTime - _startedAt) * _clip.frequency));   // Host.Reset sets time back
            if (!_loop && now >= n) { now = n; _recording = false; }
            for (long k = Math.Max(_written, now - n); k < now; k++)
            {
                long at = k * _wavRate / _clip.frequency * _wavChannels;
                _clip.Data[k % n] = at < _wav.Length ? _wav[at] / 32768f : 0f;
            }
            _written = now;
        }

        static void Load(byte[] b)
        {
            int format = 0, bits = 0;
            _wav = null;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            for (int i = 12, size; i + 8 <= b.Length; i += 8 + size + (size & 1))
            {
                string id = Encoding.ASCII.GetString(b, i, 4);
                size = Math.Min(BitConverter.ToInt32(b, i + 4), b.Length - i - 8);
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(b, i + 8); _wavChannels = BitConverter.ToInt16(b, i + 10);
                    _wavRate = BitConverter.ToInt32(b, i + 12); bits = BitConverter.ToInt16(b, i + 22);
                }
                else if (id == "data")
                {
                    _wav = new short[size / 2];
                    Buffer.BlockCopy(b, i + 8, _wav, 0, _wav.Length * 2);
                }
            }
            if (format != 1 || bits != 16 || _wav == null) throw new InvalidDataException("not a 16-bit PCM WAV file");
        }
    }
}

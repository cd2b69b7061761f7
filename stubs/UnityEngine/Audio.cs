// Stand-in for Unity's audio: clips keep their samples; sources keep their settings and play to no device, their playheads moving with Time.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }
    public enum AudioSpeakerMode { Stereo = 2 }

    public struct AudioConfiguration
    {
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioConfiguration GetConfiguration() => new AudioConfiguration();

        // As in Unity, a reset tells the listeners, with no device change.
        public static bool Reset(AudioConfiguration config)
        {
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        internal float[] Data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };

        // As in Unity, a copy that runs past the clip's end carries on from its start.
        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) Data[(offsetSamples * channels + i) % Data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = Data[(offsetSamples * channels + i) % Data.Length];
            return true;
        }
    }

    // What the player hears from; nothing here has a device to hear with.
    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        float _startedAt;

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;

        // Nothing is heard, so the playhead is worked out from the time since Play at the clip's rate.
        long Played => (long)((Time.unscaledTime - _startedAt) * clip.frequency * pitch);
        public bool isPlaying => _playing && clip != null && (loop || Played < clip.samples);
        public int timeSamples => isPlaying ? (int)(Played % clip.samples) : 0;

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop() => _playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}

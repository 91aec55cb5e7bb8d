// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, AudioSettings, AudioRenderer, AudioMixer): play state and clocks are kept, every mix is silence.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6 }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored and no sample data is stored here, while Unity keeps the data
        /// for GetData and SetData.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        private float _time;
        private bool _playing, _paused;

        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f;
        public bool loop, playOnAwake = true, ignoreListenerPause;

        public bool isPlaying => _playing && !_paused && isActiveAndEnabled;
        public float time
        {
            get => _time;
            set { if (clip != null && (value < 0f || value > clip.length)) throw new ArgumentException("Position is out of range"); _time = value; }
        }

        public void Play() { if (clip == null) return; if (_playing && !_paused) _time = 0f; _playing = true; _paused = false; }
        public void Stop() { _playing = _paused = false; _time = 0f; }
        public void Pause() { if (_playing) _paused = true; }

        // The playback clock runs on unscaled time at the source's pitch (and the listener's pause); a clip that ends stops or wraps.
        internal void Step(float unscaledDt)
        {
            if (!isPlaying || clip == null || (AudioListener.pause && !ignoreListenerPause)) return;
            float mixPitch = 1f;
            if (outputAudioMixerGroup != null && outputAudioMixerGroup.audioMixer != null && outputAudioMixerGroup.audioMixer.GetFloat("allPitch", out float p)) mixPitch = p;
            _time += unscaledDt * pitch * mixPitch;
            if (_time >= clip.length || _time < 0f)
            {
                if (loop && clip.length > 0f) _time = Mathf.Repeat(_time, clip.length);
                else Stop();
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause;
        public static float volume = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// A fixed rate here, while Unity reports the output device's actual sample rate.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;

        internal static int Channels => speakerMode == AudioSpeakerMode.Mono ? 1 : speakerMode == AudioSpeakerMode.Quad ? 4 : speakerMode == AudioSpeakerMode.Surround ? 5
            : speakerMode == AudioSpeakerMode.Mode5point1 ? 6 : speakerMode == AudioSpeakerMode.Mode7point1 ? 8 : 2;
    }

    // Offline mixing for capture: each captured frame yields captureDeltaTime * outputSampleRate sample frames (the fraction carried over), all silent.
    public static class AudioRenderer
    {
        private static bool s_running;
        private static int s_frame = -1, s_count;
        private static double s_carry;

        public static bool Start()
        {
            if (s_running) return false;
            s_running = true; s_frame = -1; s_carry = 0;
            return true;
        }

        public static bool Stop()
        {
            bool was = s_running;
            s_running = false;
            return was;
        }

        public static int GetSampleCountForCaptureFrame()
        {
            if (!s_running) return 0;
            if (s_frame != Time.frameCount)
            {
                s_frame = Time.frameCount;
                double dt = Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Time.unscaledDeltaTime;
                s_carry += dt * AudioSettings.outputSampleRate;
                s_count = (int)s_carry;
                s_carry -= s_count;
            }
            return s_count;
        }

        // Fills the buffer with this frame's mix (silence); the length must be the frame's sample frames times the mixer's channels.
        public static bool Render(NativeArray<float> buffer)
        {
            if (!s_running || buffer.Length != GetSampleCountForCaptureFrame() * AudioSettings.Channels) return false;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0f;
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        /// <summary>
        /// Any name is stored and true is always returned here, while Unity returns false for a
        /// name that is not an exposed parameter of the mixer.
        /// </summary>
        public bool SetFloat(string name, float value) { _values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}

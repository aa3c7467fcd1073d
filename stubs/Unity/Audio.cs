// Stand-in for Unity's audio: AudioClip really holds its samples (Create, SetData, GetData; length
// from them), AudioSource keeps its settings and "plays" by keeping its state: Play, PlayScheduled
// and PlayOneShot make it playing, its time runs on with the frames (times the pitch) until the
// clip ends (or loops), Stop ends it. AudioSettings.dspTime is the frame clock. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();
        private int _samples, _channels, _frequency;

        /// <summary>Sample frames (per channel).</summary>
        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;
        /// <summary>Seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels < 1 || frequency <= 0)
                throw new ArgumentException($"AudioClip.Create: bad clip {lengthSamples} samples, {channels} channels, {frequency} Hz");
            return new AudioClip
            {
                name = name,
                _samples = lengthSamples,
                _channels = channels,
                _frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples from the sample frame offsetSamples on, wrapping
        /// round to the start past the end, as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from the sample frame offsetSamples on, wrapping round.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public static partial class AudioSettings
    {
        /// <summary>The audio clock, in seconds: it runs with the frames.</summary>
        public static double dspTime => Time.unscaledTime;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        [SerializeField] private float m_Volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioMixerGroup outputAudioMixerGroup;
        [SerializeField] private List<AudioSourceCurveType> m_CurveTypes = new();
        [SerializeField] private List<AnimationCurve> m_Curves = new();

        // Play state: the clip runs from _time, counted from _at on the audio clock; one-shots
        // end at their own times.
        [NonSerialized] private bool _playing;
        [NonSerialized] private float _time;
        [NonSerialized] private double _at;
        [NonSerialized] private readonly List<double> _shotsEnd = new();

        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing || _shotsEnd.Count > 0;
            }
        }

        /// <summary>The playback position in seconds; set while stopped, Play starts from it.</summary>
        public float time
        {
            get { Advance(); return _time; }
            set
            {
                Advance();
                _time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
            }
        }

        /// <summary>Plays the clip; a playing source starts over.</summary>
        public void Play()
        {
            Advance();
            if (clip == null) return;
            if (_playing) _time = 0f;
            _playing = true;
            _at = AudioSettings.dspTime;
        }

        /// <summary>Plays the clip from the given time on the audio clock; playing from now on.</summary>
        public void PlayScheduled(double time)
        {
            Advance();
            if (clip == null) return;
            _playing = true;
            _at = Math.Max(time, AudioSettings.dspTime);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Advance();
            if (clip == null) return;
            _shotsEnd.Add(AudioSettings.dspTime + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }

        public void Stop()
        {
            _playing = false;
            _time = 0f;
            _shotsEnd.Clear();
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            int i = m_CurveTypes.IndexOf(type);
            if (i < 0) { m_CurveTypes.Add(type); m_Curves.Add(curve); }
            else m_Curves[i] = curve;
        }

        /// <summary>Runs the clip on to the audio clock's now: it ends (back to time 0) or loops at
        /// the clip's end; finished one-shots are dropped.</summary>
        private void Advance()
        {
            double now = AudioSettings.dspTime;
            _shotsEnd.RemoveAll(end => end <= now);
            if (!_playing) return;
            if (clip == null || clip.length <= 0f) { Stop(); return; }
            if (now <= _at) return;
            _time += (float)(now - _at) * Mathf.Abs(pitch);
            _at = now;
            if (_time < clip.length) return;
            if (loop) _time %= clip.length;
            else { _playing = false; _time = 0f; }
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        private void OnDisable() => Stop();
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A group of the game's audio mixer (made by the game's side of the stand-in).</summary>
    public partial class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { }
    }
}

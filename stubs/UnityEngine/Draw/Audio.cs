// Stand-in for the Unity engine (it can't be had here): audio keeps clips, sources and their timing and plays nothing; holds only what the client calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public static class AudioSettings
    {
        /// <summary>
        /// The value is fixed at 48000 here, while Unity reports the rate of the active output
        /// device.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        private AudioClip() { }

        /// <summary>
        /// The stream flag is ignored, so the clip is always a plain in-memory buffer; in Unity,
        /// stream=true means the clip is fed by a PCM reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[Math.Max(0, lengthSamples * channels)],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || channels <= 0) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, _data.Length - start);
            if (n <= 0) return false;
            var copy = (float[])_data.Clone();
            Array.Copy(data, 0, copy, start, n);
            _data = copy;
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    // Time runs on the player loop's unscaled clock; a sound "plays" until its clip would have ended.
    public sealed class AudioSource : Behaviour
    {
        private double _mainEnd = double.NegativeInfinity;
        private bool _mainPlaying;
        private double[] _oneShotEnds = new double[0];

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }

        private static double Now => Time.unscaledTimeAsDouble;

        private double Duration(AudioClip c) => c == null ? 0 : Math.Abs(pitch) < 1e-6f ? double.PositiveInfinity : c.length / Math.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (_mainPlaying && (loop || Now < _mainEnd)) return true;
                foreach (double e in _oneShotEnds) if (Now < e) return true;
                return false;
            }
        }

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _mainPlaying = true;
            _mainEnd = Now + Duration(clip);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            var ends = new List<double>();
            foreach (double e in _oneShotEnds) if (Now < e) ends.Add(e);
            ends.Add(Now + Duration(clip));
            _oneShotEnds = ends.ToArray();
        }

        public void Stop()
        {
            _mainPlaying = false;
            _oneShotEnds = new double[0];
        }
    }
}

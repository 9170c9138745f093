using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One played sound as recorded in the service's log and passed to Played.
    /// </summary>
    public readonly struct UiSoundCall
    {
        public readonly UiSoundEvent Event;
        public readonly string ClipId;
        /// <summary>The post-gain volume actually played.</summary>
        public readonly float Volume;
        public readonly float Pitch;
        public UiSoundCall(UiSoundEvent e, string clipId, float volume, float pitch)
        {
            Event = e; ClipId = clipId; Volume = volume; Pitch = pitch;
        }
        public override string ToString() => $"{Event} -> {ClipId} vol={Volume:0.00} pitch={Pitch:0.000}";
    }

    /// <summary>
    /// Resolves an event to its clip (first present via <see cref="IUiSoundBackend.HasClip"/>)
    /// and plays it through the backend with AudioMix.Gain; stays silent when no clip
    /// resolves or the gain is zero.
    /// </summary>
    public sealed class UiSoundService
    {
        private readonly IUiSoundBackend _backend;
        private readonly Func<SettingsFile> _settings;
        private readonly Func<float> _random01;
        private readonly List<UiSoundCall> _calls = new List<UiSoundCall>();

        /// <summary>
        /// Whether the window has focus; true by default.
        /// </summary>
        public bool WindowFocused { get; set; } = true;

        public UiSoundService(IUiSoundBackend backend, Func<SettingsFile> settings,
            Func<float> random01)
        {
            _backend = backend;
            _settings = settings;
            _random01 = random01;
        }

        /// <summary>Every played call, oldest first.</summary>
        public IReadOnlyList<UiSoundCall> Calls => _calls;

        /// <summary>
        /// Fires once per accepted Play, after the log add.
        /// </summary>
        public event Action<UiSoundCall> Played;

        /// <summary>
        /// The effective output gain for a bus under the current settings and focus.
        /// </summary>
        public float GainFor(AudioBus bus) => AudioMix.Gain(_settings(), bus, WindowFocused);

        /// <summary>
        /// Resolves, gains, and plays the event's clip.
        /// </summary>
        public bool Play(UiSoundEvent e)
        {
            float gain = GainFor(AudioBus.Ui);
            // Zero gain, from muting in the background or a zero slider, returns before a clip is
            // resolved or a random number is drawn.
            if (gain <= 0f) return false;
            // Two separate random draws are used, one for the variant choice and one for the
            // pitch.
            string clip = UiSoundCatalog.Resolve(e, _backend.HasClip, _random01());
            if (clip == null) return false;
            float pitch = UiSoundCatalog.PitchFor(e, _random01());
            _backend.Play(clip, gain, pitch);
            // The logged volume is the gain handed to the backend.
            var call = new UiSoundCall(e, clip, gain, pitch);
            _calls.Add(call);
            // The log is capped: on reaching 257 entries the oldest 128 are dropped, leaving 129.
            if (_calls.Count > 256) _calls.RemoveRange(0, 128);
            // Subscribers run after the log add and the backend call, so Calls already holds this
            // call.
            Played?.Invoke(call);
            return true;
        }
    }
}

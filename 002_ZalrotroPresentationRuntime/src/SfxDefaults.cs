using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>Default sound settings: voice, instance and loop caps, cooldown and pitch
    /// jitter, distance attenuation (cells and dB), panning, ducking and the basic-attack
    /// gap.</summary>
    public sealed class SfxDefaults {
        /// <summary>
        /// These are the fallback values an SfxCue inherits when one of its own fields is left at
        /// -1.
        /// </summary>
        public int MaxVoices = 24;
        public int MaxInstances = 3;
        public int MaxLoops = 6;
        public float CooldownMs = 60f;
        public float PitchJitter = 0.04f;
        /// <summary>
        /// The distances are in grid cells and the levels in dB. These four values are expected to
        /// satisfy near &lt; far &lt; cut.
        /// </summary>
        public float NearCells = 8f;
        public float FarCells = 20f;
        public float FarDb = -12f;
        public float CutCells = 26f;
        public float PanWidth = 0.7f;
        public float DuckDb = -6f;
        public float DuckMs = 300f;
        public float BasicAttackGapMs = 200f;
    }

    /// <summary>One resolved cue. Caps and jitter left at -1 inherit from the defaults above;
    /// DelayMs offsets playback, in milliseconds.</summary>
    public sealed class SfxCue {
        /// <summary>
        /// Starts as an empty array rather than null, so callers can iterate without a null check.
        /// </summary>
        public string[] Clips = new string[0];
        public float VolumeDb;
        public int Priority = 3;
        /// <summary>
        /// -1 means "inherit from SfxDefaults". 0 is a real value meaning no cooldown.
        /// </summary>
        public float CooldownMs = -1f;
        public int MaxInstances = -1;
        public float PitchJitter = -1f;
        /// <summary>
        /// 0 by default, which means the cue plays immediately.
        /// </summary>
        public float DelayMs;
        public bool Loop;
        public string Id; // the resolved cue id
    }

    /// <summary>One skill's sound-effect entry, resolved: a moment-keyed map of cue ids, the
    /// impact pairing and the element keys.</summary>
    public sealed class SfxSkillEntry {
        /// <summary>Moment id -> cue ids.</summary>
        public readonly Dictionary<string, string[]> Moments = new Dictionary<string, string[]>();
        /// <summary>Which play carries a paired impact; "damage" by default.</summary>
        public string ImpactOn = "damage";
        /// <summary>Cue id for a paired impact; null when unset.</summary>
        public string ImpactPer;
        /// <summary>Element keys.</summary>
        public readonly HashSet<string> NoElement = new HashSet<string>();
    }
}

using Zalrotro.Simulation.Match;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>Watches the banner from frame to frame and decides which UI cue (if any) it
    /// earns. A change into Countdown, or a new countdown title, ticks; Live read within
    /// <see cref="GoWindowSeconds"/> after a countdown ends plays the Go cue; a change into
    /// RoundWon, RoundLost, SuddenDeath or MatchEnd plays its own cue. Presentation-frame
    /// only.</summary>
    public sealed class PhaseSoundTracker {
        BannerKind _kind;
        string _title = "";
        bool _initialised;
        double _goArmedAt = -1;
        public const double GoWindowSeconds = 2; // presentation seconds

        /// <summary>Feed one presentation frame. Returns the UI cue this frame earns, or null:
        /// the first observation only establishes the current kind unless it is a countdown,
        /// every change after that maps as the class doc says.</summary>
        public UiSoundEvent? Feed(in BannerState banner, MatchPhase phase, double nowSeconds) {
            var previous = _kind;
            var previousTitle = _title;
            _kind = banner.Kind;
            // A null title is stored as "" so that null and empty compare equal.
            _title = banner.Title ?? "";
            // The first frame sounds only if it is already a countdown.
            if (!_initialised) { _initialised = true; if (_kind != BannerKind.Countdown) return null; }
            if (_kind == BannerKind.Countdown) {
                // A tick plays only on entering the countdown or when the title changes, for
                // example "3" to "2".
                if (previous == BannerKind.Countdown && _title == previousTitle) return null;
                return UiSoundEvent.CountdownTick;
            }
            // Leaving a countdown starts a window of up to 2 s in which Live plays Go once.
            if (previous == BannerKind.Countdown) _goArmedAt = nowSeconds;
            if (_goArmedAt >= 0) {
                if (phase == MatchPhase.Round && nowSeconds - _goArmedAt <= GoWindowSeconds) {
                    _goArmedAt = -1;
                    return UiSoundEvent.CountdownGo;
                }
                // The window expires unused if Live does not arrive within GoWindowSeconds.
                if (nowSeconds - _goArmedAt > GoWindowSeconds) _goArmedAt = -1;
            }
            // Go takes priority: a frame that plays Go never also plays a banner-change cue.
            if (_kind == previous) return null;
            return _kind switch {
                BannerKind.RoundWon => UiSoundEvent.RoundWon,
                BannerKind.RoundLost => UiSoundEvent.RoundLost,
                BannerKind.SuddenDeath => UiSoundEvent.SuddenDeath,
                BannerKind.MatchEnd => UiSoundEvent.Bo3End,
                _ => null,
            };
        }

        /// <summary>Back to the unseen state (fresh match/scene): the next observation
        /// establishes a kind without sounding, unless it is a countdown.</summary>
        public void Reset() { _kind = BannerKind.None; _title = ""; _initialised = false; _goArmedAt = -1; }
    }
}

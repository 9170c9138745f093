using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Admits, starts, ducks and stops skill sounds on a backend's voices and
    /// keeps the capture log of what was played, dropped, stolen or stopped.
    /// All times are the caller's <c>now</c>.
    /// </summary>
    public sealed class SkillSoundMixer
    {
        /// <summary>Merged calls make this much louder (1.5 dB each, capped further down).</summary>
        public const float MergeDbPerExtra = 1.5f;

        /// <summary>How much a merge may raise the gain — nothing "explodes".</summary>
        public const float MergeDbMax = 4.5f;

        private readonly SfxSheet _sheet;
        private readonly ISkillSoundBackend _backend;
        private readonly Func<float> _random01;
        /// <summary>
        /// Voices currently owned by the mixer, in start order; the steal tie-break reads StartedAt
        /// rather than this order.
        /// </summary>
        private readonly List<Voice> _voices = new List<Voice>();
        private readonly List<Pending> _pending = new List<Pending>();
        /// <summary>
        /// Last start time per cue id, used for the one-shot cooldown; loops never write it.
        /// </summary>
        private readonly Dictionary<string, double> _lastStart = new Dictionary<string, double>();
        /// <summary>
        /// Next clip index per cue id, so each cue rotates through its clips independently.
        /// </summary>
        private readonly Dictionary<string, int> _variant = new Dictionary<string, int>();
        private readonly List<SkillSoundLogEntry> _log = new List<SkillSoundLogEntry>();
        /// <summary>
        /// Negative infinity means no duck is active until a priority 0 or 1 one-shot sets it.
        /// </summary>
        private double _duckUntil = double.NegativeInfinity;

        /// <summary>
        /// The output-bus level (0..1) the caller reads once per frame and
        /// hands in. It multiplies every voice's gain; at 0 no new one-shot
        /// is started.
        /// </summary>
        public float BusGain { get; set; } = 1f;

        public SkillSoundMixer(SfxSheet sheet, ISkillSoundBackend backend, Func<float> random01)
        {
            _sheet    = sheet;
            _backend  = backend;
            _random01 = random01;
        }

        public int ActiveVoices { get { return _voices.Count; } }
        public int ActiveLoops
        {
            get { int n = 0; foreach (Voice v in _voices) if (v.Loop) n++; return n; }
        }
        public IReadOnlyList<SkillSoundLogEntry> Log { get { return _log; } }
        public bool IsDucking(double now) { return now < _duckUntil; }

        /// <summary>Gain for a source <paramref name="cells"/> away: full inside the near radius, FarDb at the far distance, silent past the cut.</summary>
        public static float DistanceGain(SfxDefaults d, float cells)
        {
            // Checked before the cut, so a near radius larger than the cut still plays at full
            // gain.
            if (cells <= d.NearCells) return 1f;
            if (cells > d.CutCells) return 0f;
            // FarDb is scaled linearly in dB, then converted. With Near 4, Far 20, FarDb -12, a
            // source 12 cells away gets -6 dB, about 0.5. Past FarCells the same slope keeps
            // falling until CutCells. The 0.0001 floor avoids dividing by zero when Far equals
            // Near.
            return DbToLinear(d.FarDb * (cells - d.NearCells) / Math.Max(0.0001f, d.FarCells - d.NearCells));
        }

        public static float DbToLinear(float db) { return (float)Math.Pow(10, db / 20.0); }

        /// <summary>Pan from the screen-relative x of the source: 0 = centre, and your own play is always dead centre.</summary>
        public static float PanFor(SfxDefaults d, SoundContext c)
        {
            // ScreenDx is clamped to -1..1 first, so an off-screen source pans no further than
            // PanWidth.
            if (!c.Own) return Math.Max(-1f, Math.Min(1f, c.ScreenDx)) * d.PanWidth;
            return 0f;
        }

        // ---- requests in -------------------------------------------------

        public void Submit(SoundRequest r, SoundContext ctx, double now)
        {
            // Stops and loop starts act at once and are never queued, even when StartAt lies in
            // the future.
            switch (r.Kind)
            {
                case SoundKind.LoopStop: StopLoop(r.LoopKey, now); return;
                case SoundKind.StopAll:  StopAll(now);             return;
                case SoundKind.LoopStart: StartLoop(r, ctx, now);  return;
            }
            // A future StartAt is held until Tick reaches it; anything due now or earlier plays at
            // once.
            if (r.StartAt > now)
                _pending.Add(new Pending { Request = r, Context = ctx });
            else
                PlayOneShot(r, ctx, now);
        }

        /// <summary>
        /// The clock: start what is due, forget what finished, release loops
        /// that never get a stop (the timeout is the contract), refresh gains —
        /// the ducking falloff lives here, off the simulation tick.
        /// </summary>
        public void Tick(double now)
        {
            // i-- after RemoveAt keeps the loop on the element that slid into the freed index. A
            // due entry played here can add voices but never adds pending entries.
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].Request.StartAt > now) continue;
                Pending p = _pending[i]; _pending.RemoveAt(i--);
                PlayOneShot(p.Request, p.Context, now);
            }

            // Walks backwards so RemoveAt does not skip the next voice. One-shots are only
            // forgotten, because their source has already finished. Loops past EndAt are stopped
            // explicitly and logged.
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                Voice v = _voices[i];
                if (now < v.EndAt) continue;
                if (v.Loop)
                {
                    _backend.Stop(v.Handle);
                    Add(now, v.Cue.Id, null, 0, 0, v.Handle, "stopped:timeout");
                }
                _voices.RemoveAt(i);
            }

            // Only loops are ducked; one-shots keep their base gain while the duck runs.
            float ducked = now < _duckUntil ? DbToLinear(_sheet.Defaults.DuckDb) : 1f;
            foreach (Voice v in _voices)
            {
                // The result is capped at 1 because merge gain can push BaseGain above unity.
                float g = Math.Min(1f, v.BaseGain * (v.Loop ? ducked : 1f) * BusGain);
                // Changes under 0.0005 are skipped, so a steady mix sends no per-frame SetGain
                // calls.
                if (Math.Abs(g - v.SentGain) < 0.0005f) continue;
                v.SentGain = g;
                _backend.SetGain(v.Handle, g);
            }
        }

        // ---- one shot ----------------------------------------------------

        private void PlayOneShot(SoundRequest r, SoundContext ctx, double now)
        {
            SfxCue cue = _sheet.Cue(r.CueId);
            if (cue == null || cue.Clips.Length == 0) return;
            // The effects volume is off (BusGain 0): nothing is started and
            // nothing is logged.
            if (BusGain <= 0f) return;
            float gain; float pan; int priority; string result;
            // Admit may stop a stolen voice before this point, so a rejected start here never
            // happens after a steal.
            if (!Admit(cue, ctx, now, r.Count, out gain, out pan, out priority, out result)) return;

            string clip = PickClip(cue);
            // Pitch is spread uniformly over 1 ± jitter. With a jitter of 0.05, it lands between
            // 0.95 and 1.05.
            float pitch = 1f + (_random01() * 2f - 1f) * _sheet.PitchJitterOf(cue);
            // The handle can be -1 when the backend has no free source; the voice is still tracked
            // until EndAt.
            int handle = _backend.Start(clip, Math.Min(1f, gain * BusGain), pan, pitch, false);
            _voices.Add(new Voice
            {
                Handle = handle, Cue = cue, Priority = priority, BaseGain = gain,
                SentGain = Math.Min(1f, gain * BusGain), Distance = ctx.DistanceCells,
                StartedAt = now,
                EndAt = now + _backend.ClipSeconds(clip) / Math.Max(0.1f, pitch)
            });
            // The cooldown is measured from this start, and dropped calls do not reset it.
            _lastStart[cue.Id] = now;
            // Priority 0 (own play) and priority 1 one-shots start or extend the duck; loops never
            // do.
            if (priority <= 1)
                _duckUntil = now + _sheet.Defaults.DuckMs / 1000.0;
            Add(now, cue.Id, clip, gain * BusGain, pan, handle, result);
        }

        /// <summary>
        /// The mixer's rules for one cue. A cue is dropped when one of its
        /// clips is missing, when the distance falloff cuts it off (never for
        /// your own play), when it is within its cooldown or past its instance
        /// cap (one-shots only), or when the voice pool is full and no voice of
        /// a strictly lower priority class can be stolen. Merged calls add gain
        /// (≤ <see cref="MergeDbMax"/>). A steal takes the lowest class first,
        /// then the quietest voice, then the oldest.
        /// </summary>
        private bool Admit(SfxCue cue, SoundContext ctx, double now, int count,
            out float gain, out float pan, out int priority, out string result)
        {
            gain = 0; pan = 0; result = "played";
            // Your own play is always class 0, the highest, so it can steal any other class and
            // cannot itself be stolen.
            priority = ctx.Own ? 0 : cue.Priority;
            foreach (string clip in cue.Clips)
                if (!_backend.HasClip(clip))
                { Add(now, cue.Id, clip, 0, 0, -1, "dropped:noClip"); return false; }

            SfxDefaults d = _sheet.Defaults;
            float distGain = ctx.Own ? 1f : DistanceGain(d, ctx.DistanceCells);
            if (distGain <= 0f)
            { Add(now, cue.Id, null, 0, 0, -1, "dropped:cut"); return false; }

            if (!cue.Loop)
            {
                double last;
                if (_lastStart.TryGetValue(cue.Id, out last) && now - last < _sheet.CooldownMsOf(cue) / 1000.0)
                { Add(now, cue.Id, null, 0, 0, -1, "dropped:cooldown"); return false; }
                int live = 0;
                foreach (Voice v in _voices) if (v.Cue == cue) live++;
                if (live >= _sheet.MaxInstancesOf(cue))
                { Add(now, cue.Id, null, 0, 0, -1, "dropped:maxInstances"); return false; }
            }

            // Merge boost per extra call is capped. Count 3 gives 3 dB; count 5 or more stays at
            // 4.5 dB. Count 0 or 1 adds nothing.
            float mergeDb = Math.Min(MergeDbMax, MergeDbPerExtra * Math.Max(0, count - 1));
            gain = DbToLinear(cue.VolumeDb + mergeDb) * distGain;
            pan = PanFor(d, ctx);

            if (_voices.Count >= d.MaxVoices)
            {
                Voice steal = null;
                foreach (Voice v in _voices)
                {
                    // Larger Priority numbers are lower classes. A voice is only a candidate if
                    // its class is strictly below the incoming one.
                    if (v.Priority <= priority) continue;   // equal class never steals
                    if (steal == null || v.Priority > steal.Priority
                        || (v.Priority == steal.Priority
                            && (v.SentGain < steal.SentGain
                                || (v.SentGain == steal.SentGain && v.StartedAt < steal.StartedAt))))
                        steal = v;
                }
                if (steal == null)
                { Add(now, cue.Id, null, 0, 0, -1, "dropped:voices"); return false; }
                // The steal happens inside Admit, so it has already taken effect even if the
                // caller later drops the sound for other reasons.
                _backend.Stop(steal.Handle);
                _voices.Remove(steal);
                Add(now, steal.Cue.Id, null, 0, 0, steal.Handle, "stolen");
                result = "stolen";
            }
            return true;
        }

        private string PickClip(SfxCue cue)
        {
            int i;
            if (!_variant.TryGetValue(cue.Id, out i))
                i = (int)(_random01() * cue.Clips.Length);
            i %= cue.Clips.Length;
            _variant[cue.Id] = i + 1;        // rotation: never the same clip twice running
            return cue.Clips[i];
        }

        // ---- loops -------------------------------------------------------

        private void StartLoop(SoundRequest r, SoundContext ctx, double now)
        {
            SfxCue cue = _sheet.Cue(r.CueId);
            if (cue == null || cue.Clips.Length == 0) return;
            // The key joins the loop owner and the cue, so StopLoop on the base key ends every cue
            // started under it.
            string full = r.LoopKey + "|" + r.CueId;
            // A duplicate start is ignored silently, with no log entry.
            foreach (Voice v in _voices) if (v.FullKey == full) return;     // same owner/skill/slot: running already
            float gain; float pan; int priority; string result;
            if (!Admit(cue, ctx, now, 1, out gain, out pan, out priority, out result)) return;

            // The loop cap is checked after Admit, so a start can both steal a voice and then be
            // dropped here.
            if (ActiveLoops >= _sheet.Defaults.MaxLoops)
            {
                Voice far = null;
                foreach (Voice v in _voices)
                    if (v.Loop && (far == null || v.Distance > far.Distance)) far = v;
                // Reaching the loop cap implies at least one loop exists, so far is set when
                // MaxLoops is positive. A non-own loop replaces only a strictly farther loop; own
                // play always evicts the farthest one.
                if (far.Distance <= ctx.DistanceCells && !ctx.Own)
                { Add(now, cue.Id, null, 0, 0, -1, "dropped:loops"); return; }
                _backend.Stop(far.Handle);
                _voices.Remove(far);
                Add(now, far.Cue.Id, null, 0, 0, far.Handle, "stopped:farthest");
            }

            string clip = PickClip(cue);
            float playGain = Math.Min(1f, gain * BusGain);
            int handle = _backend.Start(clip, playGain, pan, 1f, true);
            _voices.Add(new Voice
            {
                Handle = handle, Cue = cue, BaseKey = r.LoopKey, FullKey = full, Priority = priority,
                Loop = true, BaseGain = gain, SentGain = playGain, Distance = ctx.DistanceCells,
                StartedAt = now,
                EndAt = r.MaxSeconds > 0 ? now + r.MaxSeconds : double.PositiveInfinity
            });
            Add(now, cue.Id, clip, playGain, pan, handle, "loop");
        }

        private void StopLoop(string baseKey, double now)
        {
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                Voice v = _voices[i];
                if (!v.Loop || v.BaseKey != baseKey) continue;
                _backend.Stop(v.Handle);
                _voices.RemoveAt(i);
                Add(now, v.Cue.Id, null, 0, 0, v.Handle, "stopped");
            }
        }

        private void StopAll(double now)
        {
            // StopAll writes no log entries, and the cooldown and rotation state survive it.
            foreach (Voice v in _voices) _backend.Stop(v.Handle);
            _voices.Clear();
            _pending.Clear();
        }

        private void Add(double at, string cue, string clip, float gain, float pan, int voice, string result)
        {
            _log.Add(new SkillSoundLogEntry(at, cue, clip, gain, pan, voice, result));
            // The log is kept between 129 and 256 entries by dropping the oldest half at once.
            // Readers tracking an index must allow for this shift.
            if (_log.Count > 256) _log.RemoveRange(0, 128);
        }

        // ---- types -------------------------------------------------------

        private sealed class Voice
        {
            public int Handle;
            public SfxCue Cue;
            public string BaseKey, FullKey;
            public int Priority;
            public bool Loop;
            public float BaseGain;      // the request's gain, never ducked — the ducking falloff multiplies a copy
            public float SentGain;
            public float Distance;
            public double StartedAt;
            public double EndAt;        // clip length divided by the pitch; infinite for a loop without a limit
        }

        private struct Pending
        {
            public SoundRequest Request;
            public SoundContext Context;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Confirms the server's LoadoutApplied back over the draft without ever
    /// overwriting a choice the player has made since the last submit landed.</summary>
    public sealed class PrepLoadoutSync
    {
        private bool _drinkPending;

        /// <summary>Submits sent whose confirmation or rejection has not arrived yet.</summary>
        public int Pending { get; private set; }

        /// <summary>Counts one more distinct submit as in flight: Apply applies the
        /// matching decrement when that submit's LoadoutApplied lands.</summary>
        public void NoteSubmitted()
        {
            Pending += 1;
        }

        /// <summary>
        /// A value of -1 means nothing has been confirmed yet. Known, Adopt and WorldResetEvent all
        /// rely on that sentinel.
        /// </summary>
        public int ServerHp { get; private set; } = -1;
        public int ServerSp { get; private set; } = -1;

        private int _chosenHp = -1;
        private int _chosenSp = -1;

        /// <summary>True once a LoadoutApplied has been observed.</summary>
        public bool Known => ServerHp >= 0 && ServerSp >= 0;

        /// <summary>
        /// Updates the server-confirmed counts and, when no submit is still pending,
        /// adopts the server's counts into the draft. Returns true when the draft was
        /// replaced, so the caller knows to sync the panel's editable state from it.
        /// </summary>
        public bool Apply(IReadOnlyList<ISimEvent> events, EntityId local, PrepDraft draft)
        {
            var changed = false;
            for (var i = 0; i < events.Count; i++)
            {
                switch (events[i])
                {
                    // The server counts are recorded before the drink check, so they stay current
                    // even when the event only acknowledges a drink.
                    case LoadoutAppliedEvent applied when applied.EntityId.Equals(local):
                        ServerHp = applied.HpPotionCount;
                        ServerSp = applied.SpPotionCount;
                        // Drinking a potion emits LoadoutApplied too: this acknowledgement
                        // is for a drink, not a submitted prep stage, so it must not count
                        // down Pending.
                        if (_drinkPending)
                        {
                            _drinkPending = false;
                            break;
                        }
                        // The floor at zero keeps an unexpected ack, such as the first one after a
                        // reset, from driving the count negative.
                        if (Pending > 0)
                        {
                            Pending -= 1;
                        }
                        _chosenHp = ServerHp;
                        _chosenSp = ServerSp;
                        // Adopt only takes effect once Pending has reached zero. While later
                        // submits are still in flight, the draft keeps the player's newer pick.
                        if (Adopt(draft))
                        {
                            changed = true;
                        }
                        break;
                    case PotionUsedEvent used when used.EntityId.Equals(local):
                        _drinkPending = true;
                        break;
                    // Rejections are quiet: no message out here, just the count back
                    // down so the lockout lifts.
                    case LoadoutRejectedEvent rejected when rejected.EntityId.Equals(local)
                        && Pending > 0:
                        Pending -= 1;
                        break;
                    // A phase change is a fresh loadout frontier: any submit still counted
                    // Pending will not be answered, so the count must not be left open.
                    case MatchPhaseChangedEvent _:
                        // Drink tracking and the confirmed counts survive a phase change. Only a
                        // world reset clears them.
                        Pending = 0;
                        break;
                    // A world rebuild starts over: the fresh world's first LoadoutApplied
                    // repopulates these.
                    case WorldResetEvent _:
                        ServerHp = -1;
                        ServerSp = -1;
                        _chosenHp = -1;
                        _chosenSp = -1;
                        _drinkPending = false;
                        Pending = 0;
                        break;
                }
            }
            return changed;
        }

        /// <summary>
        /// Adopts the confirmed counts into a draft that carries no potions yet. A no-op
        /// while submits are pending, when nothing has been confirmed yet, or when the
        /// confirmed counts already equal the draft's.
        /// </summary>
        public bool AdoptIntoFreshPick(PrepDraft draft)
        {
            // This only fills a draft that has no potions at all. Any count the player has set is
            // left alone.
            if (draft == null || draft.HpPotions != 0 || draft.SpPotions != 0)
            {
                return false;
            }
            return Adopt(draft);
        }

        public bool Adopt(PrepDraft draft)
        {
            // Tidying here while submits are still pending would overwrite exactly
            // the in-flight pick this client just sent.
            if (draft == null || _chosenHp < 0 || _chosenSp < 0 || Pending > 0)
            {
                return false;
            }
            if (draft.HpPotions == _chosenHp && draft.SpPotions == _chosenSp)
            {
                return false;
            }
            draft.HpPotions = _chosenHp;
            draft.SpPotions = _chosenSp;
            return true;
        }
    }

    /// <summary>
    /// Pending build-creation draft: the class, the five stats, the held item, and the
    /// two potion counts the player is assembling.
    /// </summary>
    public sealed class PrepDraft
    {
        public const int StatCount = 5;

        public static readonly string[] StatKeys = { "STR", "AGI", "VIT", "INT", "DEX" };

        public string ClassId;
        public readonly int[] Stats = { 1, 1, 1, 1, 1 };
        public string HeldItemId;
        public int HpPotions;
        public int SpPotions;

        /// <summary>The saved-build or preset key this draft was last loaded from, while
        /// still unchanged since the load. Cleared by any subsequent stat or potion edit.</summary>
        public string SourceKey;

        public int PointsSpent => PrepPanelMath.PointsSpent(Stats);
        /// <summary>
        /// 40 is the stat budget, the same one passed to PrepPanelMath.TryAdjustStat and shown as
        /// the budget in SummaryLine.
        /// </summary>
        public int PointsLeft => PrepPanelController.TotalBudget - PointsSpent;

        public PlayerBuild ToBuild()
        {
            return new PlayerBuild(Stats[0], Stats[1], Stats[2], Stats[3], Stats[4]);
        }

        public PrepDraft Clone()
        {
            var c = new PrepDraft
            {
                ClassId = ClassId,
                HeldItemId = HeldItemId,
                HpPotions = HpPotions,
                SpPotions = SpPotions,
                SourceKey = SourceKey,
            };
            // Stats is a readonly array, so the clone copies its values rather than sharing the
            // array with the source draft.
            Array.Copy(Stats, c.Stats, Stats.Length);
            return c;
        }

        public bool SameAs(PrepDraft o)
        {
            return o != null
                && ClassId == o.ClassId
                && HeldItemId == o.HeldItemId
                && HpPotions == o.HpPotions
                && SpPotions == o.SpPotions
                && Stats[0] == o.Stats[0] && Stats[1] == o.Stats[1] && Stats[2] == o.Stats[2]
                && Stats[3] == o.Stats[3] && Stats[4] == o.Stats[4];
        }

        public void SetStats(int str, int agi, int vit, int intStat, int dex)
        {
            Stats[0] = str;
            Stats[1] = agi;
            Stats[2] = vit;
            Stats[3] = intStat;
            Stats[4] = dex;
        }

        /// <summary>
        /// The panel's own +/- gesture: applies <paramref name="delta"/> to stat
        /// <paramref name="index"/> iff <see cref="PrepPanelMath.TryAdjustStat"/> allows it.
        /// On a successful change, clears <see cref="SourceKey"/>.
        /// </summary>
        public bool TryAdjustStat(int index, int delta)
        {
            int next;
            // The bounds are 1 to 20 per stat and a total budget of 40. These must agree with
            // PointsLeft and the summary's budget.
            if (!PrepPanelMath.TryAdjustStat(Stats, index, delta, PrepPanelController.StatMin, PrepPanelController.StatMax, PrepPanelController.TotalBudget, out next))
            {
                return false;
            }
            Stats[index] = next;
            SourceKey = null;
            return true;
        }

        /// <summary>
        /// Shared potion-button policy: a potion button maxes out at whatever leaves the
        /// other kind's current count untouched inside capacity - it never trims the
        /// draft's other count to make room.
        /// </summary>
        public bool TryAdjustPotions(bool hp, int delta, int maxPotions,
            double hpW = 10d,
            double spW = 10d)
        {
            int current = hp ? HpPotions : SpPotions;
            int other = hp ? SpPotions : HpPotions;
            int max = WeightFormulas.MaxCount(maxPotions, hp, other, hpW, spW);
            // The target is clamped to between 0 and the remaining room for this kind. A delta
            // that would push past the cap is trimmed to the cap instead of being refused.
            int target = Math.Max(0, Math.Min(current + delta, max));
            if (target == current)
            {
                return false;
            }
            if (hp) HpPotions = target;
            else SpPotions = target;
            SourceKey = null;
            return true;
        }

        /// <summary>
        /// Tops this potion kind up to its full cap for the other kind's current count.
        /// A no-op when it is already at that cap.
        /// </summary>
        public bool FillPotions(bool hp, int maxPotions,
            double hpW = 10d,
            double spW = 10d)
        {
            int other = hp ? SpPotions : HpPotions;
            // If the other kind already uses up the capacity, the target can be below the current
            // count, so filling may lower the count as well as raise it.
            int target = WeightFormulas.MaxCount(maxPotions, hp, other, hpW, spW);
            int current = hp ? HpPotions : SpPotions;
            if (current == target)
            {
                return false;
            }
            if (hp) HpPotions = target;
            else SpPotions = target;
            SourceKey = null;
            return true;
        }

        /// <summary>
        /// Drives both counts to zero. A no-op when both counts are already 0.
        /// </summary>
        public bool ClearPotions()
        {
            if (HpPotions == 0 && SpPotions == 0)
            {
                return false;
            }
            HpPotions = 0;
            SpPotions = 0;
            SourceKey = null;
            return true;
        }

        /// <summary>
        /// Scales the two potion counts down to capacity in place when they no longer fit.
        /// </summary>
        public bool ClampPotionsToCapacity(int maxPotions,
            double hpW = 10d,
            double spW = 10d)
        {
            if (WeightFormulas.Fits(maxPotions, HpPotions, SpPotions, hpW, spW))
            {
                return false;
            }
            // Both counts change together, and the rounding is decided by
            // WeightFormulas.ScaleToCapacity.
            var fit = WeightFormulas.ScaleToCapacity(maxPotions, HpPotions, SpPotions, hpW, spW);
            HpPotions = fit.Item1;
            SpPotions = fit.Item2;
            return true;
        }
    }

    /// <summary>
    /// The derived readout of a draft: the stat preview, one detail line per stat, the
    /// loadout weight and the points spent. Built per call rather than cached.
    /// </summary>
    public readonly struct PrepDerived
    {
        public readonly PrepStatPreview.Readout Readout;
        public readonly string[] StatLines;
        public readonly double WeightUsed;
        public readonly int PointsSpent;

        public PrepDerived(PrepStatPreview.Readout readout, string[] statLines,
            double weightUsed, int pointsSpent)
        {
            Readout = readout;
            StatLines = statLines;
            WeightUsed = weightUsed;
            PointsSpent = pointsSpent;
        }

        public static HeldItemDefinition FindItem(ClassDefinition classDef, string heldItemId)
        {
            if (classDef == null)
            {
                return null;
            }
            if (heldItemId != null)
            {
                foreach (HeldItemDefinition h in classDef.HeldItems)
                {
                    if (h.Id == heldItemId)
                    {
                        return h;
                    }
                }
            }
            foreach (HeldItemDefinition h in classDef.HeldItems)
            {
                if (h.Id == classDef.DefaultHeldItemId)
                {
                    return h;
                }
            }
            // The result is null only when the class lists no held items at all. Callers handle
            // null.
            return classDef.HeldItems.Count > 0 ? classDef.HeldItems[0] : null;
        }

        /// <summary>
        /// Computes every detail row's line from draft against classDef/config, through
        /// the same PrepStatPreview.Compute and StatFormulas the sim itself applies.
        /// </summary>
        public static PrepDerived Compute(ClassDefinition classDef, SimulationConfig config,
            PrepDraft draft)
        {
            PlayerBuild b = draft.ToBuild();
            HeldItemDefinition held = FindItem(classDef, draft.HeldItemId);
            PrepStatPreview.Readout r = PrepStatPreview.Compute(classDef, b, held, config);

            var lines = new string[PrepDraft.StatCount];
            lines[0] = Loc.T("prep.stat.str", ("dmg", Signed(Percent(StatFormulas.PerPointMultiplier(b.Str,
                    StatFormulas.StrPhysicalDamageRatePerPoint) - 1.0))),
                ("n", r.MaxPotions),
                ("h", WeightFormulas.MaxCount(r.MaxPotions, true, 0,
                    config.PotionHpWeightUnits, config.PotionWeightUnits)));
            lines[1] = Loc.T("prep.stat.agi", ("ms", Math.Round(r.AttackIntervalSeconds * 1000.0)
                    .ToString("0", CultureInfo.InvariantCulture)),
                ("motion", Signed(Percent(StatFormulas.PerPointMultiplier(b.Agi,
                    StatFormulas.AgiMotionAndAttackIntervalRatePerPoint) - 1.0))));
            lines[2] = Loc.T("prep.stat.vit", ("hp", Thousands(r.MaxHp)),
                ("taken", Signed(Percent(StatFormulas.PerPointMultiplier(b.Vit,
                    StatFormulas.VitPhysicalDamageTakenRatePerPoint) - 1.0))),
                ("stun", Signed(Percent(StatFormulas.PerPointMultiplier(b.Vit,
                    StatFormulas.VitStunDurationRatePerPoint) - 1.0))));
            lines[3] = Loc.T("prep.stat.int", ("sp", Thousands(r.MaxSp)),
                ("magic", Signed(Percent(StatFormulas.PerPointMultiplier(b.IntStat,
                    StatFormulas.IntMagicDamageAndMaxSpRatePerPoint) - 1.0))),
                ("regen", Signed(Percent(StatFormulas.PerPointMultiplier(b.IntStat,
                    StatFormulas.IntSpRegenRatePerPoint) - 1.0))),
                ("taken", Signed(Percent(StatFormulas.PerPointMultiplier(b.IntStat,
                    StatFormulas.IntMagicDamageTakenRatePerPoint) - 1.0))));
            // 0.1 is the staff's share of the cast reduction. It is subtracted out below so the
            // line can show the DEX share and the staff share separately.
            double grantReduction = held != null && held.GrantsTwoHandStaffCastReduction
                ? CastFormulas.TwoHandStaffTier1Reduction
                : 0d;
            lines[4] = grantReduction > 0d
                ? Loc.T("prep.stat.dex.staff", ("cast", Signed(Percent(-r.CastTimeReduction))),
                    ("dex", Signed(Percent(-(r.CastTimeReduction - grantReduction)))),
                    ("staff", Signed(Percent(-grantReduction))))
                : Loc.T("prep.stat.dex", ("cast", Signed(Percent(-r.CastTimeReduction))));

            return new PrepDerived(r, lines, PrepStatPreview.LoadoutWeight(config,
                    draft.HpPotions, draft.SpPotions), draft.PointsSpent);
        }

        /// <summary>
        /// One-line build summary: the held item's name, max HP/SP, and the points spent
        /// against the 40-point budget.
        /// </summary>
        public static string SummaryLine(ClassDefinition classDef, SimulationConfig config,
            PrepDraft draft)
        {
            PrepDerived d = Compute(classDef, config, draft);
            HeldItemDefinition held = FindItem(classDef, draft.HeldItemId);
            return Loc.T("prep.summary", ("item", held != null ? held.DisplayName : ""),
                ("hp", Thousands(d.Readout.MaxHp)), ("sp", Thousands(d.Readout.MaxSp)),
                ("pts", draft.PointsSpent), ("budget", PrepPanelController.TotalBudget));
        }

        /// <summary>
        /// Percent of <paramref name="fraction"/> (a 0-1 rate, e.g. 0.016), rounded to
        /// one decimal place - returns the bare number, no percent sign, so every call
        /// site owns its own separator/suffix.
        /// </summary>
        public static string Percent(double fraction)
        {
            // Rounding away from zero keeps halves symmetric. For example, 0.0125 gives "1.3" and
            // -0.0125 gives "-1.3".
            double pct = Math.Round(fraction * 100d, 1, MidpointRounding.AwayFromZero);
            // Normalise the IEEE negative zero the round-away step can produce, so
            // a genuine net-zero row prints ±0 rather than a stray minus sign.
            if (pct == 0d)
            {
                // Assigning a literal 0 replaces -0.0, which compares equal to 0, with positive
                // zero. This stops ToString from printing "-0".
                pct = 0d;
            }
            return pct.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string Signed(string percent)
        {
            if (percent.StartsWith("-", StringComparison.Ordinal))
            {
                // This uses the typographic minus sign in place of the hyphen that ToString
                // produces. For example, "-2.5" becomes "−2.5%".
                return "−" + percent.Substring(1) + "%";
            }
            return percent == "0" ? "±0%" : "+" + percent + "%";
        }

        public static string Thousands(double v)
        {
            // The value is rounded before formatting, and the invariant culture always uses
            // commas. For example, 12345.6 becomes "12,346".
            return Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The loadout's weight readout: the weight used against the capacity, whether the
    /// loadout fits, and the bar's fill fraction.
    /// </summary>
    public readonly struct PrepWeightState
    {
        public readonly double Used;
        public readonly double Capacity;
        public readonly bool Fits;

        /// <summary>0-1 fill, <see cref="Used"/> as a fraction of <see cref="Capacity"/>.</summary>
        public readonly float Fraction;

        public PrepWeightState(double used, double capacity, bool fits)
        {
            Used = used;
            Capacity = capacity;
            Fits = fits;
            // A zero capacity gives an empty bar rather than NaN, and an overweight loadout is
            // capped at a full bar. Fits still reports that it is over.
            Fraction = capacity > 0d ? (float)Math.Min(1d, used / capacity) : 0f;
        }

        /// <param name="readout">The stat preview that supplies the capacity and the
        /// maximum potion count.</param>
        public static PrepWeightState Compute(in PrepStatPreview.Readout readout,
            PrepDraft draft, SimulationConfig config)
        {
            double used = PrepStatPreview.LoadoutWeight(config, draft.HpPotions,
                draft.SpPotions);
            double capacity = readout.CapacityWeight;
            // Fits is taken from LoadoutFits against MaxPotions, not from comparing Used with
            // Capacity, so the text and the fit flag can come from different rules.
            return new PrepWeightState(used, capacity, PrepStatPreview.LoadoutFits(
                config, readout.MaxPotions,
                draft.HpPotions, draft.SpPotions));
        }

        /// <summary>
        /// The 'used / cap' gauge's text.
        /// </summary>
        public string Text => Loc.T("prep.weight.bar",
            ("used", PrepDerived.Thousands(Used)),
            ("cap", PrepDerived.Thousands(Capacity)));
    }

    public static class PrepAutoSubmit
    {
        /// <summary>
        /// The class's most recently saved build if it has one, otherwise the first
        /// preset.
        /// </summary>
        public static PrepDraft Pick(ClassDefinition classDef, SimulationConfig config,
            BuildsFile builds)
        {
            SavedBuild saved = SavedBuildBook.LastSaved(builds, classDef.Id);
            return saved != null ? FromSaved(classDef, config, saved)
                : FromPreset(classDef, config, 0);
        }

        public static PrepDraft FromSaved(ClassDefinition classDef, SimulationConfig config,
            SavedBuild saved)
        {
            var d = new PrepDraft
            {
                ClassId = classDef.Id,
                HeldItemId = PrepDerived.FindItem(classDef, saved.heldItemId)?.Id,
                SourceKey = SavedKey(saved.name),
            };
            d.SetStats(saved.str, saved.agi, saved.vit, saved.intStat, saved.dex);
            // Negative counts in the saved file are floored at zero before clamping, since
            // ScaleToCapacity expects non-negative input.
            d.HpPotions = Math.Max(0, saved.hpPotions);
            d.SpPotions = Math.Max(0, saved.spPotions);
            PlayerBuild build = d.ToBuild();
            int maxPotions = PrepStatPreview.Compute(classDef, build,
                PrepDerived.FindItem(classDef, d.HeldItemId), config).MaxPotions;
            d.ClampPotionsToCapacity(maxPotions, config.PotionHpWeightUnits, config.PotionWeightUnits);
            return d;
        }

        public static PrepDraft FromPreset(ClassDefinition classDef, SimulationConfig config,
            int presetIndex)
        {
            // The index is clamped into range, so an out-of-range index picks the first or last
            // preset. A class with no presets would still fail here.
            BuildPreset preset = classDef.PresetBuilds[Math.Max(0,
                Math.Min(presetIndex, classDef.PresetBuilds.Count - 1))];
            PlayerBuild build = preset.Build;
            var d = new PrepDraft
            {
                ClassId = classDef.Id,
                HeldItemId = classDef.DefaultHeldItemId,
                SourceKey = PresetKey(preset.Id),
            };
            d.SetStats(build.Str, build.Agi, build.Vit, build.IntStat, build.Dex);
            int maxPotions = PrepStatPreview.Compute(classDef, build,
                PrepDerived.FindItem(classDef, d.HeldItemId), config).MaxPotions;
            // HP potions take half the capacity in HP weight units, truncated. SP potions then
            // fill what remains. For example, with a maximum of 10, SP weight 10 and HP weight 20,
            // this gives 2 HP potions.
            d.HpPotions = (int)(maxPotions * config.PotionWeightUnits /
                2.0 / config.PotionHpWeightUnits);
            d.SpPotions = WeightFormulas.MaxCount(maxPotions, false, d.HpPotions,
                config.PotionHpWeightUnits, config.PotionWeightUnits);
            return d;
        }

        public static string SavedKey(string name)
        {
            return "saved:" + name;
        }

        public static string PresetKey(string id)
        {
            return "preset:" + id;
        }
    }
}

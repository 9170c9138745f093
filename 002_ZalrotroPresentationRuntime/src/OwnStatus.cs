/*
 * Turns own-character numbers and status snapshots into HUD display values. OwnFrameModel maps
 * HP/SP values to 0..1 fractions and "current / max" text. OwnStatusModel fills a caller-owned
 * list of StatusChip values in a fixed order. StatusTimeFractions then reads that same chip list
 * and writes one ring fraction per chip, in the same order. StatusTimeFractions is the only
 * stateful type: it keeps per-status totals between calls, so one instance should receive every
 * successive chip list for the same character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// 自キャラのHP/SP枠の表示状態を計算する。
    /// </summary>
    public static class OwnFrameModel
    {
        /// <summary>
        /// A bar counts as present only when the caller says so and its max is positive, so a max
        /// of 0 yields empty text and a 0 fraction, and Fraction never divides by zero.
        /// </summary>
        public static OwnFrameState Compute(bool hasHp, int hp, int maxHp, bool hasSp, int sp, int maxSp)
        {
            var state = new OwnFrameState
            {
                HasHp = hasHp && maxHp > 0,
                HasSp = hasSp && maxSp > 0,
            };
            state.HpFraction = state.HasHp ? Fraction(hp, maxHp) : 0f;
            state.SpFraction = state.HasSp ? Fraction(sp, maxSp) : 0f;
            state.HpText = state.HasHp ? Format(hp, maxHp) : "";
            state.SpText = state.HasSp ? Format(sp, maxSp) : "";
            return state;
        }

        public static string Format(int current, int max)
        {
            // Negative values show as 0, and both sides use invariant thousands grouping, e.g.
            // (12345, 20000) gives "12,345 / 20,000".
            return Math.Max(0, current).ToString("N0", CultureInfo.InvariantCulture)
                + " / " + Math.Max(0, max).ToString("N0", CultureInfo.InvariantCulture);
        }

        private static float Fraction(int current, int max)
        {
            // Only reached with max > 0; the clamp caps overfull values, e.g. 150 of 100 gives 1.
            float f = (float)Math.Max(0, current) / max;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }
    }

    /// <summary>
    /// 自キャラの状態バッジ1枚（13-ui-specification.md §7.6.3）。
    /// `Seconds` は残り秒の整数（切り上げ）、`Remaining` は残り秒そのもの
    /// （比率は <see cref="StatusTimeFractions"/> が別に持つ）。
    /// </summary>
    public readonly struct StatusChip : IEquatable<StatusChip>
    {
        public readonly string StatusId;
        public readonly string Label;
        public readonly StatusPolarity Polarity;
        public readonly int Seconds;
        public readonly int Count;
        /// <summary>
        /// Negative, zero, NaN or infinite input is stored as 0, which StatusTimeFractions treats
        /// as having no timer.
        /// </summary>
        public readonly double Remaining;

        public StatusChip(string statusId, string label, StatusPolarity polarity, int seconds = 0, int count = 0, double remaining = 0.0)
        {
            StatusId = statusId;
            Label = label;
            Polarity = polarity;
            Seconds = seconds;
            Count = count;
            Remaining = remaining > 0.0 && !double.IsNaN(remaining) && !double.IsInfinity(remaining) ? remaining : 0.0;
        }

        /// <summary>バッジ表記（Count優先→Seconds→空）。</summary>
        public string Badge
        {
            get
            {
                // A positive Count wins over Seconds, so a stacked chip shows its count even if it
                // also carries time.
                if (Count > 0)
                    return Count.ToString();
                return Seconds > 0 ? Seconds.ToString() : "";
            }
        }

        /// <summary>ステータスバーでの区分（cc / neutral / buff / debuff）。</summary>
        public string BarKind
        {
            get
            {
                // Hard-CC and neutral checks run before polarity, so a status the catalog lists as
                // either ignores its Buff/Debuff polarity.
                if (UiSkillCatalog.IsHardCc(StatusId))
                    return "cc";
                if (UiSkillCatalog.IsNeutralStatus(StatusId))
                    return "neutral";
                return Polarity == StatusPolarity.Buff ? "buff" : "debuff";
            }
        }

        public bool Equals(StatusChip other)
        {
            // Remaining is not compared, so chips differing only in sub-second time are equal once
            // their rounded Seconds match.
            return StatusId == other.StatusId && Label == other.Label
                && Polarity == other.Polarity && Seconds == other.Seconds && Count == other.Count;
        }

        public override bool Equals(object obj)
        {
            return obj is StatusChip other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes only StatusId, which equal chips always share; a null id hashes like the
            // empty string.
            return (StatusId ?? "").GetHashCode();
        }
    }

    /// <summary>
    /// 自キャラの状態バッジ列の計算（13-ui-specification.md §7.6.3）。
    /// 純粋関数にしてテストできる形にしている（顔出し1 ts-node テストも同じ作り）。
    /// </summary>
    public static class OwnStatusModel
    {
        /// <summary>
        /// 自キャラの状態バッジ列を計算する。並びは凍結 → 汎用ステータス（届いた順）→
        /// 石化（汎用一覧に無いときだけ）。精霊（Data &gt; 0）は個数をラベルとバッジに出す。
        /// 重複除去も呼び出し側ではやらず、ここで一回やる。</summary>
        public static void Compute(bool isFrozen, bool isStoned,
            IReadOnlyList<GenericStatusSnapshot> generic, Func<string, string> labelOf,
            List<StatusChip> into, double frozenRemainingSeconds = 0.0)
        {
            into.Clear();
            if (isFrozen)
                into.Add(Make(UiSkillCatalog.FrozenStatusId, labelOf, frozenRemainingSeconds));

            // stone は isStoned と genericStatuses の両方で来ることがあるので、
            // 重複チップを仕組みで防ぐ。
            bool stoneListed = false;
            if (generic != null)
            {
                for (int g = 0; g < generic.Count; g++)
                {
                    string statusId = generic[g].StatusId;
                    if (statusId == UiSkillCatalog.StoneStatusId)
                        stoneListed = true;
                    // A spirits entry with positive Data becomes a count chip: the number is
                    // appended to the label and carried in Count, with no seconds or remaining
                    // time, so its ring fraction is 1.
                    if (statusId == UiSkillCatalog.SpiritsStatusId && generic[g].Data > 0)
                        into.Add(new StatusChip(statusId, labelOf(statusId) + " " + generic[g].Data, UiSkillCatalog.PolarityOf(statusId), 0, generic[g].Data));
                    else
                        into.Add(Make(statusId, labelOf, generic[g].RemainingSeconds));
                }
            }

            // Stone goes last, and only when the generic list did not already contain it.
            if (isStoned && !stoneListed)
                into.Add(Make(UiSkillCatalog.StoneStatusId, labelOf, 0.0));
        }

        private static StatusChip Make(string id, Func<string, string> labelOf, double remaining)
        {
            return new StatusChip(id, labelOf(id), UiSkillCatalog.PolarityOf(id),
                WholeSeconds(remaining), 0, remaining);
        }

        private static int WholeSeconds(double s)
        {
            // Rounds up so a badge never reads 0 while time remains, e.g. 2.1 becomes 3, and caps
            // at 999.
            return double.IsNaN(s) || double.IsInfinity(s) || s <= 0.0
                ? 0
                : (int)Math.Min(Math.Ceiling(s), 999.0);
        }
    }

    /// <summary>
    /// 状態ごとの残り時間の比率（0..1）を計算する。初めて見た残り秒、または前回より
    /// 長くなった残り秒（再適用）を総量として覚え、今回の残り秒を総量で割る。
    /// 残り秒を持たない状態は 1 を返す。</summary>
    public sealed class StatusTimeFractions
    {
        /// <summary>
        /// Per status id, Item1 is the total captured when the timer was first seen or reapplied,
        /// and Item2 is the remaining seconds seen on the previous call.
        /// </summary>
        private readonly Dictionary<string, System.ValueTuple<double, double>> _seen =
            new Dictionary<string, System.ValueTuple<double, double>>();
        private readonly List<string> _drop = new List<string>();

        public void Update(IReadOnlyList<StatusChip> chips, List<float> into)
        {
            into.Clear();
            _drop.Clear();
            // 今回のスナップショットから消えた状態の記憶は捨てる。
            foreach (string key in _seen.Keys)
            {
                bool present = false;
                for (int i = 0; !present && i < chips.Count; i++)
                    present = chips[i].StatusId == key;
                if (!present)
                    _drop.Add(key);
            }
            // Removal runs as a second pass because changing _seen while enumerating its Keys
            // would throw.
            for (int i = 0; i < _drop.Count; i++)
                _seen.Remove(_drop[i]);

            for (int i = 0; i < chips.Count; i++)
            {
                double r = chips[i].Remaining;
                // A chip without a timer reports a full ring and drops any stored total, so a
                // later timed application starts fresh.
                if (r <= 0.0)
                {
                    _seen.Remove(chips[i].StatusId);
                    into.Add(1f);
                    continue;
                }
                // A rise of more than 0.05 s counts as a reapplication. Example: first seen at 10
                // s stores (10, 10) and yields 1; the next call at 4 s yields 0.4; a refresh to 12
                // s exceeds 4.05, so it stores (12, 12) and yields 1 again.
                if (!_seen.TryGetValue(chips[i].StatusId, out var rec) || r > rec.Item2 + 0.05)
                    rec = (r, r); // 新規 or 再適用: 総量を取り直す
                rec.Item2 = r;
                _seen[chips[i].StatusId] = rec;
                into.Add((float)Math.Min(1.0, r / rec.Item1));
            }
        }
    }
}

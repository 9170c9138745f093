/*
 * Holds the display state of the skill bar and its potion row, rebuilt from each incoming
 * snapshot. The static builders run first: BuildSlots orders the slot definitions and
 * BuildFollowUps maps base skills to their follow-up stages, and both results go into the
 * constructor. The caller then runs Update once per snapshot and reads State, DelayFraction and
 * the potion cells. NotifyRejected and NotifyCastCompleted record events between updates, and
 * Reset clears the remembered totals and flashes. Between updates the model keeps only the
 * previous and peak remaining seconds for the shared delay and for each slot's cooldown, plus each
 * slot's flash deadline and the last cast skill id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// スキルバー（13-ui-specification.md §7.6）の状態保持クラス。顔出し1の
    /// `generic-hud.js` の `skillState` 相当をここに閉じ込める（§8-R1）。
    /// MonoBehaviour からは参照せず、テスト（Tests/PresentationTests.cs）からも
    /// 同じ実物をそのまま駆動する。
    ///
    /// 制御点A: 「届いたスナップショットだけから読む」を守る。残り秒の自力
    /// カウントは持たない（§7.6.4 制御点A）。「このクールダウン/ディレイの
    /// 総量」だけを内部で覚えておくことは許す。これは「現在の残り秒を前の
    /// フレームから自分で進める」のではなく、「今回の残り秒と1フレーム前の
    /// 残り秒から、どちらが大きいか」を比べるだけの処理で、内部に持つのは
    /// 「前回より大きい値を見た瞬間の残り秒」だけ
    /// （<see cref="_cooldownTotal"/> など）。
    ///
    /// HPとSPのゲージはそれぞれの枠から描き、この型は表示状態だけを保持する（§7.6.4）。
    /// </summary>
    public sealed class SkillBarModel
    {
        /// <summary>境界拒否時の硬質フラッシュ長（§7.6.5: 0.30〜0.45s）。</summary>
        public const double FlashSeconds = 0.35;

        /// <summary>
        /// Index i here matches index i in _slots and in each per-slot array below.
        /// </summary>
        private readonly SkillSlotDef[] _defs;
        private readonly SkillSlotState[] _slots;
        /// <summary>
        /// If a skill id appears in two slots, the later slot's index is kept.
        /// </summary>
        private readonly Dictionary<string, int> _indexById;
        private readonly Func<string, string, bool> _itemAllowsSkill;
        /// <summary>基本段skillId → 派生段の定義（§7.7.5）。</summary>
        private readonly IReadOnlyDictionary<string, SkillSlotDef> _followUps;
        /// <summary>派生段skillId → 基本段skillId の逆引き（§7.7.6。同じ割当スロットに当てる）。</summary>
        private readonly Dictionary<string, string> _followUpSlotOf;

        // 「総量」（残り秒のピーク値）はスロットごとの配列かフィールドに閉じ込める。
        // シーン側から見える「スナップショットから読む」経路（Update の入力）
        // は常に今届いた値だけを使い、ここには書き戻さない。
        private readonly double[] _cooldownPrevious;
        /// <summary>
        /// Peak remaining seconds since the cooldown last started or rose; used as the divisor for
        /// the ring fraction.
        /// </summary>
        private readonly double[] _cooldownTotal;
        /// <summary>
        /// Deadline, on the same clock as SkillBarInput.NowSeconds, until which the slot shows its
        /// rejection flash.
        /// </summary>
        private readonly double[] _flashUntil;
        private double _delayPrevious;
        private double _delayTotal;
        private string _lastCastSkillId;

        // ポーション行（§7.6.4）。ここもUpdateの入力だけから作る。
        private PotionCellState _hp;
        private PotionCellState _sp;

        /// <param name="slots">割当（定義順）。<see cref="BuildSlots"/> で組む。</param>
        /// <param name="itemAllowsSkill">
        /// この武器がそのスキルを許可するか（<see cref="UiSkillCatalog.ItemAllowsSkill"/>）。
        /// null は判定なし（全部使える）。
        /// </param>
        /// <param name="followUps">基本段skillId→派生段の定義（§7.7.5。
        /// <see cref="BuildFollowUps"/> で組む。null は派生段なし＝従来どおり）。</param>
        public SkillBarModel(IReadOnlyList<SkillSlotDef> slots,
            Func<string, string, bool> itemAllowsSkill = null,
            IReadOnlyDictionary<string, SkillSlotDef> followUps = null)
        {
            _followUps = followUps;
            // The reverse map exists only when follow-ups are given; if two base skills share one
            // follow-up, the later entry wins.
            if (followUps != null)
            {
                _followUpSlotOf = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, SkillSlotDef> entry in followUps)
                    _followUpSlotOf[entry.Value.SkillId] = entry.Key;
            }

            _defs = new SkillSlotDef[slots.Count];
            _slots = new SkillSlotState[slots.Count];
            _indexById = new Dictionary<string, int>(slots.Count, StringComparer.Ordinal);
            _cooldownPrevious = new double[slots.Count];
            _cooldownTotal = new double[slots.Count];
            _flashUntil = new double[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                _defs[i] = slots[i];
                _slots[i].SkillId = slots[i].SkillId;
                _indexById[slots[i].SkillId] = i;
                // プレイ開始前から0.3秒立ち上がっていたフラッシュにならないよう、
                // まだ一度も拒否されていないことを明示的に負無限大で持つ。
                _flashUntil[i] = double.NegativeInfinity;
            }
            _itemAllowsSkill = itemAllowsSkill;
            // 値なし表示（顔出し1 potionValueUnknown 相当）。
            _hp.Count = _sp.Count = -1;
            // Count -1 marks an unknown value, and MakePotion maps any negative count to the same
            // "?" text.
            _hp.CountText = _sp.CountText = "?";
        }

        /// <summary>自キャラのスキル定義（不変。割当・順序の土台）。</summary>
        public IReadOnlyList<SkillSlotDef> Slots => _defs;
        /// <summary>スロットごとの最新表示状態。</summary>
        public IReadOnlyList<SkillSlotState> State => _slots;
        public PotionCellState HpPotion => _hp;
        public PotionCellState SpPotion => _sp;
        /// <summary>詠唱/溜めの残り秒（最新スナップショット値そのもの）。</summary>
        public double DelaySeconds => _delayPrevious;
        /// <summary>詠唱リングの残り扇形比率（0..1）。全スロットで同じ値。</summary>
        public float DelayFraction
        {
            get
            {
                // Same formula as the fraction computed inside Update, so it reads 0 whenever no
                // delay is active.
                if (_delayPrevious <= 0.0 || _delayTotal <= 0.0)
                    return 0f;
                return Clamp01((float)(_delayPrevious / _delayTotal));
            }
        }

        /// <summary>詠唱リングの原因ラベル用（<see cref="NotifyCastCompleted"/> で最後に記録したスキル）。</summary>
        public string DelaySourceSkillId => _lastCastSkillId;

        /// <summary>スロットを引く。顔出し1 slotIndexById の相当（§7.6S）。</summary>
        public bool TryGetIndex(string skillId, out int index)
        {
            // A null id is looked up as the empty string, because Dictionary lookups throw on a
            // null key.
            var id = skillId ?? "";
            if (_indexById.TryGetValue(id, out index))
                return true;
            // 派生段を引いたら、基本段が割り当てられているスロットへ当てる（§7.7.6）。
            if (_followUpSlotOf != null && _followUpSlotOf.TryGetValue(id, out string baseId))
                return _indexById.TryGetValue(baseId, out index);
            return false;
        }

        /// <summary>詠唱リングの原因ラベル用スキルIDを記録する（UIだけの薄い処理）。</summary>
        public void NotifyCastCompleted(string skillId) => _lastCastSkillId = skillId;

        /// <summary>境界拒否を見たとき。該当スロットだけに
        /// 硬質フラッシュを入れる。割当外スキルは何もしない（顔出し1どおり）。</summary>
        public void NotifyRejected(string skillId, double nowSeconds)
        {
            // Update compares input.NowSeconds against this deadline, so the caller must pass a
            // time on that same clock.
            if (TryGetIndex(skillId, out int i))
                _flashUntil[i] = nowSeconds + FlashSeconds;
        }

        /// <summary>リセット時。ディレイ・クールダウンの総量とフラッシュを消す（§7.6.4）。</summary>
        public void Reset()
        {
            // The last cast skill id and the potion cells are left untouched.
            _delayPrevious = 0.0;
            _delayTotal = 0.0;
            for (int i = 0; i < _defs.Length; i++)
            {
                _cooldownPrevious[i] = 0.0;
                _cooldownTotal[i] = 0.0;
                _flashUntil[i] = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// スナップショット（＋時刻／SP／装備）入力から全スロットとポーションを差分更新する。
        /// 数値の書式は Presentation 側。制御点A: 入力の残り秒だけを読み、自力では進めない。
        /// </summary>
        public void Update(in SkillBarInput input)
        {
            // --- ディレイ（詠唱/溜め）: 全スロットへ同じ比率で見せる ---
            double delay = input.SkillDelayRemainingSeconds > 0.0
                ? input.SkillDelayRemainingSeconds
                : 0.0;
            if (delay > 0.0)
            {
                // The total is captured when a delay appears from zero or grows by more than 1e-6;
                // otherwise the stored peak stays. Example: 2.0 s and then 0.5 s gives fractions 1
                // and then 0.25.
                if (_delayPrevious <= 0.0 || delay > _delayPrevious + 1e-6)
                    _delayTotal = delay;
            }
            if (delay <= 0.0)
                _delayTotal = 0.0;
            _delayPrevious = delay;
            float delayFraction = (delay > 0.0 && _delayTotal > 0.0)
                ? Clamp01((float)(delay / _delayTotal))
                : 0f;

            for (int i = 0; i < _defs.Length; i++)
            {
                SkillSlotDef def = _defs[i];
                // 派生段の発動中はその基本段のスロットに派生段を出す。
                // 発動していなければ従来どおり基本段（§7.7.6）。
                SkillSlotDef active = def;
                // The follow-up replaces the base stage only when one is defined for this base
                // skill and the input's FollowUpActive callback returns true for it; a null
                // callback keeps the base stage.
                if (_followUps != null && input.FollowUpActive != null
                    && _followUps.TryGetValue(def.SkillId, out SkillSlotDef follow)
                    && input.FollowUpActive(def.SkillId))
                {
                    active = follow;
                }

                // --- クールダウン: リング塗りは扇形 ---
                double cooldown = 0.0;
                // The lookup uses the active stage's id, so a running follow-up shows its own
                // cooldown rather than the base skill's.
                if (input.CooldownsRemainingSeconds != null
                    && input.CooldownsRemainingSeconds.TryGetValue(active.SkillId, out double remaining)
                    && remaining > 0.0)
                {
                    cooldown = remaining;
                }
                if (cooldown > 0.0)
                {
                    // The total is never below the defined cooldown, so a cooldown first seen
                    // partway through still drains from the right point. Example: a skill defined
                    // at 8 s first seen at 6 s gets total 8 and fraction 0.75.
                    if (_cooldownPrevious[i] <= 0.0 || cooldown > _cooldownPrevious[i] + 1e-6)
                        _cooldownTotal[i] = Math.Max(cooldown, active.CooldownSeconds);
                }
                if (cooldown <= 0.0)
                    _cooldownTotal[i] = 0.0;
                _cooldownPrevious[i] = cooldown;
                // Writing through a ref to the array element puts the fields directly into _slots,
                // which State exposes.
                ref SkillSlotState s = ref _slots[i];
                s.DelayFraction = delayFraction;
                s.DelaySeconds = delay;
                s.CooldownSeconds = cooldown;
                s.CooldownFraction = cooldown > 0.0 && _cooldownTotal[i] > 0.0
                    ? Clamp01((float)(cooldown / _cooldownTotal[i]))
                    : 0f;
                // The stage fields follow the active stage, while the slot's SkillId stays the
                // base skill.
                s.StageSkillId = active.SkillId;
                s.StageName = active.Name;
                s.StageSpCost = active.SpCost;

                // SP不足で使えない（顔出し1の readySkill 相当）。
                s.Dim = input.HasSp && input.CurrentSp < active.SpCost;
                // 本人が構えているスキル（基本段か派生段のどちらかに一致）。
                s.Armed = input.ArmedSkillId != null
                    && (string.Equals(input.ArmedSkillId, def.SkillId, StringComparison.Ordinal)
                     || string.Equals(input.ArmedSkillId, active.SkillId, StringComparison.Ordinal));
                // Stays false until NotifyRejected sets a deadline, because each deadline starts
                // at negative infinity.
                s.Flash = input.NowSeconds < _flashUntil[i];
                // The permission check uses the base skill id even while a follow-up stage is
                // shown; a null callback or an empty held item leaves the slot enabled.
                s.Disabled = _itemAllowsSkill != null
                    && !string.IsNullOrEmpty(input.HeldItemId)
                    && !_itemAllowsSkill(def.SkillId, input.HeldItemId);
            }

            // --- HP/SPポーション行（顔出し1 updatePotion 相当） ---
            _hp = MakePotion(input.HpPotionCount, input.SuddenDeath);
            _sp = MakePotion(input.SpPotionCount, input.SuddenDeath);
        }

        private static PotionCellState MakePotion(int count, bool locked)
        {
            return new PotionCellState
            {
                Count = count,
                CountText = count < 0 ? "?" : count.ToString(CultureInfo.InvariantCulture),
                Locked = locked,
            };
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// <summary>残り秒を整形する。0.1秒切り上げ・1 decimal・10秒以上は整数（顔出し1
        /// formatSeconds と同じ）。</summary>
        public static string FormatSeconds(double seconds)
        {
            if (seconds <= 0.0)
                return "";
            // Rounds up to the next tenth, and the 1e-9 stops exact tenths from rounding up
            // through floating error: 0.3 times 10 slightly exceeds 3, yet the result still shows
            // "0.3". From 10 upward, whole seconds are shown: 9.96 rounds to 10.0 and prints "10",
            // and 12.3 prints "13".
            double rounded = Math.Ceiling(seconds * 10.0 - 1e-9) / 10.0;
            return rounded >= 10.0
                ? Math.Ceiling(seconds - 1e-9).ToString("0", CultureInfo.InvariantCulture)
                : rounded.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 割当テーブル（keymap）の順に並べた割当から作る（顔出し1 refreshAssignmentView）。
        /// keymap に2回以上現れる skillId はスロットを1つだけにする。keymap に無いスキルは
        /// その後ろへキットの並び順に置く。
        /// </summary>
        /// <param name="labelOf">キー名 → 表示表記（UI側の表記整形）。</param>
        /// <param name="nameOf">skillId → 表示名（UiSkillCatalog.SkillDisplayName）。</param>
        public static List<SkillSlotDef> BuildSlots(IReadOnlyList<string> kitSkillIds,
            IReadOnlyList<KeyValuePair<string, string>> keymapOrder,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            Func<string, string> nameOf,
            Func<string, string> labelOf)
        {
            var result = new List<SkillSlotDef>();
            if (kitSkillIds == null)
                return result;

            // 段を持つスキルは論理スキル1つにまとめてから並べる（1論理スキル＝1スロット）。
            kitSkillIds = SkillStages.LogicalKit(kitSkillIds, skills);
            // Built after the stage collapse, so keymap entries are matched against logical skill
            // ids; entries for skills outside the kit are ignored.
            var kitSet = new HashSet<string>(kitSkillIds, StringComparer.Ordinal);
            var placed = new HashSet<string>(StringComparer.Ordinal);
            if (keymapOrder != null)
            {
                foreach (KeyValuePair<string, string> entry in keymapOrder)
                {
                    if (kitSet.Contains(entry.Key))
                        Place(entry.Key, entry.Value);
                }
            }
            // keymapに記載がないスキルは後ろへ（割当順＝渡された並び）。
            foreach (string skillId in kitSkillIds)
                Place(skillId, keyName: null);
            return result;

            void Place(string skillId, string keyName)
            {
                // First placement wins: a skill bound to several keys takes the label of its first
                // keymap entry, and the trailing kit pass skips skills already placed. Example:
                // kit [a, b, c] with keymap [(c, Alpha1), (a, Q), (c, Alpha2)] yields c, a, b, and
                // b is labelled "–".
                if (!placed.Add(skillId))
                    return;
                SkillDefinition def = null;
                // A skill missing from skills, or a null skills map, gets SP cost 0 and cooldown
                // 0; CooldownMs is converted to seconds, e.g. 1500 becomes 1.5.
                skills?.TryGetValue(skillId, out def);
                result.Add(new SkillSlotDef(
                    skillId,
                    string.IsNullOrEmpty(keyName) ? "–" : labelOf(keyName),
                    nameOf(skillId),
                    UiSkillCatalog.KindOf(skillId),
                    def != null ? def.SpCost : 0,
                    def != null ? def.CooldownMs / 1000.0 : 0.0));
            }
        }

        /// <summary>
        /// 基本段skillId → 派生段の SkillSlotDef のマップを作る（§7.7.5）。
        /// 派生段はスキル定義の FollowUpSkillId から引く。
        /// 純粋関数にしてテストできる形にしている（顔出し1 ts-node テストも同じ作り）。
        /// </summary>
        /// <param name="nameOf">skillId → 表示名（UiSkillCatalog.SkillDisplayName）。</param>
        public static Dictionary<string, SkillSlotDef> BuildFollowUps(IReadOnlyList<string> kitSkillIds,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            Func<string, string> nameOf)
        {
            var map = new Dictionary<string, SkillSlotDef>(StringComparer.Ordinal);
            // Returns an empty map rather than null, so the constructor still builds a reverse
            // lookup, which then stays empty.
            if (kitSkillIds == null || skills == null)
                return map;
            foreach (string skillId in kitSkillIds)
            {
                if (!skills.TryGetValue(skillId, out SkillDefinition def))
                    continue;
                // Skills with no follow-up id, or whose follow-up id is not in skills, get no
                // entry.
                if (def.FollowUpSkillId == null
                    || !skills.TryGetValue(def.FollowUpSkillId, out SkillDefinition followUp))
                    continue;
                map[skillId] = new SkillSlotDef(
                    followUp.Id,
                    "",                              // (同じスロットの表記を使う)
                    nameOf(followUp.Id),
                    UiSkillCatalog.KindOf(followUp.Id),
                    followUp.SpCost,
                    followUp.CooldownMs / 1000.0);
            }
            return map;
        }

        /// <summary>キー名 → UI表記。顔出し1 hotkeyLabel と同じ整形規則（数字キー、
        /// テンキー、左右の修飾キーなど）。</summary>
        public static string HotkeyLabel(string keyName)
        {
            if (string.IsNullOrEmpty(keyName))
                return "–";
            // The named keys are checked first; the Left and Right checks need a suffix, so a bare
            // "Left" or "Right" falls through unchanged.
            if (keyName == "Minus")
                return "-";
            if (keyName == "Equals")
                return "=";
            if (keyName == "Backspace")
                return "BS";
            // Examples: Alpha3 gives 3, Keypad7 gives Num7, LeftShift gives LShift, RightAlt gives
            // RAlt, and a single letter q gives Q.
            if (keyName.StartsWith("Alpha", StringComparison.Ordinal) && keyName.Length == 6)
                return keyName.Substring(5);
            if (keyName.StartsWith("Keypad", StringComparison.Ordinal))
                return "Num" + keyName.Substring(6);
            if (keyName.StartsWith("Left", StringComparison.Ordinal) && keyName.Length > 4)
                return "L" + keyName.Substring(4);
            if (keyName.StartsWith("Right", StringComparison.Ordinal) && keyName.Length > 5)
                return "R" + keyName.Substring(5);
            return keyName.Length == 1 ? keyName.ToUpperInvariant() : keyName;
        }
    }
}

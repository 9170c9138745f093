/*
 * Turns design-data JSON text into validated, typed settings for the simulation: global timing and
 * formula constants, per-mode match rules, camera, arena layout and presentation hints, archetype
 * and dummy stats, the skill catalog, status tables, the element table, key bindings, the VFX
 * sheet and the class roster. Each public Load method parses its text with JsonParser, requires a
 * top-level object, and reads fields through shared helpers, many of which expect a scalar wrapped
 * as {"value": ...}. It then checks ranges and cross-field rules and only returns once every check
 * has passed. Any violation throws DesignDataException with the source name and a dotted field
 * path, so a call either yields a complete result or throws. Skills follow a fixed order:
 * LoadSkillShape builds the definition, LoadSkill adds the optional extras, and the staged readers
 * run last; reciprocal stage pairing is checked only after the whole catalog has loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Json;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Simulation.DesignData;

/// <summary>
/// Stateless entry points. Each public method takes JSON text plus a sourceName, which is handed to
/// the parser and used as the prefix of every error message, so callers can pass a real file name
/// and get messages that point at it.
/// </summary>
public static class DesignDataLoader
{
    /// <summary>
    /// The Held Item ids that LoadSkillVariants requires in every variants object. Each one must be
    /// present, and keys outside this list are never read, so adding an id here makes that variant
    /// mandatory for every skill that already has variants.
    /// </summary>
    static readonly string[] SkillVariantHeldItemIds = { "staffAndShield", "twoHandStaff" };
    /// <summary>
    /// Flat Ground-skill fields that LoadSkillShape refuses next to a variants block. With
    /// variants, these three values are taken from each variant and the flat branch is never read,
    /// so a flat copy would otherwise sit unused in the data.
    /// </summary>
    static readonly string[] LegacyGroundSkillFlatFields = { "footprintRadiusCells",
        "hitsRequiredToFreeze", "matkRatioPercentPerHit" };

    /// <summary>
    /// Accepted strings for each VFX entry's templates list. Matching is ordinal, so spelling and
    /// case must be exact. castCircle is also the template that switches on the castElement
    /// requirement in ParseVfxEntries.
    /// </summary>
    static readonly HashSet<string> VfxTemplateVocabulary = new HashSet<string>(StringComparer.Ordinal)
    {
        "castCircle", "groundEffect", "aura", "linkTether", "projectileBeam",
        "onUnitStatus", "burstImpact", "counter", "heldItemSwap"
    };

    /// <summary>
    /// Allowed buffVisibilityLevels values. ParseVfxEntries also rejects a repeated level, so one
    /// entry can list at most these three.
    /// </summary>
    static readonly HashSet<string> VfxBuffVisibilityLevelVocabulary = new HashSet<string>(StringComparer.Ordinal)
    {
        "A", "B", "C"
    };

    /// <summary>
    /// Allowed roSource.artStatus values, compared ordinally; any other string fails the whole
    /// sheet.
    /// </summary>
    static readonly HashSet<string> VfxArtStatusVocabulary = new HashSet<string>(StringComparer.Ordinal)
    {
        "full", "approximate", "missing"
    };

    /// <summary>
    /// Allowed castElement strings. They are only consulted for a skills entry whose templates
    /// include castCircle, the one case where the field may appear.
    /// </summary>
    static readonly HashSet<string> VfxCastElementVocabulary = new HashSet<string>(StringComparer.Ordinal)
    {
        "neutral", "water", "earth", "fire", "wind", "poison", "holy", "dark", "ghost", "undead"
    };

    /// <summary>
    /// Allowed values of the optional castKind hint.
    /// </summary>
    static readonly HashSet<string> VfxCastKindVocabulary = new HashSet<string>(StringComparer.Ordinal)
    {
        "timed", "instant"
    };

    /// <summary>
    /// Reads the global timing and formula constants into a SimulationConfig. Each field wraps its
    /// number as {"value": N}. All fields are required except the shield reduction, overcharge
    /// bonus and walking-cast penalty percents, which fall back to 30, 50 and 50. modeRules is not
    /// read from the JSON; it is handed to the result unchanged.
    /// </summary>
    public static SimulationConfig LoadSimulationConfig(string json, string sourceName = "formulas.json", ModeRules? modeRules = null)
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        // A non-object root, such as a bare array, is rejected here before RequireField is ever
        // asked for a member of it.
        if (root.Type != JsonType.Object)
        {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }

        // The outer RequireField makes the member mandatory on the root; RequireNumberField then
        // demands its inner value number. The second argument only names the path shown in error
        // messages.
        double tickRate = RequireNumberField(root.RequireField("simulationTickRateHz", sourceName), "simulationTickRateHz.value", sourceName);
        double moveSpeed = RequireNumberField(root.RequireField("moveSpeedCellsPerSecond", sourceName), "moveSpeedCellsPerSecond.value", sourceName);
        double attackIntervalBaseMs = RequireNumberField(root.RequireField("attackIntervalBaseMs", sourceName), "attackIntervalBaseMs.value", sourceName);
        double attackIntervalReductionMsPerAgi = RequireNumberField(root.RequireField("attackIntervalReductionMsPerAgi", sourceName), "attackIntervalReductionMsPerAgi.value", sourceName);
        double attackIntervalMinMs = RequireNumberField(root.RequireField("attackIntervalMinMs", sourceName), "attackIntervalMinMs.value", sourceName);
        double castTimeVariableScaleConstant = RequireNumberField(root.RequireField("castTimeVariableScaleConstant", sourceName), "castTimeVariableScaleConstant.value", sourceName);
        double postCastWalkLockBaseMs = RequireNumberField(root.RequireField("postCastWalkLockBaseMs", sourceName), "postCastWalkLockBaseMs.value", sourceName);
        double spRegenIntervalMs = RequireNumberField(root.RequireField("spRegenIntervalMs", sourceName), "spRegenIntervalMs.value", sourceName);
        double motionUncancellableFloorMs = RequireNumberField(root.RequireField("motionUncancellableFloorMs", sourceName), "motionUncancellableFloorMs.value", sourceName);
        double motionWalkCancellableRemainderBaseMs = RequireNumberField(root.RequireField("motionWalkCancellableRemainderBaseMs", sourceName), "motionWalkCancellableRemainderBaseMs.value", sourceName);
        double flinchDurationMs = RequireNumberField(root.RequireField("flinchDurationMs", sourceName), "flinchDurationMs.value", sourceName);
        double hpRegenIntervalMs = RequireNumberField(root.RequireField("hpRegenIntervalMs", sourceName), "hpRegenIntervalMs.value", sourceName);
        double potionHpBaseHeal = RequireNumberField(root.RequireField("potionHpBaseHeal", sourceName), "potionHpBaseHeal.value", sourceName);
        double potionSpBaseRestore = RequireNumberField(root.RequireField("potionSpBaseRestore", sourceName), "potionSpBaseRestore.value", sourceName);
        double potionWeightUnits = RequireNumberField(root.RequireField("potionWeightUnits", sourceName), "potionWeightUnits.value", sourceName);
        double potionHpWeightUnits = RequireNumberField(root.RequireField("potionHpWeightUnits", sourceName), "potionHpWeightUnits.value", sourceName);
        double minPotionUseIntervalMs = RequireNumberField(root.RequireField("minPotionUseIntervalMs", sourceName), "minPotionUseIntervalMs.value", sourceName);
        double prepPhaseSeconds = RequireNumberField(root.RequireField("prepPhaseSeconds", sourceName), "prepPhaseSeconds.value", sourceName);
        double roundSeconds = RequireNumberField(root.RequireField("roundSeconds", sourceName), "roundSeconds.value", sourceName);
        double suddenDeathSeconds = RequireNumberField(root.RequireField("suddenDeathSeconds", sourceName), "suddenDeathSeconds.value", sourceName);
        // The cast truncates toward zero before the odd check further down, so 3.9 becomes 3 and
        // passes, while 2.5 becomes 2 and fails.
        int bestOf = (int)RequireNumberField(root.RequireField("bestOf", sourceName), "bestOf.value", sourceName);
        // Absent means 30 percent. A present field must still carry the value wrapper, and its
        // number is range-checked below like every other field.
        double shieldDamageReductionPercent = root.TryGetField("shieldDamageReductionPercent", out JsonValue? shieldReductionField)
            ? RequireNumberField(shieldReductionField, "shieldDamageReductionPercent.value", sourceName)
            : 30d;
        // Absent means a 50 percent bonus. A present value only has to be non-negative, so 150 is
        // accepted.
        double overchargeMatkBonusPercent = root.TryGetField("overchargeMatkBonusPercent", out JsonValue? overchargeField)
            ? RequireNumberField(overchargeField, "overchargeMatkBonusPercent.value", sourceName)
            : 50d;
        // Absent means 50 percent. A present value is limited to 0..100 below.
        double walkingCastMoveSpeedPenaltyPercent = root.TryGetField("walkingCastMoveSpeedPenaltyPercent", out JsonValue? walkingCastPenaltyField)
            ? RequireNumberField(walkingCastPenaltyField, "walkingCastMoveSpeedPenaltyPercent.value", sourceName)
            : 50d;

        // Every field is read before any range check runs, so a missing field is always reported
        // ahead of an out-of-range one, wherever each sits in the file.
        if (tickRate <= 0) {
            throw new DesignDataException($"{sourceName}: simulationTickRateHz.value must be > 0, was {tickRate}.");
        }
        if (moveSpeed <= 0) {
            throw new DesignDataException($"{sourceName}: moveSpeedCellsPerSecond.value must be > 0, was {moveSpeed}.");
        }
        if (attackIntervalBaseMs <= 0) {
            throw new DesignDataException($"{sourceName}: attackIntervalBaseMs.value must be > 0, was {attackIntervalBaseMs}.");
        }
        // Zero is accepted here; only a negative reduction fails.
        if (attackIntervalReductionMsPerAgi < 0) {
            throw new DesignDataException($"{sourceName}: attackIntervalReductionMsPerAgi.value must be >= 0, was {attackIntervalReductionMsPerAgi}.");
        }
        // The floor must lie in (0, base]. With base 1000, a floor of 1000 passes and 1001 fails,
        // so the floor can never exceed the starting interval.
        if (attackIntervalMinMs <= 0 || attackIntervalMinMs > attackIntervalBaseMs) {
            throw new DesignDataException(
                $"{sourceName}: attackIntervalMinMs.value must be in (0, attackIntervalBaseMs] ({attackIntervalBaseMs}), was {attackIntervalMinMs}.");
        }
        // Strictly positive: zero fails as well as negatives.
        if (castTimeVariableScaleConstant <= 0) {
            throw new DesignDataException($"{sourceName}: castTimeVariableScaleConstant.value must be > 0, was {castTimeVariableScaleConstant}.");
        }
        if (postCastWalkLockBaseMs < 0) {
            throw new DesignDataException($"{sourceName}: postCastWalkLockBaseMs.value must be >= 0, was {postCastWalkLockBaseMs}.");
        }
        // Both regen intervals (SP here, HP below) must be strictly positive, while the motion and
        // flinch durations accept zero.
        if (spRegenIntervalMs <= 0) {
            throw new DesignDataException($"{sourceName}: spRegenIntervalMs.value must be > 0, was {spRegenIntervalMs}.");
        }
        if (motionUncancellableFloorMs < 0) {
            throw new DesignDataException($"{sourceName}: motionUncancellableFloorMs.value must be >= 0, was {motionUncancellableFloorMs}.");
        }
        if (motionWalkCancellableRemainderBaseMs < 0) {
            throw new DesignDataException($"{sourceName}: motionWalkCancellableRemainderBaseMs.value must be >= 0, was {motionWalkCancellableRemainderBaseMs}.");
        }
        if (flinchDurationMs < 0) {
            throw new DesignDataException($"{sourceName}: flinchDurationMs.value must be >= 0, was {flinchDurationMs}.");
        }
        if (hpRegenIntervalMs <= 0) {
            throw new DesignDataException($"{sourceName}: hpRegenIntervalMs.value must be > 0, was {hpRegenIntervalMs}.");
        }
        if (potionHpBaseHeal < 0) {
            throw new DesignDataException($"{sourceName}: potionHpBaseHeal.value must be >= 0, was {potionHpBaseHeal}.");
        }
        if (potionSpBaseRestore < 0) {
            throw new DesignDataException($"{sourceName}: potionSpBaseRestore.value must be >= 0, was {potionSpBaseRestore}.");
        }
        // Both potion weights must be above zero, unlike the heal and restore amounts, which may
        // be 0.
        if (potionWeightUnits <= 0) {
            throw new DesignDataException($"{sourceName}: potionWeightUnits.value must be > 0, was {potionWeightUnits}.");
        }
        if (potionHpWeightUnits <= 0) {
            throw new DesignDataException($"{sourceName}: potionHpWeightUnits.value must be > 0, was {potionHpWeightUnits}.");
        }
        if (minPotionUseIntervalMs < 0) {
            throw new DesignDataException($"{sourceName}: minPotionUseIntervalMs.value must be >= 0, was {minPotionUseIntervalMs}.");
        }
        // Bounded on both sides: 30 and 60 pass; 29.5 and 61 fail.
        if (prepPhaseSeconds < 30 || prepPhaseSeconds > 60) {
            throw new DesignDataException(
                $"{sourceName}: prepPhaseSeconds.value must be in [30, 60] (match-rules.md: 'a 30-60s prep phase'), was {prepPhaseSeconds}.");
        }
        if (roundSeconds <= 0) {
            throw new DesignDataException($"{sourceName}: roundSeconds.value must be > 0, was {roundSeconds}.");
        }
        if (suddenDeathSeconds <= 0) {
            throw new DesignDataException($"{sourceName}: suddenDeathSeconds.value must be > 0, was {suddenDeathSeconds}.");
        }
        // A positive odd count is required: 1, 3 and 5 pass; 0 and 4 fail. LoadModes repeats the
        // same rule for each mode.
        if (bestOf < 1 || bestOf % 2 == 0) {
            throw new DesignDataException($"{sourceName}: bestOf.value must be a positive odd number (bo3, bo5, ...), was {bestOf}.");
        }
        // Both ends are inclusive, so 0 and 100 are valid.
        if (shieldDamageReductionPercent < 0 || shieldDamageReductionPercent > 100) {
            throw new DesignDataException($"{sourceName}: shieldDamageReductionPercent.value must be in [0, 100], was {shieldDamageReductionPercent}.");
        }
        if (overchargeMatkBonusPercent < 0) {
            throw new DesignDataException($"{sourceName}: overchargeMatkBonusPercent.value must be >= 0, was {overchargeMatkBonusPercent}.");
        }
        if (walkingCastMoveSpeedPenaltyPercent < 0 || walkingCastMoveSpeedPenaltyPercent > 100) {
            throw new DesignDataException($"{sourceName}: walkingCastMoveSpeedPenaltyPercent.value must be in [0, 100], was {walkingCastMoveSpeedPenaltyPercent}.");
        }

        // The arguments are positional and follow the constructor rather than the read order.
        // modeRules comes before potionHpWeightUnits at the very end, and many neighbours are
        // doubles, so reordering either list compiles and silently swaps values.
        return new SimulationConfig(tickRate, moveSpeed, attackIntervalBaseMs, attackIntervalReductionMsPerAgi, attackIntervalMinMs,
            castTimeVariableScaleConstant, postCastWalkLockBaseMs, spRegenIntervalMs,
            motionUncancellableFloorMs, motionWalkCancellableRemainderBaseMs, flinchDurationMs,
            hpRegenIntervalMs, potionHpBaseHeal, potionSpBaseRestore, potionWeightUnits,
            minPotionUseIntervalMs, prepPhaseSeconds, roundSeconds, suddenDeathSeconds, bestOf,
            shieldDamageReductionPercent, overchargeMatkBonusPercent, walkingCastMoveSpeedPenaltyPercent, modeRules,
            potionHpWeightUnits);
    }

    /// <summary>
    /// Unwraps a {"value": N} object. container is the field object itself, and both lookups report
    /// the given path; for fieldPath "roundSeconds.value", a missing number is reported as
    /// "&lt;source&gt;: roundSeconds.value".
    /// </summary>
    static double RequireNumberField(JsonValue container, string fieldPath, string sourceName) =>
        container.RequireField("value", $"{sourceName}: {fieldPath}").RequireNumber($"{sourceName}: {fieldPath}");

    // An optional Skill Definition's own numeric field: absent means `defaultValue`.
    // When present it must still be a proper `{"value":N}` object — same rule as every other keyed wrapper.
    static double OptionalNumberField(JsonValue skill, string skillId, string sourceName, string name, double defaultValue)
    {
        // TryGetField decides presence only. Once the field is present, a missing wrapper or a
        // non-number inside it throws instead of falling back to the default.
        if (!skill.TryGetField(name, out JsonValue field)) {
            return defaultValue;
        }
        // The path is built as skillId.name.value, so an error names the exact skill and field.
        return RequireNumberField(field, $"{skillId}.{name}.value", sourceName);
    }

    // Reads the per-mode rules block for each Match Mode from data/modes.json.
    public static IReadOnlyDictionary<MatchMode, ModeRules> LoadModes(string json, string sourceName = "modes.json")
    {
        // The mode blocks use bare numbers and booleans rather than the value wrappers used in
        // LoadSimulationConfig.
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        var rules = new Dictionary<MatchMode, ModeRules>();
        // The loop walks the enum rather than the JSON, so every MatchMode value needs a top-level
        // block named by its ToString text, and any other member of the root is never read. Adding
        // an enum member therefore makes a new block mandatory.
        foreach (MatchMode mode in Enum.GetValues(typeof(MatchMode))) {
            string id = mode.ToString();
            string ctx = $"{sourceName}: {id}";
            JsonValue block = root.RequireField(id, sourceName);
            // Num makes a field mandatory in the block; NumOr0 treats absence as 0. Both read bare
            // numbers and report failures under ctx.field.
            double Num(string f) => block.RequireField(f, ctx).RequireNumber($"{ctx}.{f}");
            double NumOr0(string f) => block.TryGetField(f, out JsonValue v) ? v.RequireNumber($"{ctx}.{f}") : 0;
            double roundSeconds = Num("roundSeconds");
            // Truncated like the global bestOf, then checked for being odd below.
            int bestOf = (int)Num("bestOf");
            double suddenDeathSeconds = Num("suddenDeathSeconds");
            // Free-for-all fields: optional, 0 when absent.
            double respawnSeconds = NumOr0("respawnSeconds");
            double spawnProtectionSeconds = NumOr0("spawnProtectionSeconds");
            // An absent killTarget reads as 0, which passes for modes other than FreeForAll
            // because only FreeForAll demands a positive value.
            int killTarget = (int)NumOr0("killTarget");
            double matchSeconds = NumOr0("matchSeconds");
            // Unlike the free-for-all fields, the assist window is required in every mode and must
            // be above zero.
            double assistWindowSeconds = Num("assistWindowSeconds");
            // Both overlap and duplicate-class flags are required in every mode block and are read
            // as plain JSON booleans.
            bool arenaBodyOverlap = block.RequireField("allowBodyOverlap", ctx).RequireBool($"{ctx}.allowBodyOverlap");
            bool allowDuplicateClassInTeam = block.RequireField("allowDuplicateClassInTeam", ctx).RequireBool($"{ctx}.allowDuplicateClassInTeam");
            // Respawn clearance from enemies, in Cells: optional, 6 when absent.
            double respawnEnemyClearCells = block.TryGetField("respawnEnemyClearCells", out JsonValue? enemyClearField)
                ? enemyClearField.RequireNumber(ctx + ".respawnEnemyClearCells")
                : 6d;
            // The default of 6 always passes; an explicit 0 is also accepted.
            if (respawnEnemyClearCells < 0) {
                throw new DesignDataException($"{ctx}.respawnEnemyClearCells must be >= 0, was {respawnEnemyClearCells}.");
            }
            if (roundSeconds <= 0) {
                throw new DesignDataException($"{ctx}.roundSeconds must be > 0, was {roundSeconds}.");
            }
            if (suddenDeathSeconds <= 0) {
                throw new DesignDataException($"{ctx}.suddenDeathSeconds must be > 0, was {suddenDeathSeconds}.");
            }
            if (bestOf < 1 || bestOf % 2 == 0) {
                throw new DesignDataException($"{ctx}.bestOf must be a positive odd number, was {bestOf}.");
            }
            // A single shared check for the optional fields: absent ones are 0 and pass, and any
            // negative one fails with one combined message.
            if (respawnSeconds < 0 || spawnProtectionSeconds < 0 || matchSeconds < 0 || killTarget < 0) {
                throw new DesignDataException($"{ctx}: respawnSeconds, spawnProtectionSeconds, killTarget and matchSeconds must be >= 0.");
            }
            if (assistWindowSeconds <= 0) {
                throw new DesignDataException($"{ctx}.assistWindowSeconds must be > 0, was {assistWindowSeconds}.");
            }
            // Free for all needs all three positive. With respawnSeconds 5, killTarget 0 and
            // matchSeconds 300, the killTarget fails here even though the generic check above
            // accepted it.
            if (mode == MatchMode.FreeForAll && (respawnSeconds <= 0 || killTarget <= 0 || matchSeconds <= 0)) {
                throw new DesignDataException($"{ctx}: Free for all needs respawnSeconds, killTarget and matchSeconds > 0.");
            }
            // Rules are stored under the enum value, so the returned map holds one entry per
            // MatchMode value.
            rules[mode] = new ModeRules(mode, roundSeconds, bestOf, suddenDeathSeconds, respawnSeconds, spawnProtectionSeconds, killTarget, matchSeconds, assistWindowSeconds, arenaBodyOverlap, allowDuplicateClassInTeam, respawnEnemyClearCells);
        }
        return rules;
    }

    // A boolean field in skill content: absent means `defaultValue`; when present it must still be a
    // proper `{"value":true|false}` object — same rule as every other keyed wrapper in the schema.
    static bool OptionalBoolField(JsonValue skill, string skillId, string sourceName, string name, bool defaultValue)
    {
        if (!skill.TryGetField(name, out JsonValue field)) {
            return defaultValue;
        }
        // The wrapper and the boolean inside it are both required once the field exists; a present
        // field with a missing or non-boolean value throws rather than returning defaultValue.
        return field.RequireField("value", $"{sourceName}: {skillId}.{name}").RequireBool($"{sourceName}: {skillId}.{name}.value");
    }

    // An optional, single-string `{"value":"<id>"}` object on `skillId`: absent means null;
    // present must name a non-empty string.
    static string? OptionalStringField(JsonValue skill, string skillId, string sourceName, string name)
    {
        if (!skill.TryGetField(name, out JsonValue field)) {
            return null;
        }
        var context = $"{sourceName}: {skillId}.{name}";
        string value = field.RequireField("value", context).RequireString($"{context}.value");
        // IsNullOrEmpty rejects the empty string, which keeps null as the only "not set" answer
        // for callers such as ReadCinderStage.
        if (string.IsNullOrEmpty(value)) {
            throw new DesignDataException($"{context}.value must be a non-empty skill id.");
        }
        return value;
    }

    // The staged-skill fields, read off either stage: the two partner ids (at most one), and on the
    // first stage the seed fields and offsets. Pairing consistency (both stages present, same kind and
    // targeting type) is checked after the whole catalog loads, in ValidateCinderPairs.
    static void ReadCinderStage(JsonValue skill, string skillId, string sourceName, SkillDefinition definition)
    {
        // Reads through OptionalIntField with a default of 0, and 0 fails the positivity test. As
        // a result, each field read through this helper is mandatory: an absent field and an
        // explicit 0 both produce the same "is required" error.
        int RequirePositiveInt(string name)
        {
            int value = OptionalIntField(skill, skillId, sourceName, name, 0);
            if (value <= 0) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.{name}.value is required and must be > 0, was {value}.");
            }
            return value;
        }
        // Both partner links are read first. A skill with neither link is not staged and returns
        // with every seed property left untouched.
        definition.FollowUpSkillId = OptionalStringField(skill, skillId, sourceName, "followUpSkillId");
        definition.StageOfSkillId = OptionalStringField(skill, skillId, sourceName, "stageOfSkillId");
        if (definition.FollowUpSkillId == null && definition.StageOfSkillId == null) {
            return;
        }
        // A stage names exactly one partner: followUpSkillId marks the first stage and
        // stageOfSkillId the second.
        if (definition.FollowUpSkillId != null && definition.StageOfSkillId != null) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} names both followUpSkillId and stageOfSkillId; a stage is either the first or the second.");
        }
        // This relies on LoadSkillShape having already set Kind and TargetingType. LoadSkill calls
        // this method only after the shape is built, so moving the call earlier would break these
        // checks.
        if (definition.Kind == null) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} is a staged skill and must name its \"kind\" explicitly.");
        }
        if (definition.TargetingType != SkillTargetingType.Ground) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} staged skills are Ground-targeted only.");
        }
        if (definition.FollowUpSkillId == null) {
            return; // The second stage carries no seed fields.
        }
        // Seed life is read before arm time because the arm check compares against it.
        definition.SeedLifeMs = RequirePositiveInt("seedLifeMs");
        // The default of -1 makes an absent seedArmMs fail the check below. With seedLifeMs 3000,
        // arm times 0 through 2999 pass and 3000 fails.
        definition.SeedArmMs = OptionalIntField(skill, skillId, sourceName, "seedArmMs", -1);
        if (definition.SeedArmMs < 0 || definition.SeedArmMs >= definition.SeedLifeMs) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.seedArmMs.value is required and must satisfy 0 <= seedArmMs < seedLifeMs ({definition.SeedLifeMs}), was {definition.SeedArmMs}.");
        }
        // The remaining four stage numbers must each be present and above zero.
        definition.CrossingMaxChebyshev = RequirePositiveInt("crossingMaxChebyshev");
        definition.StrikeDelayTicks = RequirePositiveInt("strikeDelayTicks");
        definition.RatioOneRayPct = RequirePositiveInt("ratioOneRayPct");
        definition.RatioMultiRayPct = RequirePositiveInt("ratioMultiRayPct");
        // A fresh group's seeds must not overlap the previous group's own (one seed group per owner).
        if (definition.CooldownMs < definition.SeedLifeMs) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.cooldownMs ({definition.CooldownMs}) must be >= seedLifeMs ({definition.SeedLifeMs}); that keeps one seed group per owner.");
        }
        // The seed pattern is a static offset list per stage.
        var offsetsContext = $"{sourceName}: {skillId}.seedOffsets";
        // Presence is tested only to give a stage-specific message; the offsets are mandatory for
        // every first stage.
        if (!skill.TryGetField("seedOffsets", out JsonValue? seedOffsets)) {
            throw new DesignDataException($"{offsetsContext} is required for a Plant stage.");
        }
        var offsets = new List<Cell>();
        IReadOnlyList<JsonValue> offsetsValue = seedOffsets.RequireField("value", $"{offsetsContext}")
            .RequireArray($"{offsetsContext}.value");
        // offsets.Count serves as the index in the error path, because each successful parse
        // appends exactly one cell before the next element is read.
        foreach (JsonValue pair in offsetsValue) {
            offsets.Add(ParseCell(pair.RequireArray($"{offsetsContext}[{offsets.Count}]"),
                $"{offsetsContext}[{offsets.Count}]"));
        }
        if (offsets.Count == 0) {
            throw new DesignDataException($"{offsetsContext}.value must list at least one [x, y] offset.");
        }
        // The wire carries at most three rays, so a Plant pattern is 1-3 offsets.
        if (offsets.Count > 3) {
            throw new DesignDataException(
                $"{offsetsContext}.value lists {offsets.Count} offsets; the wire carries at most 3 rays.");
        }
        // Seed reach is the largest Chebyshev distance of any offset from the origin. Offsets [2,
        // -1] and [0, 3] give max(2, 1) = 2 and max(0, 3) = 3, so the reach is 3.
        int seedReach = 0;
        foreach (Cell offset in offsets) {
            seedReach = System.Math.Max(seedReach, System.Math.Max(System.Math.Abs(offset.X), System.Math.Abs(offset.Y)));
        }
        // Reach plus crossing distance plus one must stay within 9. Reach 3 with
        // crossingMaxChebyshev 5 gives 9 and passes; with 6 it gives 10 and fails.
        if (seedReach + definition.CrossingMaxChebyshev + 1 > 9) {
            throw new DesignDataException(
                $"{offsetsContext}: seed reach {seedReach} + crossingMaxChebyshev {definition.CrossingMaxChebyshev} + 1 exceeds the 9-Cell ray budget of the wire.");
        }
        // The offsets are stored only after every check has passed, in authored order.
        definition.SeedOffsets = offsets;
    }

    // Stillwater: a Ground skill carrying an erupt delay, its DEEP/SHALLOW ratios and a slow,
    // on an even 4x4 square.
    static void ReadStillwater(JsonValue skill, string skillId, string sourceName, SkillDefinition definition)
    {
        // eruptDelayMs is the marker field. Without it, none of the Stillwater properties are set
        // here, even if the other fields are present.
        if (!skill.TryGetField("eruptDelayMs", out _)) {
            return;
        }
        // eruptDelayMs was just confirmed present, so its default is never used. The -1 defaults
        // make each missing ratio or slow field fail the check below.
        definition.EruptDelayMs = OptionalIntField(skill, skillId, sourceName, "eruptDelayMs", 0);
        definition.DeepRatioPct = OptionalIntField(skill, skillId, sourceName, "deepRatioPct", -1);
        definition.ShallowRatioPct = OptionalIntField(skill, skillId, sourceName, "shallowRatioPct", -1);
        definition.SlowMoveMs = OptionalIntField(skill, skillId, sourceName, "slowMoveMs", -1);
        if (definition.EruptDelayMs <= 0) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.eruptDelayMs.value must be > 0, was {definition.EruptDelayMs}.");
        }
        if (definition.DeepRatioPct < 0 || definition.ShallowRatioPct < 0 || definition.SlowMoveMs < 0) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} needs deepRatioPct, shallowRatioPct and slowMoveMs, each >= 0.");
        }
        // Kind is compared ordinally with "stillwater"; a skill with no kind field has a null
        // Kind, which also fails.
        if (definition.Kind != "stillwater" || definition.TargetingType != SkillTargetingType.Ground) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} (eruptDelayMs) must be a Ground skill of kind \"stillwater\".");
        }
        // Only an evenSquare footprint with radius 2 is accepted. A Ground skill with variants
        // gets footprint 0 from LoadSkillShape, so a variant skill carrying eruptDelayMs fails
        // here.
        if (definition.AreaShape != GroundEffectShape.EvenSquare
            || definition.FootprintRadiusCells != 2) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} (eruptDelayMs) must use shape \"evenSquare\" with footprintRadiusCells 2 (4x4; the DEEP core is the inner 2x2).");
        }
    }

    // Steam Vent: a Unit-targeted skill carrying an impact delay and its three ratio fields.
    static void ReadSteamVent(JsonValue skill, string skillId, string sourceName, SkillDefinition definition)
    {
        // impactDelayTicks is the marker field, as eruptDelayMs is for Stillwater. The three
        // ratios default to -1, so an absent ratio is reported as missing.
        if (!skill.TryGetField("impactDelayTicks", out _)) {
            return;
        }
        definition.ImpactDelayTicks = OptionalIntField(skill, skillId, sourceName, "impactDelayTicks", 0);
        definition.FrozenBaseRatioPct = OptionalIntField(skill, skillId, sourceName, "frozenBaseRatioPct", -1);
        definition.FreshnessRatioPct = OptionalIntField(skill, skillId, sourceName, "freshnessRatioPct", -1);
        definition.FreeRatioPct = OptionalIntField(skill, skillId, sourceName, "freeRatioPct", -1);
        if (definition.ImpactDelayTicks <= 0) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.impactDelayTicks.value must be > 0, was {definition.ImpactDelayTicks}.");
        }
        if (definition.FrozenBaseRatioPct < 0 || definition.FreshnessRatioPct < 0 || definition.FreeRatioPct < 0) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} needs frozenBaseRatioPct, freshnessRatioPct and freeRatioPct, each >= 0.");
        }
        // Only a Unit skill of kind steamVent may carry these fields; a Ground or Self skill with
        // impactDelayTicks is rejected.
        if (definition.Kind != "steamVent" || definition.TargetingType != SkillTargetingType.Unit) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} (impactDelayTicks) must be a Unit skill of kind \"steamVent\".");
        }
    }

    // A staged skill's partner link must be reciprocal: each side names the other as its partner.
    // Runs over the freshly loaded catalog so the check needs no ordering care in the file.
    static void ValidateCinderPairs(Dictionary<string, SkillDefinition> skills, string sourceName)
    {
        // Each pair is visited twice, once from each side, so a one-sided link fails from
        // whichever side the loop reaches first.
        foreach (KeyValuePair<string, SkillDefinition> pair in skills) {
            SkillDefinition skill = pair.Value;
            // ReadCinderStage guarantees that at most one of the two ids is set, so the coalesce
            // yields the single partner or null.
            string? partnerId = skill.FollowUpSkillId ?? skill.StageOfSkillId;
            if (partnerId == null) {
                continue;
            }
            if (!skills.TryGetValue(partnerId, out SkillDefinition partner)) {
                throw new DesignDataException(
                    $"{sourceName}: {pair.Key} names stage partner \"{partnerId}\", which does not exist.");
            }
            // The mirror is the field the partner must point back with. If this skill is a first
            // stage naming B, then B.StageOfSkillId must equal this key; if it is a second stage,
            // B.FollowUpSkillId must. A skill naming itself fails, because it cannot hold both
            // ids.
            string? partnersMirror = skill.FollowUpSkillId != null
                ? partner.StageOfSkillId : partner.FollowUpSkillId;
            if (partnersMirror != pair.Key) {
                throw new DesignDataException(
                    $"{sourceName}: {pair.Key} and {partnerId} are not reciprocal stage partners.");
            }
            // Kinds are compared as strings, so a difference in case counts as a mismatch. Both
            // sides are already Ground after ReadCinderStage, so in practice this comparison
            // decides on kind.
            if (partner.Kind != skill.Kind || partner.TargetingType != skill.TargetingType) {
                throw new DesignDataException(
                    $"{sourceName}: {pair.Key} and {partnerId} must share kind and targeting type.");
            }
        }
    }

    /// <summary>
    /// Reads camera settings. projection and eight numbers are required, and each is wrapped in a
    /// value object.
    /// </summary>
    public static CameraConfig LoadCameraConfig(string json, string sourceName = "camera.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        // Field is only declared here. It is first called after the root-type check, so a
        // non-object root is still reported with its own message.
        double Field(string name) => RequireNumberField(root.RequireField(name, sourceName), $"{name}.value", sourceName);

        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        // projection is a wrapped string, and "perspective" is the only accepted value. It is
        // checked after all the numbers have been read.
        string projection = root.RequireField("projection", sourceName)
            .RequireField("value", $"{sourceName}: projection.value").RequireString($"{sourceName}: projection.value");
        double verticalFovDegrees = Field("verticalFovDegrees");
        double pitchDegrees = Field("pitchDegrees");
        double defaultYawDegrees = Field("defaultYawDegrees");
        double distanceMinCells = Field("distanceMinCells");
        double distanceMaxCells = Field("distanceMaxCells");
        double distanceDefaultCells = Field("distanceDefaultCells");
        double rotateSensitivityDegreesPerPixel = Field("rotateSensitivityDegreesPerPixel");
        double zoomStepDistanceCellsPerScrollNotch = Field("zoomStepDistanceCellsPerScrollNotch");

        if (string.IsNullOrEmpty(projection)) {
            throw new DesignDataException($"{sourceName}: projection.value must be a non-empty string.");
        }
        if (projection != "perspective") {
            throw new DesignDataException($"{sourceName}: projection.value ({projection}) is not a projection this loader understands (only \"perspective\" is supported).");
        }
        // An open interval: 0 and 180 both fail, 60 passes.
        if (verticalFovDegrees <= 0 || verticalFovDegrees >= 180) {
            throw new DesignDataException($"{sourceName}: verticalFovDegrees.value must be in (0, 180), was {verticalFovDegrees}.");
        }
        if (distanceMinCells <= 0) {
            throw new DesignDataException($"{sourceName}: distanceMinCells.value must be > 0, was {distanceMinCells}.");
        }
        // Strictly greater: with min 2, a max of 2 fails and 2.5 passes. The default must then lie
        // inside [min, max], with both ends included.
        if (distanceMaxCells <= distanceMinCells) {
            throw new DesignDataException($"{sourceName}: distanceMaxCells.value ({distanceMaxCells}) must be greater than distanceMinCells.value ({distanceMinCells}).");
        }
        if (distanceDefaultCells < distanceMinCells || distanceDefaultCells > distanceMaxCells) {
            throw new DesignDataException($"{sourceName}: distanceDefaultCells.value ({distanceDefaultCells}) must be within [distanceMinCells, distanceMaxCells] ([{distanceMinCells}, {distanceMaxCells}]).");
        }
        if (rotateSensitivityDegreesPerPixel <= 0) {
            throw new DesignDataException($"{sourceName}: rotateSensitivityDegreesPerPixel.value must be > 0, was {rotateSensitivityDegreesPerPixel}.");
        }
        if (zoomStepDistanceCellsPerScrollNotch <= 0) {
            throw new DesignDataException($"{sourceName}: zoomStepDistanceCellsPerScrollNotch.value must be > 0, was {zoomStepDistanceCellsPerScrollNotch}.");
        }

        // Pitch and default yaw reach the result as read, without a range check in this method.
        return new CameraConfig(projection, verticalFovDegrees, pitchDegrees, defaultYawDegrees, distanceMinCells, distanceMaxCells, distanceDefaultCells,
            rotateSensitivityDegreesPerPixel, zoomStepDistanceCellsPerScrollNotch);
    }

    /// <summary>
    /// Picks the arena loader from the shape of the data rather than from a version field; both
    /// loaders return the same ArenaLayout type.
    /// </summary>
    public static ArenaLayout LoadArenaLayout(string json, string sourceName = "arena.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }

        // The grid + legend format carries a "rows" field; the legacy format
        // (width/height/playerSpawnCell/blockedCells/...) does not. Choose the loader by the field.
        if (root.TryGetField("rows", out _)) {
            return LoadGridArenaLayout(root, sourceName);
        }
        return LoadLegacyArenaLayout(root, sourceName);
    }

    // Presentation hints (bridges and zones) read from the same arena.json.
    public static ArenaPresentationHints LoadArenaPresentationHints(string json, string sourceName = "arena.json")
    {
        // Reads only the optional bridges and zones members of the arena file; both default to
        // empty collections, never null.
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }

        var bridges = new List<ArenaBridgePath>();
        // Bridges are optional. An absent member leaves an empty list.
        if (root.TryGetField("bridges", out JsonValue? bridgesField)) {
            IReadOnlyList<JsonValue> bridgeEntries = bridgesField.RequireArray($"{sourceName}: bridges");
            for (int index = 0; index < bridgeEntries.Count; index++) {
                string ctx = $"{sourceName}: bridges[{index}]";
                JsonValue entry = bridgeEntries[index];
                string name = entry.RequireField("name", ctx).RequireString($"{ctx}.name");
                IReadOnlyList<JsonValue> pointEntries = entry.RequireField("points", ctx).RequireArray($"{ctx}.points");
                IReadOnlyList<JsonValue> heightEntries = entry.RequireField("heights", ctx).RequireArray($"{ctx}.heights");
                // A bridge is a polyline: at least two points, with heights paired to points by
                // index, so three points need exactly three heights.
                if (pointEntries.Count < 2) {
                    throw new DesignDataException($"{ctx}.points: a bridge needs at least 2 points, found {pointEntries.Count}.");
                }
                if (heightEntries.Count != pointEntries.Count) {
                    throw new DesignDataException($"{ctx}.heights: expected one height per point ({pointEntries.Count}), found {heightEntries.Count}.");
                }
                var points = new List<Vec2>();
                var heights = new List<double>();
                for (int i = 0; i < pointEntries.Count; i++) {
                    string pointCtx = $"{ctx}.points[{i}]";
                    IReadOnlyList<JsonValue> pair = pointEntries[i].RequireArray(pointCtx);
                    if (pair.Count != 2) {
                        throw new DesignDataException($"{pointCtx}: expected [x, y], found {pair.Count} value(s).");
                    }
                    // Point coordinates are narrowed from double to float for Vec2, while heights
                    // stay double.
                    points.Add(new Vec2((float)pair[0].RequireNumber($"{pointCtx}[0]"), (float)pair[1].RequireNumber($"{pointCtx}[1]")));
                    heights.Add(heightEntries[i].RequireNumber($"{ctx}.heights[{i}]"));
                }
                // width is a bare number; style must be one of four exact lowercase names.
                double width = entry.RequireField("width", ctx).RequireNumber($"{ctx}.width");
                string style = entry.RequireField("style", ctx).RequireString($"{ctx}.style");
                if (style != "stone" && style != "wood" && style != "rope" && style != "cliff") {
                    throw new DesignDataException($"{ctx}.style: \"{style}\" is not one of \"stone\", \"wood\", \"rope\", \"cliff\".");
                }
                bridges.Add(new ArenaBridgePath(name, points, heights, width, style));
            }
        }

        // Each zone maps a name to its cells, stored in listed order; an empty array gives an
        // empty zone.
        var zones = new Dictionary<string, IReadOnlyList<Cell>>();
        if (root.TryGetField("zones", out JsonValue? zonesField)) {
            IReadOnlyDictionary<string, JsonValue> members = zonesField.RequireObjectMembers($"{sourceName}: zones");
            foreach (KeyValuePair<string, JsonValue> member in members) {
                string ctx = $"{sourceName}: zones.{member.Key}";
                IReadOnlyList<JsonValue> entries = member.Value.RequireArray(ctx);
                var cells = new List<Cell>();
                for (int i = 0; i < entries.Count; i++) {
                    cells.Add(ParseCell(entries[i].RequireArray($"{ctx}[{i}]"), $"{ctx}[{i}]"));
                }
                zones[member.Key] = cells;
            }
        }

        return new ArenaPresentationHints(bridges, zones);
    }

    /// <summary>
    /// Older arena format: the size, a player spawn, a list of blocked cells, an optional overlap
    /// flag and optional dummy spawns. It has no per-cell kinds, heights or surfaces.
    /// </summary>
    static ArenaLayout LoadLegacyArenaLayout(JsonValue root, string sourceName)
    {
        // Both sizes must be integers and positive; they bound every blocked and dummy cell below.
        int width = root.RequireField("width", sourceName).RequireInt($"{sourceName}: width");
        int height = root.RequireField("height", sourceName).RequireInt($"{sourceName}: height");
        if (width <= 0 || height <= 0) {
            throw new DesignDataException($"{sourceName}: width/height must be positive, was {width}x{height}.");
        }

        Cell playerSpawn = ParseCell(root.RequireField("playerSpawnCell", sourceName).RequireArray($"{sourceName}: playerSpawnCell"), $"{sourceName}: playerSpawnCell");

        var blocked = new HashSet<Cell>();
        IReadOnlyList<JsonValue> blockedArray = root.RequireField("blockedCells", sourceName).RequireArray($"{sourceName}: blockedCells");
        for (int i = 0; i < blockedArray.Count; i++) {
            string ctx = $"{sourceName}: blockedCells[{i}]";
            Cell cell = ParseCell(blockedArray[i].RequireArray(ctx), ctx);
            // The bounds are half-open. With width 10, x from 0 to 9 is inside and x 10 fails.
            if (cell.X < 0 || cell.X >= width || cell.Y < 0 || cell.Y >= height) {
                throw new DesignDataException($"{ctx}: cell {cell} is outside the {width}x{height} arena bounds.");
            }
            // A repeated blocked cell collapses into the set without an error.
            blocked.Add(cell);
        }

        if (blocked.Contains(playerSpawn)) {
            throw new DesignDataException($"{sourceName}: playerSpawnCell {playerSpawn} is inside blockedCells.");
        }

        // An absent overlap flag means false.
        bool allowBodyOverlap = root.TryGetField("allowBodyOverlap", out JsonValue? overlapField)
            ? overlapField.RequireBool($"{sourceName}: allowBodyOverlap")
            : false;

        // Dummy spawns are optional and keep authored order. Each must be in bounds, not blocked,
        // apart from the player spawn, and unique.
        var dummySpawns = new List<Cell>();
        if (root.TryGetField("dummySpawnCells", out JsonValue? dummyField)) {
            IReadOnlyList<JsonValue> spawnArray = dummyField.RequireArray($"{sourceName}: dummySpawnCells");
            var seenSpawns = new HashSet<Cell>();
            for (int i = 0; i < spawnArray.Count; i++) {
                string ctx = $"{sourceName}: dummySpawnCells[{i}]";
                Cell cell = ParseCell(spawnArray[i].RequireArray(ctx), ctx);
                if (cell.X < 0 || cell.X >= width || cell.Y < 0 || cell.Y >= height) {
                    throw new DesignDataException($"{ctx}: cell {cell} is outside the {width}x{height} arena bounds.");
                }
                if (blocked.Contains(cell)) {
                    throw new DesignDataException($"{ctx}: cell {cell} is inside blockedCells.");
                }
                if (cell == playerSpawn) {
                    throw new DesignDataException($"{ctx}: cell {cell} coincides with playerSpawnCell.");
                }
                // HashSet.Add returns false for a repeat, which is how duplicates are found.
                if (!seenSpawns.Add(cell)) {
                    throw new DesignDataException($"{ctx}: cell {cell} is a duplicate dummySpawnCells entry.");
                }
                dummySpawns.Add(cell);
            }
        }

        return new ArenaLayout(width, height, playerSpawn, blocked, dummySpawns, allowBodyOverlap);
    }

    /// <summary>
    /// Grid format: a legend of one-character keys and a rows array of strings. Each character of
    /// each row becomes one Cell with a kind, and, by kind, a height and surface or a wall prop.
    /// The spawns are then checked against the finished layout.
    /// </summary>
    static ArenaLayout LoadGridArenaLayout(JsonValue root, string sourceName)
    {
        int width = root.RequireField("width", sourceName).RequireInt($"{sourceName}: width");
        int height = root.RequireField("height", sourceName).RequireInt($"{sourceName}: height");
        if (width <= 0 || height <= 0) {
            throw new DesignDataException($"{sourceName}: width/height must be positive, was {width}x{height}.");
        }

        // The whole legend is built before any row is read, so every row character can be resolved
        // in a single pass.
        IReadOnlyDictionary<string, JsonValue> legendMembers = root.RequireField("legend", sourceName).RequireObjectMembers($"{sourceName}: legend");
        var legend = new Dictionary<char, LegendEntry>();
        foreach (KeyValuePair<string, JsonValue> member in legendMembers) {
            string key = member.Key;
            // A key such as "ab" fails; valid keys are stored by their single character, key[0].
            if (key.Length != 1) {
                throw new DesignDataException($"{sourceName}: legend key \"{key}\" must be exactly one character.");
            }
            string entryContext = $"{sourceName}: legend[\"{key}\"]";
            JsonValue entry = member.Value;
            string kind = entry.RequireField("kind", entryContext).RequireString($"{entryContext}.kind");
            // visual is an optional bare string for any kind. Absent gives CellVisual.None, which
            // is later left out of the visuals map.
            CellVisual visual = entry.TryGetField("visual", out JsonValue? visualField)
                ? ParseVisual(visualField.RequireString($"{entryContext}.visual"), entryContext)
                : CellVisual.None;
            // Only floor cells carry a height and surface, walls carry a prop, and ledges carry
            // nothing but kind and visual. Slots a kind does not use get 0, Surface.None or
            // WallProp.None.
            switch (kind)
            {
                case "floor":
                    double cellHeight = entry.RequireField("height", entryContext).RequireNumber($"{entryContext}.height");
                    string surfaceText = entry.RequireField("surface", entryContext).RequireString($"{entryContext}.surface");
                    legend[key[0]] = new LegendEntry(CellKind.Floor, cellHeight, ParseSurface(surfaceText, entryContext), WallProp.None, visual);
                    break;
                case "wall":
                    string propText = entry.RequireField("prop", entryContext).RequireString($"{entryContext}.prop");
                    legend[key[0]] = new LegendEntry(CellKind.Wall, 0, Surface.None, ParseWallProp(propText, entryContext), visual);
                    break;
                case "ledge":
                    legend[key[0]] = new LegendEntry(CellKind.Ledge, 0, Surface.None, WallProp.None, visual);
                    break;
                default:
                    throw new DesignDataException($"{entryContext}.kind: \"{kind}\" is not one of \"floor\", \"wall\", \"ledge\".");
            }
        }

        IReadOnlyList<JsonValue> rowsField = root.RequireField("rows", sourceName).RequireArray($"{sourceName}: rows");
        // There must be exactly one row string per unit of height, and each row must be exactly
        // width characters long.
        if (rowsField.Count != height) {
            throw new DesignDataException($"{sourceName}: rows has {rowsField.Count} row(s), expected height ({height}).");
        }

        var cellKinds = new Dictionary<Cell, CellKind>();
        var heights = new Dictionary<Cell, double>();
        var surfaces = new Dictionary<Cell, Surface>();
        var wallProps = new Dictionary<Cell, WallProp>();
        var cellVisuals = new Dictionary<Cell, CellVisual>();
        for (int rowIndex = 0; rowIndex < rowsField.Count; rowIndex++) {
            string ctx = $"{sourceName}: rows[{rowIndex}]";
            string row = rowsField[rowIndex].RequireString(ctx);
            if (row.Length != width) {
                throw new DesignDataException($"{ctx}: length {row.Length} does not match width ({width}).");
            }
            // JSON lists rows top-down (row 0 is the top row, y = height-1); Cell Y grows north from 0.
            int cellY = height - 1 - rowIndex;
            // With height 10, rowIndex 0 gives cellY 9 and rowIndex 9 gives cellY 0, so the last
            // JSON row is the line of cells at Y 0.
            for (int x = 0; x < width; x++) {
                char character = row[x];
                // A character missing from the legend fails, with its row and column in the
                // message.
                if (!legend.TryGetValue(character, out LegendEntry info)) {
                    throw new DesignDataException($"{ctx}[{x}]: character '{character}' is not in legend.");
                }
                var cell = new Cell(x, cellY);
                // Every cell gets a kind. Heights and surfaces are recorded only for floor cells
                // and props only for walls, so a ledge appears only in cellKinds and, if it has
                // one, in the visuals map.
                cellKinds[cell] = info.Kind;
                if (info.Visual != CellVisual.None) {
                    cellVisuals[cell] = info.Visual;
                }
                switch (info.Kind) {
                    case CellKind.Floor:
                        heights[cell] = info.Height;
                        surfaces[cell] = info.Surface;
                        break;
                    case CellKind.Wall:
                        wallProps[cell] = info.WallProp;
                        break;
                }
            }
        }

        // Unlike the other spawn lists, the player spawn is parsed without a bounds test; the
        // walkability check after the layout is built covers it.
        Cell playerSpawn = ParseCell(root.RequireField("playerSpawnCell", sourceName).RequireArray($"{sourceName}: playerSpawnCell"), $"{sourceName}: playerSpawnCell");
        // dummySpawnCells is optional here. A missing list becomes empty; a present one is checked
        // for bounds and duplicates.
        IReadOnlyList<Cell> enemySpawns = ParseSpawnCellList(root, "dummySpawnCells", sourceName, width, height, allowMissing: true);
        IReadOnlyList<Cell> teamASpawns = Array.Empty<Cell>();
        IReadOnlyList<Cell> teamBSpawns = Array.Empty<Cell>();
        // The team block is optional, but once present both A and B are required. Each list is
        // checked for bounds and duplicates within itself.
        if (root.TryGetField("teamSpawnCells", out JsonValue? teamSpawnField)) {
            string teamContext = $"{sourceName}: teamSpawnCells";
            JsonValue teamAField = teamSpawnField.RequireField("A", teamContext);
            JsonValue teamBField = teamSpawnField.RequireField("B", teamContext);
            teamASpawns = ParseCellArray(teamAField.RequireArray($"{teamContext}.A"), $"{teamContext}.A", width, height);
            teamBSpawns = ParseCellArray(teamBField.RequireArray($"{teamContext}.B"), $"{teamContext}.B", width, height);
        }
        bool allowBodyOverlap = root.TryGetField("allowBodyOverlap", out JsonValue? overlapField)
            ? overlapField.RequireBool($"{sourceName}: allowBodyOverlap")
            : false;
        IReadOnlyList<Cell> extraSpawns = ParseSpawnCellList(root, "extraSpawnCells", sourceName, width, height, allowMissing: true);

        // The layout is built before the walkability checks because walkability is asked of the
        // layout; if a check fails, the exception discards it.
        var layout = new ArenaLayout(width, height, playerSpawn, cellKinds, heights, surfaces, wallProps, enemySpawns, teamASpawns, teamBSpawns, cellVisuals, allowBodyOverlap, extraSpawns);
        // Each spawn list goes through the layout's IsWalkable, and the first failing cell throws
        // with its list name in the message.
        EnsureWalkableFloor(layout, playerSpawn, $"{sourceName}: playerSpawnCell");
        foreach (Cell cell in enemySpawns) EnsureWalkableFloor(layout, cell, $"{sourceName}: dummySpawnCells");
        foreach (Cell cell in teamASpawns) EnsureWalkableFloor(layout, cell, $"{sourceName}: teamSpawnCells.A");
        foreach (Cell cell in teamBSpawns) EnsureWalkableFloor(layout, cell, $"{sourceName}: teamSpawnCells.B");
        // Extra spawns must not coincide with any team spawn Cell.
        var roleSpawns = new HashSet<Cell>();
        // The set merges both teams, so an extra spawn equal to any Cell of either team is
        // refused.
        foreach (Cell cell in teamASpawns) roleSpawns.Add(cell);
        foreach (Cell cell in teamBSpawns) roleSpawns.Add(cell);
        foreach (Cell cell in extraSpawns) {
            EnsureWalkableFloor(layout, cell, $"{sourceName}: extraSpawnCells");
            if (roleSpawns.Contains(cell)) {
                throw new DesignDataException($"{sourceName}: extraSpawnCells: cell {cell} is already a team spawn Cell.");
            }
        }
        return layout;
    }

    /// <summary>
    /// Turns a false IsWalkable answer into a DesignDataException prefixed with the caller's
    /// context.
    /// </summary>
    static void EnsureWalkableFloor(ArenaLayout arena, Cell cell, string context)
    {
        if (!arena.IsWalkable(cell)) {
            throw new DesignDataException($"{context}: cell {cell} is not a walkable floor Cell.");
        }
    }

    /// <summary>
    /// Maps an exact lowercase surface name to its enum. Anything else, including a different case,
    /// throws and lists the accepted names.
    /// </summary>
    static Surface ParseSurface(string value, string context) => value switch
    {
        "ground" => Surface.Ground,
        "plaza" => Surface.Plaza,
        "ramp" => Surface.Ramp,
        _ => throw new DesignDataException($"{context}: \"{value}\" is not one of \"ground\", \"plaza\", \"ramp\"."),
    };

    /// <summary>
    /// The same exact-match mapping for a legend visual. The error text repeats the whole accepted
    /// list, so it has to be edited together with any new case.
    /// </summary>
    static CellVisual ParseVisual(string value, string context) => value switch
    {
        "void" => CellVisual.Void,
        "bridge" => CellVisual.Bridge,
        "grass" => CellVisual.Grass,
        "stone" => CellVisual.Stone,
        "crystal" => CellVisual.Crystal,
        "ruin" => CellVisual.Ruin,
        "path" => CellVisual.Path,
        "paving" => CellVisual.Paving,
        "road" => CellVisual.Road,
        "dirt" => CellVisual.Dirt,
        "tile" => CellVisual.Tile,
        "house" => CellVisual.House,
        "chapel" => CellVisual.Chapel,
        "townwall" => CellVisual.TownWall,
        "slatewall" => CellVisual.SlateWall,
        "stall" => CellVisual.Stall,
        "fountain" => CellVisual.Fountain,
        "well" => CellVisual.Well,
        "cart" => CellVisual.Cart,
        "tree" => CellVisual.Tree,
        "rubble" => CellVisual.Rubble,
        "fence" => CellVisual.Fence,
        "crate" => CellVisual.Crate,
        "pillar" => CellVisual.Pillar,
        _ => throw new DesignDataException($"{context}.visual: \"{value}\" is not one of \"void\", \"bridge\", \"grass\", \"stone\", \"crystal\", \"ruin\", \"path\", \"paving\", \"road\", \"dirt\", \"tile\", \"house\", \"chapel\", \"townwall\", \"slatewall\", \"stall\", \"fountain\", \"well\", \"cart\", \"tree\", \"rubble\", \"fence\", \"crate\", \"pillar\"."),
    };

    /// <summary>
    /// Maps a wall prop name; only "wall" and "pillar" are accepted.
    /// </summary>
    static WallProp ParseWallProp(string value, string context) => value switch
    {
        "wall" => WallProp.Wall,
        "pillar" => WallProp.Pillar,
        _ => throw new DesignDataException($"{context}: \"{value}\" is not one of \"wall\", \"pillar\"."),
    };

    /// <summary>
    /// Reads a named cell list from the root. allowMissing decides whether absence yields an empty
    /// list or an error; both calls in this class pass true.
    /// </summary>
    static List<Cell> ParseSpawnCellList(JsonValue root, string fieldName, string sourceName, int width, int height, bool allowMissing)
    {
        if (!root.TryGetField(fieldName, out JsonValue? field)) {
            if (allowMissing) {
                return new List<Cell>();
            }
            throw new DesignDataException($"{sourceName}: missing required field \"{fieldName}\".");
        }
        return ParseCellArray(field.RequireArray($"{sourceName}: {fieldName}"), $"{sourceName}: {fieldName}", width, height);
    }

    /// <summary>
    /// Parses [x, y] pairs in order, rejecting any cell outside 0..width-1 by 0..height-1 and any
    /// repeated cell within this one list.
    /// </summary>
    static List<Cell> ParseCellArray(IReadOnlyList<JsonValue> array, string context, int width, int height)
    {
        var cells = new List<Cell>();
        var seen = new HashSet<Cell>();
        for (int i = 0; i < array.Count; i++) {
            string ctx = $"{context}[{i}]";
            Cell cell = ParseCell(array[i].RequireArray(ctx), ctx);
            if (cell.X < 0 || cell.X >= width || cell.Y < 0 || cell.Y >= height) {
                throw new DesignDataException($"{ctx}: cell {cell} is outside the {width}x{height} arena bounds.");
            }
            if (!seen.Add(cell)) {
                throw new DesignDataException($"{ctx}: cell {cell} is a duplicate entry.");
            }
            cells.Add(cell);
        }
        return cells;
    }

    /// <summary>
    /// Requires exactly two integers: [1, 2, 3] fails on the count before any element is read.
    /// </summary>
    static Cell ParseCell(IReadOnlyList<JsonValue> pair, string context)
    {
        if (pair.Count != 2) {
            throw new DesignDataException($"{context}: expected a [x, y] pair, found {pair.Count} element(s).");
        }
        int x = pair[0].RequireInt($"{context}[0]");
        int y = pair[1].RequireInt($"{context}[1]");
        return new Cell(x, y);
    }

    // A plain integer field: `{ "name": { "value": <integer> } }`.
    static int RequireIntField(JsonValue container, string fieldPath, string sourceName) =>
        container.RequireField("value", $"{sourceName}: {fieldPath}").RequireInt($"{sourceName}: {fieldPath}");

    // An optional Skill Definition's own integer field: absent means `defaultValue`; when present it
    // must still be a proper `{"value":N}` object (a non-integer fails loudly) — same rule as every
    // other keyed wrapper in this schema, not a separate looser one.
    static int OptionalIntField(JsonValue skill, string skillId, string sourceName, string name, int defaultValue)
    {
        // Presence decides between the default and the full wrapped read, so a present field with
        // no inner value throws rather than defaulting.
        if (!skill.TryGetField(name, out JsonValue field)) {
            return defaultValue;
        }
        return RequireIntField(field, $"{skillId}.{name}.value", sourceName);
    }

    // Loads the wizard-like archetype's stat block from data/archetypes.json.
    public static ArchetypeStats LoadWizardLikeArchetype(string json, string sourceName = "archetypes.json")
    {
        // Loads the wizardLike archetype block; every stat is a wrapped integer and all of them
        // are required.
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        JsonValue archetype = root.RequireField("wizardLike", sourceName);
        // Field is declared before the object check but first called after it, so a non-object
        // wizardLike gets its own message.
        int Field(string name) => RequireIntField(archetype.RequireField(name, sourceName), $"wizardLike.{name}.value", sourceName);
        if (archetype.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: wizardLike: expected a JSON object.");
        }
        int baseLevel = Field("baseLevel");
        int str = Field("str");
        int agi = Field("agi");
        int vit = Field("vit");
        int intStat = Field("int");
        int dex = Field("dex");
        int luk = Field("luk");
        int weaponAtk = Field("weaponAtk");
        int weaponMatk = Field("weaponMatk");
        int maxHp = Field("maxHp");
        int maxSp = Field("maxSp");
        int def = Field("def");
        int mdef = Field("mdef");
        int attackRangeCells = Field("attackRangeCells");

        if (baseLevel <= 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.baseLevel.value must be > 0, was {baseLevel}.");
        }
        // The six primary stats are each bounded to 1..130 inclusive; a 0 or 131 fails and the
        // stat is named in the message.
        foreach (var (statName, statValue) in new[] { ("str", str), ("agi", agi), ("vit", vit), ("int", intStat), ("dex", dex), ("luk", luk) }) {
            if (statValue < 1 || statValue > 130) {
                throw new DesignDataException($"{sourceName}: wizardLike.{statName}.value must be in [1, 130], was {statValue}.");
            }
        }
        if (weaponAtk < 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.weaponAtk.value must be >= 0, was {weaponAtk}.");
        }
        if (weaponMatk < 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.weaponMatk.value must be >= 0, was {weaponMatk}.");
        }
        if (maxHp <= 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.maxHp.value must be > 0, was {maxHp}.");
        }
        if (maxSp < 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.maxSp.value must be >= 0, was {maxSp}.");
        }
        if (def < 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.def.value must be >= 0, was {def}.");
        }
        if (mdef < 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.mdef.value must be >= 0, was {mdef}.");
        }
        // The attack range must be at least one cell.
        if (attackRangeCells < 1) {
            throw new DesignDataException($"{sourceName}: wizardLike.attackRangeCells.value must be >= 1, was {attackRangeCells}.");
        }

        (IReadOnlyList<HeldItemDefinition> heldItems, string defaultHeldItemId) = LoadHeldItems(archetype, sourceName);

        // Held items are loaded last, so every stat error is reported before any held-item error.
        return new ArchetypeStats(baseLevel, str, agi, vit, intStat, dex, luk, weaponAtk, weaponMatk, maxHp, maxSp, def, mdef, attackRangeCells, heldItems, defaultHeldItemId);
    }

    /// <summary>
    /// Loads the <c>heldItems</c> container off an archetype block: the equipment list and
    /// its default id. Entries keep their authored order. Optional per-entry fields are the
    /// interval, ATK/MATK figures and the two boolean rules.
    /// </summary>
    static (IReadOnlyList<HeldItemDefinition> HeldItems, string DefaultHeldItemId) LoadHeldItems(JsonValue archetype, string sourceName)
    {
        // heldItems is a wrapped array. An empty list fails, so the default-id check below always
        // has at least one candidate.
        IReadOnlyList<JsonValue> heldItemValues = archetype.RequireField("heldItems", sourceName)
            .RequireField("value", $"{sourceName}: wizardLike.heldItems").RequireArray($"{sourceName}: wizardLike.heldItems.value");
        if (heldItemValues.Count == 0) {
            throw new DesignDataException($"{sourceName}: wizardLike.heldItems.value must not be empty.");
        }
        var heldItems = new List<HeldItemDefinition>(heldItemValues.Count);
        var seenIds = new HashSet<string>();
        for (int index = 0; index < heldItemValues.Count; index++) {
            var context = $"{sourceName}: wizardLike.heldItems.value[{index}]";
            JsonValue entry = heldItemValues[index];
            string id = entry.RequireField("id", context).RequireString($"{context}.id");
            string displayName = entry.RequireField("displayName", context).RequireString($"{context}.displayName");
            if (string.IsNullOrWhiteSpace(id)) {
                throw new DesignDataException($"{context}.id must be a non-empty string.");
            }
            if (string.IsNullOrWhiteSpace(displayName)) {
                throw new DesignDataException($"{context}.displayName must be a non-empty string.");
            }
            // Ids must be unique, and the same set later confirms that defaultHeldItemId names one
            // of them.
            if (!seenIds.Add(id)) {
                throw new DesignDataException($"{sourceName}: wizardLike.heldItems.value has a duplicate id \"{id}\".");
            }
            // The cast interval: optional, default 0.
            int baseIntervalMs = 0;
            // A present interval must be above zero, so a stored 0 can only mean the field was
            // absent.
            if (entry.TryGetField("baseIntervalMs", out JsonValue? intervalField)) {
                baseIntervalMs = intervalField.RequireInt($"{context}.baseIntervalMs");
                if (baseIntervalMs <= 0) {
                    throw new DesignDataException($"{context}.baseIntervalMs must be > 0, was {baseIntervalMs}.");
                }
            }
            // The held item's weapon ATK: optional, default 0.
            int baseAtk = 0;
            if (entry.TryGetField("baseAtk", out JsonValue? atkField)) {
                baseAtk = atkField.RequireInt($"{context}.baseAtk");
                if (baseAtk < 0) {
                    throw new DesignDataException($"{context}.baseAtk must be >= 0, was {baseAtk}.");
                }
            }
            // Its weapon MATK: optional, default 0.
            int baseMatk = 0;
            if (entry.TryGetField("baseMatk", out JsonValue? matkField)) {
                baseMatk = matkField.RequireInt($"{context}.baseMatk");
                if (baseMatk < 0) {
                    throw new DesignDataException($"{context}.baseMatk must be >= 0, was {baseMatk}.");
                }
            }
            // Its shield rule: optional, default false.
            bool hasShield = entry.TryGetField("hasShield", out JsonValue? shieldField) && shieldField.RequireBool($"{context}.hasShield");
            // Its two-hand-staff cast reduction rule: optional, default false.
            bool grantsTwoHandStaffCastReduction = entry.TryGetField("grantsTwoHandStaffCastReduction", out JsonValue? twoHandField)
                && twoHandField.RequireBool($"{context}.grantsTwoHandStaffCastReduction");
            heldItems.Add(new HeldItemDefinition(id, displayName, baseIntervalMs, baseAtk, baseMatk, hasShield, grantsTwoHandStaffCastReduction));
        }
        // The default id is read after all entries so it can be matched against the complete id
        // set; a default that names no entry fails.
        string defaultHeldItemId = archetype.RequireField("defaultHeldItemId", sourceName)
            .RequireField("value", $"{sourceName}: wizardLike.defaultHeldItemId").RequireString($"{sourceName}: wizardLike.defaultHeldItemId.value");
        if (string.IsNullOrWhiteSpace(defaultHeldItemId)) {
            throw new DesignDataException($"{sourceName}: wizardLike.defaultHeldItemId.value must be a non-empty string.");
        }
        if (!seenIds.Contains(defaultHeldItemId)) {
            throw new DesignDataException($"{sourceName}: wizardLike.defaultHeldItemId.value \"{defaultHeldItemId}\" doesn't match any wizardLike.heldItems.value id.");
        }
        return (heldItems, defaultHeldItemId);
    }

    // Loads data/dummy.json: the stationary enemy dummy's baseline stat block.
    public static DummyStats LoadEnemyDummyStats(string json, string sourceName = "dummy.json")
    {
        // Reads only the enemyDummy block: three required wrapped integers, with HP above zero and
        // both defences non-negative.
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        JsonValue dummy = root.RequireField("enemyDummy", sourceName);
        int Field(string name) => RequireIntField(dummy.RequireField(name, sourceName), $"enemyDummy.{name}.value", sourceName);
        if (dummy.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: enemyDummy: expected a JSON object.");
        }
        int hp = Field("hp");
        int def = Field("def");
        int mdef = Field("mdef");
        if (hp <= 0) {
            throw new DesignDataException($"{sourceName}: enemyDummy.hp.value must be > 0, was {hp}.");
        }
        if (def < 0) {
            throw new DesignDataException($"{sourceName}: enemyDummy.def.value must be >= 0, was {def}.");
        }
        if (mdef < 0) {
            throw new DesignDataException($"{sourceName}: enemyDummy.mdef.value must be >= 0, was {mdef}.");
        }
        return new DummyStats(hp, def, mdef);
    }

    // Loads every Skill Definition out of data/skills.json as a string-id-keyed lookup (values carry
    // their own `id` too).
    public static IReadOnlyDictionary<string, SkillDefinition> LoadSkills(string json, string sourceName = "skills.json")
    {
        // Builds the whole skill catalog from one file; every member except the top-level note is
        // a skill.
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }

        var skills = new Dictionary<string, SkillDefinition>();
        // The member name becomes the skill id and is passed to every reader for its error paths.
        foreach (KeyValuePair<string, JsonValue> member in root.RequireObjectMembers(sourceName)) {
            if (member.Key == "note") {
                continue; // The top-level note is not a skill.
            }
            skills[member.Key] = LoadSkill(member.Value, member.Key, sourceName);
        }
        // Pairing is validated only after every skill is loaded, so a first stage may appear after
        // its second stage in the file.
        ValidateCinderPairs(skills, sourceName);
        return skills;
    }

    /// <summary>
    /// Builds one skill definition in a fixed order: the targeting-specific shape first, then
    /// optional extras that read its TargetingType, then the three staged readers, which also read
    /// kind, shape, footprint and cooldown.
    /// </summary>
    static SkillDefinition LoadSkill(JsonValue skill, string skillId, string sourceName)
    {
        // Reads an optional integer that defaults to 0 and range-checks it, so an absent field
        // passes only if 0 lies in its range. songLingerMs has a minimum of 1, so leaving it out
        // fails, while the other song fields default to 0 and pass.
        int SongInt(string name, int min, int max)
        {
            int value = OptionalIntField(skill, skillId, sourceName, name, 0);
            if (value < min || value > max) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.{name}.value must be between {min} and {max}, was {value}.");
            }
            return value;
        }

        // Every later step in this method reads properties that this call has already set.
        SkillDefinition definition = LoadSkillShape(skill, skillId, sourceName);

        // The caster's equipped Held Item gate: optional array of Held Item ids; absent = any item.
        if (skill.TryGetField("allowedHeldItems", out JsonValue? heldField)) {
            // Only a present field is read; leaving it out keeps AllowedHeldItemIds unset, which
            // the comment above takes as any item.
            var heldContext = $"{sourceName}: {skillId}.allowedHeldItems";
            var ids = new List<string>();
            IReadOnlyList<JsonValue> heldValue = heldField.RequireField("value", heldContext).RequireArray($"{heldContext}.value");
            // Ids keep authored order, and List.Contains catches repeats: [a, b, a] fails on the
            // third element.
            foreach (JsonValue element in heldValue) {
                string id = element.RequireString($"{heldContext}.value[]");
                if (string.IsNullOrEmpty(id)) {
                    throw new DesignDataException($"{heldContext}.value must hold non-empty Held Item ids.");
                }
                if (ids.Contains(id)) {
                    throw new DesignDataException($"{heldContext}.value lists \"{id}\" twice.");
                }
                ids.Add(id);
            }
            // An empty array is refused, so only omitting the field stands for any item.
            if (ids.Count == 0) {
                throw new DesignDataException($"{heldContext}.value must name at least one Held Item id (omit the field for \"any item\").");
            }
            definition.AllowedHeldItemIds = ids;
        }

        // toggleStatusId (Self-targeted skills only): the status a toggle turns on and off.
        if (skill.TryGetField("toggleStatusId", out JsonValue? toggleField)) {
            var toggleContext = $"{sourceName}: {skillId}.toggleStatusId";
            // A Unit or Ground skill with toggleStatusId fails here, even when the status id
            // itself is fine.
            if (definition.TargetingType != SkillTargetingType.Self) {
                throw new DesignDataException($"{toggleContext} is only valid for a Self-targeted skill (a toggle).");
            }
            string statusId = toggleField.RequireField("value", toggleContext).RequireString($"{toggleContext}.value");
            if (string.IsNullOrEmpty(statusId)) {
                throw new DesignDataException($"{toggleContext}.value must name a status id.");
            }
            definition.ToggleStatusId = statusId;
        }

        // A random block (Self-targeted only): chance percent and the maximum attacker distance.
        if (skill.TryGetField("blockChancePercent", out _)) {
            // The presence of blockChancePercent is the trigger. The chance must then be in
            // 1..100, while its companion distance defaults to 0 and must be in 0..50.
            if (definition.TargetingType != SkillTargetingType.Self) {
                throw new DesignDataException($"{sourceName}: {skillId}.blockChancePercent is only valid for a Self-targeted skill (a random block).");
            }
            int blockChance = OptionalIntField(skill, skillId, sourceName, "blockChancePercent", 0);
            if (blockChance < 1 || blockChance > 100) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.blockChancePercent.value must be between 1 and 100, was {blockChance}.");
            }
            int blockMaxDistance = OptionalIntField(skill, skillId, sourceName, "blockMaxAttackerDistanceCells", 0);
            if (blockMaxDistance < 0 || blockMaxDistance > 50) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.blockMaxAttackerDistanceCells.value must be between 0 and 50, was {blockMaxDistance}.");
            }
            definition.BlockChancePercent = blockChance;
            definition.BlockMaxAttackerDistanceCells = blockMaxDistance;
        }

        // A reflect buff (Self-targeted only).
        if (skill.TryGetField("reflectPercent", out _)) {
            // The same pattern as the block: reflectPercent's presence turns it on, the percent
            // must be in 1..100, and the distance defaults to 0 within 0..50.
            if (definition.TargetingType != SkillTargetingType.Self) {
                throw new DesignDataException($"{sourceName}: {skillId}.reflectPercent is only valid for a Self-targeted skill (a reflect buff).");
            }
            int reflectPercent = OptionalIntField(skill, skillId, sourceName, "reflectPercent", 0);
            if (reflectPercent < 1 || reflectPercent > 100) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.reflectPercent.value must be between 1 and 100, was {reflectPercent}.");
            }
            int reflectMaxDistance = OptionalIntField(skill, skillId, sourceName, "reflectMaxAttackerDistanceCells", 0);
            if (reflectMaxDistance < 0 || reflectMaxDistance > 50) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.reflectMaxAttackerDistanceCells.value must be between 0 and 50, was {reflectMaxDistance}.");
            }
            definition.ReflectPercent = reflectPercent;
            definition.ReflectMaxAttackerDistanceCells = reflectMaxDistance;
        }

        // A ranged-physical guard (Self-targeted only).
        if (skill.TryGetField("rangedPhysicalReductionPercent", out _)) {
            // rangedPhysicalReductionPercent's presence is the trigger; the reduction must be in
            // 1..100.
            if (definition.TargetingType != SkillTargetingType.Self) {
                throw new DesignDataException($"{sourceName}: {skillId}.rangedPhysicalReductionPercent is only valid for a Self-targeted skill (a ranged-physical guard).");
            }
            int reductionPercent = OptionalIntField(skill, skillId, sourceName, "rangedPhysicalReductionPercent", 0);
            if (reductionPercent < 1 || reductionPercent > 100) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.rangedPhysicalReductionPercent.value must be between 1 and 100, was {reductionPercent}.");
            }
            // Unlike the block and reflect distances, this one defaults to 4 and has a floor of 1,
            // so an explicit 0 fails.
            int minAttackerDistance = OptionalIntField(skill, skillId, sourceName, "rangedMinAttackerDistanceCells", 4);
            if (minAttackerDistance < 1 || minAttackerDistance > 50) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.rangedMinAttackerDistanceCells.value must be between 1 and 50, was {minAttackerDistance}.");
            }
            int moveSlowPercent = OptionalIntField(skill, skillId, sourceName, "selfMoveSlowPercent", 0);
            if (moveSlowPercent < 0 || moveSlowPercent > 100) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.selfMoveSlowPercent.value must be between 0 and 100, was {moveSlowPercent}.");
            }
            definition.RangedPhysicalReductionPercent = reductionPercent;
            definition.RangedMinAttackerDistanceCells = minAttackerDistance;
            definition.SelfMoveSlowPercent = moveSlowPercent;
        }

        // maxLinks: optional, Unit-targeted only.
        if (skill.TryGetField("maxLinks", out _)) {
            // A link count only applies to Unit skills and must be in 1..10.
            if (definition.TargetingType != SkillTargetingType.Unit) {
                throw new DesignDataException($"{sourceName}: {skillId}.maxLinks is only valid for a Unit-targeted skill (a link).");
            }
            int maxLinks = OptionalIntField(skill, skillId, sourceName, "maxLinks", 0);
            if (maxLinks < 1 || maxLinks > 10) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.maxLinks.value must be between 1 and 10, was {maxLinks}.");
            }
            definition.MaxLinks = maxLinks;
        }

        // A song (Self-targeted only): "songLingerMs" being present is the marker.
        if (skill.TryGetField("songLingerMs", out _)) {
            if (definition.TargetingType != SkillTargetingType.Self) {
                throw new DesignDataException($"{sourceName}: {skillId}.songLingerMs is only valid for a Self-targeted skill (a song).");
            }
            // IsSong is set before the song fields are validated, but any failure throws, so a
            // half-filled definition never leaves this method.
            definition.IsSong = true;
            definition.SongLingerMs = SongInt("songLingerMs", 1, 3600000);
            definition.SongCastTimeReductionPercent = SongInt("songCastTimeReductionPercent", 0, 90);
            definition.SongSkillDelayReductionPercent = SongInt("songSkillDelayReductionPercent", 0, 100);
            definition.SongSpDrainSp = SongInt("songSpDrainSp", 0, 1000);
            definition.SongSpDrainEveryMs = SongInt("songSpDrainEveryMs", 0, 3600000);
            // A drain amount needs a period: songSpDrainSp 5 with songSpDrainEveryMs 0 fails,
            // while 0 SP with any period passes.
            if (definition.SongSpDrainSp > 0 && definition.SongSpDrainEveryMs <= 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.songSpDrainEveryMs.value must be > 0 when songSpDrainSp is > 0.");
            }
            // Both slow percents also go through SongInt, so each defaults to 0 and is capped at
            // 100.
            definition.SlowMovePercent = SongInt("slowMovePercent", 0, 100);
            definition.SlowAttackIntervalPercent = SongInt("slowAttackIntervalPercent", 0, 100);
            // songAffects is optional. "enemies" sets SongAffectsEnemies to true, "allies" sets it
            // to false, and any other string fails.
            if (skill.TryGetField("songAffects", out JsonValue? songAffectsField)) {
                var affectsContext = $"{sourceName}: {skillId}.songAffects";
                string affects = songAffectsField.RequireField("value", affectsContext).RequireString($"{affectsContext}.value");
                if (affects != "allies" && affects != "enemies") {
                    throw new DesignDataException($"{affectsContext}.value must be \"allies\" or \"enemies\", was \"{affects}\".");
                }
                definition.SongAffectsEnemies = affects == "enemies";
            }
        }

        // The target rule of a Unit-targeted skill.
        if (skill.TryGetField("targetRule", out JsonValue? targetRuleField)) {
            // Only Unit skills may name a target rule. The five accepted strings map one-to-one
            // onto SkillTargetRule values.
            var ruleContext = $"{sourceName}: {skillId}.targetRule";
            if (definition.TargetingType != SkillTargetingType.Unit) {
                throw new DesignDataException($"{ruleContext} is only valid for a unit-targeted skill (a {definition.TargetingType} skill has no target unit).");
            }
            string value = targetRuleField.RequireField("value", ruleContext).RequireString($"{ruleContext}.value");
            switch (value)
            {
                case "enemy": definition.TargetRule = SkillTargetRule.Enemy; break;
                case "allyOrSelf": definition.TargetRule = SkillTargetRule.AllyOrSelf; break;
                case "allyNotSelf": definition.TargetRule = SkillTargetRule.AllyNotSelf; break;
                case "anyNotSelf": definition.TargetRule = SkillTargetRule.AnyNotSelf; break;
                case "anyUnit": definition.TargetRule = SkillTargetRule.AnyUnit; break;
                default: throw new DesignDataException($"{ruleContext}.value must be \"enemy\", \"allyOrSelf\", \"allyNotSelf\", \"anyNotSelf\" or \"anyUnit\", was \"{value}\".");
            }
        }

        // Heal figures.
        definition.HealBasePercentOfMaxHp = OptionalNumberField(skill, skillId, sourceName, "healBasePercentOfMaxHp", 0);
        definition.HealPercentPerIntAboveOne = OptionalNumberField(skill, skillId, sourceName, "healPercentPerIntAboveOne", 0);
        // Both heal figures default to 0, and only negative values fail.
        if (definition.HealBasePercentOfMaxHp < 0 || definition.HealPercentPerIntAboveOne < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.healBasePercentOfMaxHp / healPercentPerIntAboveOne must be >= 0.");
        }
        // Stat bonuses: whole numbers in 0..127.
        definition.StatBonusStr = (int)OptionalNumberField(skill, skillId, sourceName, "statBonusStr", 0);
        definition.StatBonusInt = (int)OptionalNumberField(skill, skillId, sourceName, "statBonusInt", 0);
        definition.StatBonusDex = (int)OptionalNumberField(skill, skillId, sourceName, "statBonusDex", 0);
        // The int casts above truncate toward zero before this check, so 3.9 arrives as 3. The
        // bounds 0..127 are inclusive.
        if (definition.StatBonusStr < 0 || definition.StatBonusStr > 127
            || definition.StatBonusInt < 0 || definition.StatBonusInt > 127
            || definition.StatBonusDex < 0 || definition.StatBonusDex > 127) {
            throw new DesignDataException($"{sourceName}: {skillId}.statBonusStr / statBonusInt / statBonusDex must be whole numbers in 0..127.");
        }
        // Flat ATK/MATK bonuses: whole numbers in 0..65535.
        definition.AtkBonusFlat = (int)OptionalNumberField(skill, skillId, sourceName, "atkBonusFlat", 0);
        definition.MatkBonusFlat = (int)OptionalNumberField(skill, skillId, sourceName, "matkBonusFlat", 0);
        // The same truncate-then-check pattern, with inclusive bounds of 0..65535 for each flat
        // bonus.
        if (definition.AtkBonusFlat < 0 || definition.AtkBonusFlat > 65535
            || definition.MatkBonusFlat < 0 || definition.MatkBonusFlat > 65535) {
            throw new DesignDataException($"{sourceName}: {skillId}.atkBonusFlat / matkBonusFlat must be whole numbers in 0..65535.");
        }
        // Provoke scalars and the Iron Will hit cap.
        definition.ProvokedAtkPercent = (int)OptionalNumberField(skill, skillId, sourceName, "provokedAtkPercent", 0);
        definition.ProvokedDamageTakenPercent = (int)OptionalNumberField(skill, skillId, sourceName, "provokedDamageTakenPercent", 0);
        definition.IronWillMaxHits = (int)OptionalNumberField(skill, skillId, sourceName, "ironWillMaxHits", 0);
        // Both provoke percents share the inclusive 0..1000 range; the hit cap is checked
        // separately below.
        if (definition.ProvokedAtkPercent < 0 || definition.ProvokedAtkPercent > 1000
            || definition.ProvokedDamageTakenPercent < 0 || definition.ProvokedDamageTakenPercent > 1000) {
            throw new DesignDataException($"{sourceName}: {skillId}.provokedAtkPercent / provokedDamageTakenPercent must be whole numbers in 0..1000.");
        }
        if (definition.IronWillMaxHits < 0 || definition.IronWillMaxHits > 255) {
            throw new DesignDataException($"{sourceName}: {skillId}.ironWillMaxHits must be a whole number in 0..255.");
        }
        // Shield capacity and hits.
        definition.ShieldCapacityPercentOfMaxHp = OptionalNumberField(skill, skillId, sourceName, "shieldCapacityPercentOfMaxHp", 0);
        definition.ShieldHits = (int)OptionalNumberField(skill, skillId, sourceName, "shieldHits", 0);
        // The capacity is a double in 0..100 percent of max HP, while the hit count is truncated
        // to int and kept in 0..255.
        if (definition.ShieldCapacityPercentOfMaxHp < 0 || definition.ShieldCapacityPercentOfMaxHp > 100
            || definition.ShieldHits < 0 || definition.ShieldHits > 255) {
            throw new DesignDataException($"{sourceName}: {skillId}.shieldCapacityPercentOfMaxHp must be in 0..100 and shieldHits a whole number in 0..255.");
        }
        // The mark's whole-number damage multiplier: required on a doublePenance skill.
        definition.MarkDamageMultiplier = OptionalNumberField(skill, skillId, sourceName, "markDamageMultiplier", 0);
        // The floor comparison rejects fractions: 2 passes, 2.5 fails, and anything above 10
        // fails.
        if (definition.MarkDamageMultiplier < 0 || definition.MarkDamageMultiplier > 10
            || definition.MarkDamageMultiplier != System.Math.Floor(definition.MarkDamageMultiplier)) {
            throw new DesignDataException($"{sourceName}: {skillId}.markDamageMultiplier must be a whole number, 0 (off) or in 1..10.");
        }
        // ReadKind is called again here because kind matters only for this rule: a doublePenance
        // skill must set a multiplier of at least 1.
        if (definition.MarkDamageMultiplier == 0.0 && ReadKind(skill, skillId, sourceName) == "doublePenance") {
            throw new DesignDataException($"{sourceName}: {skillId}.markDamageMultiplier must be a whole number in 1..10 for a doublePenance skill.");
        }
        // Per-hit ATK ratio and push distance.
        definition.AtkRatioPercentPerHit = OptionalNumberField(skill, skillId, sourceName, "atkRatioPercentPerHit", 0);
        definition.PushCells = (int)OptionalNumberField(skill, skillId, sourceName, "pushCells", 0);
        definition.CollisionAtkRatioPercent = OptionalNumberField(skill, skillId, sourceName, "collisionAtkRatioPercent", 0);
        // The collision ratio has its own 0..5000 check; the per-hit ratio and push distance are
        // checked together below.
        if (definition.CollisionAtkRatioPercent < 0 || definition.CollisionAtkRatioPercent > 5000) {
            throw new DesignDataException($"{sourceName}: {skillId}.collisionAtkRatioPercent must be in 0..5000.");
        }
        definition.DamageInterruptImmune = OptionalBoolField(skill, skillId, sourceName, "damageInterruptImmune", false);
        if (definition.AtkRatioPercentPerHit < 0 || definition.AtkRatioPercentPerHit > 5000
            || definition.PushCells < 0 || definition.PushCells > 8)
        {
            throw new DesignDataException($"{sourceName}: {skillId}.atkRatioPercentPerHit must be in 0..5000 and pushCells a whole number in 0..8.");
        }
        // Spirits.
        definition.SpiritsGained = (int)OptionalNumberField(skill, skillId, sourceName, "spiritsGained", 0);
        definition.SpiritsFillTo = (int)OptionalNumberField(skill, skillId, sourceName, "spiritsFillTo", 0);
        definition.MaxSpirits = (int)OptionalNumberField(skill, skillId, sourceName, "maxSpirits", 0);
        // The bounds against maxSpirits apply only when maxSpirits is positive. maxSpirits 5 with
        // spiritsGained 6 fails, but with maxSpirits 0, a spiritsGained of 6 passes.
        if (definition.SpiritsGained < 0 || definition.SpiritsFillTo < 0 || definition.MaxSpirits < 0
            || definition.MaxSpirits > 8
            || ((definition.SpiritsGained > definition.MaxSpirits && definition.MaxSpirits > 0)
                || (definition.SpiritsFillTo > definition.MaxSpirits && definition.MaxSpirits > 0)))
        {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.spiritsGained / spiritsFillTo must be whole numbers within 0..maxSpirits and maxSpirits in 0..8.");
        }
        definition.SpiritCost = (int)OptionalNumberField(skill, skillId, sourceName, "spiritCost", 0);
        // The cost is checked on its own, 0..8, with no link to maxSpirits.
        if (definition.SpiritCost < 0 || definition.SpiritCost > 8) {
            throw new DesignDataException($"{sourceName}: {skillId}.spiritCost must be a whole number in 0..8.");
        }
        definition.RequiresAwakened = OptionalBoolField(skill, skillId, sourceName, "requiresAwakened", false);
        definition.StrictFizzle = OptionalBoolField(skill, skillId, sourceName, "strictFizzle", false);
        // SP-scaled damage, its STR tier and the SP regen lock.
        definition.SpDamageCoefficient = OptionalNumberField(skill, skillId, sourceName, "spDamageCoefficient", 0);
        definition.StrDamagePerPointPercent = OptionalNumberField(skill, skillId, sourceName, "strDamagePerPointPercent", 0);
        definition.SpRegenLockMs = (int)OptionalNumberField(skill, skillId, sourceName, "spRegenLockMs", 0);
        // The SP coefficient may be up to 1000 and the STR percent up to 100; the regen lock only
        // has to be non-negative.
        if (definition.SpDamageCoefficient < 0 || definition.SpDamageCoefficient > 1000
            || definition.StrDamagePerPointPercent < 0 || definition.StrDamagePerPointPercent > 100
            || definition.SpRegenLockMs < 0)
        {
            throw new DesignDataException($"{sourceName}: {skillId}.spDamageCoefficient must be in 0..1000, strDamagePerPointPercent in 0..100 and spRegenLockMs >= 0.");
        }
        // A position skill is Ground-targeted only.
        definition.IsPositionSkill = OptionalBoolField(skill, skillId, sourceName, "positionSkill", false);
        // A position skill must be Ground-targeted; the flag is rejected on Unit and Self skills.
        if (definition.IsPositionSkill && definition.TargetingType != SkillTargetingType.Ground) {
            throw new DesignDataException($"{sourceName}: {skillId}.positionSkill is only valid for a Ground-targeted skill.");
        }
        definition.SpiritFreeWhileAwakened = OptionalBoolField(skill, skillId, sourceName, "spiritFreeWhileAwakened", false);
        // A skill lock: the locked skill id and its duration are given together.
        definition.LocksSkillMs = (int)OptionalNumberField(skill, skillId, sourceName, "locksSkillMs", 0);
        // When present, the locked id must be non-empty; it is paired with locksSkillMs below.
        if (skill.TryGetField("locksSkillId", out JsonValue? locksIdField)) {
            var locksIdContext = $"{sourceName}: {skillId}.locksSkillId";
            string lockedSkillId = locksIdField.RequireField("value", locksIdContext).RequireString($"{locksIdContext}.value");
            if (string.IsNullOrEmpty(lockedSkillId)) {
                throw new DesignDataException($"{locksIdContext}.value must name a skill id.");
            }
            definition.LocksSkillId = lockedSkillId;
        }
        // Both or neither. ms 3000 with an id passes, and ms 0 with no id passes. ms 3000 without
        // an id fails, an id with ms 0 fails, and any negative ms fails.
        if (definition.LocksSkillMs < 0 || (definition.LocksSkillMs > 0) != (definition.LocksSkillId != null)) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.locksSkillId and locksSkillMs must be given together, locksSkillMs a positive whole number.");
        }
        definition.UsableWhileHardCc = OptionalBoolField(skill, skillId, sourceName, "usableWhileHardCc", false);
        // Berserk fields.
        definition.BerserkHpMultiplier = OptionalNumberField(skill, skillId, sourceName, "berserkHpMultiplier", 0);
        definition.BerserkAtkMultiplier = OptionalNumberField(skill, skillId, sourceName, "berserkAtkMultiplier", 0);
        definition.BerserkDrainIntervalMs = (int)OptionalNumberField(skill, skillId, sourceName, "berserkDrainIntervalMs", 0);
        definition.BerserkDrainPercentOfMaxHp = OptionalNumberField(skill, skillId, sourceName, "berserkDrainPercentOfMaxHp", 0);
        definition.BerserkEndHp = (int)OptionalNumberField(skill, skillId, sourceName, "berserkEndHp", 0);
        definition.BerserkRegenBlockMs = (int)OptionalNumberField(skill, skillId, sourceName, "berserkRegenBlockMs", 0);
        definition.BerserkMitigationOff = OptionalBoolField(skill, skillId, sourceName, "berserkMitigationOff", false);
        // General ranges first: multipliers 0..10, drain percent 0..100, and the remaining berserk
        // numbers at least 0.
        if (definition.BerserkHpMultiplier < 0 || definition.BerserkHpMultiplier > 10
            || definition.BerserkAtkMultiplier < 0 || definition.BerserkAtkMultiplier > 10
            || definition.BerserkDrainIntervalMs < 0
            || definition.BerserkDrainPercentOfMaxHp < 0 || definition.BerserkDrainPercentOfMaxHp > 100
            || definition.BerserkEndHp < 0 || definition.BerserkRegenBlockMs < 0) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.berserk* fields are out of range (multipliers 0..10, percent 0..100, the rest >= 0).");
        }
        // For kind berserk the zero defaults are not enough: both multipliers must reach 1, and
        // the drain needs a positive interval and percent, so omitting any of them fails.
        if (ReadKind(skill, skillId, sourceName) == "berserk"
            && (definition.BerserkHpMultiplier < 1 || definition.BerserkAtkMultiplier < 1
                || definition.BerserkDrainIntervalMs <= 0 || definition.BerserkDrainPercentOfMaxHp <= 0)) {
            throw new DesignDataException(
                $"{sourceName}: {skillId} (kind berserk) needs berserkHpMultiplier >= 1, berserkAtkMultiplier >= 1, berserkDrainIntervalMs > 0 and berserkDrainPercentOfMaxHp > 0.");
        }
        // The status ids this skill cures.
        if (skill.TryGetField("curesStatusIds", out JsonValue? curesField)) {
            var curesContext = $"{sourceName}: {skillId}.curesStatusIds";
            var ids = new List<string>();
            IReadOnlyList<JsonValue> curesValue = curesField.RequireField("value", curesContext).RequireArray($"{curesContext}.value");
            foreach (JsonValue element in curesValue) {
                string id = element.RequireString($"{curesContext}.value[]");
                if (string.IsNullOrEmpty(id)) {
                    throw new DesignDataException($"{curesContext}.value must hold non-empty status ids.");
                }
                if (ids.Contains(id)) {
                    throw new DesignDataException($"{curesContext}.value lists \"{id}\" twice.");
                }
                ids.Add(id);
            }
            // Unlike allowedHeldItems, an empty cure list is accepted and stored.
            definition.CuresStatusIds = ids;
        }
        // The three staged readers run last because they read the finished shape. Each returns
        // early when its marker field is absent.
        ReadCinderStage(skill, skillId, sourceName, definition);
        ReadStillwater(skill, skillId, sourceName, definition);
        ReadSteamVent(skill, skillId, sourceName, definition);
        return definition;
    }

    // The skill shape by targeting type (flat numeric combat fields, action type, kind).
    static SkillDefinition LoadSkillShape(JsonValue skill, string skillId, string sourceName)
    {
        // NumberField and IntField make the named field mandatory, unlike the Optional helpers,
        // which fall back to a default.
        double NumberField(string name) => RequireNumberField(skill.RequireField(name, sourceName), $"{skillId}.{name}.value", sourceName);
        int IntField(string name) => RequireIntField(skill.RequireField(name, sourceName), $"{skillId}.{name}.value", sourceName);
        // Reads an optional integer in 0..100; absent means 0.
        int SlowPercentField(string name)
        {
            int value = OptionalIntField(skill, skillId, sourceName, name, 0);
            if (value < 0 || value > 100) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.{name}.value must be an integer between 0 and 100, was {value}.");
            }
            return value;
        }
        int UnitPercentField(string name)
        {
            int value = OptionalIntField(skill, skillId, sourceName, name, 0);
            if (value < 0 || value > 100) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.{name}.value must be an integer between 0 and 100, was {value}.");
            }
            return value;
        }

        // Checked before any field is read, so a skill given as a number or string fails with a
        // clear message.
        if (skill.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: {skillId}: expected a JSON object.");
        }
        string targetingType = skill.RequireField("targetingType", sourceName).RequireField("value", $"{sourceName}: {skillId}.targetingType")
            .RequireString($"{sourceName}: {skillId}.targetingType.value");
        // Only these three lowercase strings are accepted, and they choose which of the three
        // branches below builds the definition.
        if (targetingType is not ("unit" or "ground" or "self")) {
            throw new DesignDataException($"{sourceName}: {skillId}.targetingType.value must be \"unit\", \"ground\" or \"self\", was \"{targetingType}\".");
        }
        // These seven fields are required for every targeting type, including rangeCells on Self
        // skills, where its value is not range-checked.
        int rangeCells = IntField("rangeCells");
        double baseCastTimeMs = NumberField("baseCastTimeMs");
        double minCastTimeMs = NumberField("minCastTimeMs");
        double skillDelayMs = NumberField("skillDelayMs");
        double cooldownMs = NumberField("cooldownMs");
        double afterCastWalkDelayMs = NumberField("afterCastWalkDelayMs");
        int spCost = IntField("spCost");
        if (targetingType != "self" && rangeCells < 1) {
            throw new DesignDataException($"{sourceName}: {skillId}.rangeCells.value must be >= 1, was {rangeCells}.");
        }
        if (baseCastTimeMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.baseCastTimeMs.value must be >= 0, was {baseCastTimeMs}.");
        }
        // The minimum may not exceed the base: base 2000 with min 2000 passes and min 2500 fails.
        // A base of 0 forces a minimum of 0.
        if (minCastTimeMs < 0 || minCastTimeMs > baseCastTimeMs) {
            throw new DesignDataException($"{sourceName}: {skillId}.minCastTimeMs.value must be in [0, baseCastTimeMs] ({baseCastTimeMs}), was {minCastTimeMs}.");
        }
        if (skillDelayMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.skillDelayMs.value must be >= 0, was {skillDelayMs}.");
        }
        if (cooldownMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.cooldownMs.value must be >= 0, was {cooldownMs}.");
        }
        if (afterCastWalkDelayMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.afterCastWalkDelayMs.value must be >= 0, was {afterCastWalkDelayMs}.");
        }
        if (spCost < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.spCost.value must be >= 0, was {spCost}.");
        }

        // A UNIT skill: hit count and MATK ratio are required; the rest is optional.
        if (targetingType == "unit") {
            // Unit skills must hit at least once and carry a MATK ratio, even a ratio of 0.
            int hitCount = IntField("hitCount");
            double unitMatkRatioPercentPerHit = NumberField("matkRatioPercentPerHit");
            if (hitCount < 1) {
                throw new DesignDataException($"{sourceName}: {skillId}.hitCount.value must be >= 1, was {hitCount}.");
            }
            if (unitMatkRatioPercentPerHit < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.matkRatioPercentPerHit.value must be >= 0, was {unitMatkRatioPercentPerHit}.");
            }
            string unitActionType = ReadActionType(skill, skillId, sourceName);
            string? unitKind = ReadKind(skill, skillId, sourceName);
            string? unitElement = ReadElement(skill, skillId, sourceName);
            // Variants are optional here. When present they go through the same loader as Ground
            // variants and must cover every required Held Item id.
            IReadOnlyDictionary<string, SkillVariantDefinition>? unitVariants = skill.TryGetField("variants", out _)
                ? LoadSkillVariants(skill, skillId, sourceName)
                : null;
            // The ladder and its decay gap are read exactly as for Ground skills.
            IReadOnlyList<double>? unitLadder = ReadEscalatingChanceLadderPercent(skill, skillId, sourceName);
            double unitDecayGapSeconds = OptionalNumberField(skill, skillId, sourceName, "escalatingChanceDecayGapSeconds", 0);
            if (unitDecayGapSeconds < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.escalatingChanceDecayGapSeconds.value must be >= 0, was {unitDecayGapSeconds}.");
            }
            double unitFreezeDurationBaseMs = OptionalNumberField(skill, skillId, sourceName, "freezeDurationBaseMs", 0);
            if (unitFreezeDurationBaseMs < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.freezeDurationBaseMs.value must be >= 0, was {unitFreezeDurationBaseMs}.");
            }
            IReadOnlyDictionary<string, int>? unitRangeCellsByHeldItem = ReadRangeCellsByHeldItem(skill, skillId, sourceName);
            double petrifyingDurationBaseMs = OptionalNumberField(skill, skillId, sourceName, "petrifyingDurationBaseMs", 0);
            if (petrifyingDurationBaseMs < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.petrifyingDurationBaseMs.value must be >= 0, was {petrifyingDurationBaseMs}.");
            }
            double stoneDurationBaseMs = OptionalNumberField(skill, skillId, sourceName, "stoneDurationBaseMs", 0);
            if (stoneDurationBaseMs < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.stoneDurationBaseMs.value must be >= 0, was {stoneDurationBaseMs}.");
            }
            double unitDurationMs = OptionalNumberField(skill, skillId, sourceName, "durationMs", 0);
            if (unitDurationMs < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.durationMs.value must be >= 0, was {unitDurationMs}.");
            }
            int unitSlowMovePercent = UnitPercentField("slowMovePercent");
            int unitSlowAttackIntervalPercent = UnitPercentField("slowAttackIntervalPercent");
            // The speed-buff move percent is only floored at 0, unlike the other percents here,
            // which are capped at 100.
            int speedBuffMovePercent = OptionalIntField(skill, skillId, sourceName, "speedBuffMovePercent", 0);
            int speedBuffAttackIntervalReductionPercent = UnitPercentField("speedBuffAttackIntervalReductionPercent");
            if (speedBuffMovePercent < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.speedBuffMovePercent.value must be >= 0, was {speedBuffMovePercent}.");
            }
            // The constructor takes a long positional list. The literal zeros, false and null fill
            // the slots this branch has no data for, so the order must match the constructor
            // exactly.
            return new SkillDefinition(skillId, SkillTargetingType.Unit, rangeCells, baseCastTimeMs, minCastTimeMs, skillDelayMs, cooldownMs,
                afterCastWalkDelayMs, spCost, hitCount, unitMatkRatioPercentPerHit, 0, unitDurationMs, 0d, 0, 0, unitFreezeDurationBaseMs,
                unitActionType, unitVariants, EventVisibility.Everyone, unitKind, GroundEffectShape.Square, unitElement,
                unitLadder, unitDecayGapSeconds, false, 0, 0, 0, 0d, 0d,
                unitSlowMovePercent, 0, unitSlowAttackIntervalPercent, false, 0, 0d, unitRangeCellsByHeldItem, false, 0d,
                petrifyingDurationBaseMs, stoneDurationBaseMs, speedBuffMovePercent, speedBuffAttackIntervalReductionPercent, 0);
        }

        // A SELF skill: a required kind, optional variants, duration, cast-time-reduction bypass,
        // footprint and reveal duration.
        if (targetingType == "self") {
            // A Self skill without a kind fails here, before ReadKind, so every Self definition
            // has a non-null Kind.
            if (!skill.TryGetField("kind", out _)) {
                throw new DesignDataException($"{sourceName}: {skillId}.kind is required for a Self-targeted skill (no built-in default module exists for \"self\").");
            }
            // A per-item range map makes no sense without a range, so it is refused on Self
            // skills.
            if (skill.TryGetField("rangeCellsByHeldItem", out _)) {
                throw new DesignDataException($"{sourceName}: {skillId}.rangeCellsByHeldItem is not valid for a Self-targeted skill (it has no range) — remove it from the design data.");
            }
            string selfActionType = ReadActionType(skill, skillId, sourceName);
            string? selfKind = ReadKind(skill, skillId, sourceName);
            IReadOnlyDictionary<string, SkillVariantDefinition>? selfVariants = skill.TryGetField("variants", out _)
                ? LoadSkillVariants(skill, skillId, sourceName)
                : null;
            double selfDurationMs = OptionalNumberField(skill, skillId, sourceName, "durationMs", 0);
            if (selfDurationMs < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.durationMs.value must be >= 0, was {selfDurationMs}.");
            }
            // The cast-time bypass, footprint and reveal duration are Self-branch options, each
            // defaulting to false or 0.
            bool ignoresCastTimeReduction = OptionalBoolField(skill, skillId, sourceName, "ignoresCastTimeReduction", false);
            int selfFootprintRadiusCells = OptionalIntField(skill, skillId, sourceName, "footprintRadiusCells", 0);
            if (selfFootprintRadiusCells < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.footprintRadiusCells.value must be >= 0, was {selfFootprintRadiusCells}.");
            }
            double selfRevealDurationMs = OptionalNumberField(skill, skillId, sourceName, "revealDurationMs", 0);
            if (selfRevealDurationMs < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.revealDurationMs.value must be >= 0, was {selfRevealDurationMs}.");
            }
            // As in the Unit branch, the literals fill the slots that a Self skill does not use,
            // in constructor order.
            return new SkillDefinition(skillId, SkillTargetingType.Self, rangeCells, baseCastTimeMs, minCastTimeMs, skillDelayMs, cooldownMs,
                afterCastWalkDelayMs, spCost, 0, 0d, selfFootprintRadiusCells, selfDurationMs, 0d, 0, 0, 0d,
                selfActionType, selfVariants, EventVisibility.Everyone, selfKind, GroundEffectShape.Square, null,
                null, 0d, ignoresCastTimeReduction, 0, 0, 0, 0d, 0d,
                0, 0, 0, false, 0, selfRevealDurationMs, null, false, 0d,
                0d, 0d, 0, 0, 0);
        }

        // A freezeChanceBasePercent field on a Ground skill is rejected outright; freezing is
        // configured through hitsRequiredToFreeze instead.
        if (skill.TryGetField("freezeChanceBasePercent", out _)) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.freezeChanceBasePercent is no longer a valid field (ticket 02 replaced random Freeze with a deterministic hitsRequiredToFreeze) — remove it from the design data.");
        }

        // A Ground skill uses either Held-Item variants or its own flat fields, never both.
        bool isHeldItemVariantSkill = skill.TryGetField("variants", out _);
        // With variants, any of the three flat fields fails the load. The first one found in the
        // list is the one reported.
        if (isHeldItemVariantSkill) {
            foreach (var flatField in LegacyGroundSkillFlatFields) {
                if (skill.TryGetField(flatField, out _)) {
                    throw new DesignDataException($"{sourceName}: {skillId}.{flatField} can't be combined with {skillId}.variants — a skill uses either Held-Item variants or its own flat fields, never both.");
                }
            }
        }
        // Duration, tick interval, knockback and freeze duration are required for every Ground
        // skill, with or without variants.
        double durationMs = NumberField("durationMs");
        double tickIntervalMs = NumberField("tickIntervalMs");
        int knockbackDistanceCells = IntField("knockbackDistanceCells");
        if (durationMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.durationMs.value must be >= 0, was {durationMs}.");
        }
        // The tick interval must be strictly positive, whereas a zero duration is allowed.
        if (tickIntervalMs <= 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.tickIntervalMs.value must be > 0, was {tickIntervalMs}.");
        }
        if (knockbackDistanceCells < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.knockbackDistanceCells.value must be >= 0, was {knockbackDistanceCells}.");
        }
        double freezeDurationBaseMs = NumberField("freezeDurationBaseMs");
        if (freezeDurationBaseMs < 0) {
            throw new DesignDataException(
                $"{sourceName}: {skillId}.freezeDurationBaseMs.value must be >= 0, was {freezeDurationBaseMs}.");
        }

        // A Ground skill with no variants of its own carries the flat footprint/hits-to-Freeze/MATK
        // fields directly; 0 hits-to-Freeze is just "no freeze contribution".
        IReadOnlyDictionary<string, SkillVariantDefinition>? variants;
        int footprintRadiusCells;
        int hitsRequiredToFreeze;
        double matkRatioPercentPerHit;
        // With variants, the three flat values are 0 and each variant carries its own. Without
        // variants, the footprint is required while hits-to-Freeze and the MATK ratio are
        // optional.
        if (isHeldItemVariantSkill) {
            variants = LoadSkillVariants(skill, skillId, sourceName);
            footprintRadiusCells = 0;
            hitsRequiredToFreeze = 0;
            matkRatioPercentPerHit = 0;
        }
        else {
            variants = null;
            footprintRadiusCells = IntField("footprintRadiusCells");
            if (footprintRadiusCells < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.footprintRadiusCells.value must be >= 0, was {footprintRadiusCells}.");
            }
            hitsRequiredToFreeze = OptionalIntField(skill, skillId, sourceName, "hitsRequiredToFreeze", 0);
            // Integer bounds 0..10 inclusive: 0 means the skill adds nothing toward Freeze, and 11
            // fails.
            if (hitsRequiredToFreeze < 0 || hitsRequiredToFreeze > 10) {
                throw new DesignDataException(
                    $"{sourceName}: {skillId}.hitsRequiredToFreeze.value must be an integer between 0 and 10, was {hitsRequiredToFreeze}.");
            }
            matkRatioPercentPerHit = OptionalNumberField(skill, skillId, sourceName, "matkRatioPercentPerHit", 0);
            if (matkRatioPercentPerHit < 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.matkRatioPercentPerHit.value must be >= 0, was {matkRatioPercentPerHit}.");
            }
        }

        string actionType = ReadActionType(skill, skillId, sourceName);
        string? kind = ReadKind(skill, skillId, sourceName);
        // A Ground skill's optional footprint `shape`.
        GroundEffectShape areaShape = ReadAreaShape(skill, skillId, sourceName);
        // The meteor fields ride every Ground skill (0 on the ordinary ones).
        int meteorCount = OptionalIntField(skill, skillId, sourceName, "meteorCount", 0);
        // The meteor fields default to 0 on every Ground skill, and each only has to be
        // non-negative.
        if (meteorCount < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.meteorCount.value must be >= 0, was {meteorCount}.");
        }
        int hitsPerMeteor = OptionalIntField(skill, skillId, sourceName, "hitsPerMeteor", 0);
        if (hitsPerMeteor < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.hitsPerMeteor.value must be >= 0, was {hitsPerMeteor}.");
        }
        int meteorSplashRadiusCells = OptionalIntField(skill, skillId, sourceName, "meteorSplashRadiusCells", 0);
        if (meteorSplashRadiusCells < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.meteorSplashRadiusCells.value must be >= 0, was {meteorSplashRadiusCells}.");
        }
        double meteorShadowLeadMs = OptionalNumberField(skill, skillId, sourceName, "meteorShadowLeadMs", 0);
        if (meteorShadowLeadMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.meteorShadowLeadMs.value must be >= 0, was {meteorShadowLeadMs}.");
        }
        double stunDurationBaseMs = OptionalNumberField(skill, skillId, sourceName, "stunDurationBaseMs", 0);
        if (stunDurationBaseMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.stunDurationBaseMs.value must be >= 0, was {stunDurationBaseMs}.");
        }
        // The optional escalating-chance ladder: a non-decreasing list of step percents.
        IReadOnlyList<double>? escalatingChanceLadderPercent = ReadEscalatingChanceLadderPercent(skill, skillId, sourceName);
        // The decay gap defaults to 0 and only negative values fail; it is read whether or not a
        // ladder exists.
        double escalatingChanceDecayGapSeconds = OptionalNumberField(skill, skillId, sourceName, "escalatingChanceDecayGapSeconds", 0);
        if (escalatingChanceDecayGapSeconds < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.escalatingChanceDecayGapSeconds.value must be >= 0, was {escalatingChanceDecayGapSeconds}.");
        }
        // Slow percents, each in 0..100.
        int slowMovePercent = SlowPercentField("slowMovePercent");
        int slowCastTimePercent = SlowPercentField("slowCastTimePercent");
        int slowAttackIntervalPercent = SlowPercentField("slowAttackIntervalPercent");
        // Ground skill blocking: the melee switch, its hit cap, and the ranged-physical block range in Cells.
        bool blocksMeleePhysicalAttacksOnItsCell = OptionalBoolField(skill, skillId, sourceName, "blocksMeleePhysicalAttacksOnItsCell", false);
        // The hit cap and the ranged block range default to 0 and must be non-negative.
        int blockedHitsLimit = OptionalIntField(skill, skillId, sourceName, "blockedHitsLimit", 0);
        if (blockedHitsLimit < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.blockedHitsLimit.value must be >= 0, was {blockedHitsLimit}.");
        }
        int blocksRangedPhysicalAttacksFromCells = OptionalIntField(skill, skillId, sourceName, "blocksRangedPhysicalAttacksFromCells", 0);
        if (blocksRangedPhysicalAttacksFromCells < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.blocksRangedPhysicalAttacksFromCells.value must be >= 0, was {blocksRangedPhysicalAttacksFromCells}.");
        }
        double revealDurationMs = OptionalNumberField(skill, skillId, sourceName, "revealDurationMs", 0);
        if (revealDurationMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.revealDurationMs.value must be >= 0, was {revealDurationMs}.");
        }
        // The optional per-Held-Item range map (absent = the one rangeCells above).
        IReadOnlyDictionary<string, int>? rangeCellsByHeldItem = ReadRangeCellsByHeldItem(skill, skillId, sourceName);
        // createsNullGroundArea defaults to false and rootDurationMs to 0.
        bool createsNullGroundArea = OptionalBoolField(skill, skillId, sourceName, "createsNullGroundArea", false);
        double rootDurationMs = OptionalNumberField(skill, skillId, sourceName, "rootDurationMs", 0);
        if (rootDurationMs < 0) {
            throw new DesignDataException($"{sourceName}: {skillId}.rootDurationMs.value must be >= 0, was {rootDurationMs}.");
        }
        // The element is read here, inside the argument list, so an element error surfaces only
        // after every earlier Ground check has passed.
        return new SkillDefinition(skillId, SkillTargetingType.Ground, rangeCells, baseCastTimeMs, minCastTimeMs, skillDelayMs, cooldownMs,
            afterCastWalkDelayMs, spCost, 0, matkRatioPercentPerHit, footprintRadiusCells, durationMs, tickIntervalMs, knockbackDistanceCells,
            hitsRequiredToFreeze, freezeDurationBaseMs, actionType, variants, EventVisibility.Everyone, kind, areaShape,
            ReadElement(skill, skillId, sourceName), escalatingChanceLadderPercent, escalatingChanceDecayGapSeconds, false,
            meteorCount, hitsPerMeteor, meteorSplashRadiusCells, meteorShadowLeadMs, stunDurationBaseMs,
            slowMovePercent, slowCastTimePercent, slowAttackIntervalPercent, blocksMeleePhysicalAttacksOnItsCell, blockedHitsLimit,
            revealDurationMs, rangeCellsByHeldItem, createsNullGroundArea, rootDurationMs, 0d, 0d, 0, 0,
            blocksRangedPhysicalAttacksFromCells);
    }

    /// <summary>
    /// Absent means "casting"; a present value must be exactly "casting" or "attack".
    /// </summary>
    static string ReadActionType(JsonValue skill, string skillId, string sourceName)
    {
        if (!skill.TryGetField("actionType", out JsonValue field)) {
            return "casting";
        }
        string actionType = field.RequireField("value", $"{sourceName}: {skillId}.actionType")
            .RequireString($"{sourceName}: {skillId}.actionType.value");
        if (actionType != "casting" && actionType != "attack") {
            throw new DesignDataException($"{sourceName}: {skillId}.actionType.value must be \"casting\" or \"attack\", was \"{actionType}\".");
        }
        return actionType;
    }

    static string? ReadKind(JsonValue skill, string skillId, string sourceName)
    {
        if (!skill.TryGetField("kind", out JsonValue field)) {
            return null;
        }
        // Passed through verbatim — no enum here. A Self-targeted skill needs one (checked in
        // LoadSkillShape).
        string? kind = field.RequireField("value", $"{sourceName}: {skillId}.kind").RequireString($"{sourceName}: {skillId}.kind.value");
        // Whitespace-only kinds fail, so any non-null kind has visible text.
        if (string.IsNullOrWhiteSpace(kind)) {
            throw new DesignDataException($"{sourceName}: {skillId}.kind.value must be a non-empty string when present.");
        }
        return kind;
    }

    /// <summary>
    /// Returns null when absent, so callers can fall back to rangeCells. When present, it must be a
    /// non-empty object mapping Held Item ids to wrapped integer ranges of at least 1.
    /// </summary>
    static IReadOnlyDictionary<string, int>? ReadRangeCellsByHeldItem(JsonValue skill, string skillId, string sourceName)
    {
        if (!skill.TryGetField("rangeCellsByHeldItem", out JsonValue field)) {
            return null;
        }
        var heldItemContext = $"{sourceName}: {skillId}.rangeCellsByHeldItem";
        JsonValue mapValue = field.RequireField("value", heldItemContext);
        if (mapValue.Type != JsonType.Object) {
            throw new DesignDataException($"{heldItemContext}.value: expected a JSON object keyed by Held Item id.");
        }
        IReadOnlyDictionary<string, JsonValue> members = mapValue.RequireObjectMembers($"{heldItemContext}.value");
        if (members.Count == 0) {
            throw new DesignDataException($"{heldItemContext}.value must name at least one Held Item id when present.");
        }
        var map = new Dictionary<string, int>();
        foreach (KeyValuePair<string, JsonValue> member in members) {
            string heldItemId = member.Key;
            if (string.IsNullOrWhiteSpace(heldItemId)) {
                throw new DesignDataException($"{heldItemContext}.value has a Held Item id that is empty or whitespace.");
            }
            // Each entry is wrapped itself: "staffAndShield": {"value": 3} gives that item a range
            // of 3. The ids are not matched against any Held Item list here.
            int rangeCells = RequireIntField(member.Value, $"{skillId}.rangeCellsByHeldItem.value.{heldItemId}.value", sourceName);
            if (rangeCells < 1) {
                throw new DesignDataException($"{heldItemContext}.value.{heldItemId}.value must be >= 1, was {rangeCells}.");
            }
            map[heldItemId] = rangeCells;
        }
        return map;
    }

    /// <summary>
    /// Absent returns null; a present element must be a non-blank string and is passed through as
    /// written.
    /// </summary>
    static string? ReadElement(JsonValue skill, string skillId, string sourceName)
    {
        if (!skill.TryGetField("element", out JsonValue field)) {
            return null;
        }
        // String, not an enum.
        string? element = field.RequireField("value", $"{sourceName}: {skillId}.element").RequireString($"{sourceName}: {skillId}.element.value");
        if (string.IsNullOrWhiteSpace(element)) {
            throw new DesignDataException($"{sourceName}: {skillId}.element.value must be a non-empty string when present.");
        }
        return element;
    }

    // `escalatingChanceLadderPercent`: optional; a non-decreasing list of percents, each in [0, 100],
    // in step order.
    static IReadOnlyList<double>? ReadEscalatingChanceLadderPercent(JsonValue skill, string skillId, string sourceName)
    {
        if (!skill.TryGetField("escalatingChanceLadderPercent", out JsonValue field)) {
            return null;
        }
        var ladderContext = $"{sourceName}: {skillId}.escalatingChanceLadderPercent";
        IReadOnlyList<JsonValue> ladderValue = field.RequireField("value", ladderContext).RequireArray($"{ladderContext}.value");
        if (ladderValue.Count == 0) {
            throw new DesignDataException($"{ladderContext}.value must declare at least one step.");
        }
        // A fixed-size array keeps the steps in authored order and lets each step be compared with
        // the one before it.
        var ladder = new double[ladderValue.Count];
        for (int index = 0; index < ladderValue.Count; index++) {
            double percent = ladderValue[index].RequireNumber($"{ladderContext}.value[{index}]");
            if (percent < 0.0 || percent > 100.0) {
                throw new DesignDataException($"{ladderContext}.value[{index}] must be in [0, 100], was {percent}.");
            }
            // Equal neighbours are allowed, so [10, 25, 25, 60] passes, while [10, 5] fails at
            // step 1.
            if (index > 0 && percent < ladder[index - 1]) {
                throw new DesignDataException(
                    $"{ladderContext}.value must be non-decreasing (step {index} = {percent} is below step {index - 1} = {ladder[index - 1]}).");
            }
            ladder[index] = percent;
        }
        return ladder;
    }

    // `shape`: optional, one of "circle" / "square" / "evenSquare", defaulting to "square" when absent.
    static GroundEffectShape ReadAreaShape(JsonValue skill, string skillId, string sourceName)
    {
        // Absent gives Square; a present value must be one of the three exact names.
        if (!skill.TryGetField("shape", out JsonValue field)) {
            return GroundEffectShape.Square;
        }
        string shapeValue = field.RequireField("value", $"{sourceName}: {skillId}.shape").RequireString($"{sourceName}: {skillId}.shape.value");
        switch (shapeValue)
        {
            case "circle":
                return GroundEffectShape.Circle;
            case "square":
                return GroundEffectShape.Square;
            case "evenSquare":
                return GroundEffectShape.EvenSquare;
            default:
                throw new DesignDataException($"{sourceName}: {skillId}.shape.value must be \"circle\", \"square\" or \"evenSquare\", was \"{shapeValue}\".");
        }
    }

    // A skill's `variants`, keyed by Held Item id. Every id in SkillVariantHeldItemIds is required;
    // a missing one fails at load with an explicit "missing required variant" error.
    static IReadOnlyDictionary<string, SkillVariantDefinition> LoadSkillVariants(JsonValue skill, string skillId, string sourceName)
    {
        // Once the variants member exists, its value must be an object keyed by Held Item id.
        JsonValue variantsValue = skill.RequireField("variants", sourceName).RequireField("value", $"{sourceName}: {skillId}.variants");
        if (variantsValue.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: {skillId}.variants.value: expected a JSON object keyed by Held Item id.");
        }

        var variants = new Dictionary<string, SkillVariantDefinition>();
        // Only the required ids are visited, so a missing id fails and an extra id is never read.
        foreach (string heldItemId in SkillVariantHeldItemIds) {
            if (!variantsValue.TryGetField(heldItemId, out JsonValue variantField)) {
                throw new DesignDataException($"{sourceName}: {skillId}.variants.value is missing required variant \"{heldItemId}\".");
            }
            if (variantField.Type != JsonType.Object) {
                throw new DesignDataException($"{sourceName}: {skillId}.variants.value.{heldItemId}: expected a JSON object.");
            }
            var variantContext = $"{skillId}.variants.value.{heldItemId}";
            bool HasVariantField(string name) => variantField.TryGetField(name, out _);
            double RequiredVariantNumberField(string name) =>
                RequireNumberField(variantField.RequireField(name, sourceName), $"{variantContext}.{name}.value", sourceName);
            bool hasFootprintRadiusCells = HasVariantField("footprintRadiusCells");
            // The footprint is optional per variant, 0 when absent. When present it is read as a
            // double so fractions can be caught: 2 passes, while 2.5 and 0 fail.
            double footprintRadiusCells = hasFootprintRadiusCells ? RequiredVariantNumberField("footprintRadiusCells") : 0;
            // If footprint radius is present, it must be a whole number >= 1.
            if (hasFootprintRadiusCells) {
                if (footprintRadiusCells < 1 || footprintRadiusCells != System.Math.Floor(footprintRadiusCells)) {
                    throw new DesignDataException($"{sourceName}: {skillId}.variants.value.{heldItemId}.footprintRadiusCells.value must be a positive integer, was {footprintRadiusCells}.");
                }
            }
            bool hasHitsRequiredToFreeze = HasVariantField("hitsRequiredToFreeze");
            // When present, hits-to-Freeze must be a whole number in 1..10. An absent field gives
            // 0, the only way to get 0 here.
            double hitsRequiredToFreeze = hasHitsRequiredToFreeze ? RequiredVariantNumberField("hitsRequiredToFreeze") : 0;
            // If hits required to freeze is present, it must be an integer between 1 and 10.
            if (hasHitsRequiredToFreeze) {
                if (hitsRequiredToFreeze < 1 || hitsRequiredToFreeze > 10 || hitsRequiredToFreeze != System.Math.Floor(hitsRequiredToFreeze)) {
                    throw new DesignDataException($"{sourceName}: {skillId}.variants.value.{heldItemId}.hitsRequiredToFreeze.value must be an integer between 1 and 10, was {hitsRequiredToFreeze}.");
                }
            }
            bool hasMatkRatio = HasVariantField("matkRatioPercentPerHit");
            double matkRatioPercentPerHit = hasMatkRatio ? RequiredVariantNumberField("matkRatioPercentPerHit") : 0;
            // If MATK ratio is present, it must be > 0
            if (hasMatkRatio && matkRatioPercentPerHit <= 0) {
                // The MATK ratio is optional, but a present one must be strictly positive.
                throw new DesignDataException($"{sourceName}: {skillId}.variants.value.{heldItemId}.matkRatioPercentPerHit.value must be > 0, was {matkRatioPercentPerHit}.");
            }
            // castTimeMultiplier defaults to 1 and must be above zero.
            double castTimeMultiplier = HasVariantField("castTimeMultiplier") ? RequiredVariantNumberField("castTimeMultiplier") : 1;
            if (castTimeMultiplier <= 0) {
                throw new DesignDataException($"{sourceName}: {skillId}.variants.value.{heldItemId}.castTimeMultiplier.value must be > 0, was {castTimeMultiplier}.");
            }
            // The doubles are cast to int only after the whole-number checks, so the cast drops no
            // fraction.
            variants[heldItemId] = new SkillVariantDefinition(heldItemId, (int)footprintRadiusCells, (int)hitsRequiredToFreeze, matkRatioPercentPerHit, castTimeMultiplier);
        }
        return variants;
    }

    // Loads just data/statuses.json's "freeze" block as a FreezeStatusDefinition.
    public static FreezeStatusDefinition LoadFreezeStatus(string json, string sourceName = "statuses.json")
    {
        // Reads only the freeze block; any other statuses in the file are ignored by this method.
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        JsonValue status = root.RequireField("freeze", sourceName);
        int IntField(string name) => RequireIntField(status.RequireField(name, sourceName), $"freeze.{name}.value", sourceName);
        double NumberField(string name) => RequireNumberField(status.RequireField(name, sourceName), $"freeze.{name}.value", sourceName);
        if (status.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: freeze: expected a JSON object.");
        }
        // Both multipliers are wrapped integers and may be 0; the duration floor is a wrapped
        // number that only has to be non-negative.
        int defMultiplierPercent = IntField("defMultiplierPercent");
        int mdefMultiplierPercent = IntField("mdefMultiplierPercent");
        double durationFloorMs = NumberField("durationFloorMs");
        if (defMultiplierPercent < 0) {
            throw new DesignDataException($"{sourceName}: freeze.defMultiplierPercent.value must be >= 0, was {defMultiplierPercent}.");
        }
        if (mdefMultiplierPercent < 0) {
            throw new DesignDataException($"{sourceName}: freeze.mdefMultiplierPercent.value must be >= 0, was {mdefMultiplierPercent}.");
        }
        if (durationFloorMs < 0) {
            throw new DesignDataException($"{sourceName}: freeze.durationFloorMs.value must be >= 0, was {durationFloorMs}.");
        }
        return new FreezeStatusDefinition(defMultiplierPercent, mdefMultiplierPercent, durationFloorMs);
    }

    // Loads every statuses.json entry's required `dispellable` boolean wrapper, keyed by status id.
    public static IReadOnlyDictionary<string, bool> LoadStatusDispellability(string json, string sourceName = "statuses.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        // Ordinal keys, so status ids that differ only in case stay distinct.
        var dispellability = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonValue> member in root.RequireObjectMembers(sourceName)) {
            if (member.Key == "note") {
                continue;
            }
            // Every non-note member is a status and must carry dispellable with a boolean value;
            // one missing flag fails the whole load.
            JsonValue dispellableField = member.Value.RequireField("dispellable", $"{sourceName}: {member.Key}").RequireField("value", $"{sourceName}: {member.Key}.dispellable");
            dispellability[member.Key] = dispellableField.RequireBool($"{sourceName}: {member.Key}.dispellable.value");
        }
        return dispellability;
    }

    // The ids of the statuses whose optional `speedBuff` flag is true (absent means false).
    public static IReadOnlyCollection<string> LoadSpeedBuffStatusIds(string json, string sourceName = "statuses.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        var ids = new List<string>();
        foreach (KeyValuePair<string, JsonValue> member in root.RequireObjectMembers(sourceName)) {
            if (member.Key == "note") {
                continue;
            }
            // Short-circuit: the value wrapper is only demanded when speedBuff exists, and only a
            // true value adds the id.
            if (member.Value.TryGetField("speedBuff", out JsonValue speedBuffField)
                && speedBuffField.RequireField("value", $"{sourceName}: {member.Key}.speedBuff")
                    .RequireBool($"{sourceName}: {member.Key}.speedBuff.value")) {
                ids.Add(member.Key);
            }
        }
        ids.Sort(StringComparer.Ordinal); // Id order, never data order.
        return ids;
    }

    // Each status's required polarity and its optional `endsWithoutHeldItem` breaker, from statuses.json.
    public static StatusRuleTable LoadStatusRules(string json, string sourceName = "statuses.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        // Every status needs a polarity; the held-item breaker is optional and only recorded when
        // present.
        var polarities = new Dictionary<string, StatusPolarity>(StringComparer.Ordinal);
        var breakers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonValue> member in root.RequireObjectMembers(sourceName)) {
            if (member.Key == "note") {
                continue;
            }
            string polarityContext = $"{sourceName}: {member.Key}.polarity";
            JsonValue polarityField = member.Value.RequireField("polarity", $"{sourceName}: {member.Key}");
            string polarityValue = polarityField.RequireField("value", polarityContext).RequireString($"{polarityContext}.value");
            switch (polarityValue)
            {
                case "buff": polarities[member.Key] = StatusPolarity.Buff; break;
                case "debuff": polarities[member.Key] = StatusPolarity.Debuff; break;
                case "neither": polarities[member.Key] = StatusPolarity.Neither; break;
                default: throw new DesignDataException($"{polarityContext}.value must be \"buff\", \"debuff\" or \"neither\", was \"{polarityValue}\".");
            }
            // The breaker names a Held Item id as a non-empty string; it is not matched against
            // any held-item list here.
            if (member.Value.TryGetField("endsWithoutHeldItem", out JsonValue breakerField))
            {
                string breakerContext = $"{sourceName}: {member.Key}.endsWithoutHeldItem";
                string breakerValue = breakerField.RequireField("value", breakerContext).RequireString($"{breakerContext}.value");
                if (string.IsNullOrEmpty(breakerValue)) {
                    throw new DesignDataException($"{breakerContext}.value must name a Held Item id.");
                }
                breakers[member.Key] = breakerValue;
            }
        }
        return new StatusRuleTable(polarities, breakers);
    }

    // data/elements.json — the element interaction table: a default multiplier plus explicit
    // (attack, defense) rows; an explicit `"value": 0` row is a real 0% cell.
    public static ElementTable LoadElementTable(string json, string sourceName = "elements.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        // The default multiplier covers every pair without an explicit row, and it only has to be
        // non-negative.
        double defaultMultiplierPercent = RequireNumberField(root.RequireField("defaultMultiplierPercent", sourceName), "defaultMultiplierPercent.value", sourceName);
        if (defaultMultiplierPercent < 0) {
            throw new DesignDataException($"{sourceName}: defaultMultiplierPercent.value must be >= 0, was {defaultMultiplierPercent}.");
        }

        // Each row is doubly wrapped: its value member is an object holding another value number,
        // so a row reads "value": {"value": 150}.
        IReadOnlyList<JsonValue> rowsValue = root.RequireField("rows", sourceName).RequireArray($"{sourceName}: rows");
        var cells = new Dictionary<(string Attack, string Defense), double>();
        for (int index = 0; index < rowsValue.Count; index++) {
            var rowContext = $"{sourceName}: rows[{index}]";
            JsonValue row = rowsValue[index];
            string attack = row.RequireField("attack", rowContext).RequireString($"{rowContext}.attack");
            string defense = row.RequireField("defense", rowContext).RequireString($"{rowContext}.defense");
            double percent = RequireNumberField(row.RequireField("value", rowContext), $"{rowContext}.value.value", sourceName);
            if (string.IsNullOrWhiteSpace(attack)) {
                throw new DesignDataException($"{rowContext}.attack must be a non-empty string.");
            }
            if (string.IsNullOrWhiteSpace(defense)) {
                throw new DesignDataException($"{rowContext}.defense must be a non-empty string.");
            }
            if (percent < 0) {
                throw new DesignDataException($"{rowContext}.value.value must be >= 0, was {percent}.");
            }
            // TryAdd refuses a repeated (attack, defense) pair. The pair is ordered, so (fire,
            // water) and (water, fire) are separate cells.
            if (!cells.TryAdd((attack, defense), percent)) {
                throw new DesignDataException($"{sourceName}: rows has a duplicate (attack, defense) pair (\"{attack}\", \"{defense}\").");
            }
        }
        // An explicit 0 row is stored like any other and is kept apart from pairs that have no
        // row.
        return new ElementTable(cells, defaultMultiplierPercent);
    }

    // data/keymap.json — every control's physical key: the two fixed bindings plus one per skill switch.
    public static KeymapConfig LoadKeymapConfig(string json, string sourceName = "keymap.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        // The two fixed bindings are read by name first, so a missing one fails before the skill
        // switches are collected.
        JsonValue bindings = root.RequireField("bindings", sourceName);
        if (bindings.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: bindings: expected a JSON object.");
        }
        string characterLook = bindings.RequireField("characterLook", sourceName).RequireField("value", $"{sourceName}: bindings.characterLook").RequireString($"{sourceName}: bindings.characterLook.value");
        if (string.IsNullOrWhiteSpace(characterLook)) {
            throw new DesignDataException($"{sourceName}: bindings.characterLook.value must be a non-empty key name.");
        }
        string heldItemSwitch = bindings.RequireField("heldItemSwitch", sourceName).RequireField("value", $"{sourceName}: bindings.heldItemSwitch").RequireString($"{sourceName}: bindings.heldItemSwitch.value");
        if (string.IsNullOrWhiteSpace(heldItemSwitch)) {
            throw new DesignDataException($"{sourceName}: bindings.heldItemSwitch.value must be a non-empty key name.");
        }
        var skillSwitches = new Dictionary<string, string>();
        // Every binding other than the two fixed ones becomes a skill switch keyed by its member
        // name, so any extra name is accepted as a new switch.
        foreach (KeyValuePair<string, JsonValue> member in bindings.RequireObjectMembers(sourceName)) {
            if (member.Key == "characterLook" || member.Key == "heldItemSwitch") {
                continue;
            }
            string key = member.Value.RequireField("value", $"{sourceName}: bindings.{member.Key}")
                .RequireString($"{sourceName}: bindings.{member.Key}.value");
            if (string.IsNullOrWhiteSpace(key)) {
                throw new DesignDataException($"{sourceName}: bindings.{member.Key}.value must be a non-empty key name.");
            }
            skillSwitches[member.Key] = key;
        }
        return new KeymapConfig(skillSwitches, characterLook, heldItemSwitch);
    }

    // data/vfx.json — the VFX authoring sheet: "skills" and "sharedVisuals" entry maps.
    // Structural validation only, plus the fixed vocabularies above.
    public static VfxSheet LoadVfxSheet(string json, string sourceName = "vfx.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        // Both maps are required and parsed by the same routine; mapName only changes the error
        // paths and the castElement rule.
        Dictionary<string, VfxSheetEntry> skills = ParseVfxEntries(root.RequireField("skills", sourceName), sourceName, "skills");
        Dictionary<string, VfxSheetEntry> sharedVisuals = ParseVfxEntries(root.RequireField("sharedVisuals", sourceName), sourceName, "sharedVisuals");
        return new VfxSheet(skills, sharedVisuals);
    }

    /// <summary>
    /// Parses one map of VFX entries. Each entry needs a display name, an roName, at least one
    /// known template, an roSource block, five visual strings and a visibility list, with optional
    /// classes, castElement and castKind.
    /// </summary>
    static Dictionary<string, VfxSheetEntry> ParseVfxEntries(JsonValue mapField, string sourceName, string mapName)
    {
        IReadOnlyDictionary<string, JsonValue> members = mapField.RequireObjectMembers($"{sourceName}: {mapName}");
        var entries = new Dictionary<string, VfxSheetEntry>(members.Count);
        foreach (KeyValuePair<string, JsonValue> member in members) {
            string id = member.Key;
            string entryContext = $"{sourceName}: {mapName}.{id}";
            JsonValue entryJson = member.Value;
            if (entryJson.Type != JsonType.Object) {
                throw new DesignDataException($"{entryContext}: expected a JSON object.");
            }
            string displayName = entryJson.RequireField("displayName", entryContext).RequireString($"{entryContext}.displayName");
            if (string.IsNullOrWhiteSpace(displayName)) {
                throw new DesignDataException($"{entryContext}.displayName must be a non-empty string.");
            }
            // roName is required but may be empty, unlike displayName.
            string roName = entryJson.RequireField("roName", entryContext).RequireString($"{entryContext}.roName");
            var classes = new List<string>();
            // Classes are optional; each listed item must be a string and is kept as written.
            if (entryJson.TryGetField("classes", out JsonValue? classesField)) {
                IReadOnlyList<JsonValue> classesValue = classesField.RequireArray($"{entryContext}.classes");
                for (int index = 0; index < classesValue.Count; index++) {
                    classes.Add(classesValue[index].RequireString($"{entryContext}.classes[{index}]"));
                }
            }
            // At least one template is required, and each must be in VfxTemplateVocabulary.
            IReadOnlyList<JsonValue> templatesValue = entryJson.RequireField("templates", entryContext).RequireArray($"{entryContext}.templates");
            if (templatesValue.Count == 0) {
                throw new DesignDataException($"{entryContext}.templates must not be empty.");
            }
            var templates = new List<string>(templatesValue.Count);
            for (int index = 0; index < templatesValue.Count; index++) {
                string template = templatesValue[index].RequireString($"{entryContext}.templates[{index}]");
                if (!VfxTemplateVocabulary.Contains(template)) {
                    throw new DesignDataException($"{entryContext}.templates[{index}] \"{template}\" is not one of vfx-direction.md's shared templates.");
                }
                templates.Add(template);
            }
            // roSource is a required nested object holding the folder, the effect ids and the art
            // status.
            JsonValue roSourceValue = entryJson.RequireField("roSource", entryContext);
            string extractionFolder = roSourceValue.RequireField("extractionFolder", $"{entryContext}.roSource").RequireString($"{entryContext}.roSource.extractionFolder");
            if (string.IsNullOrWhiteSpace(extractionFolder)) {
                throw new DesignDataException($"{entryContext}.roSource.extractionFolder must be a non-empty string.");
            }
            IReadOnlyList<JsonValue> effectIdsValue = roSourceValue.RequireField("effectIds", $"{entryContext}.roSource").RequireArray($"{entryContext}.roSource.effectIds");
            var effectIds = new List<string>(effectIdsValue.Count);
            for (int index = 0; index < effectIdsValue.Count; index++) {
                var effectContext = $"{entryContext}.roSource.effectIds[{index}]";
                JsonValue effectIdValue = effectIdsValue[index];
                // Effect ids may be numbers or strings. A number is stored as invariant-culture
                // text, so 42 becomes "42", and a negative number fails; any other JSON type
                // fails.
                switch (effectIdValue.Type) {
                    case JsonType.Number:
                        int numericId = effectIdValue.RequireInt(effectContext);
                        if (numericId < 0) {
                            throw new DesignDataException($"{effectContext} must be >= 0, was {numericId}.");
                        }
                        effectIds.Add(numericId.ToString(CultureInfo.InvariantCulture));
                        break;
                    case JsonType.String:
                        string stringId = effectIdValue.RequireString(effectContext);
                        if (string.IsNullOrWhiteSpace(stringId)) {
                            throw new DesignDataException($"{effectContext} must be a non-empty string.");
                        }
                        effectIds.Add(stringId);
                        break;
                    default:
                        throw new DesignDataException($"{effectContext}: expected a number or a string but found {effectIdValue.Type}.");
                }
            }
            // The art status is checked against a fixed three-word vocabulary.
            string artStatus = roSourceValue.RequireField("artStatus", $"{entryContext}.roSource").RequireString($"{entryContext}.roSource.artStatus");
            if (!VfxArtStatusVocabulary.Contains(artStatus)) {
                throw new DesignDataException($"{entryContext}.roSource.artStatus must be one of full/approximate/missing, was \"{artStatus}\".");
            }
            // A required, non-blank string member of the entry, reported with the entry's path.
            string RequireVisualField(string name)
            {
                string text = entryJson.RequireField(name, entryContext).RequireString($"{entryContext}.{name}");
                if (string.IsNullOrWhiteSpace(text)) {
                    throw new DesignDataException($"{entryContext}.{name} must be a non-empty string.");
                }
                return text;
            }
            string telegraph = RequireVisualField("telegraph");
            string castVisual = RequireVisualField("castVisual");
            string hitVisual = RequireVisualField("hitVisual");
            string statusVisual = RequireVisualField("statusVisual");
            string viewerScope = RequireVisualField("viewerScope");
            // Levels must come from A, B and C with no repeats; an empty list is allowed.
            IReadOnlyList<JsonValue> buffValue = entryJson.RequireField("buffVisibilityLevels", entryContext).RequireArray($"{entryContext}.buffVisibilityLevels");
            var buffVisibilityLevels = new List<string>(buffValue.Count);
            var seenBuffLevels = new HashSet<string>();
            for (int index = 0; index < buffValue.Count; index++) {
                string level = buffValue[index].RequireString($"{entryContext}.buffVisibilityLevels[{index}]");
                if (!VfxBuffVisibilityLevelVocabulary.Contains(level)) {
                    throw new DesignDataException($"{entryContext}.buffVisibilityLevels[{index}] must be one of A/B/C, was \"{level}\".");
                }
                if (!seenBuffLevels.Add(level)) {
                    throw new DesignDataException($"{entryContext}.buffVisibilityLevels has a duplicate level \"{level}\".");
                }
                buffVisibilityLevels.Add(level);
            }
            // A "cast element" hint: a "skills" entry whose templates include "castCircle" MUST carry
            // one, and nothing else may. Every other template/map combination leaves the field null.
            bool hasCastCircleTemplate = templates.Contains("castCircle");
            // castElement is required exactly when the entry is in skills and uses castCircle. A
            // skills entry with castCircle but no castElement fails, and a sharedVisuals entry
            // carrying castElement fails even if it uses castCircle.
            bool expectsCastKindElement = hasCastCircleTemplate && mapName == "skills";
            string? castElement = null;
            if (entryJson.TryGetField("castElement", out JsonValue? castElementField)) {
                if (!expectsCastKindElement) {
                    throw new DesignDataException($"{entryContext}.castElement is only valid on a \"skills\" entry whose templates include \"castCircle\".");
                }
                castElement = castElementField.RequireString($"{entryContext}.castElement");
                if (!VfxCastElementVocabulary.Contains(castElement)) {
                    throw new DesignDataException($"{entryContext}.castElement must be one of neutral/water/earth/fire/wind/poison/holy/dark/ghost/undead, was \"{castElement}\".");
                }
            } else if (expectsCastKindElement) {
                throw new DesignDataException($"{entryContext}.castElement is required on a \"skills\" entry whose templates include \"castCircle\".");
            }
            // `castKind` hint: optional, one of "timed" / "instant".
            string? castKind = null;
            // castKind is optional on any entry, with no tie to templates or map.
            if (entryJson.TryGetField("castKind", out JsonValue? castKindField)) {
                castKind = castKindField.RequireString($"{entryContext}.castKind");
                if (!VfxCastKindVocabulary.Contains(castKind)) {
                    throw new DesignDataException($"{entryContext}.castKind must be \"timed\" or \"instant\", was \"{castKind}\".");
                }
            }
            // The member name doubles as the entry id, so ids are unique within one map.
            entries.Add(id, new VfxSheetEntry(id, displayName, roName, classes, templates, extractionFolder,
                effectIds, artStatus, telegraph, castVisual, hitVisual,
                statusVisual, buffVisibilityLevels, viewerScope, castElement, castKind));
        }
        return entries;
    }

    // data/classes.json — every selectable class, keyed by class id.
    public static IReadOnlyDictionary<string, ClassDefinition> LoadClasses(string json, string sourceName = "classes.json")
    {
        JsonValue root = JsonParser.Parse(json, sourceName);
        if (root.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: expected a top-level JSON object.");
        }
        var classes = new Dictionary<string, ClassDefinition>();
        // Every member except the top-level note is a class, keyed by its member name.
        foreach (KeyValuePair<string, JsonValue> member in root.RequireObjectMembers(sourceName)) {
            if (member.Key == "note") {
                continue;
            }
            classes[member.Key] = LoadClass(member.Value, member.Key, sourceName);
        }
        return classes;
    }

    /// <summary>
    /// Builds one class from wrapped base stats, its held items, skill ids and preset builds, plus
    /// optional walking-cast, rig and mount settings.
    /// </summary>
    static ClassDefinition LoadClass(JsonValue classValue, string classId, string sourceName)
    {
        if (classValue.Type != JsonType.Object) {
            throw new DesignDataException($"{sourceName}: {classId}: expected a JSON object.");
        }
        // HP must be above 0, SP may be 0, and carry capacity must be above 0.
        int baseHp = RequireIntField(classValue.RequireField("baseHp", sourceName), $"{classId}.baseHp.value", sourceName);
        int baseSp = RequireIntField(classValue.RequireField("baseSp", sourceName), $"{classId}.baseSp.value", sourceName);
        int baseCarryCapacity = RequireIntField(classValue.RequireField("baseCarryCapacity", sourceName), $"{classId}.baseCarryCapacity.value", sourceName);
        if (baseHp <= 0) {
            throw new DesignDataException($"{sourceName}: {classId}.baseHp.value must be > 0, was {baseHp}.");
        }
        if (baseSp < 0) {
            throw new DesignDataException($"{sourceName}: {classId}.baseSp.value must be >= 0, was {baseSp}.");
        }
        if (baseCarryCapacity <= 0) {
            throw new DesignDataException($"{sourceName}: {classId}.baseCarryCapacity.value must be > 0, was {baseCarryCapacity}.");
        }
        (IReadOnlyList<HeldItemDefinition> heldItems, string defaultHeldItemId) = LoadClassHeldItems(classValue, classId, sourceName);
        // Skill ids are taken as written; they are not checked against the skill catalog here.
        IReadOnlyList<string> skillIds = LoadSkillIds(classValue, classId, sourceName);
        IReadOnlyList<BuildPreset> presetBuilds = LoadPresetBuilds(classValue, classId, sourceName);
        // The class's walking-cast flag: optional, false when absent.
        bool walkingCast = classValue.TryGetField("walkingCast", out JsonValue? walkingCastField)
            && walkingCastField.RequireField("value", $"{sourceName}: {classId}.walkingCast").RequireBool($"{sourceName}: {classId}.walkingCast.value");
        // The rig id: optional, defaults "warlock".
        string rigId = "warlock";
        // An absent rig keeps the "warlock" default, while a present one must be a non-empty
        // wrapped string.
        if (classValue.TryGetField("rig", out JsonValue? rigField)) {
            rigId = rigField.RequireField("value", $"{sourceName}: {classId}.rig").RequireString($"{sourceName}: {classId}.rig.value");
            if (string.IsNullOrEmpty(rigId)) {
                throw new DesignDataException($"{sourceName}: {classId}.rig.value must name a rig id.");
            }
        }
        // Mount: an optional block carrying the mounted move speed percent (0 when absent).
        double mountMoveSpeedPercent = 0;
        // Once a mount block exists, its moveSpeedPercent is required and must be in 0..100;
        // without a mount the percent is 0.
        if (classValue.TryGetField("mount", out JsonValue? mountField)) {
            mountMoveSpeedPercent = RequireNumberField(
                mountField.RequireField("moveSpeedPercent", $"{sourceName}: {classId}.mount"),
                "mount.moveSpeedPercent.value", $"{sourceName}: {classId}");
            if (mountMoveSpeedPercent < 0 || mountMoveSpeedPercent > 100) {
                throw new DesignDataException($"{sourceName}: {classId}.mount.moveSpeedPercent.value must be in [0, 100], was {mountMoveSpeedPercent}.");
            }
        }
        return new ClassDefinition(classId, baseHp, baseSp, baseCarryCapacity, heldItems, defaultHeldItemId, skillIds, presetBuilds, walkingCast, rigId, mountMoveSpeedPercent);
    }

    // A class's held items: interval and ATK are required per entry; MATK and the two rules are optional.
    static (IReadOnlyList<HeldItemDefinition> HeldItems, string DefaultHeldItemId) LoadClassHeldItems(JsonValue classValue, string classId, string sourceName)
    {
        // Unlike the archetype's held items, the interval and ATK are required here.
        IReadOnlyList<JsonValue> heldItemValues = classValue.RequireField("heldItems", sourceName)
            .RequireField("value", $"{sourceName}: {classId}.heldItems").RequireArray($"{sourceName}: {classId}.heldItems.value");
        if (heldItemValues.Count == 0) {
            throw new DesignDataException($"{sourceName}: {classId}.heldItems.value must not be empty.");
        }
        var heldItems = new List<HeldItemDefinition>(heldItemValues.Count);
        var seenIds = new HashSet<string>();
        for (int index = 0; index < heldItemValues.Count; index++) {
            var context = $"{sourceName}: {classId}.heldItems.value[{index}]";
            JsonValue entry = heldItemValues[index];
            string id = entry.RequireField("id", context).RequireString($"{context}.id");
            string displayName = entry.RequireField("displayName", context).RequireString($"{context}.displayName");
            // The held item's cast interval: required.
            int baseIntervalMs = entry.RequireField("baseIntervalMs", context).RequireInt($"{context}.baseIntervalMs");
            // The held item's ATK: required.
            int baseAtk = entry.RequireField("baseAtk", context).RequireInt($"{context}.baseAtk");
            // The held item's MATK: optional, default 0.
            int baseMatk = entry.TryGetField("baseMatk", out JsonValue? matkField) ? matkField.RequireInt($"{context}.baseMatk") : 0;
            // Its shield rule: optional, default false.
            bool hasShield = entry.TryGetField("hasShield", out JsonValue? shieldField) && shieldField.RequireBool($"{context}.hasShield");
            // Its two-hand-staff cast reduction rule: optional, default false.
            bool grantsTwoHandStaffCastReduction = entry.TryGetField("grantsTwoHandStaffCastReduction", out JsonValue? twoHandField)
                && twoHandField.RequireBool($"{context}.grantsTwoHandStaffCastReduction");
            // Every field is read before any check, so a missing number is reported ahead of a
            // blank id or name.
            if (string.IsNullOrWhiteSpace(id)) {
                throw new DesignDataException($"{context}.id must be a non-empty string.");
            }
            if (string.IsNullOrWhiteSpace(displayName)) {
                throw new DesignDataException($"{context}.displayName must be a non-empty string.");
            }
            if (baseIntervalMs <= 0) {
                throw new DesignDataException($"{context}.baseIntervalMs must be > 0, was {baseIntervalMs}.");
            }
            if (baseAtk < 0) {
                throw new DesignDataException($"{context}.baseAtk must be >= 0, was {baseAtk}.");
            }
            if (baseMatk < 0) {
                throw new DesignDataException($"{context}.baseMatk must be >= 0, was {baseMatk}.");
            }
            // Duplicates are checked after the value checks, so a bad value in a duplicate entry
            // is reported first.
            if (!seenIds.Add(id)) {
                throw new DesignDataException($"{sourceName}: {classId}.heldItems.value has a duplicate id \"{id}\".");
            }
            heldItems.Add(new HeldItemDefinition(id, displayName, baseIntervalMs, baseAtk, baseMatk, hasShield, grantsTwoHandStaffCastReduction));
        }
        // The default id must name one of the ids collected above.
        string defaultHeldItemId = classValue.RequireField("defaultHeldItemId", sourceName)
            .RequireField("value", $"{sourceName}: {classId}.defaultHeldItemId").RequireString($"{sourceName}: {classId}.defaultHeldItemId.value");
        if (string.IsNullOrWhiteSpace(defaultHeldItemId)) {
            throw new DesignDataException($"{sourceName}: {classId}.defaultHeldItemId.value must be a non-empty string.");
        }
        if (!seenIds.Contains(defaultHeldItemId)) {
            throw new DesignDataException($"{sourceName}: {classId}.defaultHeldItemId.value \"{defaultHeldItemId}\" doesn't match any {classId}.heldItems.value id.");
        }
        return (heldItems, defaultHeldItemId);
    }

    /// <summary>
    /// Reads the class's wrapped array of skill ids in order. An empty array is accepted, and each
    /// element must be non-blank.
    /// </summary>
    static IReadOnlyList<string> LoadSkillIds(JsonValue classValue, string classId, string sourceName)
    {
        IReadOnlyList<JsonValue> skillValues = classValue.RequireField("skillIds", sourceName)
            .RequireField("value", $"{sourceName}: {classId}.skillIds").RequireArray($"{sourceName}: {classId}.skillIds.value");
        var ids = new List<string>(skillValues.Count);
        for (int index = 0; index < skillValues.Count; index++) {
            string id = skillValues[index].RequireString($"{sourceName}: {classId}.skillIds.value[{index}]");
            if (string.IsNullOrWhiteSpace(id)) {
                throw new DesignDataException($"{sourceName}: {classId}.skillIds.value[{index}] must be a non-empty string.");
            }
            ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Reads at least one preset build. Each has a unique non-blank id, a display name and five
    /// wrapped stats, and the stats must pass World.ValidateBuild.
    /// </summary>
    static IReadOnlyList<BuildPreset> LoadPresetBuilds(JsonValue classValue, string classId, string sourceName)
    {
        IReadOnlyList<JsonValue> presetValues = classValue.RequireField("presetBuilds", sourceName)
            .RequireField("value", $"{sourceName}: {classId}.presetBuilds").RequireArray($"{sourceName}: {classId}.presetBuilds.value");
        if (presetValues.Count == 0) {
            throw new DesignDataException($"{sourceName}: {classId}.presetBuilds.value must list at least one preset.");
        }
        var presets = new List<BuildPreset>(presetValues.Count);
        var seenIds = new HashSet<string>();
        for (int index = 0; index < presetValues.Count; index++) {
            var context = $"{sourceName}: {classId}.presetBuilds.value[{index}]";
            var buildContext = $"{classId}.presetBuilds.value[{index}]";
            JsonValue entry = presetValues[index];
            string id = entry.RequireField("id", context).RequireString($"{context}.id");
            string displayName = entry.RequireField("displayName", context).RequireString($"{context}.displayName");
            // The path passed here omits sourceName because RequireIntField adds it itself.
            int str = RequireIntField(entry.RequireField("str", context), $"{buildContext}.str", sourceName);
            int agi = RequireIntField(entry.RequireField("agi", context), $"{buildContext}.agi", sourceName);
            int vit = RequireIntField(entry.RequireField("vit", context), $"{buildContext}.vit", sourceName);
            int intStat = RequireIntField(entry.RequireField("int", context), $"{buildContext}.int", sourceName);
            int dex = RequireIntField(entry.RequireField("dex", context), $"{buildContext}.dex", sourceName);
            if (string.IsNullOrWhiteSpace(id)) {
                throw new DesignDataException($"{context}.id must be a non-empty string.");
            }
            if (!seenIds.Add(id)) {
                throw new DesignDataException($"{sourceName}: {classId}.presetBuilds.value has a duplicate id \"{id}\".");
            }
            // World.ValidateBuild returns a reason when it rejects the five stats. Any reason
            // fails the load, and the stats are echoed in the message.
            var build = new PlayerBuild(str, agi, vit, intStat, dex);
            BuildRejectReason? validation = World.ValidateBuild(build);
            if (validation.HasValue) {
                throw new DesignDataException($"{context}: not a valid build ({validation.Value}) — str={str} agi={agi} vit={vit} int={intStat} dex={dex}.");
            }
            presets.Add(new BuildPreset(id, displayName, build));
        }
        return presets;
    }

    /// <summary>
    /// Immutable description of one legend character, built in LoadGridArenaLayout and read while
    /// filling the per-cell maps. Fields that a kind does not use hold 0 or the enum's None value.
    /// </summary>
    private readonly struct LegendEntry
    {
        public readonly CellKind Kind;
        public readonly double Height;
        public readonly Surface Surface;
        public readonly WallProp WallProp;
        public readonly CellVisual Visual;

        public LegendEntry(CellKind kind, double height, Surface surface, WallProp wallProp, CellVisual visual)
        {
            Kind = kind;
            Height = height;
            Surface = surface;
            WallProp = wallProp;
            Visual = visual;
        }
    }
}

/*
 * Takes tuning commands, clamps and rounds each value into a fixed range, and writes it into the
 * shared world config, the player entities, a skill definition or one of its variants, all reached
 * through the WorldContext given at construction. A command naming a skill that has a follow-up or
 * stage skill goes through HandleCinder first. That step may refuse it, leaving a message in
 * LastRefusal, by checking cooldown, seed life, seed arming and crossing reach against each other,
 * reading any queued value before the live one. An accepted command is applied at once only when
 * no Cinder activity is in flight and nothing is already queued. Otherwise it waits in a list that
 * AdvancePending drains, in order, on a later call once activity stops. The read-side methods hand
 * back copies of a skill's or a variant's current values.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation.Tuning;

/// <summary>
/// Applies the client's <see cref="SetTuningValueCommand"/> to the live world config, players
/// and skill definitions, clamped to a safe range.
/// <para>
/// Retunes of Cinder skills (skills with a follow-up or stage skill) are checked first: a
/// cooldown below the seed life, a seed arming time at or above the seed life, or a crossing
/// reach beyond the ray budget is refused outright. An accepted Cinder retune is queued while
/// any Cinder activity is in flight and applied in order once it is quiet.
/// </para>
/// </summary>
internal sealed class WorldTuning
{
	/// <summary>
	/// Shared world state holding the config, the entity table and the skill table keyed by id.
	/// Every write in Apply mutates objects reached from here in place; nothing is buffered apart
	/// from the Cinder queue.
	/// </summary>
	private readonly WorldContext _ctx;

	/// <summary>
	/// Clamp bounds used by Apply. A value outside them is pulled to the nearest end rather than
	/// refused. Several cases further down use literal bounds inline instead of a constant.
	/// </summary>
	private const double MinMoveSpeedCellsPerSecond = 0.5;
	private const double MaxMoveSpeedCellsPerSecond = 20;

	private const double MinAttackIntervalMs = 100;
	private const double MaxAttackIntervalMs = 5000;

	private const double MaxSkillBaseCastTimeMs = 15000;

	private const double MaxSkillDelayMs = 10000;

	private const double MaxFreezeDurationBaseMs = 20000;

	private const double MaxFlinchDurationMs = 1000;

	private const double MaxSkillDurationMs = 300000;

	/// <summary>
	/// Besides the overcharge bonus, this also serves as the upper bound for
	/// SkillSpeedBuffMovePercent, so that field is kept within 0..200.
	/// </summary>
	private const double MaxOverchargeMatkBonusPercent = 200;

	/// <summary>
	/// Count-like bounds. Apply clamps to these first and then rounds half away from zero, so 20.5
	/// becomes 20 and 0.4 becomes 1.
	/// </summary>
	private const double MinSkillMeteorCount = 1;
	private const double MaxSkillMeteorCount = 20;
	private const double MinSkillHitsPerMeteor = 1;
	private const double MaxSkillHitsPerMeteor = 20;

	private const double MaxSkillMeteorShadowLeadMs = 5000;

	private const double MaxSkillStunDurationBaseMs = 20000;

	private const double MaxSkillSlowPercent = 100;

	private const double MinSkillBlockedHitsLimit = 1;
	private const double MaxSkillBlockedHitsLimit = 50;

	private const double MinSkillBlocksRangedFromCells = 1;
	private const double MaxSkillBlocksRangedFromCells = 20;

	private const double MaxSkillEscalatingChanceDecayGapSeconds = 60;

	private const double MaxSkillRevealDurationMs = 30000;

	private const double MaxSkillRootDurationMs = 20000;

	private const double MinHitsRequiredToFreeze = 1;
	private const double MaxHitsRequiredToFreeze = 10;

	private const double MinVariantFootprintRadiusCells = 1;
	private const double MaxVariantFootprintRadiusCells = 10;

	private const double MinVariantMatkRatioPercentPerHit = 1;
	private const double MaxVariantMatkRatioPercentPerHit = 500;

	private const double MinVariantCastTimeMultiplier = 0.1;
	private const double MaxVariantCastTimeMultiplier = 3.0;

	// Set by the wiring to "does the Cinder Ground have an active seed or blast?".
	// Null ⇒ false.
	internal System.Func<bool>? CinderGroundBusy;
	/// <summary>
	/// Accepted Cinder retunes waiting for quiet, oldest first. It holds at most one command per
	/// (parameter, skill id) pair, because HandleCinder removes the earlier entry before appending
	/// the new one. Only AdvancePending empties it.
	/// </summary>
	private readonly List<SetTuningValueCommand> _pendingCinder = new();
	/// <summary>Set when a Cinder retune was refused outright (e.g. a cooldown edit that would
	/// drop below seed life); cleared when a Cinder retune passes the checks.</summary>
	internal string? LastRefusal { get; private set; }
	/// <summary>
	/// Number of retunes still waiting. Zero means every accepted Cinder retune has already been
	/// written to its skill.
	/// </summary>
	internal int PendingCinderCount => _pendingCinder.Count;

	internal WorldTuning(WorldContext ctx)
	{
		_ctx = ctx;
	}

	internal void Handle(SetTuningValueCommand command)
	{
		// Routing is by skill alone: any parameter aimed at a known Cinder skill, even a
		// non-timing one such as SP cost, goes through the checks and the queue. A null or unknown
		// skill id, or a non-Cinder skill, is applied straight away and never touches LastRefusal
		// or the queue.
		if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderCandidate) && IsCinderSkill(cinderCandidate))
		{
			HandleCinder(command, cinderCandidate);
			return;
		}

		Apply(command);
	}

	/// <summary>
	/// Either link marks a skill as Cinder, so lead skills and stage skills share one queue. The
	/// timing checks in HandleCinder only run for skills with FollowUpSkillId set.
	/// </summary>
	private static bool IsCinderSkill(SkillDefinition s)
		=> s.FollowUpSkillId != null || s.StageOfSkillId != null;

	/// <summary>
	/// True while the Cinder Ground reports an active seed or blast, or any entity is casting
	/// or about to cast a Cinder skill.
	/// </summary>
	private bool CinderBusy()
	{
		// A null delegate counts as not busy. The ground is asked first so the entity scan is
		// skipped when it already reports activity.
		if (CinderGroundBusy != null && CinderGroundBusy())
		{
			return true;
		}
		// Scans every entity on each call. The skill being cast now and the one waiting to be cast
		// both count, so a retune is held from the moment a Cinder cast is queued.
		foreach (Entity e in _ctx.Entities.Values)
		{
			if (IsCinderId(e.CastingSkillId) || IsCinderId(e.PendingCastSkillId))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Null or unknown ids count as non-Cinder, so an entity casting a skill missing from the table
	/// never makes the world busy.
	/// </summary>
	private bool IsCinderId(string? id)
		=> id != null
		&& _ctx.Skills.TryGetValue(id, out SkillDefinition? s)
		&& IsCinderSkill(s);

	/// <summary>Per-parameter value normalisation (round + clamp) shared by the direct path
	/// and the pending holder so the two can never drift apart.</summary>
	private static double Normalise(SetTuningValueCommand c)
	{
		// Clamps and then rounds half away from zero: a seed life of 2500.5 becomes 2501, and a
		// NaN input becomes the lower bound, for example 500 for seed life.
		static double Int(double lo, double hi, double v) => System.Math.Round(Clamp(v, lo, hi), System.MidpointRounding.AwayFromZero);
		// Only the three timing parameters that HandleCinder compares have a normal form. Any
		// other parameter yields NaN, so callers pass only these three.
		return c.Parameter switch
		{
			TuningParameter.SkillCooldownMs => Int(0, 120000, c.Value),
			TuningParameter.CinderSeedLifeMs => Int(500, 60000, c.Value),
			TuningParameter.CinderSeedArmMs => Int(0, 60000, c.Value),
			_ => double.NaN,
		};
	}

	/// <summary>Resolves a timing value against a freshly queued-but-unapplied command for
	/// the same (parameter, skill) — last write wins in the queue — else the live value.</summary>
	private double Effective(TuningParameter parameter, string skillId, double live)
	{
		// Scans newest first. Because HandleCinder keeps at most one entry per pair, this finds
		// that single entry. It is normalised the same way Apply will write it, so the checks
		// compare against the value that will actually land.
		for (int i = _pendingCinder.Count - 1; i >= 0; i--)
		{
			if (_pendingCinder[i].Parameter == parameter && _pendingCinder[i].SkillId == skillId)
			{
				return Normalise(_pendingCinder[i]);
			}
		}
		return live;
	}

	private void HandleCinder(SetTuningValueCommand command, SkillDefinition skill)
	{
		// A cooldown below the seed life, or a seed arming time at or above it, is refused
		// outright; the side not being edited is read from the queue first, else live.
		if (skill.FollowUpSkillId != null
			&& (command.Parameter == TuningParameter.SkillCooldownMs
				|| command.Parameter == TuningParameter.CinderSeedLifeMs))
		{
			// The edited side uses the normalised new value, and the other side uses the queued
			// value if there is one, else the live one. Example: live cooldown 3000 and seed life
			// 2000, with a seed life of 4000 already queued. A new cooldown of 3500 is then
			// compared with 4000 and refused, even though it exceeds the live 2000.
			double cooldown = command.Parameter == TuningParameter.SkillCooldownMs ? Normalise(command) : Effective(TuningParameter.SkillCooldownMs, command.SkillId!, skill.CooldownMs);
			double life = command.Parameter == TuningParameter.CinderSeedLifeMs ? Normalise(command) : Effective(TuningParameter.CinderSeedLifeMs, command.SkillId!, skill.SeedLifeMs);
			if (cooldown < life)
			{
				LastRefusal = $"Refused: {command.SkillId} cooldown {cooldown:0} ms is below seed life {life:0} ms (cooldown must be at least the seed life).";
				return;
			}
		}
		// A seed life edit passes through both this check and the cooldown check above, so it must
		// stay at or below the cooldown and above the arming time.
		if (skill.FollowUpSkillId != null
			&& (command.Parameter == TuningParameter.CinderSeedArmMs
				|| command.Parameter == TuningParameter.CinderSeedLifeMs))
		{
			// Example: queued arming 2000 and a new seed life of 1500 gives 2000 >= 1500, which is
			// refused. Equal values are refused too, because arming must be strictly below life.
			double arming = command.Parameter == TuningParameter.CinderSeedArmMs ? Normalise(command) : Effective(TuningParameter.CinderSeedArmMs, command.SkillId!, skill.SeedArmMs);
			double life = command.Parameter == TuningParameter.CinderSeedLifeMs ? Normalise(command) : Effective(TuningParameter.CinderSeedLifeMs, command.SkillId!, skill.SeedLifeMs);
			if (arming >= life)
			{
				LastRefusal = $"Refused: {command.SkillId} seed arming {arming:0} ms must be below seed life {life:0} ms.";
				return;
			}
		}
		// The crossing reach plus the farthest seed offset must stay within the ray budget.
		if (command.Parameter == TuningParameter.CinderCrossingMaxChebyshev && skill.SeedOffsets != null)
		{
			// Reach is the largest Chebyshev distance (the larger of |X| and |Y|) among the seed
			// offsets. Offsets (2,-3) and (1,1) give a reach of 3. An empty offset list gives 0.
			int reach = 0;
			foreach (Cell offset in skill.SeedOffsets)
			{
				reach = System.Math.Max(reach, System.Math.Max(System.Math.Abs(offset.X), System.Math.Abs(offset.Y)));
			}
			// With reach 3 the budget is 5, so a crossing of 6 is refused. Because the crossing is
			// clamped to at least 1, every crossing edit is refused once the reach is 8 or more.
			int budget = 8 - reach;
			// Same clamp and rounding as Apply's CrossingMaxChebyshev case, so the value checked
			// is the value that would be written. This check runs even for skills without a
			// follow-up, as long as they have seed offsets.
			double crossing = System.Math.Round(Clamp(command.Value, 1, 20), System.MidpointRounding.AwayFromZero);
			if (crossing > budget)
			{
				LastRefusal = $"Refused: {command.SkillId} crossing {crossing:0} exceeds the ray budget (max {budget} with seed reach {reach}).";
				return;
			}
		}
		// Only reached after every check passes. A refused command returned earlier and is neither
		// applied nor queued, and its message stays until the next accepted Cinder retune.
		LastRefusal = null;

		bool busy = CinderBusy();
		// Applied directly only when quiet and the queue is empty. If anything is queued, even a
		// quiet moment sends the new write to the back of the queue, so it cannot overtake writes
		// accepted before it.
		if (!busy && _pendingCinder.Count == 0)
		{
			Apply(command);
			return;
		}

		// Queue, replacing any earlier pending write to the same parameter and skill (last
		// wins, still applied once, in order).
		for (int i = 0; i < _pendingCinder.Count; i++)
		{
			// The replaced write is dropped and the new one is appended at the end. Its position
			// therefore moves behind any writes queued in between, and the pair is still applied
			// only once.
			if (_pendingCinder[i].Parameter == command.Parameter && _pendingCinder[i].SkillId == command.SkillId)
			{
				_pendingCinder.RemoveAt(i);
				break;
			}
		}
		_pendingCinder.Add(command);
	}

	/// <summary>
	/// Applies all queued Cinder retunes in order once no Cinder activity is in flight, else
	/// keeps holding them.
	/// </summary>
	internal void AdvancePending()
	{
		// While busy the whole queue waits; nothing is applied partially.
		if (_pendingCinder.Count == 0 || CinderBusy())
		{
			return;
		}
		// Snapshot and clear before applying, so the list is empty once the loop ends. Entries are
		// applied in queue order with no re-check, since they were already checked against the
		// queue and the live values when accepted.
		SetTuningValueCommand[] pending = _pendingCinder.ToArray();
		_pendingCinder.Clear();
		foreach (SetTuningValueCommand c in pending)
		{
			Apply(c);
		}
	}

	/// <summary>
	/// One case per parameter: it clamps the value (NaN becomes the lower bound), rounds integer
	/// fields half away from zero, and writes into the config, the entities, a skill or a variant.
	/// Per-skill cases do nothing when SkillId is null or unknown, and parameters without a case
	/// are ignored.
	/// </summary>
	private void Apply(SetTuningValueCommand command)
	{
		switch (command.Parameter)
		{
			case TuningParameter.MoveSpeedCellsPerSecond:
				_ctx.Config.MoveSpeedCellsPerSecond = Clamp(command.Value, MinMoveSpeedCellsPerSecond, MaxMoveSpeedCellsPerSecond);
				break;

			case TuningParameter.PlayerAttackIntervalMs:
			{
				// The clamp is in milliseconds and the stored value is in seconds: 750 becomes
				// 0.75, and 50 is raised to 100 and becomes 0.1. Only entities of kind Player
				// present at this moment are changed.
				double seconds = Clamp(command.Value, MinAttackIntervalMs, MaxAttackIntervalMs) / 1000;
				foreach (Entity player in _ctx.Entities.Values)
				{
					if (player.Kind == EntityKind.Player)
					{
						player.AttackIntervalSeconds = seconds;
					}
				}
				break;
			}

			case TuningParameter.SkillBaseCastTimeMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? castTimeSkill))
				{
					castTimeSkill.BaseCastTimeMs = Clamp(command.Value, 0, MaxSkillBaseCastTimeMs);
				}
				break;

			case TuningParameter.SkillDelayMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? delaySkill))
				{
					delaySkill.SkillDelayMs = Clamp(command.Value, 0, MaxSkillDelayMs);
				}
				break;

			case TuningParameter.SkillHitsRequiredToFreeze:
			{
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? freezeHitsSkill))
				{
					// The same count goes to the skill and to every one of its variants,
					// overwriting any per-variant value set earlier through
					// SkillVariantHitsRequiredToFreeze.
					int hits = (int)System.Math.Round(Clamp(command.Value, MinHitsRequiredToFreeze, MaxHitsRequiredToFreeze), System.MidpointRounding.AwayFromZero);
					freezeHitsSkill.HitsRequiredToFreeze = hits;
					if (freezeHitsSkill.Variants != null)
					{
						foreach (SkillVariantDefinition variant in freezeHitsSkill.Variants.Values)
						{
							variant.HitsRequiredToFreeze = hits;
						}
					}
				}
				break;
			}

			case TuningParameter.SkillFreezeDurationBaseMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? freezeDurationSkill))
				{
					freezeDurationSkill.FreezeDurationBaseMs = Clamp(command.Value, 0, MaxFreezeDurationBaseMs);
				}
				break;

			case TuningParameter.SkillVariantFootprintRadiusCells:
				// The variant cases resolve both SkillId and VariantId through
				// TryGetTunableVariant and do nothing if either lookup fails.
				if (TryGetTunableVariant(command, out SkillVariantDefinition? vFootprint))
				{
					vFootprint!.FootprintRadiusCells = (int)System.Math.Round(Clamp(command.Value, MinVariantFootprintRadiusCells, MaxVariantFootprintRadiusCells), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillVariantHitsRequiredToFreeze:
				if (TryGetTunableVariant(command, out SkillVariantDefinition? vHits))
				{
					vHits!.HitsRequiredToFreeze = (int)System.Math.Round(Clamp(command.Value, MinHitsRequiredToFreeze, MaxHitsRequiredToFreeze), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillVariantMatkRatioPercentPerHit:
				if (TryGetTunableVariant(command, out SkillVariantDefinition? vMatkRatio))
				{
					vMatkRatio!.MatkRatioPercentPerHit = Clamp(command.Value, MinVariantMatkRatioPercentPerHit, MaxVariantMatkRatioPercentPerHit);
				}
				break;

			case TuningParameter.SkillVariantCastTimeMultiplier:
				if (TryGetTunableVariant(command, out SkillVariantDefinition? vCastTime))
				{
					// A continuous multiplier, clamped but not rounded: 0.05 becomes 0.1 and 3.7
					// becomes 3.0.
					vCastTime!.CastTimeMultiplier = Clamp(command.Value, MinVariantCastTimeMultiplier, MaxVariantCastTimeMultiplier);
				}
				break;

			case TuningParameter.FlinchDurationMs:
				_ctx.Config.FlinchDurationMs = Clamp(command.Value, 0, MaxFlinchDurationMs);
				break;

			case TuningParameter.SkillDurationMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? durationSkill))
				{
					durationSkill.DurationMs = Clamp(command.Value, 0, MaxSkillDurationMs);
				}
				break;

			case TuningParameter.OverchargeMatkBonusPercent:
				_ctx.Config.OverchargeMatkBonusPercent = Clamp(command.Value, 0, MaxOverchargeMatkBonusPercent);
				break;

			case TuningParameter.SkillMeteorCount:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? meteorCountSkill))
				{
					meteorCountSkill.MeteorCount = (int)System.Math.Round(Clamp(command.Value, MinSkillMeteorCount, MaxSkillMeteorCount), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillHitsPerMeteor:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? hitsPerMeteorSkill))
				{
					hitsPerMeteorSkill.HitsPerMeteor = (int)System.Math.Round(Clamp(command.Value, MinSkillHitsPerMeteor, MaxSkillHitsPerMeteor), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillMeteorShadowLeadMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? shadowLeadSkill))
				{
					shadowLeadSkill.MeteorShadowLeadMs = Clamp(command.Value, 0, MaxSkillMeteorShadowLeadMs);
				}
				break;

			case TuningParameter.SkillStunDurationBaseMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? stunSkill))
				{
					stunSkill.StunDurationBaseMs = Clamp(command.Value, 0, MaxSkillStunDurationBaseMs);
				}
				break;

			case TuningParameter.SkillSlowMovePercent:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? slowMoveSkill))
				{
					slowMoveSkill.SlowMovePercent = (int)System.Math.Round(Clamp(command.Value, 0, MaxSkillSlowPercent), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillSlowCastTimePercent:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? slowCastSkill))
				{
					slowCastSkill.SlowCastTimePercent = (int)System.Math.Round(Clamp(command.Value, 0, MaxSkillSlowPercent), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillSlowAttackIntervalPercent:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? slowIntervalSkill))
				{
					slowIntervalSkill.SlowAttackIntervalPercent = (int)System.Math.Round(Clamp(command.Value, 0, MaxSkillSlowPercent), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillSpeedBuffMovePercent:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? speedMoveSkill))
				{
					// The upper bound is the 200 of MaxOverchargeMatkBonusPercent, not
					// MaxSkillSlowPercent, so this percent may go up to 200.
					speedMoveSkill.SpeedBuffMovePercent = (int)System.Math.Round(Clamp(command.Value, 0, MaxOverchargeMatkBonusPercent), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillSpeedBuffAttackIntervalReductionPercent:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? speedIntervalSkill))
				{
					// 90% ceiling: the reduction stops short of removing the attack interval outright.
					speedIntervalSkill.SpeedBuffAttackIntervalReductionPercent = (int)System.Math.Round(Clamp(command.Value, 0, 90), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillBlockedHitsLimit:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? blockedHitsSkill))
				{
					blockedHitsSkill.BlockedHitsLimit = (int)System.Math.Round(Clamp(command.Value, MinSkillBlockedHitsLimit, MaxSkillBlockedHitsLimit), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillBlocksRangedPhysicalAttacksFromCells:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? rangedBlockSkill))
				{
					rangedBlockSkill.BlocksRangedPhysicalAttacksFromCells = (int)System.Math.Round(Clamp(command.Value, MinSkillBlocksRangedFromCells, MaxSkillBlocksRangedFromCells), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillStatBonusStr:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? strBoost))
				{
					// The stat bonus cases share the range 0..127 and round to whole points.
					strBoost!.StatBonusStr = (int)System.Math.Round(Clamp(command.Value, 0, 127), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillStatBonusInt:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? intBoost))
				{
					intBoost!.StatBonusInt = (int)System.Math.Round(Clamp(command.Value, 0, 127), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillStatBonusDex:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? dexBoost))
				{
					dexBoost!.StatBonusDex = (int)System.Math.Round(Clamp(command.Value, 0, 127), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillAtkBonusFlat:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? atkBoost))
				{
					atkBoost!.AtkBonusFlat = (int)System.Math.Round(Clamp(command.Value, 0, 1000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillMatkBonusFlat:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? matkBoost))
				{
					matkBoost!.MatkBonusFlat = (int)System.Math.Round(Clamp(command.Value, 0, 1000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillShieldCapacityPercentOfMaxHp:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? stoneSkin))
				{
					stoneSkin!.ShieldCapacityPercentOfMaxHp = Clamp(command.Value, 1, 500);
				}
				break;

			case TuningParameter.SkillSpDamageCoefficient:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? pressureWave))
				{
					pressureWave!.SpDamageCoefficient = Clamp(command.Value, 0, 1000);
				}
				break;

			case TuningParameter.SkillSpRegenLockMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? pressureWaveLock))
				{
					pressureWaveLock!.SpRegenLockMs = (int)System.Math.Round(Clamp(command.Value, 0, 600000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillShieldHits:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? hardShell))
				{
					hardShell!.ShieldHits = (int)System.Math.Round(Clamp(command.Value, 1, 50), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillEscalatingChanceLadderStep:
				// The step index must fall inside the existing ladder array. An out-of-range index
				// or a skill without a ladder is ignored; the array is never resized.
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? ladderSkill) && ladderSkill.EscalatingChanceLadderPercent != null && command.LadderStepIndex >= 0 && command.LadderStepIndex < ladderSkill.EscalatingChanceLadderPercent.Length)
				{
					// Only one step changes per command. Steps are clamped to 0..100 individually,
					// with no ordering enforced between neighbouring steps.
					ladderSkill.EscalatingChanceLadderPercent[command.LadderStepIndex] = Clamp(command.Value, 0, 100);
				}
				break;

			case TuningParameter.SkillEscalatingChanceDecayGapSeconds:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? ladderDecaySkill))
				{
					ladderDecaySkill.EscalatingChanceDecayGapSeconds = Clamp(command.Value, 0, MaxSkillEscalatingChanceDecayGapSeconds);
				}
				break;

			case TuningParameter.SkillMeteorSplashRadiusCells:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? splashSkill))
				{
					splashSkill.MeteorSplashRadiusCells = (int)System.Math.Round(Clamp(command.Value, 1, 10), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillRevealDurationMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? reveal))
				{
					reveal!.RevealDurationMs = Clamp(command.Value, 0, MaxSkillRevealDurationMs);
				}
				break;

			case TuningParameter.WalkingCastMoveSpeedPenaltyPercent:
				_ctx.Config.WalkingCastMoveSpeedPenaltyPercent = Clamp(command.Value, 0, 100);
				break;

			case TuningParameter.SkillCooldownMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderCooldown))
				{
					// Normalise is used here so the stored cooldown is exactly the value
					// HandleCinder checked. It applies to any skill, Cinder or not, with the range
					// 0..120000.
					cinderCooldown!.CooldownMs = Normalise(command);
				}
				break;

			case TuningParameter.SkillSpCost:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderSp))
				{
					cinderSp!.SpCost = (int)System.Math.Round(Clamp(command.Value, 0, 800), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillRangeCells:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderRange))
				{
					cinderRange!.RangeCells = (int)System.Math.Round(Clamp(command.Value, 1, 30), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.CinderSeedLifeMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderLife))
				{
					// The cast is exact because Normalise has already rounded to a whole number
					// within 500..60000.
					cinderLife.SeedLifeMs = (int)Normalise(command);
				}
				break;

			case TuningParameter.CinderSeedArmMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderArm))
				{
					// Range 0..60000. Whether it stays below seed life was settled by HandleCinder
					// before this point.
					cinderArm.SeedArmMs = (int)Normalise(command);
				}
				break;

			case TuningParameter.CinderStrikeDelayTicks:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderDelay))
				{
					cinderDelay.StrikeDelayTicks = (int)System.Math.Round(Clamp(command.Value, 0, 100), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.CinderRatioOneRayPct:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderRatio1))
				{
					cinderRatio1.RatioOneRayPct = (int)System.Math.Round(Clamp(command.Value, 1, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.CinderRatioMultiRayPct:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderRatioN))
				{
					cinderRatioN.RatioMultiRayPct = (int)System.Math.Round(Clamp(command.Value, 1, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.CinderCrossingMaxChebyshev:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? cinderCrossing))
				{
					// Stored without re-checking the ray budget. That check happens only in
					// HandleCinder for Cinder skills.
					cinderCrossing.CrossingMaxChebyshev = (int)System.Math.Round(Clamp(command.Value, 1, 20), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.StillwaterEruptDelayMs:
				// The Stillwater cases only touch skills whose EruptDelayMs is already positive.
				// The lower bound of 50 keeps it positive after an edit, so this gate stays open
				// for later edits.
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? stillwaterDelay) && stillwaterDelay.EruptDelayMs > 0)
				{
					stillwaterDelay.EruptDelayMs = (int)System.Math.Round(Clamp(command.Value, 50, 5000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.StillwaterDeepRatioPct:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? stillwaterDeep) && stillwaterDeep.EruptDelayMs > 0)
				{
					stillwaterDeep.DeepRatioPct = (int)System.Math.Round(Clamp(command.Value, 0, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.StillwaterShallowRatioPct:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? stillwaterShallow) && stillwaterShallow.EruptDelayMs > 0)
				{
					stillwaterShallow.ShallowRatioPct = (int)System.Math.Round(Clamp(command.Value, 0, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.StillwaterSlowMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? stillwaterSlow) && stillwaterSlow.EruptDelayMs > 0)
				{
					stillwaterSlow.SlowMoveMs = (int)System.Math.Round(Clamp(command.Value, 0, 30000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SteamVentFrozenBasePct:
				// The Steam Vent cases are gated on a positive ImpactDelayTicks. Its own case
				// clamps to at least 1, so editing the delay never closes the gate.
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? steamFrozen) && steamFrozen.ImpactDelayTicks > 0)
				{
					steamFrozen.FrozenBaseRatioPct = (int)System.Math.Round(Clamp(command.Value, 0, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SteamVentFreshnessPct:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? steamFreshness) && steamFreshness.ImpactDelayTicks > 0)
				{
					steamFreshness.FreshnessRatioPct = (int)System.Math.Round(Clamp(command.Value, 0, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SteamVentFreeRatioPct:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? steamFree) && steamFree.ImpactDelayTicks > 0)
				{
					steamFree.FreeRatioPct = (int)System.Math.Round(Clamp(command.Value, 0, 10000), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SteamVentImpactDelayTicks:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? steamDelay) && steamDelay.ImpactDelayTicks > 0)
				{
					steamDelay.ImpactDelayTicks = (int)System.Math.Round(Clamp(command.Value, 1, 200), System.MidpointRounding.AwayFromZero);
				}
				break;

			case TuningParameter.SkillRootDurationMs:
				if (command.SkillId != null && _ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? botanist))
				{
					botanist!.RootDurationMs = Clamp(command.Value, 0, MaxSkillRootDurationMs);
				}
				break;
		}
	}

	/// <summary>
	/// Resolves a per-variant command's (SkillId, VariantId) to its
	/// <see cref="SkillVariantDefinition"/> on the live skill definition, or false if either id
	/// is null/unknown, the skill has no variant table, or the variant id doesn't exist in
	/// it — a client-driven tunable value is still clamped/rounded by the caller, never
	/// invented here.
	/// </summary>
	private bool TryGetTunableVariant(SetTuningValueCommand command, out SkillVariantDefinition? variant)
	{
		// Cleared first so every false return leaves the out value null.
		variant = null;
		if (command.SkillId == null || command.VariantId == null)
		{
			return false;
		}
		if (!_ctx.Skills.TryGetValue(command.SkillId, out SkillDefinition? skill) || skill.Variants == null)
		{
			return false;
		}
		// The final lookup sets variant to the found entry on success, or to the type default on
		// failure.
		return skill.Variants.TryGetValue(command.VariantId, out variant);
	}

	private static double Clamp(double value, double min, double max)
	{
		// NaN maps to min. Positive infinity maps to max and negative infinity to min, so every
		// result is a finite value inside the range.
		return double.IsNaN(value) ? min : (value < min ? min : (value > max ? max : value));
	}

	/// <summary>
	/// Read-only copy of one skill's live tunable values, or false if the skill id is null or
	/// unknown.
	/// </summary>
	internal bool TryGetSkillTuning(string skillId, out SkillTuningSnapshot snapshot)
	{
		// A null id is rejected before the dictionary lookup, so callers may pass null despite the
		// non-nullable parameter type.
		if (skillId != null && _ctx.Skills.TryGetValue(skillId, out SkillDefinition? skill))
		{
			// Fields are copied by value. The ladder array is cloned so a caller editing the
			// snapshot cannot change the live skill.
			snapshot = new SkillTuningSnapshot(
				baseCastTimeMs: skill.BaseCastTimeMs,
				skillDelayMs: skill.SkillDelayMs,
				hitsRequiredToFreeze: skill.HitsRequiredToFreeze,
				freezeDurationBaseMs: skill.FreezeDurationBaseMs,
				durationMs: skill.DurationMs,
				meteorCount: skill.MeteorCount,
				hitsPerMeteor: skill.HitsPerMeteor,
				meteorShadowLeadMs: skill.MeteorShadowLeadMs,
				stunDurationBaseMs: skill.StunDurationBaseMs,
				slowMovePercent: skill.SlowMovePercent,
				slowCastTimePercent: skill.SlowCastTimePercent,
				slowAttackIntervalPercent: skill.SlowAttackIntervalPercent,
				blockedHitsLimit: skill.BlockedHitsLimit,
				escalatingChanceLadderPercent: skill.EscalatingChanceLadderPercent == null ? null : (double[])skill.EscalatingChanceLadderPercent.Clone(),
				escalatingChanceDecayGapSeconds: skill.EscalatingChanceDecayGapSeconds,
				meteorSplashRadiusCells: skill.MeteorSplashRadiusCells,
				revealDurationMs: skill.RevealDurationMs,
				rootDurationMs: skill.RootDurationMs,
				speedBuffMovePercent: skill.SpeedBuffMovePercent,
				speedBuffAttackIntervalReductionPercent: skill.SpeedBuffAttackIntervalReductionPercent,
				blocksRangedPhysicalAttacksFromCells: skill.BlocksRangedPhysicalAttacksFromCells,
				statBonusStr: skill.StatBonusStr,
				statBonusInt: skill.StatBonusInt,
				statBonusDex: skill.StatBonusDex,
				atkBonusFlat: skill.AtkBonusFlat,
				matkBonusFlat: skill.MatkBonusFlat,
				shieldCapacityPercentOfMaxHp: skill.ShieldCapacityPercentOfMaxHp,
				shieldHits: skill.ShieldHits,
				spDamageCoefficient: skill.SpDamageCoefficient,
				spRegenLockMs: skill.SpRegenLockMs,
				cooldownMs: skill.CooldownMs,
				spCost: skill.SpCost,
				rangeCells: skill.RangeCells,
				seedLifeMs: skill.SeedLifeMs,
				strikeDelayTicks: skill.StrikeDelayTicks,
				ratioOneRayPct: skill.RatioOneRayPct,
				ratioMultiRayPct: skill.RatioMultiRayPct,
				crossingMaxChebyshev: skill.CrossingMaxChebyshev,
				seedArmMs: skill.SeedArmMs,
				eruptDelayMs: skill.EruptDelayMs,
				deepRatioPct: skill.DeepRatioPct,
				shallowRatioPct: skill.ShallowRatioPct,
				slowMoveMs: skill.SlowMoveMs,
				frozenBaseRatioPct: skill.FrozenBaseRatioPct,
				freshnessRatioPct: skill.FreshnessRatioPct,
				freeRatioPct: skill.FreeRatioPct,
				impactDelayTicks: skill.ImpactDelayTicks);
			return true;
		}
		// On failure the snapshot is the struct or reference default and should not be read.
		snapshot = default;
		return false;
	}

	/// <summary>
	/// Read-only copy of one variant's live tunable values — the same resolution a tuner
	/// edit's writes take (see <see cref="TryGetTunableVariant"/>).
	/// </summary>
	internal bool TryGetSkillVariantTuning(string skillId, string variantId, out SkillVariantTuningSnapshot snapshot)
	{
		// Uses the same lookups as TryGetTunableVariant, so a read succeeds exactly when a variant
		// write would find its target.
		if (skillId != null
			&& _ctx.Skills.TryGetValue(skillId, out SkillDefinition? skill)
			&& skill.Variants != null
			&& variantId != null
			&& skill.Variants.TryGetValue(variantId, out SkillVariantDefinition? variant))
		{
			snapshot = new SkillVariantTuningSnapshot(
				footprintRadiusCells: variant.FootprintRadiusCells,
				hitsRequiredToFreeze: variant.HitsRequiredToFreeze,
				matkRatioPercentPerHit: variant.MatkRatioPercentPerHit,
				castTimeMultiplier: variant.CastTimeMultiplier);
			return true;
		}
		snapshot = default;
		return false;
	}

	/// <summary>
	/// Reads one skill's action type, or false if the skill id is null or unknown.
	/// </summary>
	internal bool TryGetSkillActionType(string skillId, out string? actionType)
	{
		// Returns true even when the skill's ActionType is itself null, so a null actionType alone
		// does not mean the skill is unknown.
		if (skillId != null && _ctx.Skills.TryGetValue(skillId, out SkillDefinition? skill))
		{
			actionType = skill.ActionType;
			return true;
		}
		actionType = null;
		return false;
	}
}

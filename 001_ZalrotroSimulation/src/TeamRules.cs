using System;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation;

/// <summary>
/// Team axis. Ally = same <see cref="Team"/> value; enemy = different values.
/// No per-team name constants — compare <c>Team</c> fields directly.
/// Use <see cref="FromId"/> for ids in <c>0..<see cref="MaxTeams"/>-1</c>.
/// FFA legacy uses <see cref="Team.A"/> and <see cref="Team.B"/>.
/// </summary>
internal static class TeamRules
{
    /// <summary>Roster id space <c>0..19</c>.</summary>
    public const int MaxTeams = 20;

    /// <summary>
    /// Only range-checks the numeric value; it does not check that a named Team member exists.
    /// </summary>
    public static bool IsValid(Team team) => (int)team >= 0 && (int)team < MaxTeams;

    public static Team FromId(int id)
    {
        // Rejects ids outside 0..19 before casting, because a plain cast to the enum would accept
        // any int.
        if (id < 0 || id >= MaxTeams)
        {
            throw new ArgumentOutOfRangeException(nameof(id), id, "Team id must be in 0.." + (MaxTeams - 1));
        }

        return (Team)id;
    }

    /// <summary>
    /// Allied means the same team value, so an entity is always its own ally.
    /// </summary>
    public static bool IsAlly(Team a, Team b) => a == b;

    public static bool IsAlly(Entity a, Entity b) => a.Team == b.Team;

    public static bool IsEnemy(Team a, Team b) => a != b;

    public static bool IsEnemy(Entity a, Entity b) => a.Team != b.Team;

    /// <summary>Spawn protection bubble only runs against hostile sources; allies strike through it.</summary>
    public static bool ShieldsFromHostile(Entity source, Entity target, double elapsedSeconds) =>
        target.IsSpawnProtected(elapsedSeconds) && IsEnemy(source, target);

    /// <summary>
    /// Overload for sources with only a team value, such as effects whose caster entity is not
    /// passed in.
    /// </summary>
    public static bool ShieldsFromHostile(Team sourceTeam, Entity target, double elapsedSeconds) =>
        target.IsSpawnProtected(elapsedSeconds) && IsEnemy(sourceTeam, target.Team);

    /// <summary>Guard for legacy two-team code paths: only <see cref="Team.A"/> and <see cref="Team.B"/> pass.</summary>
    public static void RequireTwoTeam(Team team, string where)
    {
        // Any team other than A or B throws, so a caller on a two-team path fails early instead of
        // running with a team it cannot handle.
        if (team != Team.A && team != Team.B)
        {
            throw new NotSupportedException($"{where}: team {(int)team} is not supported by the two-team (5v5) code path yet.");
        }
    }
}

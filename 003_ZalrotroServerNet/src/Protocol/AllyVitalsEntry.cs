using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol;

/// <summary>One player's authoritative vitals + dead flag — the state
/// half of the co-play HUD, carried with the full state so the per-player
/// bars move with the simulation.</summary>
public readonly struct AllyVitalsEntry(EntityId entityId, int hp, int maxHp, bool isDead)
{
    public readonly EntityId EntityId = entityId;
    public readonly int Hp = hp;
    public readonly int MaxHp = maxHp;
    /// <summary>Death is tracked independently of HP.</summary>
    public readonly bool IsDead = isDead;
}

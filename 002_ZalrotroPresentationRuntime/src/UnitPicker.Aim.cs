using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
  /// <summary>스크린 점 픽과 조준 링 판정 — UnitPicker의 나머지 절반.</summary>
  public static partial class UnitPicker
  {
    /// <summary>
    /// 스크린 점을 덮는 후보 중 eligible을 통과한 최선(<see cref="IsBetter"/>)의 ID, 없으면 null.
    /// eligible이 null이면 모든 후보가 대상이다.
    /// </summary>
    public static EntityId? Pick(IReadOnlyList<PickCandidate> candidates, UnityEngine.Vector2 screenPoint, Cell? cursorCell,
      Func<EntityId, bool> eligible)
    {
      PickCandidate? best = null;
      foreach (var c in candidates)
      {
        if (!c.ScreenRect.Contains(screenPoint)) continue;
        if (eligible != null && !eligible(c.Id)) continue;
        if (best == null || IsBetter(c, best.Value, cursorCell)) best = c;
      }
      return best?.Id;
    }

    /// <summary>
    /// 조준 링 판정: 포인터 바로 아래의 몸체가 우선이고, 없으면 화면 사각형이 링과 겹치는 후보 중
    /// 발 위치가 링 중심(지면)에 가장 가까운 것(<see cref="RingBetter"/>). 시전자 자신은 다른 후보가
    /// 하나도 겹치지 않을 때만 링으로 잡힌다.
    /// </summary>
    public static EntityId? ResolveAimTarget(UnitPickInput pick, Cell? clickedCell, Func<EntityId, bool> eligible, EntityId actingEntity)
    {
      EntityId? direct = Pick(pick.Candidates, pick.ScreenPoint, clickedCell, eligible);
      if (direct.HasValue || !pick.Ring.HasValue) return direct;
      AimRing ring = pick.Ring.Value;
      return RingPick(pick.Candidates, ring, clickedCell, id => !id.Equals(actingEntity) && (eligible == null || eligible(id)))
        ?? RingPick(pick.Candidates, ring, clickedCell, id => id.Equals(actingEntity) && (eligible == null || eligible(id)));
    }

    static EntityId? RingPick(IReadOnlyList<PickCandidate> candidates, AimRing ring, Cell? cursorCell, Func<EntityId, bool> eligible)
    {
      PickCandidate? best = null;
      float bestGround = 0f;
      foreach (var c in candidates)
      {
        if (!eligible(c.Id) || !OverlapsRing(c.ScreenRect, ring)) continue;
        // 지면 평면(xz)에서 발과 링 중심 사이 거리.
        float dx = c.Foot.x - ring.Ground.x;
        float dz = c.Foot.z - ring.Ground.z;
        float ground = MathF.Sqrt(dx * dx + dz * dz);
        if (best == null || RingBetter(c, ground, best.Value, bestGround, cursorCell))
        {
          best = c;
          bestGround = ground;
        }
      }
      return best?.Id;
    }
  }
}

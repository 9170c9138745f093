using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
  /// <summary>순수 계산: 마우스가 위에 있는 Unit/Obstacle 선택. UnityEngine.Camera만 사용하는 plain 함수.</summary>
  public static partial class UnitPicker
  {
    /// <summary>픽 범위 가로 폭은 1셀 전체(±0.5셀).</summary>
    public const float PickWidthCells = 1.0f;
    /// <summary>픽 범위 세로 — 기본(1x) 유닛 기준 발 위로 2.6셀.</summary>
    public const float PickHeightCells = 2.6f;
    /// <summary>유닛 중심이 발보다 위에 있어도 발 아래 이만큼까지는 짚어진다.</summary>
    public const float PickBelowFeetCells = 0.25f;
    private const float DepthEpsilon = 0.001f;

    /// <summary>
    /// 조준 타원의 *가로* 반지름(발바닥 면 셀). 시작값: 1.5셀 지름의 절반.
    /// </summary>
    public const float AimRingRadiusCells = 0.75f;
    /// <summary>
    /// 조준 타원의 화면상 최소 반지름(픽셀). 기준 해상도(@1080p) 값이며, 실제로는
    /// <see cref="MinRingRadiusPx"/>로 렌더 세로에 맞춰 스케일된다.
    /// </summary>
    public const float MinRingRadiusPx1080 = 33f;
    /// <summary>
    /// 조준 타원의 세로/가로 비율.
    /// </summary>
    public const float RingAspect = 0.569565217f;

    /// <summary>렌더 세로에 비례한 최소 반지름 픽셀(기준 1080p에서 <see cref="MinRingRadiusPx1080"/>).</summary>
    public static float MinRingRadiusPx(float renderHeight) => MinRingRadiusPx1080 * renderHeight / 1080f;

    /// <summary>
    /// 조준 타원의 유효 반지름 계산: 셀 면적 비례값 / 최소 픽셀(상황에 따라 더 큰 값).
    /// pxPerCell은 카메라에서 구한 월드→화면 픽셀 스케일(호출 측에서 계산). pxPerCell이
    /// 0 이하로 붕괴(카메라 뒤집힘/무한대)하더라도 NaN 대신 셀 비례값으로 폴백한다.
    /// </summary>
    public static float EffectiveRingRadius(float pxPerCell, float minPx)
    {
      // The negated comparison also catches NaN, which would fail a plain "pxPerCell <= 1e-4" test
      // and then spread through the division below.
      if (!(pxPerCell > 1e-4f))
      {
        return AimRingRadiusCells;
      }
      // With pxPerCell 40 and minPx 33, 33/40 = 0.825 cells, which beats 0.75, so the ring grows
      // to keep at least 33 px on screen.
      return MathF.Max(AimRingRadiusCells, minPx / pxPerCell);
    }

    /// <summary>후보의 화면 사각형과 조준 타원 다각형의 겹침을 축 정렬 사각형 검사와
    /// 분리 축 정리(SAT, 볼록↔볼록)로 판정한다.</summary>
    static bool OverlapsRing(UnityEngine.Rect r, AimRing ring)
    {
      var p = ring.Polygon;
      // A bounding-box test of the polygon runs first as a cheap early reject.
      float bxMin = float.MaxValue, bxMax = float.MinValue, byMin = float.MaxValue, byMax = float.MinValue;
      foreach (var v in p) { bxMin = MathF.Min(bxMin, v.x); bxMax = MathF.Max(bxMax, v.x); byMin = MathF.Min(byMin, v.y); byMax = MathF.Max(byMax, v.y); }
      // This test also stands in for the rectangle's own separating axes, since those are the
      // screen x and y axes.
      if (bxMax < r.xMin || bxMin > r.xMax || byMax < r.yMin || byMin > r.yMax) return false;

      Span<UnityEngine.Vector2> rc = stackalloc UnityEngine.Vector2[4];
      rc[0] = new UnityEngine.Vector2(r.xMin, r.yMin); rc[1] = new UnityEngine.Vector2(r.xMax, r.yMin);
      rc[2] = new UnityEngine.Vector2(r.xMax, r.yMax); rc[3] = new UnityEngine.Vector2(r.xMin, r.yMax);

      // Only the polygon's edge normals still need testing. Both shapes are convex, so any gap
      // shows on one of these axes.
      for (int e = 0; e < p.Length; e++)
      {
        var edge = p[(e + 1) % p.Length] - p[e];
        var axis = new UnityEngine.Vector2(-edge.y, edge.x);
        float aMin = float.MaxValue, aMax = float.MinValue, bMin = float.MaxValue, bMax = float.MinValue;
        foreach (var v in p) { float d = UnityEngine.Vector2.Dot(axis, v); aMin = MathF.Min(aMin, d); aMax = MathF.Max(aMax, d); }
        foreach (var c in rc) { float d = UnityEngine.Vector2.Dot(axis, c); bMin = MathF.Min(bMin, d); bMax = MathF.Max(bMax, d); }
        // The projected ranges don't overlap on this axis, so the shapes are apart.
        if (aMax < bMin || bMax < aMin) return false;
      }
      return true;
    }

    /// <summary>RingBetter: ag/bg가 작은 쪽 우선, 같으면 PickCandidate.Depth, 그 다음 커서 셀, 마지막으로 ID순.</summary>
    static bool RingBetter(PickCandidate a, float ag, PickCandidate b, float bg, Cell? cursorCell)
    {
      // Exact float comparison is used here, unlike the epsilon in IsBetter.
      if (ag != bg) return ag < bg;
      if (a.Depth != b.Depth) return a.Depth < b.Depth;
      bool ac = cursorCell.HasValue && a.Cell == cursorCell.Value;
      bool bc = cursorCell.HasValue && b.Cell == cursorCell.Value;
      // When exactly one candidate stands on the cursor cell, that one wins.
      if (ac != bc) return ac;
      // The ID compare makes the order total, so ties resolve the same way every frame.
      return a.Id.Value < b.Id.Value;
    }

    /// <summary>
    /// 조준 타원을 만든다. 중심은 ground를 카메라로 투영한 화면점, 가로 반지름은 셀→화면
    /// 픽셀 스케일과 최소 픽셀로 정하고, 세로는 <see cref="RingAspect"/> 비율이다.
    /// 카메라가 없거나 ground가 카메라 뒤에 있으면 false.
    /// </summary>
    public static bool TryBuildAimRing(UnityEngine.Camera camera, UnityEngine.Vector3 ground, out AimRing ring)
    {
      ring = default;
      if (camera == null) return false;
      // 셀→화면 픽셀 스케일(pxPerCell) — 조준 타원 반지름 계산과 아래 다각형 생성 모두에 쓴다.
      var right = camera.transform.right;
      // The camera's right vector is flattened onto the ground plane so the scale measures one
      // horizontal cell.
      right.y = 0f;
      // If the flattened vector is near zero, world right is used so normalizing never divides by
      // zero.
      right = right.sqrMagnitude > 1e-6f ? right.normalized : UnityEngine.Vector3.right;
      var b = camera.WorldToScreenPoint(ground);
      var s = camera.WorldToScreenPoint(ground + right);
      // A z of zero or less means the point is behind the camera, where the screen coordinates are
      // meaningless.
      if (b.z <= 0 || s.z <= 0) return false;
      float pxPerCell = new UnityEngine.Vector2(s.x - b.x, s.y - b.y).magnitude;
      // 현재 픽셀 스케일로 반지름 계산, 최소 픽셀은 카메라 화면 세로에 비례.
      float r = EffectiveRingRadius(pxPerCell, MinRingRadiusPx(camera.pixelHeight));
      // This converts the radius from cells to pixels. For example, 0.825 cells * 40 px per cell =
      // 33 px.
      float px = r * pxPerCell;
      const int segs = 32;
      var pts = new UnityEngine.Vector2[segs];
      for (int k = 0; k < segs; k++)
      {
        float a = k * MathF.PI * 2 / segs;
        // Only the vertical term is scaled by RingAspect, so the ring reads as a flattened ground
        // circle.
        pts[k] = new UnityEngine.Vector2(b.x + MathF.Cos(a) * px, b.y + MathF.Sin(a) * px * RingAspect);
      }
      ring = new AimRing(pts, ground, r, px);
      return true;
    }

    /// <summary>Depth 차이가 <see cref="DepthEpsilon"/>보다 크면 카메라에 가까운 후보 우선, 그 안이면
    /// 커서 셀 위의 후보, 마지막으로 ID순.</summary>
    static bool IsBetter(PickCandidate a, PickCandidate b, Cell? cursorCell)
    {
      // Depths within the epsilon count as equal, so float jitter can't flip the choice between
      // units that stand side by side.
      if (MathF.Abs(a.Depth - b.Depth) > DepthEpsilon) return a.Depth < b.Depth;
      bool ac = cursorCell.HasValue && a.Cell == cursorCell.Value;
      bool bc = cursorCell.HasValue && b.Cell == cursorCell.Value;
      if (ac != bc) return ac;
      return a.Id.Value < b.Id.Value;
    }

    /// <summary>rule에서 target이 유효한가(Self/Ally/AllyNotSelf/Enemy/Any). 장애물은 적으로 본다.</summary>
    public static bool IsValidTarget(Zalrotro.Simulation.DesignData.SkillTargetRule rule,
      Zalrotro.Simulation.EntitySnapshot acting,
      Zalrotro.Simulation.EntitySnapshot target)
    {
      if (!IsPickable(acting, target))
      {
        return false;
      }

      // Self is never an enemy, even when its team value would say otherwise.
      bool isSelf = target.Id.Equals(acting.Id);
      // Obstacles count as enemies no matter which team they are on.
      bool isEnemy = target.Kind == EntityKind.EnemyDummy
        || (!isSelf && target.Team != acting.Team);
      bool isAlly = !isEnemy;
      return rule switch
      {
        Zalrotro.Simulation.DesignData.SkillTargetRule.Enemy => isEnemy,
        Zalrotro.Simulation.DesignData.SkillTargetRule.AllyOrSelf => isAlly,
        Zalrotro.Simulation.DesignData.SkillTargetRule.AllyNotSelf => isAlly && !isSelf,
        Zalrotro.Simulation.DesignData.SkillTargetRule.AnyUnit => true,
        Zalrotro.Simulation.DesignData.SkillTargetRule.AnyNotSelf => !isSelf,
        _ => true,
      };
    }

    /// <summary>heightScale(1x/2x/3x…)에 비례한 실제 픽 높이. 큰 스프라이트는
    /// 머리까지 짚혀야 하므로 1x로 가정하지 않는다. 최소 1.</summary>
    public static float PickHeightFor(float heightScale) => PickHeightCells * MathF.Max(1f, heightScale);

    /// <summary>죽은 유닛과, 자신이 아닌 다른 팀의 드러나지 않은 은신 대상은 고를 수 없다.</summary>
    public static bool IsPickable(EntitySnapshot acting, EntitySnapshot target)
    {
      // A dead obstacle stays pickable. Only units are excluded when dead.
      if (target.Kind == EntityKind.Player && target.IsDead)
      {
        return false;
      }

      // The acting entity can always pick itself, and a teammate can always pick a hidden ally.
      if (!target.Id.Equals(acting.Id)
        && target.IsHidden
        && !target.IsRevealed
        && target.Team != acting.Team)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// 현재 카메라 기저로 Unit/Obstacle 후보의 화면 사각형 목록을 만든다. 모서리가
    /// 카메라 뒤에 있는 후보는 제외한다.
    /// </summary>
    public static List<PickCandidate> BuildCandidates(UnityEngine.Camera camera,
      IEnumerable<EntitySnapshot> entities,
      Func<EntitySnapshot, UnityEngine.Vector3> footWorld,
      Func<EntitySnapshot, float> heightScale = null)
    {
      var list = new List<PickCandidate>();
      if (camera == null)
      {
        return list;
      }

      foreach (var s in entities)
      {
        if (s.Kind != EntityKind.Player && s.Kind != EntityKind.EnemyDummy)
        {
          continue;
        }

        var feet = footWorld(s);
        // The half width is along the camera's right, so the rectangle spans ±0.5 cells around the
        // feet.
        var right = camera.transform.right * (PickWidthCells * 0.5f);
        var up = camera.transform.up;
        var bottom = feet - up * PickBelowFeetCells;
        // Without a heightScale delegate, the 1x height of 2.6 cells is used.
        var top = feet + up * PickHeightFor(heightScale?.Invoke(s) ?? 1f);
        var corners = new[] { bottom - right, bottom + right, top - right, top + right };
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        bool vis = true;
        foreach (var c in corners)
        {
          var p = camera.WorldToScreenPoint(c);
          // If any corner is behind the camera the whole candidate is dropped, because the other
          // corners can't bound the rectangle.
          if (p.z <= 0)
          {
            vis = false;
            break;
          }

          x0 = MathF.Min(x0, p.x);
          x1 = MathF.Max(x1, p.x);
          y0 = MathF.Min(y0, p.y);
          y1 = MathF.Max(y1, p.y);
        }

        if (!vis)
        {
          continue;
        }

        // Depth is the straight-line distance from the camera to the feet, and the tie-breaking
        // rules sort on it.
        float dist = UnityEngine.Vector3.Distance(camera.transform.position, feet);
        list.Add(new PickCandidate(s.Id, UnityEngine.Rect.MinMaxRect(x0, y0, x1, y1), dist, s.CurrentCell, feet));
      }

      return list;
    }
  }
}

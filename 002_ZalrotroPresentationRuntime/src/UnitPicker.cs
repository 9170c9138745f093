using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// 클릭 유닛 판정 후보: 스크린 사각, 깊이, 셀, 발 위치.
    public readonly struct PickCandidate
    {
        public readonly EntityId Id;
        public readonly Rect ScreenRect;
        public readonly float Depth;
        public readonly Cell Cell;
        public readonly Vector3 Foot;

        /// <summary>
        /// Foot defaults to zero when the caller has no foot position.
        /// </summary>
        public PickCandidate(EntityId id, Rect screenRect, float depth, Cell cell, Vector3 foot = default)
        {
            Id = id;
            ScreenRect = screenRect;
            Depth = depth;
            Cell = cell;
            Foot = foot;
        }
    }

    /// 조준 링: 스크린 다각형, 지면 중심, 월드 반지름, 픽셀 반지름.
    public readonly struct AimRing
    {
        public readonly Vector2[] Polygon;
        public readonly Vector3 Ground;
        public readonly float Radius;
        public readonly float RadiusPx;

        /// <summary>
        /// Radius defaults to 0.75 world units; radiusPx of 0 means no pixel radius was given.
        /// </summary>
        public AimRing(Vector2[] polygon, Vector3 ground, float radius = UnitPicker.AimRingRadiusCells, float radiusPx = 0f)
        {
            Polygon = polygon;
            Ground = ground;
            Radius = radius;
            RadiusPx = radiusPx;
        }
    }

    /// 커서 기준 픽 입력(후보·조준 링·커서 셀) — ClickInputController/UnitHoverController가 함께 쓴다.
    public sealed class UnitPickInput
    {
        public Vector2 ScreenPoint;
        public IReadOnlyList<PickCandidate> Candidates;
        public AimRing? Ring;
        public Cell? CursorCell;
    }
}

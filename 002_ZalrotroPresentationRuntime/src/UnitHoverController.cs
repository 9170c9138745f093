/*
 * Turns the cursor position into read-only hover feedback each frame: a colored ground ring under
 * the hovered unit, an IMGUI name tag, and an outline on the hovered walkable ground cell. Update
 * runs UpdateNameLabel first, which builds the frame's pick input into _framePick. Resolve then
 * picks the hovered unit, Show places the ring, and UpdateHoverCell reuses _framePick. The cell
 * outline is hidden whenever a skill is armed or a unit or name tag is hovered. OnGUI draws the
 * tag computed for the frame. CursorOverride replaces the mouse position and skips the
 * mouse-presence and UI-pointer checks.
 */
using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class UnitHoverController : MonoBehaviour
    {
        public ClickInputController click;
        public SimulationRunner runner;

        /// 마우스 호버 시 대상 원형 링 + 이름 표시만.
        /// 명령은 누르기에서만(ClickInputController) — 호버는 읽기 전용.
        public SkillInputController skillInput;

        private SpriteRenderer _ring;
        private AimRing? _aimRingNow;
        private readonly HoverCellOutline _hoverCell = new HoverCellOutline();
        /// <summary>
        /// Pick input built by UpdateNameLabel for the current frame, or null when none was built.
        /// UpdateHoverCell reads it, so it must be set before that call.
        /// </summary>
        private UnitPickInput _framePick;

        /// 마우스 좌표 override(테스트 훅) — 없으면 마우스 위치 사용.
        public Vector2? CursorOverride;

        /// 마지막 Update에서 무장 스킬 조준 시의 조준 링.
        public AimRing? AimRingNow => _aimRingNow;

        public EntityId? HoveredUnit { get; private set; }

        /// 호버 중인 유닛의 이름 표시 — UpdateNameLabel만 갱신.
        public HoverNameLabel? NameLabel { get; private set; }

        /// 이름 표시 대상 유닛.
        public EntityId? NameHoveredUnit { get; private set; }

        public HoverCellOutline HoverCell => _hoverCell;

        public Cell? HoverCellNow { get; private set; }

        // 호버 링 색(적 / 아군).
        private static readonly Color EnemyColor = new Color(1f, 0.2f, 0.15f, 0.75f);
        private static readonly Color AllyColor = new Color(1f, 0.95f, 0.2f, 0.75f);

        /// <summary>
        /// One-pixel offsets left, right, down and up, used by OnGUI to draw the dark outline
        /// copies of the name text.
        /// </summary>
        private static readonly Vector2[] OutlineOffsets =
        {
            new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1)
        };

        private void Update()
        {
            // Must run before UpdateHoverCell, because it refreshes _framePick and
            // NameHoveredUnit, which decide whether the cell is hidden.
            UpdateNameLabel();
            // Cleared every frame so a stale unit or aim ring is never kept. Resolve sets
            // _aimRingNow again only when a skill is armed.
            HoveredUnit = null;
            _aimRingNow = null;
            // The override path does not need a present mouse and checks neither CanIssueCommands
            // nor UI pointer blocking.
            if (CursorOverride != null && click != null && runner != null && runner.IsReady)
            {
                HoveredUnit = Resolve(CursorOverride.Value);
            }
            else if (click != null && runner != null && runner.IsReady && runner.CanIssueCommands
                && Input.mousePresent)
            {
                // 포인터가 UI 객체 위면 월드 커서가 비치지 않는다 — 호버 링도 숨김.
                if (!(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
                    && !UiToolkitFocus.IsPointerOverPickableElement((Vector2)Input.mousePosition))
                {
                    HoveredUnit = Resolve((Vector2)Input.mousePosition);
                }
            }

            Show(HoveredUnit);
            UpdateHoverCell();
        }

        /// 지면 호버 셀 — 스킬 무장·유닛 호버·이름표가 있으면 숨기고, 표시 조건이 맞으면 커서 셀을 표시.
        private void UpdateHoverCell()
        {
            HoverCellNow = null;
            // screen stays null when there is no override and the mouse is absent or over UI,
            // which makes groundHit false and hides the cell.
            Vector2? screen = CursorOverride;
            if (screen == null && Input.mousePresent
                && !(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
                && !UiToolkitFocus.IsPointerOverPickableElement((Vector2)Input.mousePosition))
            {
                screen = Input.mousePosition;
            }

            bool armed = skillInput != null && skillInput.ArmedSkillId != null;
            if (armed || HoveredUnit != null || NameHoveredUnit != null)
            {
                _hoverCell.Hide();
                return;
            }
            Vector3 ground = default;
            bool groundHit = screen != null
                && click != null && runner != null && runner.IsReady && click.targetCamera != null
                && runner.Arena != null
                && TerrainPicker.TryPickGroundPoint(click.targetCamera.ScreenPointToRay(screen.Value),
                    runner.Terrain, out ground);
            var cell = groundHit ? GridWorldMapping.WorldToCell(ground) : default(Cell);

            // 커서 셀 클릭이 이동 명령으로 해소되지 않으면 셀 표시를 보류한다.
            bool skillMoveRedeclare = false;
            // Resolves what a click on this cell would issue with the same pick input. Any result
            // that is not a MoveCommand, including null, sets the flag and blocks the outline.
            if (groundHit && _framePick != null)
            {
                skillMoveRedeclare = !(ClickCommandResolver.Resolve(runner.State, runner.LocalEntityId,
                    cell, _framePick) is MoveCommand);
            }

            // 노래 수행 중(PerformingSongId)이면 셀 표시를 보류한다.
            if (groundHit && runner.TryGetEntitySnapshot(runner.LocalEntityId, out var performingSnap)
                && performingSnap.PerformingSongId != null)
            {
                skillMoveRedeclare = true;
            }

            // runner.Arena is non-null here because groundHit requires it. The cell is shown only
            // when it is walkable and ShouldShow approves.
            if (groundHit && HoverCellOutline.ShouldShow(runner.CanIssueCommands, false, armed, skillMoveRedeclare,
                    runner.Arena.IsWalkable(cell)))
            {
                HoverCellNow = cell;
                _hoverCell.Show(transform, cell, runner.SampleTerrainHeight(cell));
            }
            else
            {
                _hoverCell.Hide();
            }
        }

        private void UpdateNameLabel()
        {
            // All three outputs are reset first, so any early return leaves no name tag and no
            // pick input for this frame.
            NameLabel = null;
            NameHoveredUnit = null;
            _framePick = null;
            if (click == null || runner == null || !runner.IsReady)
            {
                return;
            }

            Vector2 screen;
            if (CursorOverride != null) screen = CursorOverride.Value;
            else if (Input.mousePresent
                     && !(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
                     && !UiToolkitFocus.IsPointerOverPickableElement((Vector2)Input.mousePosition))
                screen = Input.mousePosition;
            else return;

            var input = click.BuildPickInput(screen);
            _framePick = input;
            if (input == null || !runner.State.TryGetEntity(runner.LocalEntityId, out var acting))
            {
                return;
            }

            // The lambda gives the resolver entity snapshots through Get, which returns null for
            // ids missing from state.
            NameLabel = HoverNameResolver.Resolve(
                input.Candidates, screen, acting, id => Get(id), runner.Roster);
            if (NameLabel != null) NameHoveredUnit = NameLabel.Value.Id;
        }

        private void OnGUI()
        {
            // IMGUI calls OnGUI several times per frame, so drawing is limited to the Repaint
            // event.
            if (NameLabel == null || Event.current.type != EventType.Repaint)
                return;
            var nm = NameLabel.Value;
            if (_nameStyle == null)
            {
                _nameStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false
                };
                _shadowStyle = new GUIStyle(_nameStyle);
            }
            // ScreenAnchor y counts from the bottom while GUI rects count from the top, hence
            // Screen.height minus y. The 200×20 box is centered on the anchor's x and its top sits
            // 22 px above the anchor. For example, anchor (640, 300) on a 720-high screen gives x
            // 540 and y 398.
            var rect = new Rect(
                nm.ScreenAnchor.x - 100f,
                Screen.height - nm.ScreenAnchor.y - 22f,
                200f, 20f);
            _shadowStyle.normal.textColor = new Color(0, 0, 0, 0.9f);
            // Four dark copies offset by one pixel are drawn first and the colored text goes on
            // top, which outlines it.
            foreach (var off in OutlineOffsets)
            {
                var r = new Rect(rect.x + off.x, rect.y + off.y, rect.width, rect.height);
                GUI.Label(r, nm.Text, _shadowStyle);
            }
            _nameStyle.normal.textColor = nm.Color;
            GUI.Label(rect, nm.Text, _nameStyle);
        }

        private GUIStyle _nameStyle;
        private GUIStyle _shadowStyle;

        /// 커서 위치의 호버 대상 — 무장 스킬이 있으면 그 대상 규칙으로, 없으면 자신이 아닌 적/다른 팀 유닛.
        /// 클릭 해소는 별개(ClickInputController) — 호버만 담당.
        public EntityId? Resolve(Vector2 screenPoint)
        {
            var input = click.BuildPickInput(screenPoint);
            if (input == null || !runner.State.TryGetEntity(runner.LocalEntityId, out var acting))
            {
                return null;
            }
            var state = runner.State;
            string armedId = skillInput != null ? skillInput.ArmedSkillId : null;
            // Ground-targeted skills end hover resolution here, so _aimRingNow also stays null.
            if (armedId != null && skillInput.ArmedSkillIsGroundTargeted)
            {
                // 지면 대상 시전은 유닛 스냅 없이 지면에서만 확정된다 — 유닛 호버는 숨김.
                return null;
            }
            SkillTargetRule? armedRule = null;
            if (armedId != null && runner.Skills != null
                && runner.Skills.TryGetValue(armedId, out var armedDef))
            {
                armedRule = armedDef.TargetRule;
            }
            // Any armed skill goes through the armed target resolver and publishes the input's aim
            // ring. This includes a skill with no definition found, whose rule is null.
            if (armedId != null)
            {
                _aimRingNow = input.Ring;
                return ClickCommandResolver.ResolveArmedSpriteTarget(state, acting.Id, armedRule, input);
            }
            // Unarmed hover admits only other units that UnitPicker.IsPickable accepts and that
            // are enemy dummies or on another team.
            return UnitPicker.Pick(input.Candidates, input.ScreenPoint, input.CursorCell,
                id => state.TryGetEntity(id, out var c) && !c.Id.Equals(acting.Id)
                    && UnitPicker.IsPickable(acting, c)
                    && (c.Kind == EntityKind.EnemyDummy || c.Team != acting.Team));
        }

        private void Show(EntityId? id)
        {
            if (id == null || !runner.State.TryGetEntity(id.Value, out var e)
                || !runner.State.TryGetEntity(runner.LocalEntityId, out var acting))
            {
                if (_ring != null) _ring.gameObject.SetActive(false);
                return;
            }
            if (_ring == null)
            {
                // Created once on first use and reused; later frames only recolor, move and toggle
                // it.
                _ring = GroundFootprintMarker.Create("UnitHoverRing", transform, EnemyColor);
                _ring.sprite = CharacterVisualRigFactory.GetSoftTeamRingSprite();
            }
            // The unarmed filter in Resolve yields only enemies, so the ally color appears only
            // for a same-team unit chosen by the armed resolver.
            bool enemy = e.Kind == EntityKind.EnemyDummy || e.Team != acting.Team;
            _ring.color = enemy ? EnemyColor : AllyColor;
            // The ring sits 0.02 above the sampled terrain height, or 0.02 above zero when there
            // is no terrain.
            float y = runner.Terrain != null ? runner.Terrain.SampleHeight(e.Position) + 0.02f : 0.02f;
            GroundFootprintMarker.SetFootprint(_ring.transform, e.CurrentCell, 0, y);
            _ring.transform.localScale = new Vector3(1.35f, 1.35f, 1f);
            _ring.gameObject.SetActive(true);
        }

        // runner에서 엔티티 스냅샷 꺼내기(UpdateNameLabel의 이름 해소용).
        private EntitySnapshot? Get(EntityId id)
            => runner.State.TryGetEntity(id, out var c) ? (EntitySnapshot?)c : null;
    }
}

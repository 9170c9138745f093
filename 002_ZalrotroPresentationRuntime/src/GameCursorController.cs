using System;
using UnityEngine;
using UnityEngine.EventSystems;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime {

    /// <summary>The in-combat mouse consumer (spec §16): mode casts, auto-attack hover, move clicks.
    /// Each frame it snapshots world + input state into a <see cref="GameCursorInputs"/>, resolves
    /// the single <see cref="CursorKind"/> via <see cref="GameCursorRule"/>, and applies it through
    /// the one funnel <see cref="Apply"/>. SIM FACTS READ: snapshot <c>Team</c>/<c>Kind</c> via
    /// <c>SimulationState.TryGetEntity</c> only — never mutates.</summary>
    public sealed class GameCursorController : MonoBehaviour {
        public ClickInputController click;       // targetCamera = gameplay camera
        public SimulationRunner runner;          // IsReady/CanIssueCommands/State/Arena/Terrain
        public SkillInputController skillInput;  // ArmedSkillId/ArmedSkillIsGroundTargeted; null = nothing armed
        public UnitHoverController hover;        // HoveredUnit → enemy hover flips on next frame resolve

        public System.Action<CursorKind> Sink;   // applies a kind; Awake wires ApplyReal, editmode tests overwrite
        public CursorKind? Current { get { return _current; } } // always through Apply
        public Vector2? CursorOverride;          // null = Input.mousePosition; tests set it
        public bool DrawOverlay;                 // editor-visible preview verification
        /// <summary>Game-UI "ready to cast" state (ability-panel/design-effects.md §4): counts as an
        /// armed, ground-targeted skill from the resolve's point of view (solid reticle + big
        /// circle/arrow) — WITHOUT calling <c>HandleArmedTargetingInput</c>, so it cannot arm/disarm
        /// the simulation. Set by the panel/skill-bar readiness surface; reset false on every
        /// non-ready transition, including scene enter.</summary>
        public bool ForceGroundArmed;
        private CursorKind? _current;
        private int _size = 64;
        private bool _visibleBefore = true;          // cursor state saved across the swapped-in aim reticle
        private Texture2D _overlayTexture;
        public const float RingArtOuterFraction = 0.8984375f; // 460 art px inside the 512 canvas; widgets measure against this.
        public const float ArrowArtWidthFraction = 0.546875f; // Mockup arrow bounds 35×74 art px in the 64-app-px cursor canvas.
        public const float ArrowWidthPerRingWidth = 0.42f;    // Adaptive-size rule; only the vertical gap is tuned below.
        public const float ArrowOffsetScale = 0.8f;           // PM vertical tuning only.
        private bool _bigReticle;
        private Texture2D _ringTex, _arrowTex;

        private void Awake() { Sink = ApplyReal; }

        /// <summary>
        /// Runs once per frame. The big-reticle flag follows the resolved kind, so it is set before
        /// Apply and also holds when the kind is unchanged.
        /// </summary>
        private void Update() {
            var kind = Resolve();
            SetBigReticle(hover != null && hover.AimRingNow.HasValue &&
                          (kind == CursorKind.ReticleValid || kind == CursorKind.ReticleDim));
            // A kind change applies at the current screen size, so it returns early and needs no
            // separate size check.
            if (kind != _current) { Apply(kind); return; }
            // If only the screen height crossed a tier boundary (1200 or 1800), clearing _current
            // makes Apply treat the same kind as new and load the texture at the new size.
            if (_current.HasValue && _size != SizeForHeight(Screen.height)) {
                var c = _current.Value; _current = null; Apply(c); // resolution crossed a threshold: re-extract
            }
        }

        /// <summary>The single transition. Returns whether the kind changed (tests pin the seam).</summary>
        public bool Apply(CursorKind kind) {
            // Same kind is a no-op, so the Sink only ever sees real transitions.
            if (_current == kind) return false;
            _current = kind;
            Sink?.Invoke(kind);
            return true;
        }

        private CursorKind Resolve() {
            // A missing runner, or one not ready, counts as unable to issue commands, and the rule
            // then returns Arrow.
            var i = new GameCursorInputs { CanIssueCommands = runner != null && runner.IsReady && runner.CanIssueCommands };
            Vector2 mouse = CursorOverride ?? (Vector2)Input.mousePosition;
            // A test override skips the UI checks, so OverUi stays false and tests reach the world
            // branches.
            if (CursorOverride == null) // free cursor over chrome = asset chrome default
                i.OverUi = (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) ||
                           UiToolkitFocus.IsPointerOverPickableElement(Input.mousePosition) ||
                           !Input.mousePresent; // headless/gamepad: never force sword pointers (see GameCursorInputs.OverUi)
            // Returns before reading skill, hover or terrain, so runner.State and runner.Arena are
            // never touched when commands are off.
            if (!i.CanIssueCommands || i.OverUi || click == null) return GameCursorRule.Resolve(in i);

            i.SkillArmed = skillInput != null && skillInput.ArmedSkillId != null;
            // ArmedIsGround is computed before SkillArmed is widened, so a ready panel is
            // ground-targeted even with no armed skill id.
            i.ArmedIsGround = ForceGroundArmed || (i.SkillArmed && skillInput.ArmedSkillIsGroundTargeted);
            i.SkillArmed |= ForceGroundArmed; // ready-to-cast panels count as armed too (no trigger)
            // Both entities must resolve. If the local entity is missing, the hovered unit is
            // ignored as if nothing were hovered.
            if (hover != null && hover.HoveredUnit != null &&
                runner.State.TryGetEntity(hover.HoveredUnit.Value, out var hEnt) &&
                runner.State.TryGetEntity(runner.LocalEntityId, out var selfEnt)) {
                i.HasHoveredUnit = true;
                // Wild monsters count as enemies even when their Team matches the local entity.
                i.HoveredIsEnemy = hEnt.Kind == EntityKind.EnemyDummy || hEnt.Team != selfEnt.Team;
            }
            // The ground pick runs only when nothing is armed or hovered, because those outrank
            // Blocked in the rule.
            if (!i.SkillArmed && !i.HasHoveredUnit && click.targetCamera != null && runner.Arena != null &&
                TerrainPicker.TryPickGroundPoint(click.targetCamera.ScreenPointToRay(mouse), runner.Terrain, out var p))
                i.CellUnwalkable = !runner.Arena.IsWalkable(GridWorldMapping.WorldToCell(p));
            return GameCursorRule.Resolve(in i);
        }

        /// <summary>
        /// Three tiers by height, for example 1080 gives 48, 1440 gives 64 and 2160 gives 96.
        /// </summary>
        public static int SizeForHeight(int screenHeight) => screenHeight >= 1800 ? 96 : screenHeight >= 1200 ? 64 : 48;

        public static string FileName(CursorKind kind) => kind switch {
            CursorKind.Sword => "sword", CursorKind.Blocked => "blocked",
            CursorKind.ReticleValid => "reticle", CursorKind.ReticleDim => "reticle-dim", _ => "arrow"
        };
        // Vertical arrow bob in art px, one sample per 50 ms.
        private static readonly float[] ArrowBob = { -26f, -25f, -23f, -18f, -16f, -15f, -15f, -15f, -16f, -18f, -21f, -24f, -26f, -26f, -26f, -26f, -26f, -26f, -26f, -26f };
        // Hotspots per tier (48, 64, 96) as [x,y] pairs; all whole pixels.
        public static Vector2 Hotspot(CursorKind kind, int size) {
            // Any size other than 48 or 64 uses the 96 column.
            int t = size == 48 ? 0 : size == 64 ? 1 : 2;
            int[] v = kind switch {
                CursorKind.Sword => new[] { 3, 2, 4, 3, 7, 4 },
                CursorKind.Blocked => new[] { 5, 2, 9, 2, 10, 4 },
                CursorKind.ReticleValid or CursorKind.ReticleDim => new[] { 23, 23, 31, 31, 47, 47 }, // cursor-recipe.md §5
                _ => new[] { 6, 2, 7, 3, 12, 4 },
            };
            // Each array is three [x,y] pairs. For the 64 tier (t=1), a sword gives (4,3).
            return new Vector2(v[2 * t], v[2 * t + 1]);
        }
        /// <summary>
        /// The 64 tier has no suffix, so 48 loads "Cursors/sword@48" and 64 loads "Cursors/sword".
        /// </summary>
        public static Texture2D LoadTexture(CursorKind kind, int size) =>
            Resources.Load<Texture2D>("Cursors/" + FileName(kind) + (size == 64 ? "" : "@" + size));

        private void ApplyReal(CursorKind kind) {
            // _size is recorded here, and Update compares against it to detect tier changes.
            _size = SizeForHeight(Screen.height);
            var tex = LoadTexture(kind, _size);
            _overlayTexture = tex;
            // A missing texture gets a zero hotspot, which falls back to the system cursor.
            Cursor.SetCursor(tex, tex != null ? Hotspot(kind, _size) : Vector2.zero, CursorMode.ForceSoftware);
        }

        private void OnDisable() {
            // Clearing _current makes re-enable apply the cursor again, and turning off the big
            // reticle restores visibility.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto); // teardown: scene edges use Auto
            _current = null;
            SetBigReticle(false);
        }

        // --- Big aim reticle ---

        /// <summary>Vertical lift of the reticle arrow in GUI pixels. Pure: steps through the bob
        /// table every 50 ms (a 1.0 s period) and scales the art px to the ring width.</summary>
        public static float ArrowLiftPx(float time, float ringWidthPx) => -ArrowBob[(int)(time / 0.05f) % ArrowBob.Length] * ArrowOffsetScale * (ringWidthPx * 0.56956524f / 20f);

        /// <summary>
        /// True while the IMGUI reticle replaces the hardware cursor.
        /// </summary>
        public bool BigReticleActive => _bigReticle;

        private void SetBigReticle(bool on) {
            // Only edges save or restore visibility, so repeated calls never overwrite the saved
            // state with the hidden one.
            if (on == _bigReticle) return;
            _bigReticle = on;
            // Visibility is saved before hiding, so turning off restores whatever state came
            // before.
            if (on) { _visibleBefore = Cursor.visible; Cursor.visible = false; }
            else Cursor.visible = _visibleBefore; // restore, do not unconditionally show
        }

        private void OnGUI() {
            // Drawing happens only on Repaint, because OnGUI also runs for layout and input
            // events.
            if (_bigReticle && hover != null && hover.AimRingNow != null && Event.current.type == EventType.Repaint) {
                if (_ringTex == null) { _ringTex = Resources.Load<Texture2D>("Cursors/target-ring"); _arrowTex = Resources.Load<Texture2D>("Cursors/target-arrow"); } // uncached Resources.Load per render event is forbidden
                if (_ringTex == null || _arrowTex == null) return; // textures missing: draw nothing
                Vector2 mouse = CursorOverride ?? (Vector2)Input.mousePosition;
                // IMGUI y runs downward from the top, and Input y runs upward, so it is flipped.
                float y = Screen.height - mouse.y;
                // kMax is the full ring canvas, so its outer ring art spans d. d0 is the arrow
                // canvas, sized so the arrow art is 0.42 of d.
                float d = hover.AimRingNow.Value.RadiusPx * 2f, kMax = d / RingArtOuterFraction, d0 = d * ArrowWidthPerRingWidth / ArrowArtWidthFraction;
                float ly = y - ArrowLiftPx(Time.unscaledTime, d); // GUI rect y = anchorY − d0/2
                // The dim reticle draws at half alpha. The previous GUI.color is restored after
                // drawing.
                Color pre = GUI.color; GUI.color = _current == CursorKind.ReticleValid ? Color.white : new Color(1, 1, 1, 0.5f);
                GUI.DrawTexture(new Rect(mouse.x - kMax * 0.5f, y - kMax * 0.5f, kMax, kMax), _ringTex);
                GUI.DrawTexture(new Rect(mouse.x - d0 * 0.5f, ly - d0 * 0.5f, d0, d0), _arrowTex); // GUI y grows DOWNWARD: minus = up
                GUI.color = pre; return;
            }
            // The overlay preview appears only when the big reticle did not draw and a texture was
            // applied.
            if (!DrawOverlay || _overlayTexture == null || _current == null) return;
            Vector2 pointer = CursorOverride ?? (Vector2)Input.mousePosition, hot = Hotspot(_current.Value, _size);
            // The hotspot is subtracted so the preview's hotspot sits on the pointer.
            GUI.DrawTexture(new Rect(pointer.x - hot.x, Screen.height - pointer.y - hot.y, _overlayTexture.width, _overlayTexture.height), _overlayTexture);
        }
    }
}

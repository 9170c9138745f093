using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime {

    // === In-combat cursor rule (spec §16) ===

    /// <summary>The five in-combat cursor states: arrow = default/move, sword = enemy auto-attack,
    /// blocked = unwalkable cell, reticle = skill armed (solid when valid, dim otherwise).</summary>
    public enum CursorKind { Arrow, Sword, Blocked, ReticleValid, ReticleDim }

    /// <summary>Pure inputs snapshot for the one cursor decision. No Unity types — every branch
    /// is covered in editmode.</summary>
    public struct GameCursorInputs {
        public bool OverUi;          // any screen CHROME — UGUI (EventSystem) or UI Toolkit (clicks no longer pass to 3D)
        public bool CanIssueCommands;// phase Interactive using this client's gameplay input target
        public bool SkillArmed;      // ArmedSkillId != null (incl. ready-to-cast panels)
        public bool HasHoveredUnit;  // UnitHoverController.HoveredUnit != null
        public bool HoveredIsEnemy;  // that unit Kind==WildMonster or Team differs from the controlled entity
        public bool CellUnwalkable;  // ground pick landed on a cell that is unwalkable per the sim arena grid
        public bool ArmedIsGround;  // armed skill's TargetingMode == Ground (ability-panel §4): solid ring
    }

    public static class GameCursorRule {
        /// <summary>Single decision point. Priority: nothing when no command is possible →
        /// screen chrome (asset) → skill armed (ground-targeted or over a unit → solid reticle;
        /// else dim reticle) → unit hover (enemy → sword) → blocked cell → default arrow.
        /// Friendlies can never be the primary attack target, so a hovered friendly is inert → arrow.</summary>
        public static CursorKind Resolve(in GameCursorInputs i) {
            // UI and command-less states both give the plain arrow, before any skill or hover
            // logic.
            if (i.OverUi || !i.CanIssueCommands) return CursorKind.Arrow;
            // An armed skill outranks hover. The reticle is solid for ground skills or over any
            // unit, and dim otherwise.
            if (i.SkillArmed) return i.ArmedIsGround || i.HasHoveredUnit ? CursorKind.ReticleValid : CursorKind.ReticleDim;
            // A friendly hover falls through to the blocked and arrow checks.
            if (i.HasHoveredUnit && i.HoveredIsEnemy) return CursorKind.Sword;
            // CellUnwalkable is only set when no unit is hovered and no skill is armed.
            if (i.CellUnwalkable) return CursorKind.Blocked;
            return CursorKind.Arrow;
        }
    }
}

/*
 * Shows the Shield Wall shell and its guard ring. Their strength comes from a TemplarAuraEnvelope
 * scaled by Weight. Callers Advance every frame, call BeginEnd when the status drops, Restart if
 * it returns, Apply to place the layers, and Destroy once Finished. A separate _age clock drives
 * the shell's breathing alpha. It keeps running through BeginEnd and Restart, so the breathing
 * continues without a jump when the envelope rewinds its own age.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Shield Wall shell: a breathing translucent shell standing over the unit and a gold
    /// guard ring at its feet with a team-coloured rim, driven by its own
    /// <see cref="TemplarAuraEnvelope"/>. The wall's owner carries it at full
    /// <see cref="Weight"/>; a linked ally carries a lighter one
    /// (<see cref="TemplarAuraPhases.AllyWeight"/>).
    /// </summary>
    public sealed class TemplarShellVisual
    {
        private const int ShellSorting = 5;
        private const int RingSorting = -5;
        private static readonly Color RingGold = new Color(1f, 0.82f, 0.35f, 1f);

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _shell;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _rim;
        /// <summary>
        /// This clock is independent of Envelope.Age. Restart rewrites the envelope's age but not
        /// this one.
        /// </summary>
        private float _age;

        public TemplarAuraEnvelope Envelope { get; }
        public bool Ending => Envelope.Ending;
        public bool Finished => Envelope.Finished;
        public GameObject Root => _root;
        public float Age => _age;

        /// <summary>Strength share of this shell: 1 for the wall's owner, less for a linked ally.</summary>
        public float Weight { get; set; }

        public float LastShellAlpha { get; private set; }
        public float LastRingAlpha { get; private set; }

        /// <summary>
        /// Only the delay and fade-in vary per shell; the fade-out always uses
        /// TemplarAuraPhases.FadeOutSeconds.
        /// </summary>
        public TemplarShellVisual(Transform parent, EntityId id, float weight, float delay, float fadeIn, bool startFull)
        {
            Weight = weight;
            Envelope = new TemplarAuraEnvelope(delay, fadeIn, TemplarAuraPhases.FadeOutSeconds, startFull);
            _root = new GameObject("TemplarShell_" + id.Value);
            _root.transform.SetParent(parent, false);
            Transform t = _root.transform;
            _shell = WarlockVfxLayer.Create("Shell", t, TemplarVfxArt.Templar.Folder, TemplarVfxArt.Templar.WallShell,
                WarlockVfxLayer.Blend.AlphaOnTop, false, true, ShellSorting, 0f);
            _rim = WarlockVfxLayer.Create("GuardRingRim", t, TemplarVfxArt.Templar.Folder, TemplarVfxArt.Templar.GuardRing,
                WarlockVfxLayer.Blend.Alpha, true, false, RingSorting - 1);
            _ring = WarlockVfxLayer.Create("GuardRing", t, TemplarVfxArt.Templar.Folder, TemplarVfxArt.Templar.GuardRing,
                WarlockVfxLayer.Blend.Alpha, true, false, RingSorting);
            // Matching the envelope's age keeps the breathing in step with a shell that is already
            // open.
            if (startFull)
            {
                // Already standing: the breathing starts where the envelope does.
                _age = Envelope.Age;
            }
        }

        public void Advance(float dt)
        {
            // Both clocks take the same step.
            _age += dt;
            Envelope.Advance(dt);
        }

        public void BeginEnd() => Envelope.BeginEnd();

        public void Restart() => Envelope.Restart();

        public void Apply(IVfxEventSource source, EntityId id, Quaternion camRotation, Team ownerTeam, IVfxViewerContext viewer)
        {
            float level = Envelope.Level;
            Vector3 ground = TemplarAuraAnchor.GroundOf(source, id);

            // The scale follows the envelope level, so the shell grows during the fade-in and
            // shrinks during the fade-out.
            float scale = TemplarAuraPhases.ShellScale(level);
            Vector2 canvas = TemplarAuraPhases.ShellCanvasCells(scale);
            // The alpha is the product of breathing, level and weight. For example, a shell
            // halfway through its fade with weight 1 is drawn at half its breathing alpha.
            LastShellAlpha = TemplarAuraPhases.ShellAlpha(_age) * level * Weight;
            _shell.PlaceBillboard(ground + Vector3.up * TemplarAuraPhases.ShellCanvasBottomCells(scale), camRotation,
                canvas.x, canvas.y, LastShellAlpha, 0f);

            LastRingAlpha = TemplarAuraPhases.ShellRingAlpha * level * Weight;
            // This has the same value as TemplarActivationPhases.RingSideCells, so this guard ring
            // matches the activation ring's size.
            const float ringSize = 1.4227642f;
            Vector3 lift = Vector3.up * 0.045f;
            _ring.PlaceFlat(ground + lift, ringSize, LastRingAlpha, 0f);
            // The gold is multiplied in after placement, and the alpha stays as placed.
            TemplarAuraAnchor.Tint(_ring, RingGold);
            if (LastRingAlpha > 0f)
            {
                Color team = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(ownerTeam, viewer));
                // The rim is 7% wider and 0.005 lower than the ring, so only its team-coloured
                // edge shows under the gold ring.
                _rim.PlaceFlat(ground + lift - Vector3.up * 0.005f, ringSize * 1.07f, LastRingAlpha, 0f);
                if (!_rim.Procedural)
                {
                    _rim.Renderer.color = new Color(team.r, team.g, team.b, team.a * LastRingAlpha);
                }
            }
            else
            {
                // A zero-strength ring takes its rim down with it.
                _rim.Hide();
            }
        }

        public void Destroy()
        {
            if (_root == null)
            {
                return;
            }

            // Outside play mode, Object.Destroy is not allowed, so DestroyImmediate is used there.
            if (Application.isPlaying)
            {
                Object.Destroy(_root);
            }
            else
            {
                Object.DestroyImmediate(_root);
            }
        }
    }
}

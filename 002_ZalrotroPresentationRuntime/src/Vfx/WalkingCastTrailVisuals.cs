using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Walking Cast — view-side sigil visuals. Owns one <see cref="WarlockVfxLayer"/> pair
    /// (flat ground step_sigil + camera-facing gold glint) per stamp in a caster's
    /// <see cref="WalkingCastTrail"/> window, and feeds the caster's position in. Casters whose
    /// cast ended and whose trail window has fully emptied are destroyed.
    /// </summary>
    public sealed class WalkingCastTrailVisuals
    {
        /// <summary>
        /// Sigils sort behind default-order sprites and glints in front, so a glint is never hidden
        /// by its own sigil.
        /// </summary>
        private const int SigilSorting = -5;
        private const int GlintSorting = 5;

        /// <summary>
        /// Fraction of the sigil texture the drawn content fills; dividing by it makes the content,
        /// not the texture, span SigilCells.
        /// </summary>
        public const float SigilContentFraction = 0.98f;

        // Maximum footprint (sim cells) at any age; animation shrinks within the slot.
        public const float SigilCells = 0.9f;
        public const float GlintCells = 0.3f;
        public const float GlintRiseCells = 0.5f;

        private sealed class Visual
        {
            public WarlockVfxLayer Sigil;
            public WarlockVfxLayer Glint;
            public Vector3 Ground;
        }

        /// <summary>
        /// Per-caster state; Visuals is keyed by stamp id and should hold exactly the ids in
        /// Trail.Alive after Draw.
        /// </summary>
        private sealed class Caster
        {
            public readonly WalkingCastTrail Trail = new WalkingCastTrail();
            public readonly Dictionary<int, Visual> Visuals = new Dictionary<int, Visual>();
            public bool Casting;
        }

        private readonly Transform _parent;
        private readonly Dictionary<EntityId, Caster> _casters = new Dictionary<EntityId, Caster>();

        /// <summary>
        /// Reused scratch lists so Advance allocates nothing per frame for removals.
        /// </summary>
        private readonly List<EntityId> _toRemove = new List<EntityId>();
        private readonly List<int> _idScratch = new List<int>();

        public WalkingCastTrailVisuals(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>Live caster states. Internal/test aid.</summary>
        public int CasterCount => _casters.Count;

        /// <summary>Live window size of one caster (WalkingCastTrail.Alive.Count).</summary>
        public int AliveCount(EntityId id)
        {
            return _casters.TryGetValue(id, out Caster s)
                ? s.Trail.Alive.Count
                : 0;
        }

        /// <summary>Live sigil/glint object pairs for one caster.</summary>
        public int SigilObjectCount(EntityId id)
        {
            return _casters.TryGetValue(id, out Caster s)
                ? s.Visuals.Count
                : 0;
        }

        /// <summary>Nth live stamp's ground/glint SpriteRenderers. Internal/test aid.</summary>
        public bool TryGetSigil(EntityId id, int index, out SpriteRenderer sigil,
            out SpriteRenderer glint)
        {
            sigil = null;
            glint = null;
            if (!_casters.TryGetValue(id, out Caster s) || index < 0
                || index >= s.Trail.Alive.Count)
                return false;
            // A live stamp can lack a visual, so this fails rather than throwing.
            if (!s.Visuals.TryGetValue(s.Trail.Alive[index].Id, out Visual v))
                return false;
            sigil = v.Sigil.Renderer;
            glint = v.Glint.Renderer;
            return true;
        }

        /// <summary>
        /// Spawn/age/draw/tear-down. Called once per rendered frame; dt is the frame's delta time.
        /// </summary>
        public void Advance(IVfxEventSource source, float dt)
        {
            // Without a main camera the glints face world forward instead of the view.
            Quaternion camRotation = Camera.main != null
                ? Camera.main.transform.rotation
                : Quaternion.identity;

            foreach (EntitySnapshot snap in source.AllEntities)
            {
                bool active = snap.IsCasting && !snap.IsDead;
                // Non-casting entities never get a caster entry; an existing entry keeps stepping
                // so its trail can age out after the cast ends.
                if (!_casters.TryGetValue(snap.Id, out Caster caster))
                {
                    if (!active) continue;
                    caster = new Caster();
                    _casters[snap.Id] = caster;
                }

                Vec2 pos;
                // The render position is preferred so sigils follow the drawn caster rather than
                // the raw simulation position.
                pos = source.TryGetRenderPosition(snap.Id, out Vec2 render) ? render : snap.Position;

                caster.Casting = active;
                // Step must run before Spawn and Draw because they read Born and Alive from this
                // step.
                caster.Trail.Step(pos.X, pos.Y, dt, active);
                foreach (WalkingCastTrail.Stamp stamp in caster.Trail.Born)
                    Spawn(source, caster, stamp);
                Draw(source, caster, camRotation);
            }

            // Tear down casters that are gone from the source, or that no longer cast and whose
            // trail window has fully emptied.
            _toRemove.Clear();
            // Removals are collected first because the dictionary cannot be modified while it is
            // being enumerated.
            foreach (KeyValuePair<EntityId, Caster> kv in _casters)
                if (!source.TryGetEntitySnapshot(kv.Key, out EntitySnapshot state)
                    || (!kv.Value.Casting && kv.Value.Trail.IsIdle && kv.Value.Visuals.Count == 0))
                    _toRemove.Add(kv.Key);
            foreach (EntityId id in _toRemove)
            {
                // Visual objects are destroyed before the entry is dropped; otherwise the
                // GameObjects would be orphaned under the parent.
                Destroy(_casters[id]);
                _casters.Remove(id);
            }
        }

        /// <summary>Destroys every caster's visuals.</summary>
        public void Clear()
        {
            foreach (Caster caster in _casters.Values)
                Destroy(caster);
            _casters.Clear();
        }

        // ------------------------------------------------------------------
        private void Spawn(IVfxEventSource source, Caster caster, WalkingCastTrail.Stamp stamp)
        {
            // stamp position lifted just above the sampled terrain surface of its cell
            var cell = new Cell(Mathf.FloorToInt(stamp.X), Mathf.FloorToInt(stamp.Y));
            float surfaceTopY = source.SampleSurfaceTop(cell);
            var ground = new Vec2(stamp.X, stamp.Y);
            // The 0.04 lift keeps the flat sigil just above the terrain surface so it does not
            // z-fight with it.
            Vector3 gp = GridWorldMapping.CellPositionToWorld(ground, surfaceTopY + 0.04f);

            var v = new Visual
            {
                Ground = gp,
                Sigil = WarlockVfxLayer.Create("StepSigil", _parent,
                    "walking-cast", "step_sigil.png",
                    WarlockVfxLayer.Blend.Alpha, flat: true,
                    bottomAnchored: false, sortingOrder: SigilSorting),
                Glint = WarlockVfxLayer.Create("StepGlint", _parent,
                    WarlockVfxArt.Truesight.Folder, WarlockVfxArt.Truesight.GoldSparkle,
                    WarlockVfxLayer.Blend.AdditiveOnTop, flat: false,
                    bottomAnchored: false, sortingOrder: GlintSorting)
            };
            caster.Visuals[stamp.Id] = v;
        }

        private void Draw(IVfxEventSource source, Caster caster, Quaternion camRotation)
        {
            // Remove visuals whose stamp retired in the Step above.
            _idScratch.Clear();
            // A stamp retired by Step still owns GameObjects here; they are found by id and
            // destroyed.
            foreach (int id in caster.Visuals.Keys)
            {
                bool stillAlive = false;
                foreach (WalkingCastTrail.Stamp s in caster.Trail.Alive)
                    if (s.Id == id)
                    {
                        stillAlive = true;
                        break;
                    }
                if (!stillAlive) _idScratch.Add(id);
            }
            foreach (int id in _idScratch)
            {
                DestroyVisual(caster.Visuals[id]);
                caster.Visuals.Remove(id);
            }

            foreach (WalkingCastTrail.Stamp s in caster.Trail.Alive)
            {
                if (!caster.Visuals.TryGetValue(s.Id, out Visual v))
                    continue;

                float age = s.Age;
                // Scale, alpha and glint fade all come from the stamp's age, so a stamp's look
                // depends only on how long it has lived.
                float scale = WalkingCastTrail.ScaleAt(age);
                float alpha = WalkingCastTrail.AlphaAt(age);
                float glintFade = WalkingCastTrail.GlintFadeAt(age);

                // ground plane, centred on the stamp
                float sigilSizeCells = SigilCells * scale / SigilContentFraction;
                v.Sigil.PlaceFlat(v.Ground, sigilSizeCells, alpha);

                // Glint starts 0.15 above the ground and rises by up to GlintRiseCells over
                // the first 0.45 of its age.
                float rise = GlintRiseCells * Mathf.Clamp01(age / 0.45f);
                Vector3 pos = v.Ground + Vector3.up * (0.15f + rise);
                v.Glint.PlaceBillboard(pos, camRotation, GlintCells, GlintCells, glintFade);
            }
        }

        private static void DestroyVisual(Visual v)
        {
            if (v.Sigil?.Renderer != null)
                Kill(v.Sigil.Renderer.gameObject);
            if (v.Glint?.Renderer != null)
                Kill(v.Glint.Renderer.gameObject);
        }

        private static void Kill(GameObject go)
        {
            // Object.Destroy cannot be used outside play mode, so edit-mode teardown destroys
            // immediately.
            if (Application.isPlaying)
                Object.Destroy(go);
            else
                Object.DestroyImmediate(go);
        }

        /// <summary>
        /// Clears the visuals only; the caller removes the caster entry.
        /// </summary>
        private static void Destroy(Caster c)
        {
            foreach (Visual v in c.Visuals.Values)
                DestroyVisual(v);
            c.Visuals.Clear();
        }
    }
}

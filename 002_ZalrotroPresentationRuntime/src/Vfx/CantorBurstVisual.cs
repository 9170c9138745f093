using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// ONE spell's transient VFX: a root under the level, a recipe's layers, and a
    /// timeline that places, ramps and fades each of them every frame. The recipe
    /// (<see cref="CantorBurstRecipes"/>) is the only place that differs.
    ///
    /// It reads poses and never writes state, so removing any instance cannot
    /// change combat.
    /// </summary>
    public sealed class CantorBurstVisual
    {
        /// <summary>Unit body fallback when both the renderer and the draw pose
        /// are missing: a standing sprite footprint.</summary>
        public const float FallbackBodyWidthCells = 1.2f;
        public const float FallbackBodyHeightCells = 2.3f;

        /// <summary>Flat layers sit a hair above their footing so a transparent
        /// painted quad edge cannot z-fight the cell top it lies on.</summary>
        public const float SurfaceLift = 0.04f;

        private readonly IVfxEventSource _source;

        private readonly List<Slot> _slots = new List<Slot>();

        /// <summary>The recipe this instance plays.</summary>
        public CantorBurstRecipe Recipe { get; }
        public EntityId TargetId { get; }
        public EntityId CasterId { get; }
        public float Elapsed { get; private set; }

        public GameObject Root { get; }

        /// <summary>
        /// True when the stripped variant was built: layers marked as only-when-stripped
        /// are included. Chosen once at spawn; never sim input.
        /// </summary>
        public bool Stripped { get; }

        /// <summary>True once its timeline has played out; the runner then calls
        /// <see cref="Destroy"/>.</summary>
        public bool Finished => Elapsed >= Recipe.TotalSeconds;

        /// <summary>How many layer quads are currently visible.</summary>
        public int VisibleLayerCount
        {
            get
            {
                var visible = 0;
                foreach (var slot in _slots)
                {
                    // A slot holds either a layer or a card, so the continue keeps a slot from
                    // being counted twice.
                    if (slot.Layer != null && slot.Layer.Renderer != null && slot.Layer.Renderer.enabled)
                    {
                        visible += 1;
                        continue;
                    }

                    if (slot.Card != null && slot.Card.Renderer != null && slot.Card.Renderer.enabled)
                    {
                        visible += 1;
                    }
                }

                return visible;
            }
        }

        public CantorBurstVisual(
            Transform parent,
            CantorBurstRecipe recipe,
            IVfxEventSource source,
            EntityId casterId,
            EntityId targetId,
            bool stripped = false)
        {
            Stripped = stripped;
            Recipe = recipe;
            _source = source;
            CasterId = casterId;
            TargetId = targetId;
            Root = new GameObject("CantorBurst_" + recipe.SkillId);
            Root.transform.SetParent(parent, false);
            foreach (var layer in recipe.Layers)
            {
                if (layer.OnlyWhenStripped && !stripped)
                {
                    continue;
                }

                // A count of zero or below still builds one copy, so every listed layer gets at
                // least one slot.
                var copies = Mathf.Max(1, layer.Count);
                for (var copy = 0; copy < copies; copy += 1)
                {
                    var slot = new Slot { Spec = layer, Copy = copy };
                    // Aura cards are built once per copy with a white tint; the real tint and
                    // alpha are set each frame in Place.
                    if (layer.Kind == CantorLayerKind.AuraCard)
                    {
                        slot.Card = new UnitAuraCard(Root.transform, layer.Name, Color.white);
                    }
                    else
                    {
                        // The copy index in the name keeps sibling copies apart in the hierarchy.
                        var name = $"{layer.Name}_{copy}";
                        var sorting = CantorBurstRecipes.SortingFor(layer, copy);
                        slot.Layer = layer.SpriteFactory != null
                            ? WarlockVfxLayer.CreateFromSprite(name, Root.transform, layer.SpriteFactory(),
                                layer.Blend, layer.Flat, layer.BottomAnchored, sorting)
                            : WarlockVfxLayer.Create(name, Root.transform, layer.Folder, layer.File,
                                layer.Blend, layer.Flat, layer.BottomAnchored, sorting);
                        // Odd copies are mirrored, so copies 1, 3, 5… face the other way from 0,
                        // 2, 4….
                        if (layer.MirrorOdd && (copy & 1) == 1)
                        {
                            slot.Layer.Renderer.flipX = true;
                        }
                    }

                    // Slots keep recipe order, then copy order, which is the order Place walks
                    // them in.
                    _slots.Add(slot);
                }
            }
        }

        // ---- pose reads ------------------------------------------------------

        /// <summary>The unit's foot point and rendered body box, read from its own
        /// body renderer. Falls back to the render pose (or the snapshot position)
        /// × surface height, then to a standing sprite footprint; returns false
        /// only when there is no pose at all.</summary>
        public static bool TryBody(IVfxEventSource source, EntityId id,
                                   out Vector3 foot, out float width, out float height)
        {
            // The out values start at the standing footprint so a false return still leaves usable
            // sizes.
            foot = default;
            width = FallbackBodyWidthCells;
            height = FallbackBodyHeightCells;
            if (source == null)
            {
                return false;
            }

            if (source.TryGetBodyRenderer(id, out var renderer) && renderer != null)
            {
                var b = renderer.bounds;
                // A renderer with no height, such as an empty or collapsed sprite, is treated as
                // absent and the pose path is used.
                if (b.size.y > 0.001f)
                {
                    foot = new Vector3(b.center.x, b.min.y, b.center.z);
                    // Width is floored at 0.2 so a thin renderer never yields a near-zero body for
                    // the width-based anchors.
                    width = Mathf.Max(0.2f, Mathf.Max(b.size.x, b.size.z));
                    height = b.size.y;
                    return true;
                }
            }

            // The render pose is preferred over the snapshot, since it follows the drawn position
            // while a unit moves.
            if (!source.TryGetRenderPosition(id, out var cell))
            {
                if (!source.TryGetEntitySnapshot(id, out var posed))
                {
                    return false;
                }

                cell = posed.Position;
            }

            // The surface is sampled at the rounded cell, so a pose of (2.6, 3.4) reads the top of
            // cell (3, 3).
            foot = GridWorldMapping.CellPositionToWorld(cell,
                source.SampleSurfaceTop(new Cell(
                    Mathf.RoundToInt(cell.X), Mathf.RoundToInt(cell.Y))));
            // Only summons get a different fallback size; every other kind keeps the 1.2 × 2.3
            // standing footprint.
            if (source.TryGetEntitySnapshot(id, out var snapshot) &&
                snapshot.Kind == EntityKind.EnemyDummy)
            {
                var size = UnitAuraCard.FallbackSizeFor(snapshot.Kind);
                // The card size is divided by 1.15, so a 2.3 card height gives a body height of
                // 2.0.
                width = size.x / 1.15f;
                height = size.y / 1.15f;
            }

            return true;
        }

        /// <summary>Where a unit-anchored layer's point sits: a body point plus a
        /// rise of a fixed fraction of that body.</summary>
        public static Vector3 AnchorPoint(CantorAnchor anchor, Vector3 foot, float width, float height, Quaternion cam)
        {
            // The weapon side offset follows the camera's right, so it stays screen-right whatever
            // the view angle.
            var right = cam * Vector3.right;
            switch (anchor)
            {
                case CantorAnchor.Chest:
                    return foot + Vector3.up * (height * 0.5f);
                case CantorAnchor.Head:
                    return foot + Vector3.up * height;
                case CantorAnchor.Overhead:
                    // Overhead sits a fixed half cell above the head, whatever the body height.
                    return foot + Vector3.up * (height + 0.5f);
                case CantorAnchor.WeaponSide:
                    return foot + right * (width * 0.35f)
                               + Vector3.up * (height * 0.45f);
                default:
                    return foot;
            }
        }

        // ---- per-frame placement --------------------------------------------

        /// <summary>Advances the timeline by <paramref name="dt"/> and places every
        /// layer for the current pose. Returns true while the burst is still playing.</summary>
        public bool Advance(float dt, Quaternion cam)
        {
            // Negative steps are ignored, so the timeline never runs backwards.
            Elapsed += Mathf.Max(0f, dt);
            Place(cam);
            return !Finished;
        }

        /// <summary>Places every layer at its current timeline time. Split out of
        /// <see cref="Advance"/> so a test can drive the timeline directly.</summary>
        public void Place(Quaternion cam)
        {
            var t = Elapsed;
            // The target body is read once per frame, so every layer in a frame shares one pose.
            var hasBody = TryBody(_source, TargetId, out var foot, out var width, out var height);
            var casterHand = Vector3.zero;
            // Without a caster pose, caster-based layers fall back to the target's chest or head.
            var hasHand = TryBody(_source, CasterId, out var casterFoot, out _, out var casterHeight);
            if (hasHand)
            {
                casterHand = casterFoot + Vector3.up * (casterHeight * 0.5f);
            }

            var right = cam * Vector3.right;
            var up = cam * Vector3.up;
            foreach (var slot in _slots)
            {
                var layer = slot.Spec;
                var alpha = CantorBurstRecipes.Alpha(layer, slot.Copy, t);

                // These checks come after Alpha is computed, so a slot with nothing built is
                // skipped before any placement.
                if (slot.Layer == null && slot.Card == null)
                {
                    continue;
                }

                // With no target pose, every layer hides rather than drawing at the origin.
                if (!hasBody || alpha <= 0f)
                {
                    slot.Layer?.Hide();
                    slot.Card?.Hide();
                    continue;
                }

                if (layer.Kind == CantorLayerKind.AuraCard)
                {
                    var tint = layer.AuraColor;
                    tint.a = alpha;
                    slot.Card.Place(_source, TargetId, cam, tint, false);
                    continue;
                }

                var offset = CantorBurstRecipes.Offset(layer, slot.Copy, t);
                var width01 = CantorBurstRecipes.CanvasWidth(layer, slot.Copy, t);
                var height01 = CantorBurstRecipes.CanvasHeight(layer, slot.Copy, t);

                if (layer.Flat)
                {
                    // Flat art floats a hair above the higher of the body foot
                    // and the surface under the render pose.
                    var pos = foot;
                    if (_source.TryGetRenderPosition(TargetId, out var rendered))
                    {
                        pos = GridWorldMapping.CellPositionToWorld(rendered,
                            _source.SampleSurfaceTop(new Cell(
                                Mathf.RoundToInt(rendered.X), Mathf.RoundToInt(rendered.Y))));
                    }

                    // The lift is added after taking the higher of the two footings, so the quad
                    // clears both the body foot and the cell top.
                    pos.y = Mathf.Max(foot.y, pos.y) + SurfaceLift;
                    // A floor at an anchor replaces the surface point entirely, and its height
                    // comes from the offset's y.
                    if (layer.FlatAtAnchor)
                    {
                        // A floor at the named anchor: the same world point a
                        // unit-anchored layer sits on.
                        pos = AnchorPoint(layer.Anchor, foot, width, height, cam) + Vector3.up * offset.y;
                    }

                    // Spin is counted from this copy's own start, so a copy that starts late
                    // begins at its base roll.
                    slot.Layer.PlaceFlat(pos, width01, alpha,
                        layer.RollDegrees + layer.SpinDegreesPerSecond
                        * Mathf.Max(0f, t - layer.LayerStart(slot.Copy)));
                    continue;
                }

                if (layer.SpanCasterToTarget)
                {
                    // A long low stroke from the caster's hand (or the target's
                    // chest when the caster has no pose) toward the target's chest.
                    var casterChest = foot + Vector3.up * (height * 0.5f);
                    // The hand origin is lowered by 0.15 so the stroke leaves just below the
                    // caster's chest point.
                    var origin = hasHand ? casterHand + Vector3.down * 0.15f : casterChest;
                    var span = CantorBurstRecipes.SpanHead(layer, slot.Copy, origin, casterChest, t) - origin;

                    var delta = new Vector2(Vector3.Dot(span, right), Vector3.Dot(span, up));
                    var length = delta.magnitude;
                    // A stroke shorter than 0.05 on screen, for example when it points straight at
                    // the camera, is hidden rather than drawn with an unstable roll.
                    if (length < 0.05f)
                    {
                        slot.Layer.Hide();
                        continue;
                    }

                    // The quad is centred halfway along the span; its length is scaled up by the
                    // layer's content fraction so the painted part covers the full span.
                    slot.Layer.PlaceBillboard(origin + span * 0.5f, cam,
                        length / Mathf.Max(0.01f, layer.FractionX) * layer.CanvasAspect,
                        layer.WidthStart / Mathf.Max(0.01f, layer.FractionY),
                        alpha, SpellboltVolleyLayout.RollDegrees(span, cam));
                    continue;
                }

                var roll = layer.RollDegrees;
                Vector3 point;
                if (layer.Anchor == CantorAnchor.CasterToTarget)
                {
                    var chest = foot + Vector3.up * (height * 0.5f);
                    var from = hasHand ? casterHand : chest;
                    // Progress is clamped to 0..1; the 0.01 floor keeps a zero duration from
                    // dividing by zero.
                    var progress = Mathf.Clamp01((t - layer.StartSeconds) / Mathf.Max(0.01f, layer.DurationSeconds));
                    point = CantorBurstRecipes.TravelPoint(from, chest, progress, layer.ArcCells);
                    if (layer.AlignToTravel)
                    {
                        // Roll is taken from a point 5% further along the path; at the end of
                        // travel both points match, so the straight caster-to-target line is used
                        // instead.
                        var ahead = CantorBurstRecipes.TravelPoint(from, chest,
                            Mathf.Min(1f, progress + 0.05f), layer.ArcCells);
                        roll += SpellboltVolleyLayout.RollDegrees(
                            ahead - point == Vector3.zero ? chest - from : ahead - point, cam);
                    }
                }
                else if (layer.Anchor == CantorAnchor.CasterHead)
                {
                    // The mark reads off the top of the caster's head.
                    point = hasHand
                        ? casterFoot + Vector3.up * casterHeight
                        : AnchorPoint(CantorAnchor.Head, foot, width, height, cam);
                }
                else
                {
                    point = AnchorPoint(layer.Anchor, foot, width, height, cam);
                }

                // The offset is in camera space: x runs along screen right and y along screen up.
                point += right * offset.x + up * offset.y;

                slot.Layer.PlaceBillboard(point, cam,
                    width01 * layer.CanvasAspect, height01, alpha, roll);
            }
        }

        public void Destroy()
        {
            if (Root == null)
            {
                return;
            }

            // Destroy is deferred to end of frame and only works in play mode, so edit-mode tests
            // need DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(Root);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(Root);
            }
        }

        private sealed class Slot
        {
            public CantorLayerSpec Spec;
            public int Copy;
            public WarlockVfxLayer Layer;
            public UnitAuraCard Card;
        }
    }
}

using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Ascetic's Flash, drawn from its TeleportedEvent: a frozen after-image of the unit left
    /// on the cell it departed (a <see cref="UnitRigGhost"/> of its rig, or of its body sprite),
    /// a star bursting there, speed lines streaking to the landing cell and a ring spreading at
    /// the landing. One-shot; <see cref="Advance"/> reports false once it is over.
    /// </summary>
    public sealed class FlashAfterImageVisual
    {
        public const int Sorting = 5;
        public const int GroundSorting = -4;

        /// <summary>The after-image sorts this far below the units' band.</summary>
        public const int GhostTopSortingOrder = -2;

        public const float TotalSeconds = 0.5f;
        public const float StarSeconds = 0.3f;
        public const float LinesStart = 0.03f;
        public const float LinesEnd = 0.25f;
        public const float RingStart = 0.1f;
        public const float RingEnd = 0.5f;
        public const float GhostAlpha = 0.6f;
        public const float GhostFadeSeconds = 0.4f;
        public static readonly Color GhostTint = new Color(0.75f, 0.9f, 1f, 1f);

        private const float ChestCells = 1.1f;

        private readonly IVfxEventSource _source;
        private readonly WarlockVfxLayer _star;
        private readonly WarlockVfxLayer _starEdge;
        private readonly WarlockVfxLayer _lines;
        private readonly WarlockVfxLayer _ring;

        public GameObject Root { get; }
        public EntityId EntityId { get; }
        public Cell From { get; }
        public Cell To { get; }
        public float Age { get; private set; }
        public bool Finished => Age >= TotalSeconds;

        /// <summary>The after-image left at the departure; null when the unit had no visible body.</summary>
        public UnitRigGhost Ghost { get; }

        /// <param name="rigOverride">The unit's rig when the caller already has it; otherwise it is looked up.</param>
        public FlashAfterImageVisual(Transform parent, IVfxEventSource source, UnitRigLookup rigLookup, EntityId id,
            Cell from, Cell to, WarlockCharacterRigController rigOverride)
        {
            _source = source;
            EntityId = id;
            From = from;
            To = to;
            Root = new GameObject("FlashAfterImage");
            Root.transform.SetParent(parent, false);
            Transform t = Root.transform;
            const string folder = AsceticVfxArt.Flash.Folder;
            _star = WarlockVfxLayer.Create("DepartStar", t, folder, AsceticVfxArt.Flash.DepartStar,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
            _starEdge = WarlockVfxLayer.Create("DepartStarEdge", t, folder, AsceticVfxArt.Flash.DepartStarEdge,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting - 1);
            _lines = WarlockVfxLayer.Create("SpeedLines", t, folder, AsceticVfxArt.Flash.SpeedLines,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
            _ring = WarlockVfxLayer.Create("ArriveRing", t, folder, AsceticVfxArt.Flash.ArriveRing,
                WarlockVfxLayer.Blend.Additive, true, false, GroundSorting);

            WarlockCharacterRigController rig = rigOverride;
            if (rig == null && rigLookup != null)
            {
                rigLookup.TryGetRig(id, out rig);
            }

            Vector3 fromGround = GridWorldMapping.CellCenterToWorld(from, source.SampleSurfaceTop(from));
            if (rig != null)
            {
                Vector3 rigPosition = rig.transform.position;
                float rigGround = source.SampleSurfaceTop(GridWorldMapping.WorldToCell(rigPosition));
                Ghost = UnitRigGhost.Spawn(rig, GhostWorldPoint(fromGround, rigPosition, rigGround), GhostTint, GhostAlpha, GhostFadeSeconds);
            }
            else if (source.TryGetBodyRenderer(id, out Renderer body) && body is SpriteRenderer sprite)
            {
                Vector3 bodyPosition = sprite.transform.position;
                float bodyGround = source.SampleSurfaceTop(GridWorldMapping.WorldToCell(bodyPosition));
                Ghost = UnitRigGhost.SpawnFromRenderer(sprite, GhostWorldPoint(fromGround, bodyPosition, bodyGround),
                    GhostTint, GhostAlpha, GhostFadeSeconds);
            }

            if (Ghost != null)
            {
                SortBehindUnits(Ghost);
            }
        }

        /// <summary>
        /// Where a unit drawn at <paramref name="rigPosition"/> (standing on ground height
        /// <paramref name="rigGroundY"/>) would be drawn on the departed cell: the same lift above
        /// that cell's ground.
        /// </summary>
        public static Vector3 GhostWorldPoint(Vector3 fromCellWorld, Vector3 rigPosition, float rigGroundY)
        {
            return fromCellWorld + Vector3.up * (rigPosition.y - rigGroundY);
        }

        /// <summary>
        /// Moves every part of an after-image below the units' sorting band, keeping the parts'
        /// order among themselves, so a live unit walking through it draws on top.
        /// </summary>
        public static void SortBehindUnits(UnitRigGhost ghost)
        {
            if (ghost.Renderers.Count == 0)
            {
                return;
            }

            int top = int.MinValue;
            foreach (SpriteRenderer r in ghost.Renderers)
            {
                if (r != null && r.sortingOrder > top) top = r.sortingOrder;
            }

            int shift = GhostTopSortingOrder - top;
            foreach (SpriteRenderer r in ghost.Renderers)
            {
                if (r != null) r.sortingOrder += shift;
            }
        }

        /// <summary>Advance and re-pose; false once the flash is over.</summary>
        public bool Advance(float dt, Quaternion cam)
        {
            Age += Mathf.Max(0f, dt);
            Place(cam);
            return !Finished;
        }

        public void Place(Quaternion cam)
        {
            float t = Age;
            Vector3 fromGround = GridWorldMapping.CellCenterToWorld(From, _source.SampleSurfaceTop(From));
            Vector3 toGround = GridWorldMapping.CellCenterToWorld(To, _source.SampleSurfaceTop(To));
            Vector3 fromChest = fromGround + Vector3.up * ChestCells;
            Vector3 toChest = toGround + Vector3.up * ChestCells;

            float star = t < StarSeconds ? 1f - t / StarSeconds : 0f;
            float starSide = Mathf.Lerp(0.8f, 1.6f, Mathf.Clamp01(t / StarSeconds));
            _star.PlaceBillboard(fromChest, cam, starSide, starSide, star, 90f * t);
            _starEdge.PlaceBillboard(fromChest, cam, starSide * 1.08f, starSide * 1.08f, star, 90f * t);

            float lines = t > LinesStart && t < LinesEnd
                ? Mathf.Sin(Mathf.PI * (t - LinesStart) / (LinesEnd - LinesStart))
                : 0f;
            Vector3 delta = toChest - fromChest;
            float drawX = Vector3.Dot(delta, cam * Vector3.right);
            float drawY = Vector3.Dot(delta, cam * Vector3.up);
            float length = Mathf.Sqrt(drawX * drawX + drawY * drawY);
            if (lines > 0f && length > 0.02f)
            {
                _lines.PlaceBillboard((fromChest + toChest) * 0.5f, cam, length, 0.6f, lines,
                    Mathf.Atan2(drawY, drawX) * Mathf.Rad2Deg);
            }
            else
            {
                _lines.Hide();
            }

            float ring = t > RingStart && t < RingEnd ? 1f - (t - RingStart) / (RingEnd - RingStart) : 0f;
            float ringSide = Mathf.Lerp(0.5f, 1.8f, Mathf.Clamp01((t - RingStart) / (RingEnd - RingStart)));
            _ring.PlaceFlat(toGround + Vector3.up * 0.05f, ringSide, ring, 0f);
        }

        /// <summary>Destroys the visual's own root; the after-image fades and destroys itself.</summary>
        public void Destroy()
        {
            if (Root == null) return;
            if (Application.isPlaying) Object.Destroy(Root);
            else Object.DestroyImmediate(Root);
        }
    }
}

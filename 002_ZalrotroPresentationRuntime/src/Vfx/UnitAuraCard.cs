using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The aura-card half of the Marked affliction: a soft glow card drawn behind a unit.
    /// A <see cref="GroundFootprintMarker"/>-built unrotated quad with a procedurally
    /// generated radial-alpha sprite. The sprite holds plain white pixels and the colour
    /// multiplies them, so the caller's tint carries the card unchanged.
    ///
    /// The card is sized to the unit's rendered extent, read from the unit body's
    /// renderer bounds on every <see cref="Place"/>: a <see cref="BodyScale"/> of what the
    /// renderer reports. The body is resolved through <see cref="IVfxEventSource.TryGetBodyRenderer"/>;
    /// the fixed size survives only for a unit with no rendered body, where it is the fallback.
    /// </summary>
    public sealed class UnitAuraCard
    {
        public GameObject Root { get; }
        public SpriteRenderer Renderer { get; }

        /// <summary>
        /// Card size as a multiple of the unit body's rendered bounds: 15% larger than the
        /// rendered body, a tight aura hugging the unit. The horizontal size is the larger of
        /// the bounds' x and z.
        /// </summary>
        public const float BodyScale = 1.15f;

        /// <summary>Fallback card width in world cells when no body renderer is supplied.</summary>
        public const float FallbackWidthCells = 1.6f;

        /// <summary>Fallback card height in world cells when no body renderer is supplied.</summary>
        public const float FallbackHeightCells = 2.9f;

        /// <summary>
        /// Fallback width for the dummy target, which has no body renderer:
        /// a smaller aura than the player.
        /// </summary>
        public const float DummyWidthCells = 1.2f;

        /// <summary>Fallback height for the dummy target: a shorter aura than the player's.</summary>
        public const float DummyHeightCells = 1.5f;

        /// <summary>
        /// The glow is drawn BEHIND the unit: a sorting order below the default, so a unit
        /// crossing the aura occludes it and the card shows only where it lies outside the
        /// unit's silhouette.
        /// </summary>
        public const int SortingOrder = -1;

        /// <summary>
        /// Alpha scale applied to a card whose unit has no rendered body, unless the caller
        /// asks for compensation, so the fixed-size fallback card reads less intense.
        /// </summary>
        public const float NoBodyAlphaScale = 0.6f;

        /// <summary>
        /// Shared lazily across every card and never destroyed; HideAndDontSave keeps it alive
        /// across scene loads.
        /// </summary>
        static Sprite _glow;

        /// <summary>
        /// Card size for a unit: a <see cref="BodyScale"/> of its rendered body bounds when a
        /// body renderer is supplied, otherwise the fixed fallback size. <paramref name="boundsSize"/>
        /// (the renderer's bounds size) is ignored when <paramref name="hasBody"/> is false.
        /// </summary>
        public static Vector2 SizeFor(bool hasBody, Vector3 boundsSize)
        {
            // A degenerate (near-zero-height) bounds is treated like a missing body and falls back
            // to the fixed size.
            if (!hasBody || boundsSize.y <= 0.001f)
            {
                return new Vector2(FallbackWidthCells, FallbackHeightCells);
            }
            // The horizontal extent is the larger of the bounds' two horizontal axes, so the
            // body's world rotation carries no weight here.
            float horizontal = Mathf.Max(boundsSize.x, boundsSize.z);
            // A flat body with height but no horizontal extent keeps the fallback width, so the
            // card never collapses to a line.
            if (horizontal <= 0.001f)
            {
                horizontal = FallbackWidthCells;
            }
            // Example: bounds 1.0 × 2.0 × 0.5 give a card of (1.0 × 1.15, 2.0 × 1.15) = 1.15 ×
            // 2.3.
            return new Vector2(horizontal * BodyScale, boundsSize.y * BodyScale);
        }

        /// <summary>
        /// Fallback card size for a unit with no rendered body: the dummy target gets a smaller
        /// aura than the player; every other unit kind gets the standard player-sized fallback.
        /// </summary>
        public static Vector2 FallbackSizeFor(EntityKind kind) => kind == EntityKind.EnemyDummy
            ? new Vector2(DummyWidthCells, DummyHeightCells)
            : new Vector2(FallbackWidthCells, FallbackHeightCells);

        public static Sprite GlowSprite()
        {
            if (_glow != null)
            {
                return _glow;
            }
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "UnitAuraGlow";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            // (64 - 1) / 2 = 31.5 places the centre between pixels, so the disc is symmetric and r
            // reaches 1 at the edge midpoints.
            float centre = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre;
                    float dy = y - centre;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / centre;
                    // A soft disc: full strength over the inner core, feathering to nothing
                    // at the rim, smoothstep'd so the edge has no visible step.
                    float a = Mathf.Clamp01((Mathf.Clamp01(r) - 0.62f) / 0.38f);
                    // Alpha is 1 for r ≤ 0.62 and reaches 0 at r ≥ 1; the corners beyond r = 1 are
                    // clamped to fully transparent.
                    float alpha = 1f - (a * a * (3f - 2f * a));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            _glow = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            _glow.name = "UnitAuraGlow";
            _glow.hideFlags = HideFlags.HideAndDontSave;
            return _glow;
        }

        public UnitAuraCard(Transform parent, string name, Color color)
        {
            Root = new GameObject(name);
            Root.transform.SetParent(parent, false);
            // Unrotated here; Place turns the card to face the camera.
            Renderer = GroundFootprintMarker.CreateUnrotatedWithSprite(
                "Card", Root.transform, GlowSprite(), color, VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha));
            Renderer.sortingOrder = SortingOrder;
            // Starts hidden; it only becomes visible once Place has positioned it.
            Renderer.enabled = false;
        }

        /// <summary>
        /// Positions the card at the unit's rendered body (or above its cell when it has none),
        /// sizes it from the body's renderer bounds and applies the tint. An invisible tint
        /// (alpha 0) hides the card outright rather than drawing it. <paramref name="id"/>
        /// resolves to the body renderer through <see cref="IVfxEventSource.TryGetBodyRenderer"/>
        /// and, failing that, through <see cref="IVfxEventSource.TryGetEntitySnapshot"/> so a
        /// body-less unit still gets a kind-keyed fallback size; a source that knows neither
        /// gets the standard fallback.
        /// </summary>
        /// <param name="compensateNoBody">When true, the fallback card draws at the tint's own
        /// alpha, without the <see cref="NoBodyAlphaScale"/> dim. Default false keeps the dim.</param>
        public void Place(IVfxEventSource source, EntityId id, Quaternion camRotation, Color color, bool compensateNoBody = false)
        {
            // Returns early so an invisible tint never triggers the renderer lookups or the
            // resize.
            if (color.a <= 0f)
            {
                Renderer.enabled = false;
                return;
            }
            bool hasBody = source.TryGetBodyRenderer(id, out Renderer body) && body != null;
            // A puppet's rendered body is a sprite card, never a MeshRenderer, so a MeshRenderer
            // here can only be a DummyTarget's cylinder proxy.
            if (hasBody && body is MeshRenderer)
            {
                // The dummy's proxy mesh has no card drawn for it.
                Renderer.enabled = false;
                return;
            }
            Vector2 size = SizeFor(hasBody, hasBody ? body.bounds.size : Vector3.zero);
            // With no rendered body, the fallback size is keyed on the unit's kind: the dummy
            // gets a smaller card, any other kind keeps the standard player-sized fallback.
            if (!hasBody && source.TryGetEntitySnapshot(id, out EntitySnapshot bodyless))
            {
                size = FallbackSizeFor(bodyless.Kind);
            }
            // Under the no-body fallback the glow dims by NoBodyAlphaScale, unless the caller
            // asks for compensation.
            if (!hasBody && !compensateNoBody)
            {
                color.a *= NoBodyAlphaScale;
            }
            // The fallback centre raises the card half its height along the camera's up axis from
            // the surface top, so the card stands on the ground rather than being half buried.
            Vector3 center;
            if (hasBody)
            {
                center = body.bounds.center;
            }
            else
            {
                Vec2 p = source.TryGetRenderPosition(id, out Vec2 w)
                    ? w
                    : (source.TryGetEntitySnapshot(id, out var s) ? s.Position : new Vec2(0, 0));
                center = GridWorldMapping.CellPositionToWorld(
                             p,
                             source.SampleSurfaceTop(new Cell(Mathf.RoundToInt(p.X), Mathf.RoundToInt(p.Y))))
                         + (camRotation * Vector3.up * (size.y * 0.5f));
            }
            Transform tr = Renderer.transform;
            tr.position = center;
            tr.rotation = camRotation;
            tr.localScale = new Vector3(size.x, size.y, 1f);
            Renderer.color = color;
            Renderer.enabled = true;
        }

        public void Hide()
        {
            if (Renderer != null)
            {
                Renderer.enabled = false;
            }
        }

        public void Destroy()
        {
            if (Root == null)
            {
                return;
            }
            // Object.Destroy is not allowed outside play mode, so edit-mode use (tests) destroys
            // immediately.
            if (Application.isPlaying)
            {
                Object.Destroy(Root);
            }
            else
            {
                Object.DestroyImmediate(Root);
            }
        }
    }
}

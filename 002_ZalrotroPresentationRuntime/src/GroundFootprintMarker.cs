using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Shared, reusable "render a small flat coloured quad on the ground, at a
    /// per-instance world position/rotation/colour" host, used by the ground-target
    /// preview and other ground footprint renderers.
    /// </summary>
    public static class GroundFootprintMarker
    {
        /// <summary>
        /// The 1x1 white sprite every plain marker draws with, created once on first use.
        /// </summary>
        private static Sprite _sharedWhiteSprite;
        /// <summary>
        /// Created on first use and then reused by every caller; the shared materials are never
        /// destroyed here, so tinting one through sharedMaterial would recolour every marker that
        /// uses it.
        /// </summary>
        private static Material _sharedDefaultMaterial;
        private static Material _sharedAdditiveMaterial;

        /// <summary>Returns the single shared URP sprite-unlit default material, created on first use,
        /// so callers that attach one per instance share it instead of each looking up the shader.</summary>
        public static Material GetSharedDefaultMaterial()
        {
            // Unity's overloaded null check also treats a destroyed material as null, so a
            // material destroyed elsewhere is rebuilt here rather than handed back dead.
            if (_sharedDefaultMaterial != null)
            {
                return _sharedDefaultMaterial;
            }
            Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (shader == null)
            {
                // Failing loudly here beats a renderer with no material, which would draw magenta
                // or nothing and hide the cause.
                throw new System.InvalidOperationException("GroundFootprintMarker: no URP sprite-unlit shader found — is com.unity.render-pipelines.universal installed?");
            }
            _sharedDefaultMaterial = new Material(shader) { name = "Zalrotro_GroundFootprintMarker_Shared" };
            return _sharedDefaultMaterial;
        }

        /// <summary>
        /// Returns the single shared additive ground-decal material, created on first use; it
        /// throws when that shader is absent from the build, for example when it was stripped
        /// because nothing references it.
        /// </summary>
        public static Material GetSharedAdditiveMaterial()
        {
            if (_sharedAdditiveMaterial != null)
            {
                return _sharedAdditiveMaterial;
            }
            // Zalrotro/GroundDecalAdditive (Shaders/GroundDecalAdditive.shader).
            Shader shaderCommand = Shader.Find("Zalrotro/GroundDecalAdditive");
            if (shaderCommand == null)
            {
                throw new System.InvalidOperationException("GroundFootprintMarker: Shaders/GroundDecalAdditive.shader not found.");
            }
            // Callers share this one instance, so per-instance tint must go through
            // SpriteRenderer.color rather than through material properties.
            _sharedAdditiveMaterial = new Material(shaderCommand)
            {
                name = "Zalrotro_GroundFootprintMarker_SharedAdditive",
            };
            return _sharedAdditiveMaterial;
        }

        /// <summary>
        /// Builds a new child GameObject named <paramref name="name"/> under
        /// <paramref name="parent"/>, with its own URP Sprite-Unlit-Default material, the shared
        /// white sprite and the sprite colour set to <paramref name="color"/>, laid flat on the
        /// XZ plane — localRotation (90, 0, 0). The caller owns positioning, scaling (a 1x1 quad
        /// = 1 world unit = one Cell) and activation.
        /// </summary>
        public static SpriteRenderer Create(string name, Transform parent, Color color)
        {
            SpriteRenderer renderer = GroundFootprintMarker.CreateUnrotated(name: name,
                                                                            parent: parent,
                                                                            color: color);
            // Turning the upright sprite 90 degrees about X lays it flat on the XZ ground plane,
            // so the sprite's local Y runs along world Z.
            renderer.transform.localRotation = UnityEngine.Quaternion.Euler(x: 90f,
                                                                            y: 0f,
                                                                            z: 0f);
            return renderer;
        }

        /// <summary>Same as the 3-arg <see cref="Create(string, Transform, Color)"/>, but uses the
        /// caller's own already-constructed <paramref name="material"/> object (null falls back to a
        /// new sprite-unlit default material).</summary>
        public static SpriteRenderer Create(string name, Transform parent, Color color, Material material)
        {
            SpriteRenderer renderer = GroundFootprintMarker.CreateUnrotated(name: name,
                                                                            parent: parent,
                                                                            color: color,
                                                                            material: material);
            renderer.transform.localRotation = UnityEngine.Quaternion.Euler(x: 90f,
                                                                            y: 0f,
                                                                            z: 0f);
            return renderer;
        }

        /// <summary>Same as the 3-arg <see cref="Create(string, Transform, Color)"/>, but WITHOUT the
        /// horizontal-plane rotation — a plain upright XY-plane quad whose pivot sits at the
        /// GameObject's own transform origin.</summary>
        public static SpriteRenderer CreateUnrotated(string name, Transform parent, Color color)
        {
            return CreateUnrotated(name: name,
                                   parent: parent,
                                   color: color,
                                   material: null);
        }

        /// <summary>Same as <see cref="CreateUnrotated(string, Transform, Color)"/>, but uses the
        /// caller's own already-constructed <paramref name="material"/> object (null = a new
        /// per-instance sprite-unlit default material).</summary>
        public static SpriteRenderer CreateUnrotated(string name, Transform parent, Color color, Material material)
        {
            // Each call makes a new GameObject, and the caller owns it and must destroy it.
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                // Keeping local rather than world position means the new marker starts at the
                // parent's origin instead of at the world origin.
                go.transform.SetParent(parent: parent,
                                       worldPositionStays: false);
            }

            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            else
            {
                // The null-material path builds a fresh material for every marker, which the
                // caller then owns; use GetSharedDefaultMaterial to avoid one per instance.
                Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
                if (shader == null)
                {
                    throw new System.InvalidOperationException("GroundFootprintMarker: no URP sprite-unlit shader found — is com.unity.render-pipelines.universal installed?");
                }
                renderer.sharedMaterial = new Material(shader)
                {
                    name = "Zalrotro_" + name,
                };
            }
            // The sprite is one pixel at one pixel per unit, so an unscaled marker covers exactly
            // one world unit, which is one Cell.
            renderer.sprite = GroundFootprintMarker.GetSharedWhiteSprite();
            renderer.color = color;
            return renderer;
        }

        /// <summary>Builds a new flat SpriteRenderer that carries its own
        /// <paramref name="sprite"/> and the caller-provided <paramref name="material"/> object
        /// (null = the shared default material).</summary>
        public static SpriteRenderer CreateWithSprite(string name, Transform parent, Sprite sprite, Color color, Material material)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent: parent,
                                       worldPositionStays: false);
            }

            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            // Unlike CreateUnrotated, a null material here falls back to the shared default rather
            // than to a new per-instance one.
            renderer.sharedMaterial = material != null ? material : GroundFootprintMarker.GetSharedDefaultMaterial();
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.transform.localRotation = UnityEngine.Quaternion.Euler(x: 90f,
                                                                            y: 0f,
                                                                            z: 0f);
            return renderer;
        }

        /// <summary>Unrotated variant of <see cref="CreateWithSprite"/> for effects whose authored
        /// pivot/axis already belongs to local X/Y.</summary>
        public static SpriteRenderer CreateUnrotatedWithSprite(string name, Transform parent, Sprite sprite, Color color, Material material)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent: parent,
                                       worldPositionStays: false);
            }

            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sharedMaterial = material != null ? material : GroundFootprintMarker.GetSharedDefaultMaterial();
            renderer.sprite = sprite;
            renderer.color = color;
            return renderer;
        }

        /// <summary>
        /// Positions/scales an already-created marker to cover the
        /// <c>(2 * radiusCells + 1)²</c>-cell square centered on
        /// <paramref name="centerCell"/> at height <paramref name="worldY"/>.
        /// </summary>
        public static void SetFootprint(Transform marker, Cell centerCell, int radiusCells, float worldY)
        {
            // The side length in cells covers the centre plus radius cells on each side: radius 0
            // gives 1, and radius 2 gives 5.
            float scale = (2 * radiusCells + 1) * 1f;
            marker.position = GridWorldMapping.CellCenterToWorld(cell: centerCell,
                                                                 worldY: worldY);
            // Z stays 1 because, once the quad is rotated flat, its local Z is the thin vertical
            // axis.
            marker.localScale = new UnityEngine.Vector3(x: scale,
                                                        y: scale,
                                                        z: 1f);
        }

        /// <summary>
        /// Built once on first use; the texture and sprite live for the rest of the session and are
        /// shared by every plain marker.
        /// </summary>
        private static Sprite GetSharedWhiteSprite()
        {
            if (_sharedWhiteSprite != null)
            {
                return _sharedWhiteSprite;
            }

            Texture2D texture = new Texture2D(width: 1, height: 1, textureFormat: TextureFormat.RGBA32, mipChain: false)
            {
                name = "Zalrotro_GroundMarkerWhite",
            };
            texture.SetPixel(x: 0, y: 0, color: Color.white);
            // Apply uploads the pixel to the GPU; without it the texture would still sample its
            // initial contents.
            texture.Apply();
            // Point filtering keeps the single texel a flat colour with no bilinear blending at
            // the quad's edges.
            texture.filterMode = FilterMode.Point;
            _sharedWhiteSprite = Sprite.Create(texture: texture,
                                               rect: new Rect(x: 0f, y: 0f, width: 1f, height: 1f),
                                               pivot: new Vector2(0.5f, 0.5f),
                                               pixelsPerUnit: 1f);
            _sharedWhiteSprite.name = "Zalrotro_GroundMarkerWhiteSprite";
            return _sharedWhiteSprite;
        }
    }
}

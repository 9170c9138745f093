using System;
using Zalrotro.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Shared machinery for presentation-only character billboards — a
    /// <see cref="GameObject"/> whose <see cref="SpriteRenderer"/> draws
    /// <see cref="RoActionFrames"/> frames and whose
    /// <see cref="StarMageDirectionalSpriteAnimator"/> faces/animates it from the
    /// simulation, plus a <see cref="SpriteBillboard"/> to face the camera.
    /// <para>
    /// Every character token goes through ONE shared <see cref="Material"/>
    /// (<see cref="GetSharedCharacterMaterial"/> — the
    /// <c>CharacterSpriteBillboardDepthCorrected</c> shader). The factory also hosts the
    /// composite Warlock character host (<see cref="CreateWarlockCharacterHost"/>), the
    /// blob shadow under a character (<see cref="AttachBlobShadow"/>) and the soft team
    /// ring (<see cref="AttachTeamRing"/>).
    /// </para>
    /// </summary>
    public static class CharacterVisualRigFactory
    {
        private static Material _sharedCharacterMaterial;

        /// <summary>
        /// The single shared character material — the
        /// <c>Zalrotro/CharacterSpriteBillboardDepthCorrected</c> shader, looked up by name.
        /// Created once, reused for every rig. Throws if the shader can't be found.
        /// </summary>
        public static Material GetSharedCharacterMaterial()
        {
            // Cached across calls; all rigs share this one instance, so changing its properties
            // changes every character.
            if (_sharedCharacterMaterial != null)
            {
                return _sharedCharacterMaterial;
            }

            // Default composite rig uses the depth-corrected shader so the
            // billboard quad corners project to one camera-plane depth (whole-quad
            // depth correctness).
            Shader shader = Shader.Find("Zalrotro/CharacterSpriteBillboardDepthCorrected");
            if (shader == null)
            {
                throw new InvalidOperationException("CharacterVisualRigFactory: shader 'Zalrotro/CharacterSpriteBillboardDepthCorrected' not found — is Assets/Presentation/Shaders/CharacterSpriteBillboardDepthCorrected.shader present and importing cleanly?");
            }

            _sharedCharacterMaterial = new Material(shader)
            {
                name = "Zalrotro_CharacterSprite_Shared",
            };
            return _sharedCharacterMaterial;
        }

        /// <summary>
        /// One Star Mage billboard rig: its OWN <see cref="SpriteRenderer"/> (never a shared
        /// one — a shared instance would make every rig face/animate the same sprite) with the
        /// shared character <see cref="Material"/>, a
        /// <see cref="StarMageDirectionalSpriteAnimator"/> driven by
        /// <paramref name="watchedEntityId"/>, and a <see cref="SpriteBillboard"/>.
        /// </summary>
        public static GameObject CreateRig(
            string name,
            Vector3 spawnWorldPosition,
            RoActionFrames[] starMageFrames,
            SimulationRunner simulationRunner,
            CameraRigController cameraRig,
            EntityId? watchedEntityId)
        {
            var root = new GameObject(name);
            root.transform.position = spawnWorldPosition;

            // Each rig gets its own renderer; only the material is shared.
            var spriteRenderer = root.AddComponent<SpriteRenderer>();
            spriteRenderer.sharedMaterial = GetSharedCharacterMaterial();

            // Seed the sprite with the first frame of the direction-0 stand clip.
            if (starMageFrames != null)
            {
                RoActionFrames standFrames = Array.Find(
                    starMageFrames,
                    entry => entry.action == "stand" && entry.direction == 0);
                // Array.Find returns a default struct when no stand/direction-0 entry exists, so
                // frames is null and the sprite is left unset.
                if (standFrames.frames != null && standFrames.frames.Length != 0)
                {
                    spriteRenderer.sprite = standFrames.frames[0];
                }
            }

            var animator = root.AddComponent<StarMageDirectionalSpriteAnimator>();
            animator.spriteRenderer = spriteRenderer;
            animator.actionFrames = starMageFrames;
            animator.simulationRunner = simulationRunner;
            animator.cameraRig = cameraRig;
            animator.watchedEntityId = watchedEntityId;

            root.AddComponent<SpriteBillboard>().cameraRig = cameraRig;
            return root;
        }

        /// <summary>
        /// Pure presentation host for the warlock character, on which keypose/action composition
        /// builds; this may be a bare child of the player rig when no clips are assigned yet.
        /// </summary>
        // Editor-asset composite rig + keypose/walk runtime (skills/items bound externally).
        public static GameObject CreateWarlockCharacterHost(
            string name,
            Vector3 spawnWorldPosition,
            WarlockRigPrefabSet prefabs,
            SimulationRunner simulationRunner,
            CameraRigController cameraRig,
            EntityId? watchedEntityId)
        {
            var root = new GameObject(name);
            root.transform.position = spawnWorldPosition;
            var controller = root.AddComponent<WarlockCharacterRigController>();
            controller.simulationRunner = simulationRunner;
            controller.cameraRig = cameraRig;
            controller.watchedEntityId = watchedEntityId;

            // Without prefabs the controller keeps its own defaults.
            if (prefabs == null)
            {
                // A null set returns a host carrying only the simulation and camera bindings.
                return root;
            }

            controller.unarmedPrefabs = prefabs.UnarmedPrefabs;
            controller.oneHandShieldPrefabs = prefabs.OneHandShieldPrefabs;
            controller.twoHandPrefabs = prefabs.TwoHandPrefabs;
            controller.walkClipLengthSeconds = prefabs.WalkClipLengthSeconds;
            controller.classSkins = prefabs.ClassSkins;
            controller.legacyRigResource = prefabs.LegacyRigResource;
            return root;
        }

        /// <summary>
        /// Unity primitive Plane blob shadow parented to the owner transform,
        /// scaled to <paramref name="diameterCells"/> and sitting just below it.
        /// </summary>
        public static void AttachBlobShadow(
            Transform owner,
            CameraRigController cameraRig,
            float diameterCells = 1.1f,
            bool ownerRotatesWithCamera = true)
        {
            var shadow = GameObject.CreatePrimitive(PrimitiveType.Plane);
            shadow.name = "BlobShadow";
            // Primitive planes come with a collider; removing it keeps the shadow out of raycasts
            // and picking.
            DestroyEditorOrRuntime(shadow.GetComponent<Collider>());
            shadow.transform.SetParent(owner, false);
            // Unity's Plane primitive is 10 units across, so dividing by 10 sizes it in cells: 1.1
            // gives a 0.11 scale.
            shadow.transform.localScale = new Vector3(diameterCells / 10f, 1f, diameterCells / 10f);
            shadow.transform.localPosition = new Vector3(0f, -0.085f, 0f);

            // SpriteBillboard rotates its parent by +PitchDegrees (camera tilt). Counter-
            // rotate by the SAME magnitude so the plane stays flat on the ground regardless.
            var pitch = ownerRotatesWithCamera && cameraRig != null && cameraRig.IsReady
                ? cameraRig.PitchDegrees
                : 0f;
            // Pitch is read once at attach time; a later camera pitch change is not followed.
            shadow.transform.localRotation = Quaternion.Euler(-pitch, 0f, 0f);

            var shadowRenderer = shadow.GetComponent<MeshRenderer>();
            shadowRenderer.sharedMaterial = GetSharedBlobShadowMaterial();
        }

        /// <summary>
        /// Flat neutral team cue on the ground plane: a soft white ring sprite
        /// just above the owner's feet.
        /// </summary>
        public static SpriteRenderer AttachTeamRing(
            Transform owner,
            float sizeCells = 1.05f,
            float heightAboveGround = 0.05f)
        {
            // A feathered soft ring reads as a team cue softly overlaid on the shadow
            // without outlining the sprite quad.
            var ring = GroundFootprintMarker.Create(
                "TeamRing", owner, Color.white, GroundFootprintMarker.GetSharedDefaultMaterial());
            ring.sprite = GetSoftTeamRingSprite();

            ring.transform.localScale = new Vector3(sizeCells, sizeCells, 1f);
            // The 0.1 offset cancels GroundFootprintMarker's placement so heightAboveGround 0.05
            // ends up at -0.05 local.
            ring.transform.localPosition = new Vector3(0f, heightAboveGround - 0.1f, 0f);
            return ring;
        }

        private static Sprite _softTeamRingSprite;

        /// <summary>
        /// One-time white ring texture (128px): full-brightness band at a mid radius fading
        /// out on both sides, with a faint glow inside and a transparent outer edge, so the
        /// ring blends into the dark blob shadow instead of drawing a crisp perimeter
        /// polygon. PPU 128 → 1 cell.
        /// </summary>
        public static Sprite GetSoftTeamRingSprite()
        {
            if (_softTeamRingSprite != null)
            {
                return _softTeamRingSprite;
            }

            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Zalrotro_TeamRing_Soft",
                wrapMode = TextureWrapMode.Clamp,
            };

            const float bandCenter = 0.84f;
            // Band spans radius 0.64 to 1.04 in normalised units, so its outer part is clipped by
            // the edge fade.
            const float bandHalfWidth = 0.2f; // inner ~0.64, outer ~1.04 (clips at edge)
            const float bandPeakAlpha = 1.0f;
            const float innerHoleAlpha = 0.3f; // keep a faint center glow; dims the fallback square

            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Maps pixel centres to -1..1, so radius 1 is the inscribed circle and corners
                    // exceed it.
                    float u = ((x + 0.5f) / size) * 2f - 1f;
                    float v = ((y + 0.5f) / size) * 2f - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);

                    float band = 1f - Mathf.Abs(radius - bandCenter) / bandHalfWidth;
                    band = Mathf.Clamp01(band);
                    band = band * band * (3f - 2f * band) * bandPeakAlpha; // smoothstep
                    // Pixels inside 0.95 keep at least 0.3 alpha, giving the faint centre glow.
                    float hole = radius < 0.95f ? innerHoleAlpha : 0f;
                    float alpha = Mathf.Max(band, hole);

                    // Fade the outermost few pixels so the ring's own quad edge never reads.
                    alpha *= Mathf.Clamp01((1f - radius) / 0.05f);

                    pixels[y * size + x] = new Color32(
                        255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // makeNoLongerReadable true frees the CPU copy; the pixels can't be read back
            // afterwards.
            texture.Apply(false, true);

            _softTeamRingSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                size); // PPU == texture width → 1 cell
            return _softTeamRingSprite;
        }

        private static Material _sharedBlobShadowMaterial;
        private static Texture2D _blobShadowTexture;

        private static Material GetSharedBlobShadowMaterial()
        {
            if (_sharedBlobShadowMaterial != null)
            {
                return _sharedBlobShadowMaterial;
            }

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                throw new InvalidOperationException("CharacterVisualRigFactory: no URP Unlit shader found — is com.unity.render-pipelines.universal installed?");
            }

            // Procedural radial falloff canvas baked ONCE (64px, premultiplication
            // not needed at 0-255 gamma-space alpha for a pure-black RGB)
            _sharedBlobShadowMaterial = new Material(shader)
            {
                name = "Zalrotro_RemoteBlobShadow_Shared",
                mainTexture = GetOrCreateBlobShadowTextureRuntime(),
            };
            _sharedBlobShadowMaterial.SetColor("_BaseColor", Color.white); // texture supplies RGB; tint-white keeps the falloff curve
            // URP's transparent setup needs these properties, the keyword, the tag and the queue
            // set together; setting _Surface alone changes nothing at runtime.
            _sharedBlobShadowMaterial.SetFloat("_Surface", 1f); // Transparent
            _sharedBlobShadowMaterial.SetFloat("_Blend", 0f);
            _sharedBlobShadowMaterial.SetFloat("_SrcBlend", 5f); // SrcAlpha
            _sharedBlobShadowMaterial.SetFloat("_DstBlend", 10f); // OneMinusSrcAlpha
            _sharedBlobShadowMaterial.SetFloat("_ZWrite", 0f);
            _sharedBlobShadowMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _sharedBlobShadowMaterial.SetOverrideTag("RenderType", "Transparent");
            _sharedBlobShadowMaterial.renderQueue = (int)RenderQueue.Transparent;
            return _sharedBlobShadowMaterial;
        }

        /// <summary>
        /// A 64px radial-falloff black circle, alpha tapering from 0.55 at center to 0 at the edge,
        /// generated once at runtime.
        /// </summary>
        private static Texture2D GetOrCreateBlobShadowTextureRuntime()
        {
            if (_blobShadowTexture != null)
            {
                return _blobShadowTexture;
            }

            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Zalrotro_RemoteBlobShadow_Runtime" };
            // 31.5 is the centre between pixels 0 and 63, so the falloff is symmetric.
            const float radius = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - radius) / radius;
                    float dy = (y - radius) / radius;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(1f - distance);
                    // At half the radius alpha is 0.25 × 0.55 ≈ 0.14.
                    alpha = alpha * alpha * 0.55f; // quadratic falloff: 0.55 at the center, 0 at the rim

                    texture.SetPixel(x, y, new Color(0f, 0f, 0f, alpha));
                }
            }
            texture.Apply();
            texture.filterMode = FilterMode.Bilinear;
            _blobShadowTexture = texture;
            return _blobShadowTexture;
        }

        private static void DestroyEditorOrRuntime(UnityEngine.Object obj)
        {
            if (obj == null) return;
            // Destroy is deferred and only valid in play mode; outside play the editor needs
            // DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }
    }
}

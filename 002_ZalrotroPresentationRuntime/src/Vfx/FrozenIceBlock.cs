/*
 * Builds and drives a layered ice block under a casing transform, together with a camera-facing
 * ring, rising sparkles and, once broken, a group of flying shards. The constructor creates the
 * layers and lays them out. ApplyFrozen is called each frame while frozen and updates the ring
 * scale, crack weights, colors and sparkles. TickBreak is called each frame after breaking; its
 * first call runs Break, which spawns shards from the seed, so one seed always gives the same
 * pattern. Reset destroys the shards and restores the intact block. DetachShards hands the shard
 * group to the caller, who must then tick and destroy it.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class FrozenIceBlock
    {
        // ---------- 조각 그룹 ----------

        public sealed class ShardGroup
        {
            internal readonly System.Collections.Generic.List<Shard> Shards =
                new System.Collections.Generic.List<Shard>();
            public Transform Root;

            /// <summary>
            /// Each call recomputes every shard's position from its start, velocity and elapsed
            /// time, clamping y to at least 0.03. Rotation, by contrast, adds Spin × deltaTime to
            /// the current rotation, so it depends on call history. The return value says whether
            /// the shatter has finished.
            /// </summary>
            public bool Tick(float secondsSinceBreak, float deltaTime)
            {
                float alpha = FrozenIceBlockMath.ShardAlpha(secondsSinceBreak);
                foreach (Shard shard in Shards)
                {
                    Vector2 p = FrozenIceBlockMath.ShardPosition(
                        shard.Start, shard.Velocity, secondsSinceBreak, -2.6f);
                    shard.Transform.localPosition = new Vector3(p.x, Mathf.Max(0.03f, p.y), 0f);
                    shard.Transform.Rotate(0f, 0f, shard.Spin * deltaTime);
                    shard.Renderer.color = WarlockVfxLayer.TintFor(shard.Procedural, true, alpha);
                }
                return FrozenIceBlockMath.ShatterFinished(secondsSinceBreak);
            }

            /// <summary>
            /// Uses Destroy in play mode and DestroyImmediate in edit mode. Root is then cleared,
            /// so a second call does nothing.
            /// </summary>
            public void Destroy()
            {
                if (Root != null)
                {
                    if (Application.isPlaying)
                        UnityEngine.Object.Destroy(Root.gameObject);
                    else
                        UnityEngine.Object.DestroyImmediate(Root.gameObject);
                }
                Root = null;
            }
        }

        /// <summary>
        /// Holds one flying shard. Start and Velocity are in the shard group's local units, and
        /// Spin is in degrees per second.
        /// </summary>
        internal sealed class Shard
        {
            public Transform Transform;
            public SpriteRenderer Renderer;
            public bool Procedural;
            public Vector2 Start;
            public Vector2 Velocity;
            public float Spin;
        }

        // ---------- 본체 ----------

        const int BlockSorting = 5;
        /// <summary>
        /// Sparkle names wrap over 4 sprites, so the 9 sparkles reuse them. The 16 flying shards
        /// use each of the 8 shard sprites twice.
        /// </summary>
        const int SparkleCount = 9;
        const int FlyingShardCount = 16;
        /// <summary>
        /// Scales every block layer's alpha, and Break also adds it as upward y velocity to each
        /// shard.
        /// </summary>
        public const float BlockGain = 0.6f;
        const float TintAlpha = 0.1f;
        static readonly Color TintColor = new Color(0.62f, 0.84f, 1f, 1f);

        readonly Transform _root;
        readonly WarlockVfxLayer _clean, _light, _heavy, _tint, _outline, _under;
        readonly WarlockVfxLayer _ringUnder;
        readonly SpriteRenderer _ringBase;
        readonly WarlockVfxLayer _ringBright;
        readonly WarlockVfxLayer[] _sparkles = new WarlockVfxLayer[SparkleCount];
        readonly float[] _sparklePhase = new float[SparkleCount];
        readonly float[] _sparkleSide = new float[SparkleCount];
        /// <summary>
        /// Seeds both the sparkle layout and the shard pattern, each through its own derived
        /// stream.
        /// </summary>
        readonly int _seed;

        /// <summary>
        /// The block is 1.5 × 3 cells until SetSize is called.
        /// </summary>
        float _width = 1.5f;
        float _height = 3f;
        float _alpha = 1f;
        /// <summary>
        /// Size multiplier applied by Layout. It is 1 while intact, and during a break it follows
        /// BlockPopScale.
        /// </summary>
        float _pop = 1f;
        bool _broken;
        bool _visible = true;
        /// <summary>
        /// Weights blending the clean, light and heavy crack layers. The block starts fully clean.
        /// </summary>
        float _crackClean = 1f;
        float _crackLight, _crackHeavy;
        ShardGroup _group;
        /// <summary>
        /// Clear until SetTeamRim is called, so the outline starts invisible.
        /// </summary>
        Color _teamColor = Color.clear;
        float _teamAlpha = 1f;

        public FrozenIceBlock(Transform casingRoot, SpriteRenderer ringRenderer,
            Material alwaysOnTopMaterial, int seed)
        {
            _seed = seed;
            _root = new GameObject("IceBlock").transform;
            _root.SetParent(casingRoot, false);

            // Sorting orders run from under (3), tint (4) and the three additive block layers (5)
            // to the outline (6). Shards use 8 and sparkles 9, and the ring layers sit far below
            // at -7, -6 and -5.
            _under = Layer("Under", _root, FrozenBlockArt.BlockUnder,
                WarlockVfxLayer.Blend.AlphaOnTop, true, BlockSorting - 2);
            _tint = Layer("Tint", _root, FrozenBlockArt.BlockTint,
                WarlockVfxLayer.Blend.AlphaOnTop, true, BlockSorting - 1);
            _clean = Layer("Block", _root, FrozenBlockArt.Block,
                WarlockVfxLayer.Blend.AdditiveOnTop, true, BlockSorting);
            _light = Layer("BlockLight", _root, FrozenBlockArt.BlockLight,
                WarlockVfxLayer.Blend.AdditiveOnTop, true, BlockSorting);
            _heavy = Layer("BlockHeavy", _root, FrozenBlockArt.BlockHeavy,
                WarlockVfxLayer.Blend.AdditiveOnTop, true, BlockSorting);
            _outline = Layer("TeamRim", _root, FrozenBlockArt.BlockOutline,
                WarlockVfxLayer.Blend.AlphaOnTop, true, BlockSorting + 1);

            // Sparkle phases are random in 0..1. Even indices go left and odd ones right, at 0.45
            // to 0.85 of the side offset, which TickSparkles then multiplies by 0.72 × width.
            System.Random rng = new System.Random(seed * 131 + 3);
            for (int i = 0; i < SparkleCount; i++)
            {
                _sparkles[i] = Layer("Sparkle" + i, _root, FrozenBlockArt.Sparkle(i),
                    WarlockVfxLayer.Blend.AdditiveOnTop, false,
                    BlockSorting + 4);
                _sparklePhase[i] = (float)rng.NextDouble();
                _sparkleSide[i] = (i % 2 == 0 ? -1f : 1f) * (0.45f + (float)rng.NextDouble() * 0.4f);
            }

            _ringBase = ringRenderer;
            bool missing;
            // If the ring sprite resolves, it replaces the ring renderer's sprite and material and
            // resets its rotation; otherwise the renderer keeps its existing sprite and is tinted
            // as procedural.
            Sprite ringGlow = WarlockVfxArt.TryResolve(FrozenBlockArt.Folder, FrozenBlockArt.Ring, out missing);
            if (ringGlow != null)
            {
                _ringBase.sprite = ringGlow;
                _ringBase.sharedMaterial = WarlockVfxLayer.MaterialFor(WarlockVfxLayer.Blend.AdditiveOnTop);
                _ringBase.transform.localRotation = Quaternion.identity;
            }
            _ringBase.sortingOrder = BlockSorting - 11;
            _ringUnder = Layer("RingUnder", _ringBase.transform, FrozenBlockArt.RingUnder,
                WarlockVfxLayer.Blend.AlphaOnTop, false, BlockSorting - 12);
            _ringBright = Layer("RingBright", _ringBase.transform, FrozenBlockArt.Ring,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, BlockSorting - 10);
            _ringBright.Renderer.transform.localPosition = Vector3.zero;

            // Scales the ring so it is 1.6 units wide in its parent's space. For example, a sprite
            // 3.2 units wide gets a scale of 0.5.
            Vector2 ringSize = FrozenBlockArt.SizeOf(_ringBase);
            float pole = 1.6f / ringSize.x;
            _ringBase.transform.localScale = new Vector3(pole, pole, 1f);
            _ringBase.color = WarlockVfxLayer.TintFor(ringGlow == null, true, 1f);

            // Must be assigned before Layout, which iterates it. Sparkles and ring layers are not
            // in it, so Layout never resizes them.
            _bodyLayers = new[] { _under, _tint, _clean, _light, _heavy, _outline };
            Layout();
            ApplyColors();
        }

        readonly WarlockVfxLayer[] _bodyLayers;

        static WarlockVfxLayer Layer(string name, Transform parent, string file,
            WarlockVfxLayer.Blend blend, bool bottomAnchored, int sorting)
        {
            // Every layer is pivoted at the block pivot's height and is forced enabled on
            // creation.
            WarlockVfxLayer layer = WarlockVfxLayer.Create(name, parent,
                FrozenBlockArt.Folder, file, blend, false, bottomAnchored, sorting,
                FrozenBlockArt.BlockPivot.y);
            layer.Renderer.enabled = true;
            return layer;
        }

        public SpriteRenderer Body => _clean.Renderer;
        public SpriteRenderer RingBright => _ringBright.Renderer;
        public bool IsBroken => _broken;
        public bool IsVisible => _visible;

        public void SetSize(float widthCells, float heightCells)
        {
            // Skips the re-layout when both sizes are approximately unchanged.
            if (Mathf.Approximately(_width, widthCells) && Mathf.Approximately(_height, heightCells))
                return;
            _width = widthCells;
            _height = heightCells;
            Layout();
        }

        void Layout()
        {
            // Scales each body layer so its sprite fills width × height, times the pop factor,
            // then re-centers it. For example, a 0.5 × 1 sprite at 1.5 × 3 cells with pop 1 gets a
            // scale of (3, 3).
            float popScale = _pop;
            foreach (WarlockVfxLayer layer in _bodyLayers)
            {
                Vector2 size = FrozenBlockArt.SizeOf(layer.Renderer);
                layer.Renderer.transform.localScale = new Vector3(
                    _width / size.x * popScale, _height / size.y * popScale, 1f);
                layer.Renderer.transform.localPosition = Vector3.zero;
            }
        }

        public static Color TeamRimColor(Zalrotro.Simulation.Team owner, IVfxViewerContext viewer)
            => VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(owner, viewer));

        /// <summary>
        /// The outline's alpha is the team color's own alpha times the clamped fraction. The change
        /// shows at once because colors are reapplied.
        /// </summary>
        public void SetTeamRim(Color teamColor, float alphaFraction)
        {
            _teamColor = teamColor;
            _teamAlpha = Mathf.Clamp01(alphaFraction);
            ApplyColors();
        }

        // 얼음 상태가 유지되는 동안: 남은 비율에 따른 링, 발광·균열·반짝임 갱신.
        public void ApplyFrozen(float remainingSeconds, double totalSeconds, float alpha)
        {
            // Once broken, ApplyFrozen does nothing, so it cannot overwrite the break visuals that
            // TickBreak drives.
            if (_broken) return;
            _alpha = alpha;
            float scale = FrozenIceBlockMath.RimScale(
                FrozenIceBlockMath.RemainingFraction(remainingSeconds, totalSeconds));
            _ringBright.Renderer.transform.localScale = new Vector3(scale, scale, 1f);
            // Writes the three crack weights straight into the fields that ApplyColors reads next.
            FrozenIceBlockMath.CrackWeights(
                FrozenIceBlockMath.CrackAmount(remainingSeconds), out _crackClean, out _crackLight, out _crackHeavy);
            FaceCamera();
            ApplyColors();
            TickSparkles(alpha);
        }

        void FaceCamera()
        {
            // Copies the main camera's rotation onto the ring. When no camera is tagged as main,
            // the ring keeps its rotation.
            Camera cam = Camera.main;
            if (cam != null)
                _ringBase.transform.rotation = cam.transform.rotation;
        }

        void ApplyColors()
        {
            // Each crack layer's alpha is 0.6 × the block alpha × its weight, and layers under
            // 0.001 are disabled. For example, alpha 1 with a light weight of 0.5 gives 0.3. The
            // clean layer stays enabled while broken.
            float blockAlpha = BlockGain * _alpha;
            _clean.Renderer.color = WarlockVfxLayer.TintFor(_clean.Procedural, true, blockAlpha * _crackClean);
            _light.Renderer.color = WarlockVfxLayer.TintFor(_light.Procedural, true, blockAlpha * _crackLight);
            _heavy.Renderer.color = WarlockVfxLayer.TintFor(_heavy.Procedural, true, blockAlpha * _crackHeavy);
            _light.Renderer.enabled = _crackLight > 0.001f && !_broken;
            _heavy.Renderer.enabled = _crackHeavy > 0.001f && !_broken;
            _clean.Renderer.enabled = _crackClean > 0.001f || _broken;

            // The under layer gets half the block alpha and the tint a fixed light blue at 0.1 ×
            // alpha. The outline uses the team color, independent of the block alpha.
            _under.Renderer.color = new Color(1f, 1f, 1f, 0.5f * _alpha);
            _tint.Renderer.color = new Color(TintColor.r, TintColor.g, TintColor.b, TintAlpha * _alpha);
            _outline.Renderer.color = new Color(_teamColor.r, _teamColor.g, _teamColor.b,
                _teamColor.a * _teamAlpha);
        }

        void TickSparkles(float alpha)
        {
            // Driven by Time.time, so no per-sparkle state advances. Each sparkle rises from 0 to
            // 1.05 × height once every 1 / 0.18 ≈ 5.6 s, swaying ±0.06 sideways.
            float time = Time.time;
            for (int i = 0; i < SparkleCount; i++)
            {
                float phase = Mathf.Repeat(time * 0.18f + _sparklePhase[i], 1f);
                float x = _sparkleSide[i] * _width * 0.72f + Mathf.Sin(time * 0.9f + i * 1.7f) * 0.06f;
                float y = phase * _height * 1.05f;
                // Alpha follows sin(phase × π): it peaks at 0.75 × alpha mid-rise and is 0 at the
                // bottom and top, where the phase wraps.
                float sparkleAlpha = Mathf.Sin(phase * Mathf.PI) * alpha * 0.75f;
                SpriteRenderer sr = _sparkles[i].Renderer;
                Vector2 size = FrozenBlockArt.SizeOf(sr);
                // (i × 37) % 5 yields 0 to 4, giving sizes from 0.42 to 0.64. For example, i = 1
                // gives 0.53. Both axes divide by the sprite width, keeping its aspect ratio.
                float s = 0.42f + 0.22f * ((i * 37) % 5) / 4f;
                sr.transform.localPosition = new Vector3(x, y, 0f);
                sr.transform.localScale = new Vector3(s / size.x, s / size.x, 1f);
                sr.transform.localRotation = Quaternion.Euler(0f, 0f, time * 20f + i * 40f);
                sr.color = WarlockVfxLayer.TintFor(_sparkles[i].Procedural, true, sparkleAlpha);
            }
        }

        public void SetRingAlpha(float alpha)
        {
            // The ring base takes 55% of alpha, the under ring 70% and the bright ring the full
            // value. The base is always tinted as non-procedural.
            _ringBase.color = WarlockVfxLayer.TintFor(false, true, alpha * 0.55f);
            _ringBright.Renderer.color = WarlockVfxLayer.TintFor(_ringBright.Procedural, true, alpha);
            _ringUnder.Renderer.color = new Color(1f, 1f, 1f, 0.7f * alpha);
        }

        public void SetVisible(bool visible)
        {
            _visible = visible;
            _root.gameObject.SetActive(visible);
            _ringBase.enabled = visible;
            _ringBright.Renderer.enabled = visible;
            _ringUnder.Renderer.enabled = visible;
            // Only a shard group the block still owns is toggled; a detached group keeps its
            // state.
            if (_group != null && _group.Root != null)
                _group.Root.gameObject.SetActive(visible);
        }

        // ---------- 깨짐 ----------

        public void Break()
        {
            // Repeated calls do nothing. The shard root is made a sibling of the block root, so
            // hiding or scaling the block does not move the shards and the group can be detached
            // later.
            if (_broken) return;
            _broken = true;
            _group = new ShardGroup { Root = new GameObject("IceShards").transform };
            _group.Root.SetParent(_root.parent, false);
            _group.Root.gameObject.SetActive(_visible);
            // A different seed formula from the sparkles, giving an independent but repeatable
            // shard pattern.
            System.Random rng = new System.Random(_seed * 31 + 7);
            for (int i = 0; i < FlyingShardCount; i++)
            {
                // Start x lies within ±40% of the width, and y between 0.15 and height - 0.1.
                Vector2 start = new Vector2(((float)rng.NextDouble() - 0.5f) * _width * 0.8f, 0.15f + (float)rng.NextDouble() * (_height - 0.25f));
                WarlockVfxLayer layer = Layer("Shard", _group.Root,
                    FrozenBlockArt.Shard(i), WarlockVfxLayer.Blend.AdditiveOnTop, false,
                    BlockSorting + 3);
                float length = 0.45f + (float)rng.NextDouble() * 0.4f;
                Vector2 from = FrozenBlockArt.SizeOf(layer.Renderer);
                // Shards fly out from a point on the center axis at 45% of the height. A start
                // within 0.1 units of it uses the fixed, unnormalized direction (1, 0.5). Speed is
                // 1.2 to 2.4, plus an upward 0.6.
                Vector2 dir = new Vector2(start.x, start.y - _height * 0.45f);
                dir = dir.sqrMagnitude < 0.01f ? new Vector2(1f, 0.5f) : dir.normalized;
                Shard shard = new Shard
                {
                    Renderer = layer.Renderer,
                    Transform = layer.Renderer.transform,
                    Procedural = layer.Procedural,
                    Start = start,
                    Velocity = dir * Mathf.Lerp(1.2f, 2.4f, (float)rng.NextDouble()) + new Vector2(0f, BlockGain),
                    Spin = Mathf.Lerp(-420f, 420f, (float)rng.NextDouble()),
                };
                shard.Transform.localPosition = new Vector3(start.x, start.y, 0f);
                // Scales each shard so the longer side of its sprite equals a length of 0.45 to
                // 0.85.
                float s = length / Mathf.Max(from.x, from.y);
                shard.Transform.localScale = new Vector3(s, s, 1f);
                shard.Transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 360f, (float)rng.NextDouble()));
                _group.Shards.Add(shard);
            }
            // Sparkles, outline and tint are hidden on break; Reset enables them again.
            foreach (WarlockVfxLayer layer in _sparkles) layer.Renderer.enabled = false;
            _outline.Renderer.enabled = false;
            _tint.Renderer.enabled = false;
        }

        public bool TickBreak(float secondsSinceBreak)
        {
            // Calls Break on first use, so a caller can drive the break with this method alone.
            if (!_broken) Break();
            // The fade is scaled by the last alpha set while frozen, so a block that was already
            // faded shatters faded.
            float alpha = FrozenIceBlockMath.BlockAlphaAfterBreak(secondsSinceBreak) * _alpha;
            // Forces the heavy crack look and applies the pop scale through Layout before the
            // colors are set.
            _crackClean = 0f;
            _crackLight = 0f;
            _crackHeavy = 1f;
            _pop = FrozenIceBlockMath.BlockPopScale(secondsSinceBreak);
            Layout();
            _heavy.Renderer.enabled = alpha > 0.001f;
            _heavy.Renderer.color = WarlockVfxLayer.TintFor(_heavy.Procedural, true, BlockGain * alpha);
            _under.Renderer.color = new Color(1f, 1f, 1f, 0.5f * alpha);
            _clean.Renderer.enabled = false;
            _light.Renderer.enabled = false;
            FaceCamera();

            SetRingAlpha(FrozenIceBlockMath.RingAlphaAfterBreak(secondsSinceBreak));
            // Returns the shard group's finished flag.
            return _group.Tick(secondsSinceBreak, Time.deltaTime);
        }

        public void Reset()
        {
            // Shards still owned are destroyed first. State then returns to intact, and Layout
            // runs before the colors so pop is back to 1. The bright ring's scale is reset to one.
            DestroyShards();
            _broken = false;
            _alpha = 1f;
            _pop = 1f;
            _crackClean = 1f;
            _crackLight = 0f;
            _crackHeavy = 0f;
            Layout();
            foreach (WarlockVfxLayer layer in _sparkles) layer.Renderer.enabled = true;
            _outline.Renderer.enabled = true;
            _tint.Renderer.enabled = true;
            SetRingAlpha(1f);
            _ringBright.Renderer.transform.localScale = Vector3.one;
            ApplyColors();
        }

        /// <summary>
        /// Reparents with world position kept, so shards stay where they are on screen. Afterwards
        /// Reset and Destroy no longer touch them, and the caller must tick and destroy the group.
        /// Returns null if there is no owned group. The block stays marked as broken.
        /// </summary>
        public ShardGroup DetachShards(Transform newParent)
        {
            if (_group == null) return null;
            ShardGroup detached = _group;
            detached.Root.SetParent(newParent, true);
            _group = null;
            return detached;
        }

        void DestroyShards()
        {
            _group?.Destroy();
            _group = null;
        }

        /// <summary>
        /// Destroys only a shard group the block still owns; the block's own objects are left in
        /// place.
        /// </summary>
        public void Destroy() => DestroyShards();
    }
}

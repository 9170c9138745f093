using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Hover outline: a rounded square under the hovered ground cell. Purely a readability
    /// marker — it never changes which command a click issues.
    /// </summary>
    public sealed class HoverCellOutline
    {
        /// <summary>Translucent white fill of the marker sprite.</summary>
        private static readonly Color Fill = new Color(1f, 1f, 1f, 0.35f);

        private GameObject _root;
        /// <summary>
        /// Side of the generated sprite in texels; it is also the sprite's pixels-per-unit, so the
        /// sprite spans exactly one world unit, and it sets the anti-aliasing width in
        /// RoundedAlphaAt.
        /// </summary>
        private const int Texels = 64;

        /// <summary>Corner radius as a fraction of the cell's own side.</summary>
        public const float CornerRadiusFraction = 0.15f;

        /// <summary>
        /// Shared by every instance and built once; later markers reuse the same texture.
        /// </summary>
        private static Sprite _sprite;

        /// <summary>
        /// Pure visibility rule — the marker shows under the cursor's own ground cell only when
        /// commands can be issued, the cursor is not over UI, no skill is armed, no unit is
        /// hovered and the cell is walkable.
        /// </summary>
        public static bool ShouldShow(bool canIssue, bool overUi, bool skillArmed, bool unitHovered, bool walkable)
        {
            return canIssue && !overUi && !skillArmed && !unitHovered && walkable;
        }

        /// <summary>
        /// False before the first Show and after Hide, because both only toggle the one lazily
        /// created object.
        /// </summary>
        public bool Visible => _root != null && _root.activeSelf;

        public Vector3 Position => _root != null ? _root.transform.position : default;

        /// <summary>Places the marker on the cell's centre, creating it on first use.</summary>
        public void Show(Transform parent, Cell cell, float groundY)
        {
            if (_root == null)
            {
                // 64x64 alpha sprite with rounded corners.
                _root = GroundFootprintMarker.CreateWithSprite("HoverCellOutline", parent, RoundedSprite(), Fill, GroundFootprintMarker.GetSharedDefaultMaterial()).gameObject;
                // Keeps the one-unit sprite the size of one cell; the sprite size comes from
                // Texels pixels at Texels pixels per unit.
                _root.transform.localScale = Vector3.one;
            }

            // Lifted 0.025 above the ground so the flat marker does not z-fight with the terrain
            // surface.
            _root.transform.position = GridWorldMapping.CellCenterToWorld(cell, groundY + 0.025f);
            _root.SetActive(true);
        }

        public void Hide()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Alpha coverage at one texel: 1 inside the square, 0 beyond its rounded corners,
        /// anti-aliased across about one texel.
        /// </summary>
        public static float RoundedAlphaAt(float u, float v)
        {
            const float r = CornerRadiusFraction;
            // Distance past the inner square whose corners are the centres of the rounding
            // circles; zero along the straight edges, so only the corners get curved.
            float dx = Mathf.Max(Mathf.Abs(u - 0.5f) - (0.5f - r), 0f);
            float dy = Mathf.Max(Mathf.Abs(v - 0.5f) - (0.5f - r), 0f);
            // Negative inside the shape, zero on the rounded outline, positive outside.
            float signedDist = Mathf.Sqrt(dx * dx + dy * dy) - r;
            // Multiplying by Texels turns the UV distance into texels. The outline itself gives
            // 0.5, half a texel inside gives 1, and half a texel outside gives 0. For example, a
            // distance of 0.01 gives 0.5 - 0.64, which clamps to 0.
            return Mathf.Clamp01(0.5f - signedDist * Texels);
        }

        private static Sprite RoundedSprite()
        {
            if (_sprite != null)
            {
                return _sprite;
            }

            var texture = new Texture2D(Texels, Texels, TextureFormat.RGBA32, false) { name = "Zalrotro_HoverCell" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[Texels * Texels];
            for (int ty = 0; ty < Texels; ty++)
            {
                for (int tx = 0; tx < Texels; tx++)
                {
                    // Samples at texel centres. The float-to-byte cast truncates, so full coverage
                    // gives 255 and half coverage gives 127.
                    byte a = (byte)(255f * RoundedAlphaAt((tx + 0.5f) / Texels, (ty + 0.5f) / Texels));
                    pixels[ty * Texels + tx] = new Color32(255, 255, 255, a);
                }
            }

            texture.SetPixels32(pixels);
            // Drops the CPU copy once uploaded; the pixels cannot be read or rewritten afterwards.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // A centred pivot keeps the marker centred on the cell position set in Show.
            _sprite = Sprite.Create(texture, new Rect(0f, 0f, Texels, Texels), new Vector2(0.5f, 0.5f), Texels);
            return _sprite;
        }
    }

    /// <summary>One floating hover-name label: which entity it labels, its text and colour, and at which screen position.</summary>
    public readonly struct HoverNameLabel
    {
        public readonly EntityId Id;
        public readonly string Text;
        public readonly Color Color;
        public readonly Vector2 ScreenAnchor;

        public HoverNameLabel(EntityId id, string text, Color color, Vector2 screenAnchor)
        {
            Id = id;
            Text = text;
            Color = color;
            ScreenAnchor = screenAnchor;
        }
    }

    /// <summary>
    /// Maps a hovered entity to the hover-name label's display text: the training dummy reads
    /// its fixed localized name, a player its roster nickname.
    /// </summary>
    public static class HoverNameResolver
    {
        public static string DummyName => Loc.T("hover.trainingDummy");

        /// <summary>Label colours: the hover ring's hues (enemy / ally), opaque.</summary>
        public static readonly Color EnemyColor = new Color(1f, 0.2f, 0.15f, 1f);
        public static readonly Color AllyColor = new Color(1f, 0.95f, 0.2f, 1f);

        /// <summary>
        /// The label for the unit whose screen rectangle holds the pointer (the nearest one wins,
        /// see <see cref="UnitPicker.Pick"/>): any pickable unit but the acting one, named as
        /// <see cref="NameFor"/> does and anchored at the top centre of its rectangle. Null when
        /// no unit is under the pointer or the unit has no name.
        /// </summary>
        public static HoverNameLabel? Resolve(IReadOnlyList<PickCandidate> candidates, Vector2 screenPoint,
            EntitySnapshot acting, Func<EntityId, EntitySnapshot?> get, IReadOnlyList<MatchRosterEntry> roster)
        {
            if (candidates == null)
            {
                return null;
            }
            EntityId? id = UnitPicker.Pick(candidates, screenPoint, null,
                c => !c.Equals(acting.Id) && get(c) is EntitySnapshot e && UnitPicker.IsPickable(acting, e));
            if (id == null || !(get(id.Value) is EntitySnapshot target))
            {
                return null;
            }
            string text = NameFor(target, roster);
            if (text == null)
            {
                return null;
            }
            Rect rect = default;
            foreach (var c in candidates)
            {
                if (c.Id.Equals(id.Value)) { rect = c.ScreenRect; break; }
            }
            bool enemy = target.Kind == Zalrotro.Simulation.EntityKind.EnemyDummy || target.Team != acting.Team;
            return new HoverNameLabel(id.Value, text, enemy ? EnemyColor : AllyColor, new Vector2(rect.center.x, rect.yMax));
        }

        public static string NameFor(EntitySnapshot e, System.Collections.Generic.IReadOnlyList<Zalrotro.Server.Net.Protocol.MatchRosterEntry> roster)
        {
            // Dummies are named before the roster is consulted, so they get a label even when the
            // roster is null.
            if (e.Kind == Zalrotro.Simulation.EntityKind.EnemyDummy)
            {
                return DummyName;
            }
            if (roster == null)
            {
                return null;
            }
            for (int i = 0; i < roster.Count; i++)
            {
                // The first roster entry for this id that has a non-empty nickname wins; entries
                // with an empty nickname are skipped.
                if (roster[i].EntityId.Equals(e.Id) && !string.IsNullOrEmpty(roster[i].Nickname))
                {
                    return NameLabel.Display(roster[i]);
                }
            }
            return null; // no roster entry with a nickname: no label at all
        }
    }

    /// <summary>
    /// Picks the keypose class a body renders with: its roster class first, then the offline
    /// local pick, then the class of its held item, else the fallback class.
    /// </summary>
    public static class KeyposeClassResolver
    {
        /// <summary>Default class when neither roster, offline pick nor held item can name one.</summary>
        public const string FallbackClassId = "Warlock";

        /// <summary>
        /// Roster ClassId first; roster-less bodies resolve their class from their held item via ClassKitResolver.
        /// </summary>
        public static string Resolve(EntityId id, bool isLocal, IReadOnlyList<MatchRosterEntry> roster, string offlineClassId, IReadOnlyDictionary<string, Zalrotro.Simulation.DesignData.ClassDefinition> classes, string heldItemId)
        {
            if (roster != null)
            {
                for (int i = 0; i < roster.Count; i++)
                {
                    // A roster entry with an empty ClassId falls through to the offline pick and
                    // the held-item lookup.
                    if (roster[i].EntityId.Equals(id) && !string.IsNullOrEmpty(roster[i].ClassId))
                    {
                        return roster[i].ClassId;
                    }
                }
            }

            // The offline pick applies only to the local body, and only when no roster entry named
            // a class.
            if (isLocal && !string.IsNullOrEmpty(offlineClassId))
            {
                return offlineClassId;
            }

            string own = ClassKitResolver.ClassIdOfOwn(classes, heldItemId);
            if (!string.IsNullOrEmpty(own))
            {
                return own;
            }

            return FallbackClassId;
        }

        /// <summary>
        /// Character sex for the body pick: players listed in the roster carry their own, the
        /// local player without a roster entry uses the offline pick, anything else defaults male.
        /// </summary>
        public static CharacterSex ResolveSex(EntityId id, IReadOnlyList<MatchRosterEntry> roster, bool isLocal = false, CharacterSex offlineSex = CharacterSex.Male)
        {
            if (roster != null)
            {
                for (int i = 0; i < roster.Count; i++)
                {
                    // Unlike Resolve, any matching roster entry wins, even ahead of the offline
                    // pick for the local player.
                    if (roster[i].EntityId.Equals(id))
                    {
                        return roster[i].Sex;
                    }
                }
            }

            return isLocal ? offlineSex : CharacterSex.Male;
        }
    }

    /// <summary>
    /// One (classId, skinId) keypose skin: its body prefabs, optional mounted prefabs, walk clip
    /// lengths, author action kind and per-skill cast sets.
    /// </summary>
    [Serializable]
    public sealed class KeyposeClassSkin
    {
        public string classId;
        public string skinId;

        /// <summary>Whether this skin is a female body.</summary>
        public bool female;

        /// <summary>Held item id this skin is tied to; empty when the skin is not item-bound.</summary>
        public string heldItemId;
        public bool mounted;
        public GameObject[] prefabs;
        public GameObject[] mountPrefabs;

        /// <summary>Walk clip length in seconds, used to pace the walk cycle.</summary>
        public float walkClipLengthSeconds;
        public float mountWalkClipLengthSeconds;

        /// <summary>Which author action kind this class's own prefabs are authored with.</summary>
        public KeyposeActionKind actionKind;

        /// <summary>
        /// Per-skill cast bodies — variant groups in order, empty for a class without a table
        /// entry. One body per group, shared by its own skills.
        /// </summary>
        public KeyposeCastSet[] castSets;

        /// <summary>Resource name the full skin is lazily loaded from.</summary>
        public string resourceName;

        /// <summary>A copy of this descriptor with every prefab array emptied and only the lazy-load resource name kept.</summary>
        public KeyposeClassSkin Stub(string resource)
        {
            // The copy gets fresh empty arrays, so the stub never shares prefab arrays with the
            // source. castSets is emptied too, so GroupIndex on a stub always returns 0.
            return new KeyposeClassSkin
            {
                classId = classId, skinId = skinId, female = female, heldItemId = heldItemId,
                mounted = mounted, prefabs = new GameObject[0], mountPrefabs = new GameObject[0],
                walkClipLengthSeconds = walkClipLengthSeconds, mountWalkClipLengthSeconds = mountWalkClipLengthSeconds,
                actionKind = actionKind, castSets = new KeyposeCastSet[0], resourceName = resource,
            };
        }

        /// <summary>Resource name for a skin id: path separators become underscores.</summary>
        public static string ResourceNameFor(string skinId)
        {
            // Throws on a null skinId. "a/b" becomes "a_b".
            return skinId.Replace('/', '_');
        }
    }

    /// <summary>
    /// One cast variant group — its own prefabs are the keypose array played for these skills,
    /// and the release phase lasts `releaseHoldSeconds`.
    /// </summary>
    [Serializable]
    public sealed class KeyposeCastSet
    {
        public string variant;
        public string[] skillIds;
        public GameObject[] prefabs;
        public float releaseHoldSeconds;
    }

    /// <summary>
    /// Lazy-loadable carrier for one keypose class skin, stored as a ScriptableObject under
    /// Resources/FrameSkins.
    /// </summary>
    public sealed class KeyposeSkinResource : ScriptableObject
    {
        public const string Folder = "FrameSkins";
        public KeyposeClassSkin skin;

        public static KeyposeClassSkin Load(string resourceName)
        {
            // Samples texture memory before and after the load so the log can show what this skin
            // added.
            ulong beforeBytes = Texture.currentTextureMemory;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var resource = Resources.Load<KeyposeSkinResource>(Folder + "/" + resourceName);
            ulong afterBytes = Texture.currentTextureMemory;
            Debug.Log(string.Format(
                "FrameSkin: loaded {0} in {1:F1} ms, texture memory +{2:F1} MB (all textures {3:F1} MB)",
                resourceName, stopwatch.Elapsed.TotalMilliseconds,
                (afterBytes - beforeBytes) / (1024.0 * 1024.0), afterBytes / (1024.0 * 1024.0)));
            if (resource == null)
            {
                Debug.LogWarning("FrameSkin: missing Resources/" + Folder + "/" + resourceName + "; using the stub");
            }

            // Returns null when the resource is missing; the warning refers to the stub the caller
            // keeps.
            return resource != null ? resource.skin : null;
        }
    }

    /// <summary>
    /// Mounted-body helpers: the rider is nested under the mount's own `saddle` transform, its
    /// renderers are remapped into the mounted sorting band, and both bodies share one placement.
    /// </summary>
    public static class KeyposeMountRig
    {
        /// <summary>Base and scale of the mounted rider's sorting band.</summary>
        public const int MountOrderBase = 1000;
        public const int MountOrderScale = 10;

        /// <summary>Scale applied to the mount root on placement.</summary>
        public const float MountedScale = 2.1f;

        /// <summary>Rider sorting order inside the mounted band.</summary>
        public static int MountedRiderSortingOrder(int order)
        {
            // Example: raw order 3 becomes 1000 + 3*10 = 1030. The gaps of 10 leave room to slot
            // mount parts between rider layers.
            return MountOrderBase + order * MountOrderScale;
        }

        /// <summary>Raw rider orders at or above this value do not count toward the rider's highest order.</summary>
        public const int MountOrderOver = 50;

        public static Transform FindDeep(Transform t, string name)
        {
            // Depth-first search that checks this node before its children; the first match in
            // child order wins.
            if (t.name == name)
            {
                return t;
            }

            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindDeep(t.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Saddle nesting: the rider root moves under the mount's own `saddle` transform (offset
        /// so its `seat` lands on it), its `SortingGroup` is removed, and its renderers are
        /// remapped into the mounted band. For canonical indices 0..2 the mount's `head_neck`
        /// is raised above the rider. Idempotent.
        /// </summary>
        public static bool AttachRider(WarlockRigHandle mount, WarlockRigHandle rider, int canonicalIndex)
        {
            if (mount?.root == null || rider?.root == null)
            {
                return false;
            }

            var saddle = FindDeep(mount.root, "saddle");
            if (saddle == null)
            {
                return false;
            }

            // Already seated under this saddle: return early so the orders are not remapped twice,
            // which would push them further up.
            if (rider.root.parent == saddle)
            {
                return true;
            }

            var seat = FindDeep(rider.root, "seat");
            // The seat's position is negated in rider-root space, so once the root is at this
            // local offset under the saddle, the seat lands on the saddle origin.
            var riderOffset = seat == null ? Vector3.zero : -rider.root.InverseTransformPoint(seat.position);
            var riderGroup = rider.root.GetComponent<SortingGroup>();
            if (riderGroup != null)
            {
                // Destroy is deferred while playing; in edit mode the component has to go now,
                // because deferred Destroy is not allowed there.
                if (Application.isPlaying)
                {
                    Object.Destroy(riderGroup);
                }
                else
                {
                    Object.DestroyImmediate(riderGroup);
                }
            }

            // worldPositionStays is false, so the local values set next are applied directly in
            // saddle space.
            rider.root.SetParent(saddle, false);
            rider.root.localPosition = riderOffset;
            rider.root.localRotation = Quaternion.identity;
            rider.root.localScale = Vector3.one;

            // Highest remapped rider order, taken from the rider's own orders; walk frames are excluded.
            int riderMax = int.MinValue;
            if (rider.renderers != null)
            {
                foreach (var riderRenderer in rider.renderers)
                {
                    if (riderRenderer == null) continue;
                    var raw = riderRenderer.sortingOrder;
                    riderRenderer.sortingOrder = MountedRiderSortingOrder(raw);
                    // Raw orders of MountOrderOver or more are checked before the remap, so it is
                    // the raw value that decides.
                    if (!riderRenderer.name.StartsWith("walk_", System.StringComparison.Ordinal) && raw < MountOrderOver)
                    {
                        riderMax = Mathf.Max(riderMax, riderRenderer.sortingOrder);
                    }
                }
            }

            // Keeps the remapped rider orders in place on later frames.
            if (rider.root.GetComponent<MountedOrderFollower>() == null)
            {
                var follower = rider.root.gameObject.AddComponent<MountedOrderFollower>();
                follower.renderers = rider.renderers;
            }

            // Canonical indices 0..2 only: the mount's head_neck is drawn just above the rider.
            if (canonicalIndex <= 2 && riderMax != int.MinValue && mount.renderers != null)
            {
                foreach (var mountRenderer in mount.renderers)
                {
                    if (mountRenderer != null && mountRenderer.name == "head_neck")
                    {
                        // Five above the highest remapped rider order, so it sits within the
                        // 10-step gap before the next rider layer. For example, a rider max of
                        // 1030 puts head_neck at 1035.
                        mountRenderer.sortingOrder = riderMax + 5;
                    }
                }
            }
            return true;
        }

        /// <summary>Remaps animated sprite orders that are still below the mounted band into it.</summary>
        public static void RemapAnimatedOrders(SpriteRenderer[] renderers)
        {
            if (renderers == null)
            {
                return;
            }

            foreach (var r in renderers)
            {
                // Orders already at MountOrderBase or higher are treated as remapped, so calling
                // this repeatedly does not stack.
                if (r != null && r.sortingOrder < MountOrderBase)
                {
                    r.sortingOrder = MountedRiderSortingOrder(r.sortingOrder);
                }
            }
        }

        /// <summary>
        /// Places the mount root (scaled by <see cref="MountedScale"/>) and applies the anchor
        /// overrides to both the mount's and the rider's renderers.
        /// </summary>
        public static void Place(WarlockRigHandle mount, WarlockRigHandle rider, Vector3 position, Quaternion rotation, Vector3 scale, MaterialPropertyBlock propertyBlock, float stoneAmount)
        {
            mount.root.position = position;
            mount.root.rotation = rotation;
            // The caller's scale is multiplied, so passing Vector3.one gives 2.1 on each axis.
            mount.root.localScale = scale * MountedScale;
            WarlockRigDebugController.ApplyAnchorOverrides(mount.root, mount.renderers, propertyBlock, stoneAmount);
            // The rider's renderers use the mount root as their anchor, since the rider is nested
            // under it.
            WarlockRigDebugController.ApplyAnchorOverrides(mount.root, rider.renderers, propertyBlock, stoneAmount);
        }
    }
}

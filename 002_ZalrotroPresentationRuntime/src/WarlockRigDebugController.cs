using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Test-only host for the Warlock Rigs, mounted onto the player's own transform (its world
    /// position is used as the Rig root), replacing the single fallback sprite while a rig for
    /// the shown direction is built.
    ///
    /// Why <c>[DefaultExecutionOrder(1000)]</c>: the rig root is positioned in LateUpdate from the
    /// player's transform, so it must run after the scripts that move that transform; otherwise
    /// the Rig root would be a stale frame behind on a moving actor.
    ///
    /// Mirrored directions are drawn with a whole-rig <c>localScale.x = -1</c> flip
    /// (<c>WarlockRigConstants.IsMirroredDirection</c>); every other direction uses its drawn rig as-is.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class WarlockRigDebugController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        [Tooltip("Assigned by the editor scene-builder script.")]
        public CameraRigController cameraRig;
        [Tooltip("Assigned by the editor scene-builder script. The Player's own single-sprite fallback renderer (already carries SpriteBillboard + the depth-corrected shader material) -- used only for a direction whose rig isn't built (defensive; none today, see class doc comment).")]
        public SpriteRenderer playerSpriteRenderer;
        [Tooltip("Assigned by the editor scene-builder script. 8 sprites, RoDirectionalSpriteAnimator.DirectionNames order (S,SW,W,NW,N,NE,E,SE).")]
        public Sprite[] fallbackSprites;
        [Tooltip("Assigned by the editor scene-builder script. One entry per WarlockRigConstants.DrawnDirectionCodes (S,SW,W,NW,N) -- index == that direction's own RoDirectionalSpriteAnimator.DirectionNames index (0..4). " +
                 "A null entry (root == null) means that direction's rig isn't built; the fallback sprite is used for it and its mirror instead. This is the UNARMED set -- also the fallback set for any direction of an ARMED set that isn't built (see WarlockArmedRigBuilder's own ready/fallback split).")]
        public WarlockRigHandle[] rigs;
        [Tooltip("Assigned by the editor scene-builder script, same index convention as 'rigs' -- the one_hand_shield armed set's own per-direction rig instances. A whole-array null (no armed rigs built at all) or a per-direction null entry both fall back to 'rigs' (see RigsForHeldItem).")]
        public WarlockRigHandle[] oneHandShieldRigs;
        [Tooltip("Assigned by the editor scene-builder script, same index convention as 'rigs' -- the two_hand armed set's own per-direction rig instances.")]
        public WarlockRigHandle[] twoHandRigs;
        [Tooltip("World-space distance between the three Warlocks in side-by-side mode (along the camera's right).")]
        public float sideBySideSpacing = 1.8f;
        [Tooltip("Assigned by the editor scene-builder script, from the built Walk_<D> clips' own real AnimationClip.length (seconds) -- every direction shares the same 1.28s length (verified directly against every direction's own rig.json), so one shared value is enough; never hardcoded here so a re-authored walk can't silently drift out of sync.")]
        public float walkClipLengthSeconds;

        // Two extra full rig sets for the comparator: CUT-AI and FULL-AI.
        // Same per-direction index order as 'rigs'. Null/empty = not built.
        [Tooltip("keypose-ai pilot: CUT-AI walk skin (old hand-drawn stand master cut by See-through), unarmed, same index convention as 'rigs'. Null/empty = not built.")]
        public WarlockRigHandle[] cutAiRigs;
        [Tooltip("keypose-ai pilot: FULL-AI walk skin (Qwen/approved Rig Paint stand drawing cut by See-through), unarmed, same index convention as 'rigs'. Null/empty = not built.")]
        public WarlockRigHandle[] fullAiRigs;

        // Runtime player art comparator: F5 cycles the player between the three
        // skins (OLD, CUT-AI, FULL-AI), F6 shows them side by side. Test-only.
        public const KeyCode CycleVariantKey = KeyCode.F5;
        public const KeyCode SideBySideKey = KeyCode.F6;
        // F7 cycles the cast art modes (see CastModeNames).
        public const KeyCode CycleCastModeKey = KeyCode.F7;
        public static readonly string[] VariantNames = { "OLD", "CUT-AI", "FULL-AI" };

        [Tooltip("keypose-ai ticket 06b: the FULL-AI two_hand CAST skin (walk/idle + CastHold K1 / CastRelease K2), same index convention as 'rigs'. Null/empty = not built.")]
        public WarlockRigHandle[] castAiRigs;
        // The second AI cast skin family. Same layout as castAiRigs; Null/empty = not built.
        [Tooltip("keypose-ai ticket 06c (3c): the second AI two_hand CAST skin (mannequin pose ref + AnyPose, all 10 cells AI), same layout as castAiRigs. Null/empty = not built.")]
        public WarlockRigHandle[] castAi3cRigs;
        // Every generic action skin the build found. -keyposeSkin <id> picks one
        // and it replaces castAi3cRigs.
        [Tooltip("keypose-tool ticket 09: every generic AI action skin found in the project. -keyposeSkin <character>/<action>-<set> selects one; it takes the place of castAi3cRigs (the 'AI' side of the cast modes 3 and 4).")]
        public ActionSkinSlot[] actionSkinSlots;
        [Tooltip("arcanist-keypose ticket 04: every non-Warlock stand/walk skin found in the project (Assets/Art/Characters/<Char>RigAi/<variant>/, id '<char>/<variant>'). -keyposeStandSkin <char>/<variant> puts one in the FULL-AI walk slot (F5 variant 2) and starts on it.")]
        public ActionSkinSlot[] standSkinSlots;
        public const string StandSkinArg = "-keyposeStandSkin";

        // mode: 0 = OLD | 1 = AI | 2 = OLD|AI | 3 = AI-3c | 4 = OLD|AI-3c
        public static readonly string[] CastModeNames =
            { "OLD cast", "AI-06b cast", "OLD | AI-06b cast", "AI-3c cast", "OLD | AI-3c cast" };
        public int CastMode { get; set; }
        public const string SkinArg = "-keyposeSkin";
        /// <summary>`-keyposeMount &lt;char&gt;/&lt;action&gt;-&lt;set&gt;[/&lt;variant&gt;]` picks a stand skin
        /// that rides along with the rider rigs. Optional: without the token no mount is
        /// used; an unknown id logs a warning and mounts nothing.</summary>
        public const string MountArg = "-keyposeMount";
        private WarlockRigHandle[] _mountRigs = null;
        /// <summary>Which rider's skin family the mount rigs ride with (the mount spec's
        /// own &lt;character&gt; lead; IsMountedRiderSet matches skin ids on this prefix).</summary>
        private string _mountRiderChar = null;
        /// <summary>Mount slot shown this frame (-1 = none).</summary>
        private int _mountShown = -1;
        /// <summary>Rig index currently drawn from 'rigs' (-1 = none).</summary>
        private int _currentRigIndex = -1;
        // Game time (Time.time) of the most recent observed CastCompletedEvent for
        // the player's own caster. Stamped in HandleEvents (drains before
        // LateUpdate runs).
        private float _lastCastCompletedAtTime = float.NegativeInfinity;
        /// <summary>Exact presentation frame of the most recent CastCompletedEvent.</summary>
        private int _lastCastCompletedEventFrame = -1;
        /// <summary>
        /// Last visual state actually written into each rendered rig, so the writes are
        /// skipped while the state is unchanged.
        /// </summary>
        private readonly Dictionary<Animator, WarlockCastingVisualState> _lastAppliedCastState = new Dictionary<Animator, WarlockCastingVisualState>();
        /// <summary>
        /// Combat-action frame authority, driven from this actor's own EntitySnapshot and
        /// the drained sim events.
        /// </summary>
        private readonly WarlockRigCombatActions _combatActions = new WarlockRigCombatActions();
        private float _lastCombatActionAtTime = float.NegativeInfinity;
        /// <summary>
        /// The most recent combat-action frame this controller computed (read-only
        /// accessor so tests can assert against what was actually sent onward).
        /// </summary>
        public WarlockRigCombatActions.Frame LastCombatFrame { get; private set; }
        /// <summary>
        /// The most recent visual state resolved by the cast state machine. Exposed
        /// read-only so a test can assert what was actually emitted.
        /// </summary>
        public WarlockCastingVisualState LastVisualState { get; private set; }

        /// <summary>
        /// -1 = nothing drawn yet; otherwise the direction shown last frame.
        /// </summary>
        private int _lastShownDirection = -1;
        private Vector3 _lastRight = Vector3.right;
        private float _lastWorldBearingDegrees;

        private MaterialPropertyBlock _propertyBlock;
        private bool _rigsEverActivated;
        private bool _wasCasting;
        private bool _castInterruptHeld;
        /// <summary>
        /// Set by HandleEvents when a DamageDealtEvent targets the player, consumed
        /// (read then cleared) by the next LateUpdate.
        /// </summary>
        private bool _hurtRestartPending;
        private bool _allSetsEverActivated;
        private bool _currentSetApplied;
        private WarlockRigHandle[] _currentSetArray;
        private int _currentSetRigIndex = -1;

        public static readonly int UseAnchorOverrideId = Shader.PropertyToID("_UseAnchorOverride");
        public static readonly int AnchorOverrideWSId = Shader.PropertyToID("_AnchorOverrideWS");
        public static readonly int ObjectToAnchorMatrixId = Shader.PropertyToID("_ObjectToAnchorMatrix");
        private static readonly Color DeadTint = new Color(0.4f, 0.4f, 0.45f, 1f);
        private static readonly Color AliveTint = Color.white;

        /// <summary>
        /// Test comparator state: F5 shows one skin at a time,
        /// F6 renders all three side by side for direct visual comparison.
        /// </summary>
        public int Variant { get; set; }
        public bool SideBySide { get; set; }

        /// <summary>Cycles the active skin variant (OLD -> CUT-AI -> FULL-AI -> OLD).</summary>
        public static int NextVariant(int current) => (current + 1) % VariantNames.Length;

        /// <summary>Each variant's side-by-side slot (world offset along camera right).</summary>
        public static float SideBySideSlot(int variant) => variant - 1; // -1 / 0 / 1

        /// <summary>Which variant's Rig set is drawn this frame: all of them in side-by-side mode, only the selected one otherwise.</summary>
        public static bool IsVariantVisible(int v, int selected, bool sideBySide) => sideBySide || v == selected;

        /// <summary>The rig set for a variant index: OLD = 'rigs'; CUT-AI = 'cutAiRigs';
        /// FULL-AI = 'fullAiRigs' (null/empty when not built).</summary>
        public WarlockRigHandle[] RigsForVariant(int variant)
        {
            switch (variant)
            {
                case 1: return cutAiRigs;    // null/empty when no skin was built
                case 2: return fullAiRigs;   // null/empty when no skin was built
                default: return rigs;
            }
        }

        /// <summary>Which stand skin stands in the FULL-AI variant slot, or null
        /// for the default.</summary>
        public string ActiveStandSkinId { get; private set; }

        /// <summary>'-keyposeStandSkin' launch selector: the launch twin of
        /// SelectStandSkin. No id = the default walk set.</summary>
        public static string ParseStandSkinArg(string[] args)
        {
            if (args == null) return null;
            // The loop stops one short of the end because the flag needs a following value. A flag
            // as the last argument, or followed by a blank value, is ignored.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == StandSkinArg && !string.IsNullOrWhiteSpace(args[i + 1]))
                    return args[i + 1].Trim();
            return null;
        }

        /// <summary>Puts a named stand walk skin into the FULL-AI variant slot and selects
        /// that variant. False (nothing changed) when no skin with that id was built.
        /// </summary>
        public bool SelectStandSkin(string id)
        {
            var ids = standSkinSlots == null ? null : Array.ConvertAll(standSkinSlots, x => x == null ? null : x.id);
            int index = FindSkinIndex(ids, id);
            if (index < 0) return false;
            fullAiRigs = standSkinSlots[index].rigs;
            ActiveStandSkinId = standSkinSlots[index].id;
            // Selecting a stand skin also switches the art to that FULL-AI slot.
            Variant = 2;
            return true;
        }

        /// <summary>The built mount rigs (or null) - tests + the selector.</summary>
        public WarlockRigHandle[] MountRigs { get { return _mountRigs; } }
        /// <summary>Currently mounted skin id (or null).</summary>
        public string ActiveMountId { get; private set; }

        /// <summary>Order constants of the mount band.</summary>
        public const int MountOrderBase = 1000;
        public const int MountOrderScale = 10;
        public const int MountOrderOver = 50;

        /// <summary>The '-keyposeMount' value, or null when absent.</summary>
        public static string ParseMountArg(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == MountArg && !string.IsNullOrWhiteSpace(args[i + 1]))
                    return args[i + 1].Trim();
            return null;
        }

        /// <summary>Parses '&lt;character&gt;/&lt;action&gt;-&lt;set&gt;[/&lt;variant&gt;]' into the
        /// rider family + the skin id ('&lt;action&gt;-&lt;set&gt;/&lt;variant&gt;',
        /// variant default full-ai). Null on a malformed spec.</summary>
        public static (string character, string id)? ParseMountSpec(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec)) return null;
            string[] parts = spec.Trim().Split('/');
            // Only 2 or 3 non-blank parts are accepted.
            if (parts.Length < 2 || parts.Length > 3 || Array.Exists(parts, string.IsNullOrWhiteSpace))
                return null;
            // The character and action parts are lowercased, but the variant is kept as typed. For
            // example, "Arcanist/Walk-Stand" gives ("arcanist", "walk-stand/full-ai").
            return (parts[0].ToLowerInvariant(),
                    parts[1].ToLowerInvariant() + "/" + (parts.Length == 3 ? parts[2] : "full-ai"));
        }

        /// <summary>Picks the mount skin from the discovered stand skins. False
        /// (nothing built, warning from the caller) when that skin wasn't discovered.</summary>
        public bool SelectMount(string spec)
        {
            var parsed = ParseMountSpec(spec);
            if (parsed == null || standSkinSlots == null) return false;
            var ids = Array.ConvertAll(standSkinSlots, x => x == null ? null : x.id);
            int index = FindSkinIndex(ids, parsed.Value.id);
            if (index < 0) return false;
            _mountRigs = standSkinSlots[index].rigs;
            _mountRiderChar = parsed.Value.character;
            ActiveMountId = standSkinSlots[index].id;
            return true;
        }

        /// <summary>Whether these rigs are the active rider's own skin set (the FULL-AI
        /// stand set or the AI-3c cast set, whose skin id starts with the mount's
        /// rider family) - mounts only ride along then.</summary>
        public bool IsMountedRiderSet(WarlockRigHandle[] set)
        {
            if (_mountRigs == null || set == null || _mountRiderChar == null) return false;
            // The trailing slash keeps a rider id from matching a longer character name that
            // starts the same way.
            string idPrefix = _mountRiderChar + "/";
            if (set == fullAiRigs && ActiveStandSkinId != null
                && ActiveStandSkinId.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase))
                return true;
            return set == castAi3cRigs && ActiveSkinId != null
                && ActiveSkinId.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static int MountedRiderSortingOrder(int order) => KeyposeMountRig.MountedRiderSortingOrder(order);

        public static bool AttachRider(WarlockRigHandle mount, WarlockRigHandle rider, int canonicalIndex)
            => KeyposeMountRig.AttachRider(mount, rider, canonicalIndex);

        public static void RemapAnimatedOrders(SpriteRenderer[] renderers) => KeyposeMountRig.RemapAnimatedOrders(renderers);

        /// <summary>
        /// Shows exactly one mount rigs-instance (-1 = none); every other mount
        /// instance stays hidden.
        /// </summary>
        public void ApplyMountVisibility(int shownIndex)
        {
            if (_mountRigs == null) return;
            for (int k = 0; k < _mountRigs.Length; k++)
            {
                var instance = _mountRigs[k];
                var renderers = instance?.renderers;
                if (renderers == null) continue;
                for (int u = 0; u < renderers.Length; u++)
                    if (renderers[u] != null)
                        renderers[u].enabled = (k == shownIndex);
            }
        }

        // Places the mount for this direction under the rider via the shared
        // KeyposeMountRig contract; false when no mount is built or the rider
        // could not be attached.
        private bool PlaceMounted(int index, Zalrotro.Presentation.Runtime.WarlockRigHandle rider,
            Vector3 position, Quaternion rotation, Vector3 scale, float stoneAmount)
        {
            // Mount and rider share the same canonical index. An index past the mount array counts
            // as no mount.
            var mount = index < _mountRigs.Length ? _mountRigs[index] : null;
            if ((mount?.root == null) || !AttachRider(mount, rider, index)) return false;
            KeyposeMountRig.Place(mount, rider, position, rotation, scale, _propertyBlock, stoneAmount);
            // The mount is recorded as shown only after a successful placement.
            _mountShown = index;
            return true;
        }

        /// <summary>
        /// The action skin selected by '-keyposeSkin &lt;id&gt;' (or via SelectActionSkin),
        /// or null when none was selected.
        /// </summary>
        public string ActiveSkinId { get; private set; }
        /// <summary>Whether the active skin needs the OLD reference copy beside it; the F7 cycle
        /// uses this instead of a constant mode list.</summary>
        public bool ActiveSkinHasReference { get; private set; }

        /// <summary>The '-keyposeSkin' value, or null when absent.</summary>
        public static string ParseSkinArg(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == SkinArg && !string.IsNullOrWhiteSpace(args[i + 1]))
                    return args[i + 1].Trim();
            return null;
        }

        /// <summary>Index of the skin id matching 'wanted' (case-insensitive),
        /// or -1 when no built skin has that id.</summary>
        public static int FindSkinIndex(string[] ids, string wanted)
        {
            if (ids == null || string.IsNullOrEmpty(wanted)) return -1;
            for (int i = 0; i < ids.Length; i++)
                if (string.Equals(ids[i], wanted, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// The start cast mode for a selected skin:
        ///   - no reference copy: 3 AI-3c only.
        ///   - else: 4 OLD | AI-3c.
        /// </summary>
        public static int StartModeForSkin(bool hasReference)
        {
            return hasReference ? 4 : 3;
        }

        /// <summary>
        /// F7 cycle for the active skin: a skin without a reference stays on 3;
        /// otherwise 3 -> 4 -> 0 -> 3.
        /// </summary>
        public static int NextSkinMode(int current, bool hasReference)
        {
            if (!hasReference) return 3;
            // Modes 1 and 2 have no place in a skin's cycle, so they fall back to 0.
            switch (current) { case 3: return 4; case 0: return 3; default: return 0; }
        }

        /// <summary>OnGUI label for the active cast mode: the skin id names the
        /// AI rigs' own skin.</summary>
        public static string ModeLabel(int mode, string skinId)
        {
            // Without a selected skin, the built-in mode names are used unchanged.
            if (skinId == null) return CastModeNames[mode];
            switch (mode)
            {
                case 4: return "OLD | AI " + skinId;
                case 3:
                    return "AI " + skinId;
                case 0: return "OLD cast";
                default: return CastModeNames[mode];
            }
        }

        /// <summary>
        /// Swaps in the discovered action skin with that id as the AI-3c cast set and
        /// selects its start mode. Returns false for an id that matches no discovered skin.
        /// </summary>
        public bool SelectActionSkin(string id)
        {
            var ids = actionSkinSlots == null ? null : Array.ConvertAll(actionSkinSlots, x => x == null ? null : x.id);
            int index = FindSkinIndex(ids, id);
            if (index < 0) return false;
            var slot = actionSkinSlots[index];
            castAi3cRigs = slot.rigs;
            ActiveSkinId = slot.id;
            ActiveSkinHasReference = slot.hasReference;
            // Selecting an action skin resets CastMode to that skin's start mode.
            CastMode = StartModeForSkin(slot.hasReference);
            return true;
        }

        /// <summary>Cycles the cast mode through every CastModeNames entry.</summary>
        public static int NextCastMode(int current) => (current + 1) % CastModeNames.Length;

        public static bool IsCastOldVisible(int mode) => mode == 0 || mode == 2 || mode == 4;

        public static bool IsCastAiVisible(int mode) => mode == 1 || mode == 2;

        public static bool IsCast3cVisible(int mode) => mode == 3 || mode == 4;

        public static bool IsCastSideBySide(int mode) => mode == 2 || mode == 4;

        /// <summary>Side-by-side slot of the OLD (-0.5) or AI (+0.5) copy; 0 outside the split modes.</summary>
        public static float CastSlot(int mode, bool ai)
        {
            if (!IsCastSideBySide(mode)) return 0f;
            // Example: with the default spacing of 1.8, the two copies sit 0.9 left and right of
            // the player.
            return ai ? 0.5f : -0.5f;
        }

        public static bool ShouldShowRig(int direction)
            => WarlockRigConstants.CanonicalDrawnDirection(direction) < WarlockRigConstants.DrawnDirectionCodes.Length;

        public static bool ShouldMirrorRig(int direction) => WarlockRigConstants.IsMirroredDirection(direction);

        /// <summary>Armed set name for a held item id ("unarmed" for anything else).</summary>
        public static string SetForHeldItemId(string heldItemId)
        {
            switch (heldItemId)
            {
                case "staffAndShield": return "one_hand_shield";
                case "twoHandStaff": return "two_hand";
                default: return "unarmed";
            }
        }

        // The armed set for the held item, falling back to 'rigs' when that set
        // (or its rig for this direction) isn't built.
        private WarlockRigHandle[] RigsForHeldItem(string heldItemId, int canonicalDirection)
        {
            WarlockRigHandle[] set;
            switch (SetForHeldItemId(heldItemId))
            {
                case "one_hand_shield": set = oneHandShieldRigs; break;
                case "two_hand": set = twoHandRigs; break;
                default: set = rigs; break;
            }
            // A set with no rig for this direction falls back to 'rigs' as a whole, not entry by
            // entry.
            if (set != null && canonicalDirection < set.Length && set[canonicalDirection]?.root != null)
                return set;
            return rigs;
        }

        private void Awake()
        {
            _propertyBlock = new MaterialPropertyBlock();
            ApplyStartupArgs(Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// Applies the editor-launch flags. Unknown skin/mount ids log a warning;
        /// an unrecognized or out-of-range numeric value is silently ignored
        /// (defaults stand).
        /// </summary>
        public void ApplyStartupArgs(string[] args)
        {
            if (args == null) return;
            // Skin flags are applied before the per-arg loop below so an explicit
            // -keyposeCastMode still wins over the skin's own default mode.
            string standSkinArg = ParseStandSkinArg(args);
            if (standSkinArg != null && !SelectStandSkin(standSkinArg))
                Debug.LogWarning("WarlockRigDebugController: no stand skin '" + standSkinArg
                    + "' in this build (have: " + (standSkinSlots == null ? "none"
                    : string.Join(", ", Array.ConvertAll(standSkinSlots, x => x == null ? null : x.id))) + ").");
            string skinArg = ParseSkinArg(args);
            if (skinArg != null && !SelectActionSkin(skinArg))
                Debug.LogWarning("WarlockRigDebugController: no action skin '" + skinArg + "' in this build (have: " + (actionSkinSlots == null ? "none" : string.Join(", ", Array.ConvertAll(actionSkinSlots, x => x == null ? null : x.id))) + ").");
            string mountArgLate = ParseMountArg(args);
            if (mountArgLate != null && !SelectMount(mountArgLate))
                Debug.LogWarning("WarlockRigDebugController: no mount '" + mountArgLate + "' in this build (have: " + (standSkinSlots == null ? "none" : string.Join(", ", Array.ConvertAll(standSkinSlots, x => x == null ? null : x.id))) + ").");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-keyposeSideBySide") { SideBySide = true; continue; }
                // Values that fail to parse or are out of range are skipped, and the default
                // stays.
                if (args[i] == "-keyposeCastMode" && i + 1 < args.Length
                    && int.TryParse(args[i + 1], out var castMode) && castMode >= 0
                    && castMode < CastModeNames.Length)
                {
                    CastMode = castMode;
                    continue;
                }
                if (args[i] == "-keyposeVariant" && i + 1 < args.Length && int.TryParse(args[i + 1], out var variant)
                    && variant >= 0 && variant < VariantNames.Length)
                    Variant = variant;
            }
        }

        private void Update()
        {
            // Hotkeys are ignored while a text field has focus, so typing an F key doesn't switch
            // art.
            if (DebugUiKit.IsTypingInField()) return;
            if (Input.GetKeyDown(CycleVariantKey))
            {
                Variant = NextVariant(Variant);
                // Cycling the variant also leaves side-by-side, so the newly chosen variant is
                // shown alone.
                SideBySide = false;
            }
            if (Input.GetKeyDown(SideBySideKey)) SideBySide = !SideBySide;
            // F7 does nothing unless a cast skin set was built. With a selected skin it uses the
            // skin's own short cycle.
            if (Input.GetKeyDown(CycleCastModeKey) && (castAiRigs != null || castAi3cRigs != null))
                CastMode = ActiveSkinId != null ? NextSkinMode(CastMode, ActiveSkinHasReference) : NextCastMode(CastMode);
        }

        /// <summary>
        /// Comparator labels, drawn only when a comparison skin is built.
        /// </summary>
        private void OnGUI()
        {
            if (cutAiRigs == null && fullAiRigs == null)
            {
                return; // nothing to compare against: stay silent
            }
            var s = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            s.normal.textColor = Color.white;
            var shadow = new GUIStyle(s);
            shadow.normal.textColor = Color.black;
            var cam = Camera.main;
            // Labels wait until a rig has been drawn once, since _lastRight is only updated then.
            if (SideBySide && cam != null && _lastShownDirection >= 0)
            {
                for (int v = 0; v < VariantNames.Length; v++)
                {
                    var p = cam.WorldToScreenPoint(transform.position + _lastRight * (SideBySideSlot(v) * sideBySideSpacing));
                    Label(new Rect(p.x - 50f, Screen.height - p.y + 20f, 140f, 24f), VariantNames[v], s, shadow);
                }
            }
            if (IsCastSideBySide(CastMode) && cam != null && _lastShownDirection >= 0)
            {
                foreach (bool ai in new[] { false, true })
                {
                    var p = cam.WorldToScreenPoint(transform.position + _lastRight * (CastSlot(CastMode, ai) * sideBySideSpacing));
                    Label(new Rect(p.x - 30f, Screen.height - p.y + 20f, 140f, 24f), ai ? (ActiveSkinId ?? (CastMode == 4 ? "AI-3c" : "AI")) : "OLD", s, shadow);
                }
            }
            if (castAiRigs != null || castAi3cRigs != null)
                Label(new Rect(Screen.width * 0.17f, 66f, 700f, 26f), "Cast: " + ModeLabel(CastMode, ActiveSkinId) + "   [F7 cycle cast art; walk art stays on F5/F6 when cast = OLD]", s, shadow);
            Label(new Rect(Screen.width * 0.17f, 40f, 700f, 26f),
                (SideBySide ? "SIDE BY SIDE (OLD | CUT-AI | FULL-AI)"
                            : "Art: " + VariantNames[Variant] + (Variant == 2 && ActiveStandSkinId != null ? " " + ActiveStandSkinId : "")) + "   [F5 cycle art, F6 side-by-side]", s, shadow);
        }

        // Shadowed label: the shadow one pixel down-right, then the text.
        private static void Label(Rect r, string text, GUIStyle style, GUIStyle shadow)
        {
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, shadow);
            GUI.Label(r, text, style);
        }

        private void Start()
        {
            // Drain-time event observation (see _lastCastCompletedAtTime's own note).
            if (simulationRunner != null)
                simulationRunner.EventsDrained += HandleEvents;
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
                simulationRunner.EventsDrained -= HandleEvents;
        }

        private void HandleEvents(System.Collections.Generic.IReadOnlyList<ISimEvent> events)
        {
            WarlockCombatWindowTracker.Observe(events, World.PlayerEntityId, Time.time, ref _lastCombatActionAtTime);
            foreach (var evt in events)
            {
                // Hurt is collected in a separate pass so every damage event to the player in the
                // batch counts, whatever the swing handling below does.
                if (evt is DamageDealtEvent dmg && dmg.TargetId == World.PlayerEntityId)
                    _hurtRestartPending = true;
            }
            foreach (var evt in events)
            {
                // Feed the frame authority's attack sequence; a locked swing turns
                // the player toward its target cell.
                if (_combatActions.ObserveSwing(evt, World.PlayerEntityId, Time.time, out var locked))
                    FaceTowardCell(locked);
                else if (evt is CastCompletedEvent cc && cc.CasterId == World.PlayerEntityId)
                {
                    _lastCastCompletedAtTime = Time.time;
                    _lastCastCompletedEventFrame = Time.frameCount;
                }
                else if (evt is CastStartedEvent cs && cs.CasterId == World.PlayerEntityId)
                {
                    // A cast with no target, or a target without a snapshot, leaves the facing
                    // unchanged.
                    if (!cs.TargetId.HasValue || !simulationRunner.TryGetEntitySnapshot(cs.TargetId.Value, out var targetSnap))
                        continue;
                    FaceTowardCell(targetSnap.CurrentCell);
                }
                else if (evt is GroundCastTargetCellEvent gc && gc.CasterId == World.PlayerEntityId)
                {
                    FaceTowardCell(gc.TargetCell);
                }
                else if (evt is DamageDealtEvent dmg2 && dmg2.Source == DamageSource.BasicAttack
                         && dmg2.AttackerId == World.PlayerEntityId)
                {
                    FaceTowardCell(dmg2.TargetCell);
                }
            }
        }

        public void FaceTowardCell(Cell targetCell)
        {
            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var snap))
                return;
            if (snap.IsDead)
                return;
            // A locked player keeps its facing. This is also checked for swings already accepted
            // above.
            if (WarlockRigCombatActions.IsLocked(snap))
                return;
            int dcx = targetCell.X - snap.CurrentCell.X;
            int dcy = targetCell.Y - snap.CurrentCell.Y;
            if (dcx == 0 && dcy == 0)
                return;
            // Atan2(dx, dy) measures the bearing from +Y toward +X. For example, dx=1, dy=0 gives
            // 90 and dx=0, dy=-1 gives 180. A zero offset returns early above, so the previous
            // facing is kept.
            _lastWorldBearingDegrees = Mathf.Atan2(dcx, dcy) * Mathf.Rad2Deg;
        }

        private void LateUpdate()
        {
            if (simulationRunner == null || cameraRig == null || playerSpriteRenderer == null)
                return;
            if (!cameraRig.IsReady) return;
            if (!simulationRunner.TryGetEntitySnapshot(World.PlayerEntityId, out var snap))
                return;

            bool playerDead = snap.IsDead;
            // Flinch is ignored while dead, and movement is ignored while dead, flinched or
            // locked.
            bool flinched = !playerDead && snap.IsFlinched;
            bool moving = !playerDead && !flinched && !WarlockRigCombatActions.IsLocked(snap) && snap.IsMoving;

            // Facing follows the sim's own resolved next waypoint while moving.
            if (moving)
            {
                // NextCell is read without a HasValue check, so this relies on the snapshot
                // carrying a next cell whenever IsMoving is true. A zero step keeps the previous
                // bearing.
                int rdx = snap.NextCell.Value.X - snap.CurrentCell.X;
                int rdy = snap.NextCell.Value.Y - snap.CurrentCell.Y;
                if (rdx != 0 || rdy != 0)
                    _lastWorldBearingDegrees = Mathf.Atan2(rdx, rdy) * Mathf.Rad2Deg;
            }

            // The shown direction is relative to the camera, so the world bearing is reduced by
            // the camera yaw. For example, a bearing of 90 with a yaw of 90 gives the direction
            // for bearing 0.
            int shownDirection = RoDirectionalSpriteAnimator.RoDirectionFromBearing(_lastWorldBearingDegrees - cameraRig.YawDegrees);
            // Mirrored directions map onto one of the drawn directions here. Every per-set array
            // below is indexed by this canonical value, not by shownDirection.
            int canonical = WarlockRigConstants.CanonicalDrawnDirection(shownDirection);

            // Any non-OLD variant also forces the plain 'rigs' set, so the held-item armed sets
            // are only used when OLD is shown alone.
            bool sideBySide = SideBySide || Variant != 0;
            // Cast mode: the two_hand rigs (or 'rigs' when they aren't built)
            // carry the OLD cast side.
            bool castActive = CastMode != 0 && (castAiRigs != null || castAi3cRigs != null);
            bool armedCastSetBuilt = twoHandRigs != null && canonical < twoHandRigs.Length
                && twoHandRigs[canonical]?.root != null;
            // Selection order: cast mode uses two_hand when built for this direction, otherwise
            // 'rigs'. Outside cast mode, side-by-side uses 'rigs', otherwise the held item's set
            // with its own fallback.
            var activeSetArray = castActive
                ? (armedCastSetBuilt ? twoHandRigs : rigs)
                : (sideBySide ? rigs : RigsForHeldItem(snap.CurrentHeldItemId, canonical));
            var activeRig = activeSetArray != null && canonical < activeSetArray.Length ? activeSetArray[canonical] : null;
            bool rigBuilt = activeRig != null && activeRig.root != null;
            // Activation happens only once a rig for this direction exists, so the fallback sprite
            // path never wakes the rig objects.
            if (rigBuilt) EnsureAllRigsActivatedAcrossSets();

            float walkAnimatorSpeed = ComputeWalkAnimatorSpeed();
            // Pushing the last combat action time to negative infinity makes the elapsed time
            // infinite, which ends the combat window for the state machine.
            if (moving) _lastCombatActionAtTime = float.NegativeInfinity; // a real move ends the combat window

            bool casting = snap.IsCasting;
            // This is true only on the same frame HandleEvents stamped the completion. Events are
            // drained before LateUpdate, so that frame's LateUpdate sees it.
            bool justCompleted = Time.frameCount == _lastCastCompletedEventFrame;
            var lockedTarget = _combatActions.Attack.LastTargetId;
            bool lockedTargetDead = lockedTarget.HasValue
                && simulationRunner.TryGetEntitySnapshot(lockedTarget.Value, out var lockedSnap) && lockedSnap.IsDead;
            var frame = _combatActions.Step(Time.time, Time.deltaTime, snap, moving, lockedTargetDead);
            LastCombatFrame = frame;

            // The previous casting flag has to be read before _wasCasting is overwritten below.
            // Otherwise the state machine would see this frame's value as last frame's and miss
            // the start or end of a cast.
            bool wasCasting = _wasCasting;
            var castInput = new WarlockCastingStateMachine.Input(casting, moving, justCompleted);
            // The 0.25 and the positive-infinity arguments are limits passed to the state machine
            // alongside the elapsed times since the last cast completion and the last combat
            // action.
            var result = WarlockCastingStateMachine.Resolve(wasCasting, in castInput, _castInterruptHeld,
                Time.time - _lastCastCompletedAtTime, 0.25, Time.time - _lastCombatActionAtTime,
                double.PositiveInfinity, flinched, playerDead, frame.AttackPhase);
            LastVisualState = result.State;
            // A dead player never carries a held interrupt into the next frame.
            _castInterruptHeld = !playerDead && result.InterruptHeld;
            _wasCasting = casting;
            // The walk speed scaling only applies with no cast visual state, so cast and combat
            // poses always play at speed 1.
            float animatorSpeed = result.State == WarlockCastingVisualState.None ? walkAnimatorSpeed : 1f;
            // The hurt flag is consumed exactly once: it is read, then cleared, so one
            // DamageDealtEvent restarts the hurt pose on a single frame only.
            bool hurtPending = _hurtRestartPending;
            _hurtRestartPending = false;
            var attackTransition = _combatActions.Attack.Transition;

            foreach (var heldSet in new[] { rigs, oneHandShieldRigs, twoHandRigs })
                foreach (var heldRig in heldSet ?? System.Array.Empty<WarlockRigHandle>())
                {
                    if (heldRig?.animator == null) continue;
                    // HoldPose freezes every animator at its current pose and skips all parameter
                    // writes for this frame.
                    if (frame.HoldPose) { heldRig.animator.speed = 0f; continue; }
                    heldRig.animator.SetBool("Idle", !moving);
                    heldRig.animator.speed = animatorSpeed;
                    WarlockRigPoseAnimatorDriver.Apply(heldRig.animator, result.State, !moving,
                        _lastAppliedCastState, hurtPending, attackTransition);
                }

            // Comparison and cast skins keep their animator parameters live; only
            // the cast skins take the cast pose.
            foreach (var skin in new[] { cutAiRigs, fullAiRigs, castAiRigs, castAi3cRigs })
            {
                bool isCastSkin = skin == castAiRigs || skin == castAi3cRigs;
                foreach (var skinRig in skin ?? System.Array.Empty<WarlockRigHandle>())
                {
                    if (skinRig?.animator == null) continue;
                    // Skin rigs start inactive. Each one is activated and sampled with Update(0)
                    // the first time a rig is built, so its first visible frame already has a real
                    // pose.
                    if (skinRig.root != null && !skinRig.root.gameObject.activeSelf && rigBuilt)
                    {
                        skinRig.root.gameObject.SetActive(true);
                        skinRig.animator.Update(0f);
                    }
                    if (frame.HoldPose) { skinRig.animator.speed = 0f; continue; }
                    skinRig.animator.SetBool("Idle", !moving);
                    skinRig.animator.speed = animatorSpeed;
                    if (isCastSkin)
                        WarlockRigPoseAnimatorDriver.Apply(skinRig.animator, result.State, !moving,
                            _lastAppliedCastState, hurtPending, attackTransition);
                }
            }

            if (_mountRigs != null)
            {
                // The mount only takes the cast pose when it rides with the AI-3c cast set.
                // Otherwise it only follows Idle and speed.
                bool mountsCastPose = IsMountedRiderSet(castAi3cRigs);
                foreach (var mountRig in _mountRigs)
                {
                    if (mountRig?.animator == null) continue;
                    if (mountRig.root != null && !mountRig.root.gameObject.activeSelf && rigBuilt)
                    {
                        mountRig.root.gameObject.SetActive(true);
                        mountRig.animator.Update(0f);
                    }
                    if (frame.HoldPose) { mountRig.animator.speed = 0f; continue; }
                    mountRig.animator.SetBool("Idle", !moving);
                    mountRig.animator.speed = animatorSpeed;
                    if (mountsCastPose)
                        WarlockRigPoseAnimatorDriver.Apply(mountRig.animator, result.State, !moving,
                            _lastAppliedCastState, hurtPending, attackTransition);
                }
            }

            // The OLD copy is visible in cast modes 0, 2 and 4, or when variant 0 is selected or
            // side-by-side is on.
            bool oldRigVisible = rigBuilt && (castActive ? IsCastOldVisible(CastMode) : IsVariantVisible(0, Variant, SideBySide));
            SetCurrentRigInSet(oldRigVisible ? activeSetArray : null, oldRigVisible ? canonical : -1);
            // The fallback sprite and the rig are mutually exclusive: the sprite draws only when
            // no rig exists for this direction.
            playerSpriteRenderer.enabled = !rigBuilt;
            if (!rigBuilt)
            {
                // fallbackSprites is indexed by the shown direction (8 entries), not the canonical
                // one. A short array leaves the previous sprite in place.
                if (fallbackSprites != null && shownDirection < fallbackSprites.Length)
                    playerSpriteRenderer.sprite = fallbackSprites[shownDirection];
                return;
            }

            var rigRotation = Quaternion.Euler(cameraRig.PitchDegrees, cameraRig.YawDegrees, 0f);
            // Mirroring flips the whole rig root on X. The same scale is passed to every copy and
            // mount below.
            var rigScale = ShouldMirrorRig(shownDirection) ? new Vector3(-1f, 1f, 1f) : Vector3.one;
            _lastRight = Quaternion.Euler(0f, cameraRig.YawDegrees, 0f) * Vector3.right;
            _lastShownDirection = shownDirection;
            // In cast modes the OLD copy takes the cast slot (-0.5 in the split modes, 0
            // otherwise), which overrides the F6 layout.
            float slot = castActive ? CastSlot(CastMode, false) : SideBySide ? SideBySideSlot(0) : 0f;
            activeRig.root.position = transform.position + _lastRight * (slot * sideBySideSpacing);
            activeRig.root.rotation = rigRotation;
            activeRig.root.localScale = rigScale;

            // This is reset before the variant and cast loops, which set it through PlaceMounted.
            // ApplyMountVisibility then shows only the mount placed this frame, or none.
            _mountShown = -1;
            for (int variant = 1; variant <= 2; variant++)
            {
                var variantSet = RigsForVariant(variant);
                if (variantSet == null) continue;
                for (int k = 0; k < variantSet.Length; k++)
                {
                    var variantRig = variantSet[k];
                    if (variantRig?.root == null || variantRig.renderers == null) continue;
                    // Comparison variants are hidden whenever a cast mode is active, and only the
                    // instance for the canonical direction is drawn.
                    bool visible = !castActive && k == canonical && IsVariantVisible(variant, Variant, SideBySide);
                    foreach (var sr in variantRig.renderers)
                        if (sr != null) sr.enabled = visible;
                    if (!visible) continue;
                    var position = transform.position + (SideBySide ? _lastRight * (SideBySideSlot(variant) * sideBySideSpacing) : Vector3.zero);
                    // When the mount cannot be placed (not built for this index, or the rider not
                    // attached), the rider is positioned on its own instead.
                    if (!IsMountedRiderSet(variantSet) || !PlaceMounted(k, variantRig, position, rigRotation, rigScale, frame.StoneAmount))
                    {
                        variantRig.root.position = position;
                        variantRig.root.rotation = rigRotation;
                        variantRig.root.localScale = rigScale;
                        ApplyAnchorOverrides(variantRig.root, variantRig.renderers, _propertyBlock, frame.StoneAmount);
                    }
                }
            }

            var castSets = new (WarlockRigHandle[], Func<int, bool>)[]
            {
                (castAiRigs, new Func<int, bool>(IsCastAiVisible)),
                (castAi3cRigs, new Func<int, bool>(IsCast3cVisible)),
            };
            foreach (var (castSet, isModeVisible) in castSets)
            {
                if (castSet == null) continue;
                for (int k = 0; k < castSet.Length; k++)
                {
                    var castRig = castSet[k];
                    if (castRig?.root == null || castRig.renderers == null) continue;
                    bool visible = castActive && k == canonical && isModeVisible(CastMode);
                    foreach (var sr in castRig.renderers)
                        if (sr != null) sr.enabled = visible;
                    if (!visible) continue;
                    // Cast skins always sit in the AI slot: +0.5 spacing in the split modes,
                    // centred otherwise.
                    var position = transform.position + _lastRight * (CastSlot(CastMode, true) * sideBySideSpacing);
                    if (!IsMountedRiderSet(castSet) || !PlaceMounted(k, castRig, position, rigRotation, rigScale, frame.StoneAmount))
                    {
                        castRig.root.position = position;
                        castRig.root.rotation = rigRotation;
                        castRig.root.localScale = rigScale;
                        ApplyAnchorOverrides(castRig.root, castRig.renderers, _propertyBlock, frame.StoneAmount);
                    }
                }
            }
            ApplyMountVisibility(_mountShown);

            // The OLD copy's anchor and tint are only written while it is visible. Hidden copies
            // keep their last values.
            if (!oldRigVisible) return;
            ApplyAnchorOverrides(activeRig.root, activeRig.renderers, _propertyBlock, frame.StoneAmount);
            // A rig without its own dead state is greyed out instead.
            bool deadTint = playerDead && !WarlockRigPoseAnimatorDriver.HasDeadState(activeRig.animator);
            ApplyDeadTint(activeRig.renderers, deadTint);
        }

        private static void ApplyDeadTint(SpriteRenderer[] renderers, bool tint)
        {
            if (renderers == null) return;
            Color color = tint ? DeadTint : AliveTint;
            foreach (var sr in renderers)
            {
                if (sr != null)
                    sr.color = new Color(color.r, color.g, color.b, sr.color.a);
            }
        }

        private void EnsureAllRigsActivatedAcrossSets()
        {
            if (_allSetsEverActivated)
            {
                return;
            }
            // The flag is set before the loop, so this runs once even if some sets are still null
            // at that time. Sets assigned later are not activated here.
            _allSetsEverActivated = true;
            foreach (var set in new[] { rigs, oneHandShieldRigs, twoHandRigs })
            {
                if (set == null)
                {
                    continue;
                }
                foreach (var setRig in set)
                {
                    if (setRig?.root == null)
                    {
                        continue;
                    }
                    setRig.root.gameObject.SetActive(true);
                    setRig.animator?.Update(0f);
                }
            }
        }

        private void SetCurrentRigInSet(WarlockRigHandle[] activeSetArray, int rigIndex)
        {
            // Renderers are only rewritten when the set or index changes. The first call always
            // applies, because _currentSetApplied starts false.
            if (_currentSetApplied && _currentSetArray == activeSetArray && _currentSetRigIndex == rigIndex)
            {
                return;
            }
            _currentSetApplied = true;
            foreach (var set in new[] { rigs, oneHandShieldRigs, twoHandRigs })
            {
                if (set == null)
                {
                    continue;
                }
                for (int k = 0; k < set.Length; k++)
                {
                    var rendererArray = set[k]?.renderers;
                    if (rendererArray == null)
                    {
                        continue;
                    }
                    // Across all three held sets, only the given set at the given index draws. A
                    // null set with -1 hides them all.
                    bool active = set == activeSetArray && k == rigIndex;
                    foreach (var sr in rendererArray)
                    {
                        if (sr != null)
                        {
                            sr.enabled = active;
                        }
                    }
                }
            }
            _currentSetArray = activeSetArray;
            _currentSetRigIndex = rigIndex;
        }

        /// <summary>
        /// Animator speed that makes the walk clip's length match the simulation's own
        /// walk cycle; 1 when either is unknown.
        /// </summary>
        public float ComputeWalkAnimatorSpeed()
        {
            // An unset or zero clip length, or a non-positive or NaN cycle, leaves the animator at
            // normal speed 1.
            if (walkClipLengthSeconds <= 0f) return 1f;
            double walkCycleSeconds = RoAnimationTiming.WalkCycleSeconds(
                simulationRunner != null && simulationRunner.Sim != null ? simulationRunner.Sim.Config.MoveSpeedCellsPerSecond : 0d);
            if (!(walkCycleSeconds > 0d)) return 1f;
            // Example: a 1.28 s clip against a 0.64 s sim walk cycle gives speed 2, so one clip
            // loop matches one sim cycle.
            return (float)(walkClipLengthSeconds / walkCycleSeconds);
        }

        // Ensures every rig instance in 'rigs' has been SetActive(true)-ed AND
        // Update(0)-sampled at least once, so its Animator holds a real current
        // pose. Only ever does real work once.
        private void EnsureAllRigsActivated()
        {
            if (_rigsEverActivated || rigs == null)
            {
                return;
            }
            _rigsEverActivated = true;
            foreach (var setRig in rigs)
            {
                if (setRig?.root == null)
                {
                    continue;
                }
                setRig.root.gameObject.SetActive(true);
                setRig.animator?.Update(0f);
            }
        }

        // Toggles renderer enabled state so exactly one rig instance in
        // `rigs` draws at a time (-1 = none).
        private void SetCurrentRig(int rigIndex)
        {
            if (_currentRigIndex == rigIndex)
            {
                return;
            }
            if (rigs != null)
            {
                for (int k = 0; k < rigs.Length; k++)
                {
                    var rendererArray = rigs[k]?.renderers;
                    if (rendererArray == null)
                    {
                        continue;
                    }
                    bool active = k == rigIndex;
                    foreach (var sr in rendererArray)
                    {
                        if (sr != null)
                        {
                            sr.enabled = active;
                        }
                    }
                }
            }
            _currentRigIndex = rigIndex;
        }

        /// <summary>
        /// Writes the rig root's anchor (world position + each renderer's object-to-anchor
        /// matrix) and the stone amount into every renderer's property block.
        /// </summary>
        public static void ApplyAnchorOverrides(Transform rigRoot, SpriteRenderer[] rigRenderers, MaterialPropertyBlock propertyBlock, float stoneAmount = 0f)
        {
            if (rigRenderers == null || rigRoot == null || propertyBlock == null) return;

            Matrix4x4 anchorWorldToLocal = rigRoot.worldToLocalMatrix;
            // The anchor is a point, so w is set to 1.
            Vector4 anchorWS = rigRoot.position;
            anchorWS.w = 1f;

            for (int k = 0; k < rigRenderers.Length; k++)
            {
                SpriteRenderer rr = rigRenderers[k];
                if (rr == null) continue;

                // This is the matrix from each renderer's local space into the rig root's local
                // space, so the shader can place every part relative to the shared anchor.
                Matrix4x4 objectToAnchor = anchorWorldToLocal * rr.transform.localToWorldMatrix;

                // The block is read back first so values already set on the renderer survive. Only
                // these four properties are overwritten.
                rr.GetPropertyBlock(propertyBlock);
                propertyBlock.SetFloat(UseAnchorOverrideId, 1f);
                propertyBlock.SetVector(AnchorOverrideWSId, anchorWS);
                propertyBlock.SetMatrix(ObjectToAnchorMatrixId, objectToAnchor);
                propertyBlock.SetFloat(WarlockCharacterRigController.StoneAmountId, stoneAmount);

                rr.SetPropertyBlock(propertyBlock);
            }
        }
    }
}

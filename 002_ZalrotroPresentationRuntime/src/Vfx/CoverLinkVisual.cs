/*
 * Builds and drives the world visuals of one guardian link: owner-to-ally tether lines, a phantom
 * billboard over a gold ring and a team-tinted rim, travelling beads, rising sparkles, and a
 * redirect overlay of two flashes and a homing bead. The constructor creates every child under one
 * root and leaves the lines disabled. Each frame the caller runs Advance to age three clocks, then
 * Apply to place everything from ground positions read through the event source. BeginEnd and
 * StartRedirect only set clocks that Advance and Apply read, and Destroy removes the whole
 * hierarchy.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The guardian link in the world. It shows a phantom projection standing by the warded ally and a
    /// tether between the owner and the ally. A gold ring lies under the phantom and sparkles rise beside
    /// it. When a redirect lands there is a flash at the phantom and at the owner, and a gold bead flies
    /// home. Pure presentation; destroyed the frame the link leaves the store (retract, not a timer).
    /// </summary>
    public sealed class CoverLinkVisual
    {
        public EntityId OwnerId { get; set; }
        public Team OwnerTeam { get; set; }   // snapshot at bind: drives the owner-tinted tether and rim
        public EntityId AllyId { get; set; }
        public GameObject Root => _root;
        public float Age => _age;
        public bool Ending => _endAge >= 0f;
        public bool Finished => CoverLinkPhases.Finished(_endAge);
        public bool Redirecting => _redirectAge >= 0f;
        /// <summary>
        /// Every Last* value is written during Apply and holds that frame's number until the next
        /// Apply; before the first Apply each one is its default.
        /// </summary>
        public float LastPhantomAlpha { get; private set; }
        public float LastSide { get; private set; }
        public Vector3 LastPhantomGround { get; private set; }
        public Vector3 LastOwnerChest { get; private set; }
        public Vector3 LastAllyChest { get; private set; }
        public Vector3 LastLinkEnd { get; private set; }
        public float LastPhantomFlashAlpha { get; private set; }
        public float LastTemplarFlashAlpha { get; private set; }
        public WarlockVfxLayer Phantom => _phantom;
        public WarlockVfxLayer Ring => _ring;
        public WarlockVfxLayer Rim => _rim;
        /// <summary>
        /// Indexes a two-element array, so only 0 and 1 are valid; Sparkle takes 0 up to
        /// SparkleCount minus one.
        /// </summary>
        public WarlockVfxLayer Bead(int i) => _beads[i];
        public WarlockVfxLayer Sparkle(int i) => _sparkles[i];
        public WarlockVfxLayer PhantomFlash => _phantomFlash;
        public WarlockVfxLayer TemplarFlash => _templarFlash;
        public WarlockVfxLayer RedirectBead => _redirectBead;
        public LineRenderer OuterLine => _outer;
        public LineRenderer CoreLine => _core;

        /// <summary>
        /// CoreGold colours the inner tether line; Gold tints the flat ring under the phantom.
        /// </summary>
        public static readonly Color CoreGold = new(1f, 0.78f, 0.25f, 1f);
        public static readonly Color Gold = new(1f, 0.82f, 0.35f, 1f);

        private readonly GameObject _root;
        private readonly LineRenderer _outer;
        private readonly LineRenderer _core;
        private readonly WarlockVfxLayer _phantom;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _rim;
        private readonly WarlockVfxLayer[] _beads = new WarlockVfxLayer[2];
        private readonly WarlockVfxLayer[] _sparkles = new WarlockVfxLayer[CoverLinkPhases.SparkleCount];
        private readonly WarlockVfxLayer _phantomFlash;
        private readonly WarlockVfxLayer _templarFlash;
        private readonly WarlockVfxLayer _redirectBead;
        /// <summary>
        /// _age never stops growing, even after BeginEnd; the end and redirect clocks use -1 for
        /// "not running" and count up from 0 once started.
        /// </summary>
        private float _age;
        private float _endAge = -1f;
        private float _redirectAge = -1f;
        /// <summary>
        /// Kept so ApplyRedirect can place the phantom flash on the attacker's side while that
        /// entity still has a snapshot.
        /// </summary>
        private EntityId _redirectAttacker;

        public CoverLinkVisual(Transform parent, int linkId, EntityId owner, Team ownerTeam, EntityId ally, bool startLasting = false)
        {
            OwnerId = owner;
            OwnerTeam = ownerTeam;
            AllyId = ally;

            // The root carries the link id in its name; every layer and line is parented under it,
            // so one Destroy removes them all.
            _root = new GameObject($"Link_cover_{linkId}");
            _root.transform.SetParent(parent, false);
            var T = _root.transform;

            // Both lines share one material; the core sorts at 5 above the outer at 4, so the gold
            // core draws over the tinted outer band.
            _outer = MakeLine("Outer", T, GroundFootprintMarker.GetSharedDefaultMaterial(), CoverLinkPhases.OuterWidthCells, 4);
            _core = MakeLine("Core", T, GroundFootprintMarker.GetSharedDefaultMaterial(), CoverLinkPhases.CoreWidthCells, 5);
            // The rim uses the same ring texture one sort step below the ring, and Apply draws it
            // 7% wider so it shows as a tinted edge around the gold.
            _rim = WarlockVfxLayer.Create("GuardRingRim", T, "templar", "guard_ring.png",
                WarlockVfxLayer.Blend.Alpha, flat: true, sortingOrder: -6);
            _ring = WarlockVfxLayer.Create("GuardRing", T, "templar", "guard_ring.png",
                WarlockVfxLayer.Blend.Alpha, flat: true, sortingOrder: -5);
            _phantom = WarlockVfxLayer.Create("Phantom", T, "cover", "phantom_guardian.png",
                WarlockVfxLayer.Blend.AlphaOnTop, sortingOrder: -1);
            for (int i = 0; i < _beads.Length; i++)
                _beads[i] = WarlockVfxLayer.Create($"Bead{i}", T, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);
            for (int i = 0; i < _sparkles.Length; i++)
                _sparkles[i] = WarlockVfxLayer.Create($"Sparkle{i}", T, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);
            _phantomFlash = WarlockVfxLayer.Create("PhantomFlash", T, "cover", "redirect_flash.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);
            _templarFlash = WarlockVfxLayer.Create("TemplarFlash", T, "cover", "redirect_flash.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);
            _redirectBead = WarlockVfxLayer.Create("RedirectBead", T, "truesight", "gold_sparkle.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);

            if (startLasting)
                _age = 0.8f; // restored mid-run: no re-animation, the projection stands already settled
        }

        /// <summary>
        /// Creates a disabled two-point world-space line whose texture is stretched once over its
        /// length; Apply enables it and moves both ends every frame.
        /// </summary>
        private static LineRenderer MakeLine(string name, Transform parent, Material material, float width,
                                             int sorting)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = material;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 2;
            lr.textureMode = LineTextureMode.Stretch;
            lr.widthMultiplier = width;
            lr.sortingOrder = sorting;
            lr.enabled = false;
            return lr;
        }

        /// <summary>Ages the ring cycle, the end fade, and the redirect overlay one fixed step.</summary>
        public void Advance(float dt)
        {
            _age += dt;
            // The end clock only runs after BeginEnd set it to 0.
            if (_endAge >= 0f) _endAge += dt;
            if (_redirectAge >= 0f)
            {
                _redirectAge += dt;
                // Returning to -1 clears Redirecting, and the next ApplyRedirect then hides the
                // flashes and the bead.
                if (CoverLinkPhases.RedirectFinished(_redirectAge)) _redirectAge = -1f;
            }
        }

        /// <summary>Starts the retract-and-fade; it removes itself when the store drops the link.</summary>
        public void BeginEnd()
        {
            // Repeated calls keep the running fade instead of restarting it.
            if (_endAge < 0f) _endAge = 0f;
        }

        /// <summary>Replays the intercept overlay: phantom flash, owner flash and gold bead home, once.</summary>
        public void StartRedirect(EntityId attacker)
        {
            // Redirects are ignored once the link is ending; a call while a redirect is already
            // playing restarts it from 0 with the new attacker.
            if (Ending) return;
            _redirectAge = 0f;
            _redirectAttacker = attacker;
        }

        /// <summary>Places every visual element for the current cycle and rotation.</summary>
        public void Apply(IVfxEventSource source, Quaternion camRotation, IVfxViewerContext viewer)
        {
            // Only the camera's yaw feeds placement: which side the phantom stands on and the
            // right vector for sparkles and the flash.
            float cameraYaw = camRotation.eulerAngles.y;
            var ownerGround = TemplarAuraAnchor.GroundOf(source, OwnerId);
            var allyGround = TemplarAuraAnchor.GroundOf(source, AllyId);
            var chestLift = Vector3.up * CoverLinkPhases.LinkHeightCells;
            LastOwnerChest = ownerGround + chestLift;
            LastAllyChest = allyGround + chestLift;

            float endFade = CoverLinkPhases.EndFade(_endAge);
            // Growth by age is scaled down by retraction. With snap 0.5 the tether ends halfway
            // between the two chests; while snap is at or below 0.001 both lines are disabled.
            float snap = CoverLinkPhases.SnapProgress(_age) * (1f - CoverLinkPhases.RetractProgress(_endAge));
            var linkEnd = Vector3.Lerp(LastOwnerChest, LastAllyChest, snap);
            LastLinkEnd = linkEnd;
            _outer.enabled = _core.enabled = snap > 0.001f;
            _outer.SetPosition(0, LastOwnerChest);
            _outer.SetPosition(1, linkEnd);
            _core.SetPosition(0, LastOwnerChest);
            _core.SetPosition(1, linkEnd);
            // The outer colour comes from how the viewer resolves the owner's team; with effect
            // rims off its alpha is 0, so the outer line stays enabled but invisible.
            var tint = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(OwnerTeam, viewer));
            var rimColor = new Color(tint.r, tint.g, tint.b, VfxTeamColorPalette.EffectRimsOn ? CoverLinkPhases.OuterAlpha : 0f);
            _outer.startColor = _outer.endColor = rimColor;
            _core.startColor = _core.endColor = CoreGold;

            for (int i = 0; i < _beads.Length; i++)
            {
                // Once the link is ending, every bead gets t = -1; any bead whose alpha is at or
                // below zero is hidden rather than drawn.
                float t = _endAge >= 0f ? -1f : CoverLinkPhases.BeadT(_age, i);
                float a = CoverLinkPhases.BeadAlpha(t);
                if (a <= 0f)
                {
                    _beads[i].Hide();
                    continue;
                }
                float s = 0.3529412f;
                // Beads travel along the full owner-to-ally segment, not only the part the snapped
                // tether has reached.
                _beads[i].PlaceBillboard(Vector3.Lerp(LastOwnerChest, LastAllyChest, t), camRotation, s, s, a, 0f);
            }

            // ---- the phantom projection and its rings ----
            LastSide = CoverLinkPhases.PlacementSide(ownerGround, allyGround, cameraYaw);
            // Uses the same ground points and yaw as LastSide, so the recorded side matches where
            // the phantom stands.
            var phantomGround = CoverLinkPhases.PhantomGround(ownerGround, allyGround, cameraYaw);
            LastPhantomGround = phantomGround;
            LastPhantomAlpha = CoverLinkPhases.PhantomAlpha(_age) * endFade;
            float canvasH = CoverLinkPhases.PhantomCanvasHeight;
            float rise = CoverLinkPhases.PhantomLift(_age) + CoverLinkPhases.EndRise(_endAge);
            float foot = CoverLinkPhases.PhantomBottomMargin * canvasH;
            // The lift and the end rise raise the billboard, and the bottom margin's share of the
            // canvas height lowers it; the billboard is half as wide as it is tall.
            var lookAt = phantomGround + Vector3.up * (rise - foot);
            _phantom.PlaceBillboard(lookAt, camRotation, canvasH * 0.5f, canvasH, LastPhantomAlpha, 0f);

            // The ring fades in with the phantom and out with the end fade; when this product is
            // at or below zero the rim is hidden.
            float ringA = CoverLinkPhases.RingAlpha * CoverLinkPhases.PhantomIn(_age) * endFade;
            float ringE = 1.4227642f;
            // The ring sits 0.045 above the ground and the rim 0.005 below that, so the rim stays
            // under the ring and above the floor.
            var groundPos = phantomGround + Vector3.up * 0.045f;
            _ring.PlaceFlat(groundPos, ringE, ringA, 0f);
            TemplarAuraAnchor.Tint(_ring, Gold);
            if (ringA > 0f)
            {
                _rim.PlaceFlat(groundPos - Vector3.up * 0.005f, ringE * 1.07f, ringA, 0f);
                // Only a non-procedural rim is coloured through its renderer, with the tint's
                // alpha scaled by the ring's alpha.
                if (!_rim.Procedural) _rim.Renderer.color = new Color(tint.r, tint.g, tint.b, tint.a * ringA);
            }
            else
            {
                _rim.Hide();
            }

            // ---- sparkles rising beside the phantom ----
            var right = CameraSpaceAnchor.Right(cameraYaw);
            for (int i = 0; i < _sparkles.Length; i++)
            {
                float t = _endAge >= 0f ? -1f : CoverLinkPhases.SparkleProgress(_age, i);
                float a = CoverLinkPhases.SparkleAlpha(t);
                if (a <= 0f)
                {
                    _sparkles[i].Hide();
                    continue;
                }
                float s = 0.32941175f;
                // Each sparkle is offset sideways by its own side value and climbs from 0.2 to 1.1
                // above the phantom's ground as t goes from 0 to 1.
                var spot = phantomGround + right * CoverLinkPhases.SparkleSide(i) + Vector3.up * (0.2f + 0.9f * t);
                _sparkles[i].PlaceBillboard(spot, camRotation, s, s, a, 0f);
            }

            // ---- redirect intercept: ally-side phantom flash, owner-side Templar flash, bead home ----
            ApplyRedirect(source, camRotation, phantomGround, allyGround, ownerGround, right);
        }

        private void ApplyRedirect(IVfxEventSource source, Quaternion camRotation, Vector3 phantomGround,
                                   Vector3 allyGround, Vector3 ownerGround, Vector3 right)
        {
            // Both flash alphas are zeroed first, so readers see 0 on frames with no redirect.
            LastPhantomFlashAlpha = LastTemplarFlashAlpha = 0f;
            if (_redirectAge < 0f)
            {
                _phantomFlash.Hide();
                _templarFlash.Hide();
                _redirectBead.Hide();
                return;
            }
            var side = LastSide;
            // If the attacker still exists, its sideways offset from the ally along camera right
            // picks the side. An attacker two cells to the right gives a positive dot, so side is
            // +1 and the flash sits 0.3 to the right; offsets under 1e-4 keep LastSide.
            if (source.TryGetEntitySnapshot(_redirectAttacker, out _))
            {
                var offset = TemplarAuraAnchor.GroundOf(source, _redirectAttacker) - allyGround;
                var lateral = Vector3.Dot(new Vector3(offset.x, 0f, offset.z), right);
                if (Mathf.Abs(lateral) > 1e-4f) side = Mathf.Sign(lateral);
            }
            var flash = phantomGround + Vector3.up * 1f + right * (side * 0.3f);
            LastPhantomFlashAlpha = CoverLinkPhases.PhantomFlashAlpha(_redirectAge);
            float fe = 1.7142859f;
            _phantomFlash.PlaceBillboard(flash, camRotation, fe, fe, LastPhantomFlashAlpha, 0f);

            // This bead runs from the ally's chest back to the owner's, the reverse of the tether
            // beads, at a fixed alpha; a negative t hides it.
            float t = CoverLinkPhases.RedirectBeadT(_redirectAge);
            if (t < 0f)
            {
                _redirectBead.Hide();
            }
            else
            {
                float s = 0.45882353f;
                _redirectBead.PlaceBillboard(Vector3.Lerp(LastAllyChest, LastOwnerChest, t), camRotation, s, s,
                    CoverLinkPhases.BeadAlpha(0.5f), 0f);
            }
            // The owner-side flash sits on the owner's chest and follows its own alpha curve on
            // the same redirect clock.
            LastTemplarFlashAlpha = CoverLinkPhases.TemplarFlashAlpha(_redirectAge);
            float pe = 1f;
            _templarFlash.PlaceBillboard(LastOwnerChest, camRotation, pe, pe, LastTemplarFlashAlpha, 0f);
        }

        /// <summary>Removes the owned hierarchy; safe in edit mode.</summary>
        public void Destroy()
        {
            // Unity's null comparison is also true for a destroyed object, so a second call does
            // nothing.
            if (_root == null) return;
            // Object.Destroy is deferred and only works in play mode; outside play mode
            // DestroyImmediate removes the root at once.
            if (Application.isPlaying) Object.Destroy(_root); else Object.DestroyImmediate(_root);
        }
    }
}

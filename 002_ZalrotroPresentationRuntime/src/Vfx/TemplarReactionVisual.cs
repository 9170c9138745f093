namespace Zalrotro.Presentation.Runtime.Vfx;

using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

/// <summary>The Templar reactions. The PARRY is the offensive counter — a
/// crescent that sweeps in, holds, then fades, with cool-white streaks and gold
/// sparks behind it. The SHIELD BLOCK is the defensive counter — the emblem
/// with gold streaks and sparks; a covered block adds a brief gold thread from
/// the blocker and a glint there. THE REFLECT sends a beam from the defender
/// back at the attacker, with a glint on the shield and a star blink on the
/// attacker.</summary>
public sealed class TemplarReactionVisual
{
    public static readonly Color Gold = new(1f, 0.82f, 0.35f, 1f);
    public static readonly Color CoolWhite = new(0.72f, 0.9f, 1f, 1f);

    public GameObject Root { get; }
    public TemplarReactionKind Kind { get; }
    public float Age { get; private set; }
    /// <summary>
    /// Finished is derived from Age alone, so a reaction with zero dt never ends.
    /// </summary>
    public bool Finished => Age >= TemplarReactionPhases.TotalSeconds(Kind);
    public float LastSide { get; private set; }
    /// <summary>
    /// Sticky: once the attacker has been seen, it stays true even after its position goes stale.
    /// </summary>
    public bool HasAttacker => _hasAttacker;

    /// <summary>The contributors' ground positions, remembered across frames
    /// (last known when they went stale).</summary>
    Vector3 _defendedGround, _blockerGround, _attackerGround;
    readonly EntityId _defended, _blocker, _attacker;
    bool _hasAttacker;

    // shared
    public WarlockVfxLayer Emblem { get; }
    public WarlockVfxLayer Crescent { get; }
    public WarlockVfxLayer Streaks { get; }
    /// <summary>Four gold sparks that ride out from the emblem toward the
    /// attacker (not on the reflect).</summary>
    readonly WarlockVfxLayer[] _sparkles = new WarlockVfxLayer[TemplarReactionPhases.SparkleCount];
    public WarlockVfxLayer Sparkle(int i) => _sparkles[i];
    // covered block; the glint also serves the reflect
    public LineRenderer Thread { get; }
    public WarlockVfxLayer Glint { get; }
    // mirror only
    public WarlockVfxLayer Beam { get; }
    public WarlockVfxLayer Star { get; }

    // inspection
    public Vector3 LastEmblemPoint { get; private set; }
    public float LastEmblemAlpha { get; private set; }
    public float LastEmblemContentCells { get; private set; }
    public float LastCrescentAlpha { get; private set; } = 0f;
    public float LastCrescentRoll { get; private set; } = 0f;
    public float LastStreakAlpha { get; private set; }
    public float LastGlintAlpha { get; private set; }
    public Vector3 LastGlintPoint { get; private set; }
    public float LastBeamAlpha { get; private set; }
    public Vector3 LastBeamFrom { get; private set; }
    public Vector3 LastBeamTo { get; private set; }
    public float LastStarAlpha { get; private set; }
    public float LastStarContentCells { get; private set; }
    public Vector3 LastStarPoint { get; private set; }
    public float LastThreadAlpha { get; private set; }
    public Vector3 LastThreadFrom { get; private set; }
    public Vector3 LastThreadTo { get; private set; }

    /// <summary>
    /// The fallback grounds seed positions used until the source can report the entity. The
    /// attacker has no fallback, so it stays unknown until it is first seen.
    /// </summary>
    public TemplarReactionVisual(
        GameObject root,
        TemplarReactionKind kind,
        EntityId defended,
        EntityId blocker,
        EntityId attacker,
        Vector3 defendedFallback,
        Vector3 blockerFallback)
    {
        Root = root;
        Kind = kind;
        _defended = defended;
        _blocker = blocker;
        _attacker = attacker;
        _defendedGround = defendedFallback;
        _blockerGround = blockerFallback;
        var t = root.transform;

        // SHIELD BLOCK: the streak burst + emblem.
        if (kind is TemplarReactionKind.ShieldBlock or TemplarReactionKind.CoveredBlock)
        {
            Streaks = WarlockVfxLayer.Create("DeflectStreaks", t, "shield-block",
                "deflect_streaks.png", WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 4);
            Emblem = WarlockVfxLayer.Create("ShieldEmblem", t, "shield-block", "shield_emblem.png",
                WarlockVfxLayer.Blend.AlphaOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        }
        // The parry reuses the same streak art; it gets its cool tint later in ApplyStreaks.
        if (kind == TemplarReactionKind.Parry)
        {
            // The streak burst behind a crescent that sweeps in, holds, then
            // fades in place; the parry has no emblem.
            Streaks = WarlockVfxLayer.Create("DeflectStreaks", t, "shield-block",
                "deflect_streaks.png", WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 4);
            Crescent = WarlockVfxLayer.Create("ParryCrescent", t, "parry",
                "parry_crescent.png", WarlockVfxLayer.Blend.AlphaOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        }
        // The spark burst (kind != Reflect): four overlays, placed per sample,
        // hidden outside their 0.30s flights.
        if (kind != TemplarReactionKind.Reflect)
        {
            for (var i = 0; i < _sparkles.Length; i++)
            {
                _sparkles[i] = WarlockVfxLayer.Create(
                    "Sparkle" + i,
                    t,
                    "truesight",
                    "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
            }
        }

        // The covered block and the reflect create the glint under different names from the same
        // art.
        if (kind == TemplarReactionKind.CoveredBlock)
        {
            Thread = MakeThread(t);
            Glint = WarlockVfxLayer.Create("TemplarGlint", t, "mirror-shield", "mirror_glint.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        }
        if (kind == TemplarReactionKind.Reflect)
        {
            Glint = WarlockVfxLayer.Create(
                "ShieldGlint",
                t,
                "mirror-shield",
                "mirror_glint.png",
                WarlockVfxLayer.Blend.AdditiveOnTop,
                flat: false,
                bottomAnchored: false,
                sortingOrder: 5);
            Beam = WarlockVfxLayer.Create(
                "ReflectBeam",
                t,
                "mirror-shield",
                "reflect_beam.png",
                WarlockVfxLayer.Blend.AdditiveOnTop,
                flat: false,
                bottomAnchored: false,
                sortingOrder: 5);
            // The star reuses the glint texture.
            Star = WarlockVfxLayer.Create(
                "AttackerStar",
                t,
                "mirror-shield",
                "mirror_glint.png",
                WarlockVfxLayer.Blend.AdditiveOnTop,
                flat: false,
                bottomAnchored: false,
                sortingOrder: 5);
        }
    }

    private static LineRenderer MakeThread(Transform parent)
    {
        var go = new GameObject("Thread");
        go.transform.SetParent(parent, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Additive);
        // World space is used because the end points are world positions set each frame, not
        // positions relative to the root.
        lr.useWorldSpace = true;
        lr.positionCount = 2;
        lr.numCapVertices = 2;
        lr.textureMode = LineTextureMode.Stretch;
        lr.widthMultiplier = TemplarReactionPhases.ThreadWidthCells;
        lr.sortingOrder = 5;
        // Starts hidden, so no zero-length segment is drawn before the first Apply.
        lr.enabled = false;
        return lr;
    }

    public void Advance(float dt)
    {
        // Negative or zero dt is ignored, so Age never runs backward.
        if (dt > 0f)
        {
            Age += dt;
        }
    }

    /// <summary>Re-read the contributors' ground positions, then build this
    /// frame's poses from the current camera plane.</summary>
    public void Apply(IVfxEventSource source, Quaternion camRotation)
    {
        static bool TryGround(IVfxEventSource source, EntityId id, ref Vector3 ground)
        {
            // The ground is refreshed only while the entity is known to the source; otherwise the
            // last known or fallback position is kept.
            if (source.TryGetRenderPosition(id, out _) || source.TryGetEntitySnapshot(id, out _))
            {
                ground = TemplarAuraAnchor.GroundOf(source, id);
                return true;
            }
            return false;
        }

        TryGround(source, _defended, ref _defendedGround);
        TryGround(source, _blocker, ref _blockerGround);
        // The OR keeps the flag set after a first sighting. The call comes first, so the ground is
        // still refreshed each frame.
        _hasAttacker = TryGround(source, _attacker, ref _attackerGround) || _hasAttacker;

        var right = CameraSpaceAnchor.Right(camRotation.eulerAngles.y);
        // With no attacker, or one standing on the defender, the dot defaults to 1, so everything
        // anchors to camera-right.
        var rightDot = 1f;
        if (_hasAttacker)
        {
            var toAttacker = _attackerGround - _defendedGround;
            // Flattened so height differences do not weaken the sideways reading.
            toAttacker.y = 0f;
            if (toAttacker.sqrMagnitude > 1e-6f)
            {
                rightDot = Vector3.Dot(toAttacker.normalized, right);
            }
        }
        LastSide = TemplarReactionPhases.Side(rightDot);

        switch (Kind)
        {
            case TemplarReactionKind.ShieldBlock:
            case TemplarReactionKind.CoveredBlock:
                ApplyBlock(camRotation, right, rightDot);
                break;
            case TemplarReactionKind.Parry:
                ApplyParry(camRotation, right, rightDot);
                break;
            // The reflect and any unlisted kind both take this path; for kinds it didn't build
            // layers for, the reflect layers are null.
            default:
                ApplyReflect(camRotation, right, rightDot);
                break;
        }
    }

    /// <summary>The emblem's anchor: over the defender, pulled gently toward
    /// where the damage came from.</summary>
    private Vector3 EmblemPoint(Vector3 right, float rightDot)
    {
        return _defendedGround
               + (Vector3.up * TemplarReactionPhases.ChestCells)
               + (right * TemplarReactionPhases.TowardOffsetRight(rightDot));
    }

    private void ApplyBlock(Quaternion cam, Vector3 right, float rightDot)
    {
        var p = EmblemPoint(right, rightDot);
        LastEmblemPoint = p;
        var scale = TemplarReactionPhases.EmblemScale(Age);
        LastEmblemAlpha = TemplarReactionPhases.EmblemAlpha(Age);
        LastEmblemContentCells = TemplarReactionPhases.EmblemContentAt(Age);
        var canvas = TemplarReactionPhases.EmblemCanvasCells * scale;
        Emblem.PlaceBillboard(p, cam, canvas, canvas, LastEmblemAlpha, 0f);

        ApplyStreaks(cam, right, p, Gold);
        ApplySparkles(cam, right, p);

        if (Kind != TemplarReactionKind.CoveredBlock)
        {
            return;
        }

        // A covered block draws a brief gold thread from the blocker to the
        // emblem, plus a glint at the blocker.
        var from = _blockerGround + (Vector3.up * 1f);
        LastThreadFrom = from;
        LastThreadTo = p;
        LastThreadAlpha = TemplarReactionPhases.ThreadAlpha(Age);
        Thread.enabled = LastThreadAlpha > 0f;
        if (Thread.enabled)
        {
            Thread.SetPosition(0, from);
            Thread.SetPosition(1, p);
            // Colour channels are premultiplied by alpha for the additive material, so the thread
            // fades to black, which adds nothing.
            var c = new Color(Gold.r * LastThreadAlpha, Gold.g * LastThreadAlpha, Gold.b * LastThreadAlpha,
                LastThreadAlpha);
            Thread.startColor = Thread.endColor = c;
        }

        LastGlintAlpha = TemplarReactionPhases.CoveredGlintAlpha(Age);
        LastGlintPoint = from;
        // 0.625 is CoveredGlintCells / GlintContent, written as literals, with no scale envelope.
        var g = 0.5f / 0.8f; // plane side fits the 0.8-cell content soft disc
        Glint.PlaceBillboard(from, cam, g, g, LastGlintAlpha, 0f);
    }

    private void ApplyParry(Quaternion cam, Vector3 right, float rightDot)
    {
        var p = EmblemPoint(right, rightDot);
        LastEmblemPoint = p;

        LastCrescentAlpha = TemplarReactionPhases.CrescentAlpha(Age);
        // The roll is mirrored by side together with flipX, so a left-side sweep runs from +40° to
        // -20°.
        var roll = TemplarReactionPhases.CrescentRoll(Age) * LastSide;
        LastCrescentRoll = roll;
        var canvas = TemplarReactionPhases.CrescentCanvasCells;
        Crescent.PlaceBillboard(p, cam, canvas, canvas, LastCrescentAlpha, roll);
        // The renderer may be absent, so the flip is guarded; placement still happens.
        if (Crescent.Renderer != null)
        {
            Crescent.Renderer.flipX = LastSide < 0f;
        }

        ApplyStreaks(cam, right, p, CoolWhite);
        ApplySparkles(cam, right, p);
    }

    /// <summary>The streak burst, set a little behind the emblem on the
    /// attacker's side and mirrored with it.</summary>
    private void ApplyStreaks(Quaternion cam, Vector3 right, Vector3 emblemPoint, Color tint)
    {
        LastStreakAlpha = TemplarReactionPhases.StreakAlpha(Age);
        var canvas = TemplarReactionPhases.StreakCanvasCells * TemplarReactionPhases.StreakScale(Age);
        // Set 0.3 cells further toward the attacker and 0.15 up, so the burst trails out from
        // behind the emblem.
        var at = emblemPoint
                 + (right * (LastSide * 0.3f))
                 + (Vector3.up * 0.15f);
        Streaks.PlaceBillboard(at, cam, canvas, canvas, LastStreakAlpha, 0f);
        if (Streaks.Renderer != null)
        {
            Streaks.Renderer.flipX = LastSide < 0f;
        }
        TemplarAuraAnchor.Tint(Streaks, tint);
    }

    private void ApplySparkles(Quaternion cam, Vector3 right, Vector3 emblemPoint)
    {
        // Each of the four sparks rides out from the emblem toward the
        // attacker over 0.30s, fast to slow, 0.02s apart.
        var canvas = TemplarReactionPhases.SparkleSizeCells / TemplarReactionPhases.SparkleContent;
        for (var i = 0; i < _sparkles.Length; i++)
        {
            var progress = TemplarReactionPhases.SparkleProgress(Age, i);
            var alpha = TemplarReactionPhases.SparkleAlpha(progress);
            // This also catches the launch frame at progress 0, where alpha is 0.
            if (alpha <= 0f)
            {
                _sparkles[i].Hide();
                continue;
            }
            var forward = TemplarReactionPhases.SparkleForward(progress, i);
            var at = emblemPoint
                     + (right * (LastSide * forward))
                     + (Vector3.up * TemplarReactionPhases.SparkleLift(i, progress));
            _sparkles[i].PlaceBillboard(at, cam, canvas, canvas, alpha, 0f);
        }
    }

    private void ApplyReflect(Quaternion cam, Vector3 right, float rightDot)
    {
        var from = _defendedGround + (Vector3.up * TemplarReactionPhases.ChestCells);
        var to = _hasAttacker
            ? _attackerGround + (Vector3.up * TemplarReactionPhases.ChestCells)
            : from + (right * 1.0f);
        LastBeamFrom = from;
        LastBeamTo = to;

        // The glint on the shield, on the attacker's side of the defender.
        var shield = _defendedGround + (Vector3.up * 0.9f) + (right * TemplarReactionPhases.ShieldRight(rightDot));
        LastGlintAlpha = TemplarReactionPhases.ReflectGlintAlpha(Age);
        LastGlintPoint = shield;
        var g = TemplarReactionPhases.ReflectGlintCells * TemplarReactionPhases.ReflectGlintScale(Age) / TemplarReactionPhases.GlintContent;
        Glint.PlaceBillboard(shield, cam, g, g, LastGlintAlpha, 0f);

        // The beam between the two: the head runs out to the attacker while
        // the tail follows behind it.
        LastBeamAlpha = 0f;
        if (_hasAttacker && TemplarReactionPhases.BeamVisible(Age))
        {
            var head = Vector3.Lerp(from, to, TemplarReactionPhases.BeamHead(Age));
            var tail = Vector3.Lerp(from, to, TemplarReactionPhases.BeamTail(Age));
            var delta = head - tail;
            // Plane (cam right/up) components of the stroke.
            var drawX = Vector3.Dot(delta, cam * Vector3.right);
            var drawY = Vector3.Dot(delta, cam * Vector3.up);
            var drawLength = Mathf.Sqrt((drawX * drawX) + (drawY * drawY));
            // Strokes under 0.02 cells are hidden; at the start head and tail coincide, and Atan2
            // of near-zero would spin the angle.
            if (drawLength > 0.02f)
            {
                LastBeamAlpha = 1f;
                var angle = Mathf.Atan2(drawY, drawX) * Mathf.Rad2Deg;
                var width = TemplarReactionPhases.BeamWidthCells / TemplarReactionPhases.BeamContentHeight;
                Beam.PlaceBillboardFitted(
                    (head + tail) * 0.5f,
                    cam,
                    drawLength / 0.82f,
                    width,
                    1f,
                    angle);
            }
            else
            {
                Beam.Hide();
            }
        }
        else
        {
            Beam.Hide();
        }

        // Star: appears on the attacker as the beam lands, then fades.
        LastStarAlpha = _hasAttacker ? TemplarReactionPhases.StarAlpha(Age) : 0f;
        LastStarPoint = to;
        LastStarContentCells = TemplarReactionPhases.StarContentCells * TemplarReactionPhases.StarScale(Age);
        var s = LastStarContentCells / TemplarReactionPhases.GlintContent;
        Star.PlaceBillboard(to, cam, s, s, LastStarAlpha, 0f);
    }

    public void Destroy()
    {
        if (Root == null)
        {
            return;
        }

        // Outside play mode, Destroy isn't allowed on scene objects, so the editor and tests use
        // DestroyImmediate.
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(Root);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(Root);
        }
    }
}

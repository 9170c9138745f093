/*
 * Drives a blade aura for one entity on three clocks. Advance steps all three by the same dt: _age
 * for the steady aura stripe and motes, _introAge for the one-shot light-up and flare, and the
 * envelope whose Level scales them. Each Apply reads the entity's ground point and builds a blade
 * segment a→b in the camera basis. It then places or hides each layer as a billboard on that
 * segment, so poses follow the camera every frame. BeginEnd and Restart touch only the envelope,
 * and ReplayIntro touches only _introAge. Destroy removes the root and every layer parented under
 * it.
 */
namespace Zalrotro.Presentation.Runtime.Vfx;

using Zalrotro.Simulation;
using UnityEngine;

/// <summary>The SHARPEN blade aura: a one-shot light-up and flare along the
/// blade, a steady gold aura stripe and rising motes, all placed in the
/// CAMERA BASIS. The aura level and the one-shot light-up run on SEPARATE
/// clocks — a replayed intro doesn't move the steady level.</summary>
public sealed class TemplarSharpenVisual
{
    private readonly GameObject _root;
    private readonly WarlockVfxLayer _lightUp;
    private readonly WarlockVfxLayer _flare;
    private readonly WarlockVfxLayer _aura;
    /// <summary>Up to three motes rising off the blade.</summary>
    private readonly WarlockVfxLayer[] _motes = new WarlockVfxLayer[3];
    private float _age;
    private float _introAge;

    public TemplarAuraEnvelope Envelope { get; }
    public bool Ending => Envelope.Ending;
    public bool Finished => Envelope.Finished;
    public GameObject Root => _root;
    public float Age => _age;
    public float LastAuraAlpha { get; private set; }
    public float LastFlareAlpha { get; private set; }
    public float LastLightUpAlpha { get; private set; }
    public int LastMoteCount { get; private set; }

    /// <param name="startFull">The aura starts at FULL strength with no
    /// light-up and no flare.</param>
    public TemplarSharpenVisual(Transform parent, EntityId id, bool startFull)
    {
        Envelope = new TemplarAuraEnvelope(
            0.5f,
            0.15f,
            0.3f,
            startFull);
        _root = new GameObject("TemplarSharpen_" + id.Value);
        _root.transform.SetParent(parent, false);
        var rt = _root.transform;
        _lightUp = WarlockVfxLayer.Create(
            "BladeLightUp", rt, "truesight",
            "gold_sparkle.png",
            WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        _flare = WarlockVfxLayer.Create(
            "BladeFlare", rt, "sharpen",
            "blade_flare.png",
            WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        _aura = WarlockVfxLayer.Create(
            "BladeAura", rt, "sharpen",
            "blade_aura.png",
            WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        for (var i = 0; i < _motes.Length; i++)
        {
            _motes[i] = WarlockVfxLayer.Create(
                "BladeMote_" + i, rt, "truesight",
                "gold_sparkle.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, flat: false, bottomAnchored: false, sortingOrder: 5);
        }
        // A full start sets the aura clock to the envelope's own age and moves the intro clock
        // ahead to 1.5s rather than 0. This matches the note that a full start shows no light-up
        // or flare.
        if (startFull)
        {
            _age = Envelope.Age;
            _introAge = 1.5f;
        }
    }

    public void Advance(float dt)
    {
        // No clock wraps or clamps here. After a ReplayIntro, _introAge restarts from zero while
        // _age keeps counting, so the two clocks drift apart from then on.
        _age = (_age + dt);
        _introAge = (_introAge + dt);
        Envelope.Advance(dt);
    }

    public void BeginEnd()
    {
        Envelope.BeginEnd();
    }

    public void Restart()
    {
        Envelope.Restart();
    }

    /// <summary>A repeat gesture replays the one-shot light-up + flare; the
    /// steady aura never rebuilds.</summary>
    public void ReplayIntro()
    {
        // Only the intro clock resets, so the aura stripe and motes, which read _age and the
        // envelope, keep their current level.
        _introAge = 0f;
    }

    public void Apply(IVfxEventSource source, EntityId id, Quaternion camRotation)
    {
        var strength = Envelope.Level;
        var ground = TemplarAuraAnchor.GroundOf(source, id);
        var yaw = camRotation.eulerAngles.y;
        // a and b are the blade's two ends for this camera yaw. Every layer below is placed by
        // lerping between them, and mid is their halfway point.
        CameraSpaceAnchor.BladeLine(ground, yaw, out var a, out var b);
        var mid = Vector3.Lerp(a, b, 0.5f);

        // While ending, the one-shot intro fades out with the envelope.
        var ending = Envelope.Ending;
        // The intro alphas are scaled by the envelope only while ending. For example, a light-up
        // alpha of 0.8 at level 0.4 draws at 0.32 while ending. Outside ending it stays at 0.8,
        // whatever the level.
        var endScale = ending ? strength : 1f;
        LastLightUpAlpha = TemplarAuraPhases.LightUpAlpha(_introAge) * endScale;
        if (LastLightUpAlpha > 0f)
        {
            var diameter = 0.3529412f;
            _lightUp.PlaceBillboard(Vector3.Lerp(a, b, TemplarAuraPhases.LightUpT(_introAge)), camRotation,
                diameter, diameter, LastLightUpAlpha, 0f);
            TemplarAuraAnchor.Tint(_lightUp, TemplarAuraPhases.SharpenTint);
        }
        else
        {
            _lightUp.Hide();
        }

        LastFlareAlpha = TemplarAuraPhases.FlareAlpha(_introAge) * endScale;
        if (LastFlareAlpha > 0f)
        {
            var side = TemplarAuraPhases.FlareSizeCells * TemplarAuraPhases.FlareScale(_introAge) / TemplarAuraPhases.FlareContent;
            _flare.PlaceBillboard(mid, camRotation, side, side, LastFlareAlpha, 0f);
            TemplarAuraAnchor.Tint(_flare, TemplarAuraPhases.SharpenTint);
        }
        else
        {
            _flare.Hide();
        }

        // The steady aura reads _age rather than _introAge and is always scaled by the envelope
        // level. Both a zero phase alpha and a zero level hide it.
        LastAuraAlpha = TemplarAuraPhases.AuraAlpha(_age) * strength;
        if (LastAuraAlpha > 0f)
        {
            var direction = b - a;
            // The blade direction is projected onto the camera's up and right, and Atan2 turns
            // that into a screen roll in degrees. A blade along camera right gives 0°; one along
            // camera up gives 90°.
            var angle = Mathf.Atan2(
                Vector3.Dot(direction, camRotation * Vector3.up),
                Vector3.Dot(direction, camRotation * Vector3.right)) * Mathf.Rad2Deg;
            var drawLength = 1.3641132f;
            var width = 0.3571429f;
            _aura.PlaceBillboardFitted(mid, camRotation,
                drawLength, width, LastAuraAlpha, angle);
            TemplarAuraAnchor.Tint(_aura, TemplarAuraPhases.SharpenTint);
        }
        else
        {
            _aura.Hide();
        }

        // Motes rise off points along the blade while the aura is up.
        LastMoteCount = 0;
        for (var i = 0; i < _motes.Length; i++)
        {
            var mote = TemplarAuraPhases.MoteFor(i, _age, id);
            // A mote is hidden when MoteFor reports it inactive or when the envelope level is
            // zero. Otherwise it sits at BladeT along a→b, lifted by RiseCells.
            var moteAlpha = mote.Active ? mote.Alpha * strength : 0f;
            if (moteAlpha <= 0f)
            {
                _motes[i].Hide();
                continue;
            }

            var size = 0.28235292f;
            _motes[i].PlaceBillboard(
                Vector3.Lerp(a, b, mote.BladeT) + (Vector3.up * mote.RiseCells),
                camRotation, size, size, moteAlpha, 0f);
            TemplarAuraAnchor.Tint(_motes[i], TemplarAuraPhases.SharpenTint);
            LastMoteCount++;
        }
    }

    public void Destroy()
    {
        if (_root == null)
        {
            return;
        }

        // Object.Destroy is for play mode; outside play mode Unity requires DestroyImmediate.
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(_root);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(_root);
        }
    }
}

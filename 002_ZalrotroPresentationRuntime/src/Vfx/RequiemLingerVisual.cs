using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // The requiem presence on a target: a short spark tick above its body at the start and
    // a pair of wisps orbiting it while the presence lasts, so a viewer learns the target is
    // contested. A late start skips the spark and begins with the wisps already faded in.
    // Ending fades everything out over FadeOutSeconds.
    public static class RequiemLingerLayout
    {
        public const int WispCount = 2;                 // the orbiting pair
        public const float SparkSeconds = 0.35f;        // the spark tick above the target
        public const float SparkContentCells = 0.9f;    // the contact_spark.png art's content box
        public const float SparkHeightCells = 1.1f;     // above the target's body
        public const float WispContentCells = 0.9f;     // the wisp art's content box
        public const float WispPeriodSeconds = 1.6f;    // one full orbit of the pair
        public const float WispOrbitRadiusCells = 0.5f;
        public const float WispMinHeightCells = 0.1f;   // low at the target's feet ...
        public const float WispMaxHeightCells = 0.7f;   // ... to a little higher
        public const float WispAlpha = 0.85f;
        public const float FadeInSeconds = 0.25f;
        public const float FadeOutSeconds = 0.3f;

        // The art's anchor fractions: the spark core, and the two wisp cores.
        public const float SparkFractionX = 0.703f;
        public const float SparkFractionY = 0.82f;
        public const float Wisp0FractionX = 0.5f;
        public const float Wisp1FractionX = 0.516f;
        public const float WispFractionY = 0.891f;

        public static float WispAngle(int wisp, float t)
        {
            // The two wisps start 180° apart and stay opposite, one turn every 1.6s.
            return 180f * wisp + 360f * t / WispPeriodSeconds;
        }

        public static float WispHeight(int wisp, float t)
        {
            // A half-period offset puts one wisp at its highest while the other is at its lowest.
            float phase = Mathf.PI * 2f * (t / WispPeriodSeconds + 0.5f * wisp);
            return Mathf.Lerp(WispMinHeightCells, WispMaxHeightCells, 0.5f + 0.5f * Mathf.Sin(phase));
        }

        public static bool IsNear(float angleDegrees)
        {
            // Here, negative sine counts as the near side, the opposite of the overcharge Front
            // tests, because the wisp axes differ.
            return Mathf.Sin(angleDegrees * Mathf.Deg2Rad) < 0f;
        }

        // Presence envelope: fades in over FadeInSeconds; while ENDING, fades out over
        // FadeOutSeconds.
        public static float Envelope(float elapsed, float endingFor)
        {
            float gain = Mathf.Clamp01(elapsed / FadeInSeconds);
            // A negative endingFor means not ending. Taking the minimum means a fade-out begun mid
            // fade-in never brightens.
            if (endingFor >= 0f)
                gain = Mathf.Min(gain, Mathf.Clamp01(1f - endingFor / FadeOutSeconds));
            return gain;
        }

        // The spark TICK's own envelope: a quick onset into its one-shot.
        public static float SparkFade(float elapsed)
        {
            if (elapsed < 0f || elapsed >= SparkSeconds) return 0f;
            float u = elapsed / SparkSeconds;
            // Peaks at 20% (0.07s), then falls linearly to 0 at 0.35s.
            return u < 0.2f ? u / 0.2f : 1f - (u - 0.2f) / 0.8f;
        }

    }

    public sealed class RequiemLingerVisual
    {
        private readonly IVfxEventSource _source;
        private readonly WarlockVfxLayer _spark;   // null on a late start
        private readonly WarlockVfxLayer[] _wisps = new WarlockVfxLayer[RequiemLingerLayout.WispCount];

        public GameObject Root { get; }
        public EntityId TargetId { get; }
        public float Elapsed { get; private set; }

        // -1 while live; once ending, the seconds since the end began. Finished once the
        // fade-out completes, and the caller drops it then.
        public float EndingFor { get; private set; } = -1f;
        public bool Finished => EndingFor >= RequiemLingerLayout.FadeOutSeconds;
        public bool HasSpark { get; }

        public int VisibleWisps
        {
            get
            {
                int n = 0;
                foreach (var wisp in _wisps)
                    if (wisp.Renderer != null && wisp.Renderer.enabled) ++n;
                return n;
            }
        }

        public bool SparkVisible => _spark != null && _spark.Renderer != null && _spark.Renderer.enabled;

        public RequiemLingerVisual(Transform parent, IVfxEventSource source, EntityId targetId, bool lateStart)
        {
            _source = source;
            TargetId = targetId;
            Root = new GameObject($"RequiemLinger_{targetId.Value}");
            Root.transform.SetParent(parent, false);
            string folder = "requiem";

            // A late start has no spark to show.
            HasSpark = !lateStart;
            if (HasSpark)
                _spark = WarlockVfxLayer.Create("RequiemSpark", Root.transform, folder, "contact_spark.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);

            // sortingOrder flips between 5 and -5 as the pair orbits, so the wisps pass in
            // front of and behind the target's body.
            for (int i = 0; i < _wisps.Length; ++i)
                _wisps[i] = WarlockVfxLayer.Create($"RequiemWisp_{i}", Root.transform, folder,
                    i == 0 ? "requiem_wisp_0.png" : "requiem_wisp_1.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);

            if (lateStart)
                Elapsed = RequiemLingerLayout.FadeInSeconds;
        }

        public void BeginEnd()
        {
            if (EndingFor < 0f) EndingFor = 0f;
        }

        // The presence came back: cancel the fade-out.
        public void CancelEnd()
        {
            // This also cancels a finished fade, since Finished reads EndingFor directly.
            EndingFor = -1f;
        }

        // Steps both the local elapsed clock and (while ending) the EndingFor fade; returns
        // false once Finished — the caller removes this node from its list then.
        public bool Advance(float dt, Quaternion cam)
        {
            // A negative dt is clamped so the clocks never run back and revive a faded spark or
            // wisp.
            dt = Mathf.Max(0f, dt);
            Elapsed += dt;
            if (EndingFor >= 0f) EndingFor += dt;
            Place(cam);
            return !Finished;
        }

        public void Place(Quaternion cam)
        {
            float presence = RequiemLingerLayout.Envelope(Elapsed, EndingFor);
            float spark = HasSpark ? RequiemLingerLayout.SparkFade(Elapsed) : 0f;
            // Everything hides when there is nothing to draw, or when either the body or the
            // render position of the target can't be resolved.
            if (presence <= 0f && spark <= 0f
                || !CantorBurstVisual.TryBody(_source, TargetId, out var worldBase, out _, out _)
                || !_source.TryGetRenderPosition(TargetId, out _))
            {
                if (_spark != null) _spark.Hide();
                foreach (var wisp in _wisps) wisp.Hide();
                return;
            }

            if (_spark != null)
            {
                if (spark > 0f)
                {
                    float size = RequiemLingerLayout.SparkContentCells;
                    _spark.PlaceBillboard(worldBase + Vector3.up * RequiemLingerLayout.SparkHeightCells,
                        cam, size / RequiemLingerLayout.SparkFractionX,
                        size / RequiemLingerLayout.SparkFractionY, spark);
                }
                else _spark.Hide();
            }

            // The orbit lies in camera space, with a 0.35 squash on the up axis, so the circle
            // reads as a tilted ellipse from any view.
            Vector3 toward = cam * Vector3.right;
            Vector3 up = cam * Vector3.up;
            for (int i = 0; i < _wisps.Length; ++i)
            {
                if (presence <= 0f) { _wisps[i].Hide(); continue; }
                float degrees = RequiemLingerLayout.WispAngle(i, Elapsed);
                float radians = degrees * Mathf.Deg2Rad;
                Vector3 p = worldBase
                    + toward * (Mathf.Cos(radians) * RequiemLingerLayout.WispOrbitRadiusCells)
                    + up * (Mathf.Sin(radians) * RequiemLingerLayout.WispOrbitRadiusCells * 0.35f)
                    + Vector3.up * RequiemLingerLayout.WispHeight(i, Elapsed);
                _wisps[i].Renderer.sortingOrder = RequiemLingerLayout.IsNear(degrees) ? 5 : -5;
                float size = RequiemLingerLayout.WispContentCells;
                // Dividing by the anchor fractions sizes the billboard so the wisp core sits at
                // the pivot, for example 0.9 / 0.5 = 1.8 cells wide.
                _wisps[i].PlaceBillboard(p, cam,
                    size / (i == 0 ? RequiemLingerLayout.Wisp0FractionX : RequiemLingerLayout.Wisp1FractionX),
                    size / RequiemLingerLayout.WispFractionY,
                    RequiemLingerLayout.WispAlpha * presence);
            }
        }

        public void Destroy()
        {
            if (Root == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(Root);
            else UnityEngine.Object.DestroyImmediate(Root);
        }
    }
}

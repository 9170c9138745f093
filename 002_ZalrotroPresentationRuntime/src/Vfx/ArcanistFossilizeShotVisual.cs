using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>The flying stone of Sacrificial Fossilize: a stone shard flies caster→target, then fires the stone burst at the
    /// arrival point while a dust puff rises at the target's feet.</summary>
    public sealed class ArcanistFossilizeShotVisual
    {
        // Unit-FX band (+5) for the shard and burst.
        private const int Sorting = 5;
        // Ground dust sits UNDER the unit.
        private const int DustSorting = -1;

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _shard;
        private readonly WarlockVfxLayer _burst0;
        private readonly WarlockVfxLayer _burst1;
        private readonly WarlockVfxLayer _dust;
        private readonly Vector3 _launch;
        private Vector3 _arrival;
        private Vector3 _foot;
        private readonly float _travel;
        private float _elapsed;

        public float TravelSeconds => _travel;
        public float Elapsed => _elapsed;

        /// <summary>Total spawn life: the flight + FossilizePhases.ImpactEndSinceArrival.</summary>
        public float TotalSeconds => _travel + FossilizePhases.ImpactEndSinceArrival;

        public bool Finished => _elapsed >= TotalSeconds;

        public GameObject Root => _root;

        public ArcanistFossilizeShotVisual(Transform parent, Vector3 casterFoot, Vector3 targetFoot, Quaternion cam)
        {
            _root = new GameObject("FossilizeShotVisual");
            _root.transform.SetParent(parent, false);
            _launch = ArcanistShotPhases.Launch(casterFoot);
            _arrival = ArcanistShotPhases.Arrival(targetFoot);
            _foot = targetFoot;
            // Flight time comes from FossilizePhases rather than ArcanistShotPhases, so this stone
            // and the Decoherence bolt may differ in speed over the same distance.
            _travel = FossilizePhases.TravelSeconds(Vector3.Distance(_launch, _arrival));

            // Shard over the body, bursts at the arrival point, dust under the unit.
            string section = "fossilize";
            Transform t = _root.transform;
            _shard = WarlockVfxLayer.Create("Shard", t, section, "stone_shard.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            _burst0 = WarlockVfxLayer.Create("Burst0", t, section, "stone_burst_0.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            _burst1 = WarlockVfxLayer.Create("Burst1", t, section, "stone_burst_1.png", WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            // Dust uses plain Alpha blend at sorting -1 so it draws beneath the unit, not on top.
            _dust = WarlockVfxLayer.Create("Dust", t, section, "dust_puff.png", WarlockVfxLayer.Blend.Alpha, false, false, DustSorting);

            Place(cam);
        }

        /// <summary>Retargets the live effect to a new arrival foot (target died/moved in flight).</summary>
        public void SetTargetFoot(Vector3 targetFoot)
        {
            // Dust follows _foot and the burst follows _arrival, so both move to the new target
            // together.
            _foot = targetFoot;
            _arrival = ArcanistShotPhases.Arrival(targetFoot);
        }

        public void Advance(float dt, Quaternion cam)
        {
            _elapsed += dt;
            Place(cam);
        }

        /// <summary>Destroys our own root only.</summary>
        public void Destroy()
        {
            if (_root == null) return;
            if (Application.isPlaying) Object.Destroy(_root);
            else Object.DestroyImmediate(_root);
        }

        private void Place(Quaternion cam)
        {
            float t = _elapsed;

            // ── SHARD: the flight, rolled along the flight direction, full alpha; hidden once the flight ends.
            if (t < _travel)
            {
                float u = ArcanistShotPhases.Progress(t, _travel);
                Vector3 shard = Vector3.Lerp(_launch, _arrival, u);
                // Roll uses the whole launch-to-arrival vector, so retargeting mid-flight turns
                // the shard at once.
                float roll = SpellboltVolleyLayout.RollDegrees(_arrival - _launch, cam);
                float sw = FossilizePhases.Canvas(0.7f, 0.895f);
                _shard.PlaceBillboardFitted(shard, cam, sw, sw * 0.5f, 1f, roll);
            }
            else
            {
                _shard.Hide();
            }

            // ── BURST: the two burst frames at the ARRIVAL point, each on its own alpha curve.
            float since = t - _travel;
            // Both burst frames share one size; only their alpha curves differ, which gives the
            // frame-to-frame swap.
            float bw = FossilizePhases.Canvas(FossilizePhases.BurstContentCellsAt(since), 0.895f);
            _burst0.PlaceBillboard(_arrival, cam, bw, bw, FossilizePhases.Burst0Alpha(since));
            _burst1.PlaceBillboard(_arrival, cam, bw, bw, FossilizePhases.Burst1Alpha(since));

            // ── DUST: low ground puff at the target's feet.
            float dw = FossilizePhases.Canvas(FossilizePhases.DustContentCellsAt(since), 0.89f);
            // The puff is raised by 0.4 of its own width, so its lower part sits at the feet; e.g.
            // width 1.0 centres it 0.4 units up.
            _dust.PlaceBillboard(_foot + Vector3.up * (0.4f * dw), cam, dw, dw, FossilizePhases.DustAlpha(since));
        }
    }
}

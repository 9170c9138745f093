/*
 * Builds and animates one Silencing Word cast in two stages on one clock. While the elapsed time
 * is below the travel time, the dart and its trail move from the launch point toward the arrival
 * point. After that they hide, and the burst and, on an interrupt, the shards play from the time
 * since arrival. The travel time is computed once from the launch-to-arrival distance, so
 * SetTargetFoot moves only the arrival point, not the flight's duration. Advance adds frame time
 * and places every layer, and Destroy removes the root with its children.
 */
using System.IO;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The spine group of one resolved Silencing Word: a crystal dart and its
    /// trail flying plate to plate, then a burst at the hit; on an interrupt,
    /// crystal shards spin away from it. On the shared shot timing.
    /// </summary>
    public sealed class ArcanistSilencingWordVisual
    {
        private const int Sorting = 5;
        private readonly GameObject _root;
        private readonly WarlockVfxLayer _dart;
        private readonly WarlockVfxLayer _trail;
        private readonly WarlockVfxLayer _burst;
        private readonly WarlockVfxLayer[] _shards;
        /// <summary>
        /// Readonly, unlike the arrival point: the launch never moves after construction.
        /// </summary>
        private readonly Vector3 _launch;
        private Vector3 _arrival;
        /// <summary>
        /// Fixed at construction from the first distance; TotalSeconds adds the post-arrival time
        /// for the chosen outcome.
        /// </summary>
        private readonly float _travel;
        private readonly bool _interrupted;
        private float _elapsed;
        public bool Interrupted => _interrupted;
        public float TravelSeconds => _travel;
        public float Elapsed => _elapsed;
        public float TotalSeconds =>
            _travel + SilencingWordPhases.EndSinceArrival(_interrupted);
        public bool Finished => _elapsed >= TotalSeconds;
        public GameObject Root => _root;

        public ArcanistSilencingWordVisual(Transform parent, Vector3 casterFoot, Vector3 targetFoot,
            bool interrupted, Quaternion cam)
        {
            _root = new GameObject("SilencingWordVisual");
            _root.transform.SetParent(parent, false);
            _launch = ArcanistShotPhases.Launch(casterFoot);
            _arrival = ArcanistShotPhases.Arrival(targetFoot);
            _interrupted = interrupted;
            // The distance is measured hand to hit, not feet to feet.
            _travel = SilencingWordPhases.TravelSeconds(Vector3.Distance(_launch, _arrival));
            var folder = ArcanistVfxArt.SilencingWord.Folder;
            _dart = WarlockVfxLayer.Create("Dart", _root.transform, folder,
                ArcanistVfxArt.SilencingWord.Dart, WarlockVfxLayer.Blend.AlphaOnTop,
                false, false, Sorting);
            _trail = WarlockVfxLayer.Create("Trail", _root.transform, folder,
                ArcanistVfxArt.SilencingWord.DartTrail, WarlockVfxLayer.Blend.AdditiveOnTop,
                false, false, Sorting);
            _burst = WarlockVfxLayer.Create("Burst", _root.transform, folder,
                ArcanistVfxArt.SilencingWord.ShatterBurst, WarlockVfxLayer.Blend.AdditiveOnTop,
                false, false, Sorting);
            // Shards exist only on an interrupt; otherwise the array is empty and Place's shard
            // loop does nothing.
            _shards = new WarlockVfxLayer[interrupted ? SilencingWordPhases.ShardCount : 0];
            for (int i = 0; i < _shards.Length; i++)
            {
                _shards[i] = WarlockVfxLayer.Create($"Shard{i}", _root.transform, folder,
                    i % 2 == 0 ? ArcanistVfxArt.SilencingWord.CrystalShard0
                        : ArcanistVfxArt.SilencingWord.CrystalShard1,
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            }
            Place(cam);
        }

        /// <summary>
        /// Only the arrival point changes; it takes effect on the next Advance, and the travel time
        /// stays as first computed.
        /// </summary>
        public void SetTargetFoot(Vector3 targetFoot)
        {
            _arrival = ArcanistShotPhases.Arrival(targetFoot);
        }

        public void Advance(float dt, Quaternion cam)
        {
            _elapsed += dt;
            Place(cam);
        }

        public void Destroy()
        {
            if (_root == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                Object.Destroy(_root);
            }
            else
            {
                Object.DestroyImmediate(_root);
            }
        }

        private void Place(Quaternion cam)
        {
            float elapsed = _elapsed;
            // Flight stage; with a travel time of 0 it never runs, because elapsed starts at 0.
            if (elapsed < _travel)
            {
                float progress = ArcanistShotPhases.Progress(elapsed, _travel);
                var at = Vector3.Lerp(_launch, _arrival, progress);
                var flight = _arrival - _launch;
                float roll = SpellboltVolleyLayout.RollDegrees(flight, cam);
                // Falls back to world right rather than normalizing a near-zero flight vector when
                // launch and arrival nearly coincide.
                var axis = flight.sqrMagnitude > 1e-6f ? flight.normalized : Vector3.right;
                float dartWidth = SilencingWordPhases.Canvas(0.50f, 0.9f);
                // The dart is half as tall as it is wide, and both dart and trail take the
                // flight's on-screen roll.
                _dart.PlaceBillboardFitted(at, cam,
                    dartWidth, dartWidth * 0.5f, 1f, roll);
                float trailWidth = SilencingWordPhases.Canvas(0.45f, 0.68f);
                // The trail is centred 0.325 units behind the dart along the flight, a quarter as
                // tall as it is wide, at 0.8 alpha.
                float trailLength = 0.325f;
                _trail.PlaceBillboardFitted(at - axis * trailLength, cam,
                    trailWidth, trailWidth * 0.25f, 0.8f, roll);
            }
            else
            {
                _dart.Hide();
                _trail.Hide();
            }
            // Time since arrival, negative during flight; the burst and shards are placed from it
            // every frame, so their phase functions decide what shows before arrival.
            float since = elapsed - _travel;
            float burstAlpha = SilencingWordPhases.BurstAlpha(_interrupted, since);
            float burstSize = SilencingWordPhases.Canvas(
                SilencingWordPhases.BurstContentCellsAt(_interrupted, since), 0.88f);
            _burst.PlaceBillboard(_arrival, cam, burstSize, burstSize, burstAlpha, 0f);
            var sideways = cam * Vector3.right;
            float shardSize = SilencingWordPhases.Canvas(0.18f, 0.6f);
            float shardAlpha = SilencingWordPhases.ShardAlpha(since);
            for (int i = 0; i < _shards.Length; i++)
            {
                var o = SilencingWordPhases.ShardOffset(i, since);
                // Each shard starts at i * 55 degrees and spins 160 degrees per second of time
                // since arrival: shard 1 at 0.25 s after arrival is rolled 55 + 40 = 95 degrees.
                _shards[i].PlaceBillboard(
                    _arrival + sideways * o.x + Vector3.up * o.y,
                    cam, shardSize, shardSize, shardAlpha, i * 55f + since * 160f);
            }
        }
    }
}

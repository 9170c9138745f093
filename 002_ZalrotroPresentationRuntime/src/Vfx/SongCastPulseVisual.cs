/*
 * Spawns and animates one expanding pulse of a song cast: a flat ground ring, eight note
 * billboards on the ring's edge, and six light rays only for "canticle". Each Advance adds frame
 * time and re-places every layer from Elapsed using SongFloorPhases curves, so Place alone redraws
 * the current moment. Finished turns true after 0.7 s. The owner calls Destroy to remove the
 * GameObject tree.
 */
using UnityEngine;
namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class SongCastPulseVisual
    {
        /// <summary>
        /// The ring sorts behind (−4); rays and notes sort in front (5).
        /// </summary>
        public const int RingSorting = -4;
        public const int FrontSorting = 5;

        readonly GameObject _root;
        readonly string _songId;
        readonly int _radius;
        readonly Vector3 _ground;
        readonly WarlockVfxLayer _ring;
        readonly WarlockVfxLayer[] _rays;
        readonly WarlockVfxLayer[] _notes;

        public float Elapsed { get; private set; }
        public bool Finished => Elapsed >= 0.7f;

        public string SongId => _songId;
        public int RayCount => _rays.Length;
        public int NoteCount => _notes.Length;
        public GameObject Root => _root;

        public SongCastPulseVisual(Transform parent, string songId, int radius, Vector3 groundCentre)
        {
            _songId = songId;
            _radius = radius;
            _ground = groundCentre;

            // Every layer is a child of this root, so destroying the root removes them all.
            // Parenting without keeping world position places it at the parent's local origin.
            _root = new GameObject("SongCastPulse_" + songId);
            _root.transform.SetParent(parent, false);

            string folder = SongFloorPhases.FloorFolder(songId);
            _ring = WarlockVfxLayer.Create("Ring", _root.transform, folder,
                SongFloorPhases.RingFile(songId), WarlockVfxLayer.Blend.Alpha,
                true, false, RingSorting, 0f);

            // Other songs get an empty ray array, so the ray loops in Place do nothing.
            bool hasPillars = songId == "canticle";
            _rays = new WarlockVfxLayer[hasPillars ? 6 : 0];
            for (int i = 0; i < _rays.Length; i++)
            {
                _rays[i] = WarlockVfxLayer.Create($"Ray_{i}", _root.transform, folder,
                    "light_ray.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    false, true, FrontSorting, 0f);
            }

            _notes = new WarlockVfxLayer[8];
            for (int i = 0; i < _notes.Length; i++)
            {
                _notes[i] = WarlockVfxLayer.Create($"Note_{i}", _root.transform, folder,
                    SongFloorPhases.NoteFile(songId, i), WarlockVfxLayer.Blend.AlphaOnTop,
                    false, false, FrontSorting, 0f);
            }
        }

        public void Advance(float dt, Quaternion cam)
        {
            // Negative dt is treated as 0, so Elapsed never goes backwards.
            Elapsed += Mathf.Max(0f, dt);
            Place(cam);
        }

        public void Place(Quaternion cam)
        {
            float t = Elapsed;
            float ringAcross = SongFloorPhases.PulseRingRadius(t, _radius);
            float alpha = SongFloorPhases.PulseRingAlphaAt(t);

            // The ring lies flat, 0.05 above the ground centre, with a canvas sized from the
            // current ring radius for this song.
            _ring.PlaceFlat(
                new Vector3(_ground.x, _ground.y + 0.05f, _ground.z),
                SongFloorPhases.PulseRingCanvasCells(ringAcross, _songId),
                alpha, 0f);

            float rayAlpha = SongFloorPhases.RayAlpha(t);
            float rayProgress = SongFloorPhases.RayProgress(t);
            for (int i = 0; i < _rays.Length; i++)
            {
                // Rays stand on the current ring radius at PulseAngle positions, 1.2 wide, with
                // height 2.4 scaled by RayProgress.
                float angle = SongFloorPhases.PulseAngle(i, _rays.Length);
                var pos = _ground + new Vector3(
                    Mathf.Cos(angle) * ringAcross,
                    0.05f,
                    Mathf.Sin(angle) * ringAcross);
                _rays[i].PlaceBillboard(pos, cam, 1.2f, 2.4f * rayProgress, rayAlpha, 0f);
            }

            float noteAlpha = SongFloorPhases.PulseNoteAlpha(t);
            float noteCanvas = 0.5050505f;
            for (int i = 0; i < _notes.Length; i++)
            {
                // Notes are shifted by a quarter turn divided by the note count (11.25° for
                // eight), and lifted 0.3 plus PulseNoteLift.
                float angle = SongFloorPhases.PulseAngle(i, _notes.Length)
                            + Mathf.PI * 0.5f / _notes.Length;
                var pos = _ground + new Vector3(
                    Mathf.Cos(angle) * ringAcross,
                    0.3f + SongFloorPhases.PulseNoteLift(t),
                    Mathf.Sin(angle) * ringAcross);
                _notes[i].PlaceBillboard(pos, cam, noteCanvas, noteCanvas, noteAlpha, 0f);
            }
        }

        /// <summary>
        /// These read back the renderers' current values and report 0 while a renderer is disabled.
        /// </summary>
        public float RingAlpha => _ring.Renderer.enabled ? _ring.Renderer.color.a : 0f;
        public float RingCanvas => _ring.Renderer.transform.localScale.x;
        public float RayAlphaNow(int i) => _rays[i].Renderer.enabled ? _rays[i].Renderer.color.r : 0f;

        public void Destroy()
        {
            // Play mode uses deferred Destroy; edit mode uses DestroyImmediate, because deferred
            // destruction is not available outside play mode.
            if (_root == null) return;
            if (Application.isPlaying) Object.Destroy(_root);
            else Object.DestroyImmediate(_root);
        }
    }
}

/*
 * Holds the settings for one layer of a burst: asset, blend and sorting, timing window, size and
 * offset ramps, alpha envelope, copy count with stagger, and motion options. Only the timing and
 * sizing helpers compute anything here.
 */
using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class CantorLayerSpec
    {
        public string Name;

        public CantorLayerKind Kind;

        public string Folder;

        public string File;

        public WarlockVfxLayer.Blend Blend = WarlockVfxLayer.Blend.AlphaOnTop;

        public bool Flat;

        public bool BottomAnchored;

        public CantorAnchor Anchor = CantorAnchor.Chest;

        public int Sorting = 5;

        public bool NearFarSorting;

        public float StartSeconds;

        public float EndSeconds;

        public float HeightStart;

        public float HeightEnd;

        public float WidthStart = 1f;

        public float WidthEnd = 1f;

        public float GrowSeconds;

        public float FractionX = 1f;

        public float FractionY = 1f;

        public float CanvasAspect = 1f;

        public Vector2 OffsetStart;

        public Vector2 OffsetEnd;

        public float AlphaIn;

        public float AlphaOut;

        public float AlphaMax = 1f;

        public Func<Sprite> SpriteFactory;

        public int Count = 1;

        public float StaggerSeconds;

        public float RollDegrees;

        public bool MirrorOdd;

        public bool AlignToTravel;

        public float ArcCells;

        public float SpinDegreesPerSecond;

        public Color AuraColor = Color.white;

        public bool OnlyWhenStripped;

        public float OrbitRadius;

        public float OrbitRadiusEnd = -1f;

        public float AngleOffsetDegrees;

        public bool FlatAtAnchor;

        public bool SpanCasterToTarget;

        public float SpanDrawSeconds = 0.2f;

        /// <summary>
        /// Copy n is shifted by n stagger steps; copy 2 with a stagger of 0.1 ends 0.2 s after
        /// EndSeconds.
        /// </summary>
        public float LayerEnd(int copy)
        {
            return EndSeconds + StaggerSeconds * (float)copy;
        }

        public float LayerStart(int copy)
        {
            return StartSeconds + StaggerSeconds * (float)copy;
        }

        /// <summary>
        /// Length of one copy; staggering shifts copies but does not stretch them.
        /// </summary>
        public float DurationSeconds => EndSeconds - StartSeconds;

        /// <summary>
        /// Content fills FractionX of the canvas, so content 1.2 wide with FractionX 0.6 needs a
        /// canvas 2.0 wide. The 0.01 floor prevents division by zero or by a negative fraction.
        /// </summary>
        public float CanvasWidthFor(float contentWidth)
        {
            return contentWidth / Mathf.Max(0.01f, FractionX);
        }

        /// <summary>
        /// True when either end of the height ramp is positive.
        /// </summary>
        public bool HasExplicitHeight
        {
            get
            {
                if (!(HeightStart > 0f))
                {
                    return HeightEnd > 0f;
                }

                return true;
            }
        }
    }
}

using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Water and fire art resolver over the "zalrotro/&lt;file&gt;" Resources path
    /// (VfxStatusArt.TryResolveSprite).
    /// </summary>
    public static class WaterFireArt
    {
        public const string Folder = "water-fire";

        /// <summary>Relative Resources path for a water/fire file.</summary>
        public static string RelativePath(string fileName)
        {
            // Water/fire files live in the same flat zalrotro folder; Folder is passed
            // separately.
            return "zalrotro/" + fileName;
        }

        /// <summary>Resolves the flat zalrotro water/fire file at the given pivot.</summary>
        public static Sprite TryResolve(string fileName, Vector2 pivot, out bool isNoArtMarker)
        {
            return VfxStatusArt.TryResolveSprite(Folder, RelativePath(fileName),
                VfxArtSet.Redrawn, pivot, out isNoArtMarker);
        }

        /// <summary>Center-pivot convenience overload.</summary>
        public static Sprite TryResolve(string fileName, out bool isNoArtMarker)
        {
            return TryResolve(fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
        }
    }
}

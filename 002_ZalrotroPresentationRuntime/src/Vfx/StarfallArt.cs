/*
 * Resolves starfall impact sprites through VfxStatusArt.TryResolveSprite, pairing the fixed folder
 * with a path prefixed by "zalrotro/" and always requesting the Redrawn art set.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Sprite resolution for the starfall impact burst.
    /// </summary>
    public static class StarfallArt
    {
        public const string Folder = "starfall";

        /// <summary>
        /// For example, "spark.png" becomes "zalrotro/spark.png"; the folder is passed separately,
        /// not joined into this path.
        /// </summary>
        public static string RelativePath(string fileName)
            => "zalrotro/" + fileName;

        public static Sprite TryResolve(string fileName, Vector2 pivot, out bool isNoArtMarker)
            => VfxStatusArt.TryResolveSprite(
                Folder,
                RelativePath(fileName),
                VfxArtSet.Redrawn,
                pivot,
                out isNoArtMarker
            );

        /// <summary>
        /// Defaults to a centred pivot of (0.5, 0.5).
        /// </summary>
        public static Sprite TryResolve(string fileName, out bool isNoArtMarker)
            => TryResolve(fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
    }
}

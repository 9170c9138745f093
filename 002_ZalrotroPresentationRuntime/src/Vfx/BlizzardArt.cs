using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Blizzard Status art resolution from the redrawn status art set.
    /// </summary>
    public static class BlizzardArt
    {
        /// <summary>Canonical managed-hosting path (Vfx.md "Art hosting" amendment).</summary>
        public const string Folder = "blizzard";

        public static string RelativePath(string fileName)
        {
            // The file name goes under an zalrotro subpath inside Folder; callers pass the bare
            // file name only.
            return "zalrotro/" + fileName;
        }

        public static Sprite TryResolve(string fileName, Vector2 pivot, out bool isNoArtMarker)
        {
            return VfxStatusArt.TryResolveSprite(Folder, RelativePath(fileName), VfxArtSet.Redrawn, pivot, out isNoArtMarker);
        }

        /// <summary>Centered-pivot overload (status center pivot per Vfx.md).</summary>
        public static Sprite TryResolve(string fileName, out bool isNoArtMarker)
        {
            return TryResolve(fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
        }
    }
}

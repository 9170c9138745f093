using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Cinder Loom's art lives in its own folder. The renderers carry no per-family cases -- they
    /// read these paths.
    /// </summary>
    public static class CinderArt
    {
        public const string Folder = "cinder-loom";

        public static string RelativePath(string fileName) =>
            "zalrotro/" + fileName;

        public static Sprite TryResolve(string fileName, Vector2 pivot, out bool isNoArtMarker) =>
            VfxStatusArt.TryResolveSprite(Folder, RelativePath(fileName), VfxArtSet.Redrawn, pivot, out isNoArtMarker);

        public static Sprite TryResolve(string fileName, out bool isNoArtMarker) =>
            TryResolve(fileName, new Vector2(0.5f, 0.5f), out isNoArtMarker);
    }
}

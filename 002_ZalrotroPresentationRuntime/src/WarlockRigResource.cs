using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Zalrotro.Presentation.Runtime
{
    // Runtime-loadable wrapper around a WarlockRigPrefabSet, so it can be fetched
    // OFF the critical first-frame path via Resources.LoadAsync (see
    // WarlockMatchBootstrap) instead of by direct Inspector assignment (which would
    // load it unconditionally up front, defeating the staging). Repeated Loads of the
    // same asset share one in-memory instance -- every instance references the same
    // RigPrefabSet asset object, never a copy.
    public sealed class WarlockRigResource : ScriptableObject
    {
        public WarlockRigPrefabSet set;

        public static WarlockRigPrefabSet Load(string resourceName)
        {
            var stopwatch = Stopwatch.StartNew();
            // Resources path is fixed as FrameSkins/ plus the name; Resources.Load returns null
            // when nothing is found.
            var resource = Resources.Load<WarlockRigResource>("FrameSkins/" + resourceName);
            // Logged whether or not the load succeeded; the memory figure is the process-wide
            // texture total in MiB, not this asset's share.
            Debug.Log(
                $"LegacyRig: loaded {resourceName} in {stopwatch.Elapsed.TotalMilliseconds:F1} ms "
                + $"(all textures {Texture.currentTextureMemory / 1048576.0:F1} MB)");
            if (resource == null)
            {
                Debug.LogWarning($"LegacyRig: missing Resources/FrameSkins/{resourceName}; nothing to draw");
            }

            // Null is the only failure signal callers get.
            return resource != null ? resource.set : null;
        }
    }
}

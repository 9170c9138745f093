// Stand-in for the Unity engine (it can't be had here): UnityEngine.Rendering and .Universal settings that keep their values and draw nothing; holds only what the client calls.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum PassType { Normal = 0, Vertex = 1, ForwardBase = 4, ForwardAdd = 5, ShadowCaster = 8, ScriptableRenderPipeline = 13, ScriptableRenderPipelineDefaultUnlit = 14 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public static class GraphicsSettings
    {
        public static bool logWhenShaderIsCompiled { get; set; }
    }

    // Draw order group: only looked up and removed by the client; changes nothing here.
    public sealed class SortingGroup : Behaviour
    {
    }
}

namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        // What the engine reports when it runs without a graphics device.
        public static string graphicsDeviceName => "Null Device";
    }

    public static class RenderSettings
    {
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    // Nothing emits particles here: a particle system never plays and holds none.
    public sealed class ParticleSystem : Component
    {
        public bool isPlaying => false;
        public int particleCount => 0;
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // Nothing renders here, so no frame timings are ever recorded.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace UnityEngine.Rendering.Universal
{
    // The client only imports this namespace; the camera's pipeline data is the one type it would hold.
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
    }
}

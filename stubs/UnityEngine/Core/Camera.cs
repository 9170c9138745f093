// Stand-in for the Unity engine (it can't be had here): Camera projection (draws nothing), holding only what the client calls.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        float m_aspect = -1f;
        Matrix4x4? m_projection;
        Rect m_rect = new Rect(0, 0, 1, 1);

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => (int)(FullWidth * m_rect.width);
        public int pixelHeight => (int)(FullHeight * m_rect.height);
        public Rect pixelRect => new Rect(FullWidth * m_rect.x, FullHeight * m_rect.y, pixelWidth, pixelHeight);
        int FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int FullHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => m_aspect > 0f ? m_aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
            set => m_aspect = value;
        }
        public void ResetAspect() { m_aspect = -1f; }

        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_projection = value;
        }
        public void ResetProjectionMatrix() { m_projection = null; }
        /// <summary>
        /// Read-only and always derived from the transform; in Unity it can also be set and then
        /// reset with ResetWorldToCameraMatrix.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w;
            if (Mathf.Abs(w) < 1e-12f) w = 1e-12f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var pr = pixelRect; return new Vector3((p.x - pr.x) / pr.width, (p.y - pr.y) / pr.height, p.z); }

        // Near- and far-plane points in world space under a viewport point.
        void Unproject(Vector2 viewport, out Vector3 nearP, out Vector3 farP)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = viewport.x * 2f - 1f, y = viewport.y * 2f - 1f;
            nearP = inv.MultiplyPoint(new Vector3(x, y, -1f));
            farP = inv.MultiplyPoint(new Vector3(x, y, 1f));
        }
        public Ray ViewportPointToRay(Vector3 p)
        {
            Unproject(p, out var n, out var f);
            return new Ray(n, f - n);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
        public Ray ScreenPointToRay(Vector2 p) => ScreenPointToRay((Vector3)p);

        public void Render()
        {
            // Draws nothing: a render into a texture leaves only the clear colour.
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) targetTexture.Clear(backgroundColor);
        }

        internal static readonly System.Collections.Generic.List<Camera> s_cameras = new System.Collections.Generic.List<Camera>();
        /// <summary>
        /// Picks the active MainCamera-tagged camera with the lowest depth; Unity gives the first
        /// enabled camera so tagged.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera best = null;
                foreach (var c in s_cameras)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera") && (best == null || c.depth < best.depth)) best = c;
                return best;
            }
        }
    }
}

// Stand-in for the Unity engine (it can't be had here): meshes keep their vertex data and bounds and draw nothing; holds only what the client calls.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private Color[] _colors = new Color[0];
        private int[] _triangles = new int[0];

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount { get; private set; } = 1;
        public bool isReadable => true;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => SetVertices(value); }
        public int[] triangles { get => (int[])_triangles.Clone(); set => SetTriangles(value, 0); }

        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _triangles = new int[0];
            bounds = default;
        }

        // Assigning new vertices updates the bounds, as the engine does.
        public void SetVertices(List<Vector3> inVertices) { _vertices = inVertices.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] inVertices) { _vertices = (Vector3[])inVertices.Clone(); RecalculateBounds(); }
        /// <summary>
        /// Channels other than 0 are dropped here, while Unity keeps UVs for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) _uv = (Vector2[])uvs.Clone(); }
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => _colors = (Color[])inColors.Clone();
        public void SetColors(List<Color32> inColors)
        {
            _colors = new Color[inColors.Count];
            for (int i = 0; i < _colors.Length; i++) _colors[i] = inColors[i];
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh)
        {
            // Only submesh 0 keeps its indices here, and a higher index just raises subMeshCount;
            // Unity stores every submesh and reports an error when the index is not below
            // subMeshCount.
            if (submesh == 0) _triangles = (int[])triangles.Clone();
            if (submesh + 1 > subMeshCount) subMeshCount = submesh + 1;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
    }
}

using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// One half of a cylindrical band: its mesh and renderer. Two of these
    /// make a full cylinder, the front half turned toward the camera and the
    /// back half away from it.
    /// </summary>
    public sealed class TemplarBandPiece
    {
        public const int Sides = 10;

        private readonly Mesh _mesh;
        private readonly Color[] _colors;

        public GameObject Root { get; }
        public MeshRenderer Renderer { get; }

        /// <summary>True for the half that faces the camera.</summary>
        public bool Front { get; }

        /// <summary>A 180° half cylinder of radius 1 about the local Y axis,
        /// Sides + 1 columns from −90° to +90°, unit height; U runs from
        /// `uStart` over half the texture.</summary>
        public static Mesh BuildHalfMesh(float uStart)
        {
            const int columns = Sides + 1;
            var vertices = new Vector3[columns * 2];
            var uvs = new Vector2[columns * 2];
            var triangles = new int[Sides * 6];
            for (int u = 0; u < columns; u++)
            {
                // t runs from 0 to 1 across 11 columns, so the angle goes from -90° to +90° in
                // steps of 18°.
                float t = u / (float)Sides;
                float angle = (-90f + 180f * t) * Mathf.Deg2Rad;
                vertices[u * 2] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                vertices[u * 2 + 1] = new Vector3(Mathf.Sin(angle), 1f, Mathf.Cos(angle));
                // Each half covers half of the texture: the front half uses U 0..0.5 and the back
                // half U 0.5..1, so the two halves together wrap the band once.
                uvs[u * 2] = new Vector2(uStart + 0.5f * t, 0f);
                uvs[u * 2 + 1] = new Vector2(uStart + 0.5f * t, 1f);
            }
            int indexAt = 0;
            for (int u = 0; u < Sides; u++)
            {
                int bottom0 = u * 2, top0 = bottom0 + 1, bottom1 = bottom0 + 2, top1 = bottom0 + 3;
                // Two triangles per side; the winding makes the outer surface the front face.
                triangles[indexAt++] = bottom0;
                triangles[indexAt++] = top0;
                triangles[indexAt++] = bottom1;
                triangles[indexAt++] = top0;
                triangles[indexAt++] = top1;
                triangles[indexAt++] = bottom1;
            }
            var mesh = new Mesh { name = "Zalrotro_TemplarBandHalf" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Reserves a vertex colour array so that Place can change the alpha by only replacing
            // the colours.
            mesh.SetColors(new Color[columns * 2]);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public TemplarBandPiece(string name, Transform parent, TemplarBandStyle style, bool front, int sortingOrder)
        {
            Front = front;
            Root = new GameObject(name);
            Root.transform.SetParent(parent, false);
            // The back half takes the second half of the texture, so the seam between the halves
            // lines up.
            _mesh = BuildHalfMesh(front ? 0f : 0.5f);
            _colors = new Color[_mesh.vertexCount];
            Root.AddComponent<MeshFilter>().sharedMesh = _mesh;
            Renderer = Root.AddComponent<MeshRenderer>();
            Renderer.shadowCastingMode = ShadowCastingMode.Off;
            Renderer.receiveShadows = false;
            Renderer.sharedMaterial = CastCylinderMaterial.GetForTexture(TemplarBandSprite.Get(style), false);
            Renderer.sortingOrder = sortingOrder;
            // Stays hidden until the first Place call with a positive alpha and height.
            Renderer.enabled = false;
        }

        /// <summary>Place and tint this half. `ground`: the world point at
        /// the feet. `towardCamera`: the direction from the anchor toward
        /// the camera; the front half is rotated onto it, the back half onto
        /// its opposite. `bottomCells`/`heightCells` set the band's base
        /// offset and height, `radiusCells` its radius. alpha ≤ 0 (or a
        /// negligible height) disables the renderer outright.</summary>
        public void Place(Vector3 ground, Vector3 towardCamera, float bottomCells, float heightCells, float radiusCells, float alpha)
        {
            if (alpha <= 0f || heightCells <= 0.001f)
            {
                Renderer.enabled = false;
                return;
            }
            // The mesh centre faces local +Z, so looking along towardCamera puts the front half's
            // middle toward the camera, and the back half is mirrored behind it.
            Vector3 forward = Front ? towardCamera : -towardCamera;
            Transform t = Root.transform;
            t.position = ground + Vector3.up * bottomCells;
            t.rotation = Quaternion.LookRotation(forward, Vector3.up);
            // X and Z both scale the unit radius so the cylinder stays round; Y stretches the unit
            // height.
            t.localScale = new Vector3(radiusCells, heightCells, radiusCells);
            var tint = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            for (int index = 0; index < _colors.Length; index++)
            {
                _colors[index] = tint;
            }
            _mesh.SetColors(_colors);
            Renderer.enabled = true;
        }

        public void Hide()
        {
            if (Renderer != null)
            {
                Renderer.enabled = false;
            }
        }

        public void Destroy()
        {
            if (Root == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(Root);
                // The mesh was created with new, so destroying the GameObject does not free it; it
                // needs its own Destroy call.
                UnityEngine.Object.Destroy(_mesh);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(Root);
                UnityEngine.Object.DestroyImmediate(_mesh);
            }
        }
    }
}

// Stand-in for the Unity engine (it can't be had here): the meshes GameObject.CreatePrimitive fills in, holding only what the client calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_default;

#pragma warning disable CA2255 // the engine stand-in wires itself up when its assembly loads
        [ModuleInitializer]
        internal static void Install() => PlayerLoopCore.PrimitiveBuilder = Build;
#pragma warning restore CA2255

        // A primitive gets a MeshFilter with the shared primitive mesh and a MeshRenderer with the default material.
        private static void Build(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = s_default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        }

        private static Mesh MeshFor(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out var m) && m != null) return m;
            m = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Plane: Quad(m, 10f, true); break;
                case PrimitiveType.Quad: Quad(m, 1f, false); break;
                case PrimitiveType.Cube: Box(m, new Vector3(1f, 1f, 1f)); break;
                case PrimitiveType.Sphere: Box(m, new Vector3(1f, 1f, 1f)); break;
                default: Box(m, new Vector3(1f, 2f, 1f)); break; // Capsule, Cylinder: their bounding box
            }
            return s_meshes[type] = m;
        }

        // A square of the given side, on XZ facing up (Plane) or on XY facing -Z (Quad).
        private static void Quad(Mesh m, float side, bool horizontal)
        {
            float h = side * 0.5f;
            var v = horizontal
                ? new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) }
                : new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(h, h, 0), new Vector3(-h, h, 0) };
            m.SetVertices(v);
            m.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            m.SetTriangles(horizontal ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 3, 2, 0, 2, 1 }, 0);
            m.RecalculateNormals();
        }

        // An axis-aligned box centred on the origin.
        private static void Box(Mesh m, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int b = v.Count;
                    Vector3 n = Vector3.zero; n[axis] = sign;
                    Vector3 u = Vector3.zero; u[(axis + 1) % 3] = 1;
                    Vector3 w = Vector3.zero; w[(axis + 2) % 3] = 1;
                    foreach (var (a, c) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                        v.Add(Vector3.Scale(n + u * a + w * c, e));
                    if (sign > 0) t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                    else t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
                }
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
        }
    }
}

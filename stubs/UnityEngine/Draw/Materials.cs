// Stand-in for the Unity engine (it can't be had here): shaders, materials and property blocks keep the values set on them and draw nothing; holds only what the client calls.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal static readonly ShaderProperties Globals = new ShaderProperties();

        private Shader(string name) { this.name = name; }

        // Nothing is compiled here, so every shader name resolves to one shared stand-in shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unlike Unity, where Find gives null for a shader it cannot find, this stub makes and
            // caches a shader for any non-empty name, so callers never see the not-found case.
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => Globals.Floats[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.VectorArrays[nameID] = (Vector4[])values.Clone();
    }

    // The property values kept by a material, a property block or the global shader state.
    internal sealed class ShaderProperties
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Matrix4x4> Matrices = new Dictionary<int, Matrix4x4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();

        public bool Has(int id) => Floats.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id)
            || Matrices.ContainsKey(id) || Textures.ContainsKey(id) || VectorArrays.ContainsKey(id);

        public bool IsEmpty => Floats.Count + Colors.Count + Vectors.Count + Matrices.Count + Textures.Count + VectorArrays.Count == 0;

        public void Clear()
        {
            Floats.Clear(); Colors.Clear(); Vectors.Clear(); Matrices.Clear(); Textures.Clear(); VectorArrays.Clear();
        }

        public void CopyFrom(ShaderProperties o)
        {
            Clear();
            foreach (var kv in o.Floats) Floats[kv.Key] = kv.Value;
            foreach (var kv in o.Colors) Colors[kv.Key] = kv.Value;
            foreach (var kv in o.Vectors) Vectors[kv.Key] = kv.Value;
            foreach (var kv in o.Matrices) Matrices[kv.Key] = kv.Value;
            foreach (var kv in o.Textures) Textures[kv.Key] = kv.Value;
            foreach (var kv in o.VectorArrays) VectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }
    }

    public class Material : Object
    {
        internal readonly ShaderProperties Props = new ShaderProperties();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private int _renderQueue = -1;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly string[] s_commonProperties = { "_Color", "_BaseColor", "_MainTex", "_BaseMap" };

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        private void CopyPropertiesFromMaterial(Material mat)
        {
            Props.CopyFrom(mat.Props);
            _keywords.Clear(); _keywords.UnionWith(mat._keywords);
            _tags.Clear(); foreach (var kv in mat._tags) _tags[kv.Key] = kv.Value;
            _renderQueue = mat._renderQueue;
        }

        // -1 (unset) reads as the shader's queue, Geometry.
        public int renderQueue { get => _renderQueue < 0 ? (int)RenderQueue.Geometry : _renderQueue; set => _renderQueue = value; }

        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID)
        {
            if (Props.Has(nameID)) return true;
            // Unlike Unity, which answers from the properties the shader declares, this stub
            // counts only values set on this material plus the four names listed above, which
            // report true even when unset.
            foreach (string p in s_commonProperties) if (Shader.PropertyToID(p) == nameID) return true;
            return false;
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Props.Floats[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Props.Colors[nameID] = value;
        public Color GetColor(int nameID) => Props.Colors.TryGetValue(nameID, out var v) ? v : (nameID == ColorId ? Color.white : new Color(0, 0, 0, 0));
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Props.Textures[nameID] = value;
        public Texture GetTexture(int nameID) => Props.Textures.TryGetValue(nameID, out var v) ? v : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderProperties Props = new ShaderProperties();

        internal bool isEmpty => Props.IsEmpty;
        public void Clear() => Props.Clear();

        public void SetFloat(int nameID, float value) => Props.Floats[nameID] = value;
        public void SetColor(int nameID, Color value) => Props.Colors[nameID] = value;
        public Color GetColor(int nameID) => Props.Colors.TryGetValue(nameID, out var v) ? v : new Color(0, 0, 0, 0);
        public void SetVector(int nameID, Vector4 value) => Props.Vectors[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => Props.Matrices[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Props.Textures[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => Props.VectorArrays[nameID] = (Vector4[])values.Clone();
    }

    public sealed class ShaderVariantCollection : Object
    {
        private readonly HashSet<string> _variants = new HashSet<string>();

        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;
            public string[] keywords;
            public ShaderVariant(Shader shader, PassType passType, params string[] keywords) { this.shader = shader; this.passType = passType; this.keywords = keywords; }
        }


        public bool Add(ShaderVariant variant)
        {
            if (variant.shader == null) return false;
            var kw = variant.keywords != null ? (string[])variant.keywords.Clone() : new string[0];
            System.Array.Sort(kw, System.StringComparer.Ordinal);
            return _variants.Add(variant.shader.name + "|" + variant.passType + "|" + string.Join(" ", kw));
        }

        /// <summary>
        /// Empty here; in Unity this compiles the variants held in the collection.
        /// </summary>
        public void WarmUp() { }
    }
}

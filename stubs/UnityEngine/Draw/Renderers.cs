// Stand-in for the Unity engine (it can't be had here): renderers keep the state set on them and draw nothing; holds only what the client calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private ShaderProperties _block;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        // Drawn by some camera: enabled, in an active hierarchy and not switched off (no culling here).
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy && HasContent;
        internal virtual bool HasContent => true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; }
        }

        // Reading .material gives this renderer its own copy of the shared material, once.
        private Material _instanced;
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null) return null;
                if (!ReferenceEquals(shared, _instanced))
                {
                    _instanced = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = _instanced;
                }
                return _instanced;
            }
            set { sharedMaterial = value; _instanced = value; }
        }

        // A clone shares the original's materials; its first .material read makes its own copy.
        internal override void AfterStandInClone() => _instanced = null;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { _block = null; return; }
            _block = new ShaderProperties();
            _block.CopyFrom(properties.Props);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (_block != null) dest.Props.CopyFrom(_block);
            else dest.Clear();
        }

        // World-space box around what the renderer draws.
        public Bounds bounds => WorldBoundsOf();
        internal virtual Bounds WorldBoundsOf() => WorldBounds(LocalBounds);
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        internal Bounds WorldBounds(Bounds local)
        {
            Transform t = transform;
            if (t == null) return local;
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                result.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return result;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private static Material s_default;
        private Sprite _sprite;
        private Vector2 _size;

        public SpriteRenderer()
        {
            sharedMaterial = s_default ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        }

        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }

        public Sprite sprite
        {
            get => _sprite;
            set { _sprite = value; if (value != null && drawMode == SpriteDrawMode.Simple) _size = value.bounds.size; }
        }

        // Simple mode draws the sprite's own size; Sliced/Tiled draw the size set here.
        public Vector2 size
        {
            get => drawMode == SpriteDrawMode.Simple && _sprite != null ? (Vector2)_sprite.bounds.size : _size;
            set => _size = value;
        }

        internal override bool HasContent => _sprite != null;

        internal override Bounds LocalBounds
        {
            get
            {
                if (_sprite == null) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = _sprite.bounds;
                if (drawMode != SpriteDrawMode.Simple)
                {
                    Vector2 p = new Vector2(_sprite.pivot.x / Mathf.Max(1f, _sprite.rect.width), _sprite.pivot.y / Mathf.Max(1f, _sprite.rect.height));
                    b = new Bounds(new Vector3((0.5f - p.x) * _size.x, (0.5f - p.y) * _size.y, 0f), new Vector3(_size.x, _size.y, 0f));
                }
                Vector3 c = b.center;
                if (flipX) c.x = -c.x;
                if (flipY) c.y = -c.y;
                return new Bounds(c, b.size);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public sealed class MeshRenderer : Renderer
    {
        private Mesh Mesh => gameObject != null ? gameObject.GetComponent<MeshFilter>()?.sharedMesh : null;
        internal override bool HasContent => Mesh != null;
        internal override Bounds LocalBounds => Mesh != null ? Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public LineTextureMode textureMode { get; set; }
        public Vector2 textureScale { get; set; } = Vector2.one;
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[Mathf.Max(0, value)]; System.Array.Copy(_positions, p, Mathf.Min(p.Length, _positions.Length)); _positions = p; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            // An index outside the positions is silently ignored in this stub, unlike Unity, which
            // logs an error for it.
            if (index < 0 || index >= _positions.Length) return;
            var p = (Vector3[])_positions.Clone();
            p[index] = position;
            _positions = p;
        }

        internal override bool HasContent => _positions.Length >= 2;
        internal override Bounds WorldBoundsOf() => useWorldSpace ? LocalBounds : WorldBounds(LocalBounds);

        internal override Bounds LocalBounds
        {
            get
            {
                // The box spans only the points themselves and leaves out widthMultiplier, unlike
                // Unity, whose line bounds take in the width of the drawn line.
                if (_positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(_positions[0], Vector3.zero);
                foreach (var p in _positions) b.Encapsulate(p);
                return b;
            }
        }
    }
}

// Stand-in for the Unity engine (it can't be had here): sprites keep their texture, rect, pivot and bounds and draw nothing; holds only what the client calls.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Pivot in pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        private SpriteMeshType _meshType;
        private Vector2[] _vertices;

        // Local-space box of the sprite quad: the rect in units, placed so the pivot sits at the origin.
        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
                var size = new Vector3(rect.width / ppu, rect.height / ppu, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }

        // Local-space outline of the sprite mesh: the whole rect for FullRect; for Tight the box
        // around the texels whose alpha is not zero (the whole rect when none is).
        public Vector2[] vertices
        {
            get
            {
                if (_vertices != null) return (Vector2[])_vertices.Clone();
                float x0 = 0, y0 = 0, x1 = rect.width, y1 = rect.height;
                if (_meshType == SpriteMeshType.Tight && texture != null)
                {
                    Color32[] px = texture.RawPixels;
                    int w = texture.width, rx = (int)rect.x, ry = (int)rect.y, rw = (int)rect.width, rh = (int)rect.height;
                    int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                    for (int y = 0; y < rh; y++)
                        for (int x = 0; x < rw; x++)
                        {
                            int tx = rx + x, ty = ry + y;
                            if (tx < 0 || ty < 0 || tx >= w || ty >= texture.height || px[ty * w + tx].a == 0) continue;
                            if (x < minX) minX = x; if (y < minY) minY = y; if (x > maxX) maxX = x; if (y > maxY) maxY = y;
                        }
                    if (maxX >= 0) { x0 = minX; y0 = minY; x1 = maxX + 1; y1 = maxY + 1; }
                }
                float ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
                Vector2 a = new Vector2((x0 - pivot.x) / ppu, (y0 - pivot.y) / ppu), b = new Vector2((x1 - pivot.x) / ppu, (y1 - pivot.y) / ppu);
                _vertices = new[] { a, new Vector2(b.x, a.y), b, new Vector2(a.x, b.y) };
                return (Vector2[])_vertices.Clone();
            }
        }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        // The pivot argument is normalised (0..1 of the rect), as in the engine.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                _meshType = meshType,
            };
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime
{
    // Book layer for a frame-clip rig: while the renderer shows one of the
    // listed body sprites, the sprite draws with the book material and the
    // book geometry of that frame is fed to the shader through a property
    // block. Other sprites keep the renderer's plain material.
    //
    // Each direction carries a track (parsed by BookCompositor), the body
    // sprites in clip order, and optional per-frame front and rim
    // textures. The book textures come from the chosen skin.
    [DefaultExecutionOrder(1002)]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class FrameClipBookProp : MonoBehaviour
    {
        public const string ShaderName = "Zalrotro/CharacterSpriteBillboardDepthCorrected";
        public const string Keyword = "BOOK_LAYER";

        [Serializable]
        public sealed class Dir
        {
            public TextAsset track;
            [Tooltip("Idle body sprites, clip order.")]
            public Sprite[] body;
            [Tooltip("Same order; null where nothing draws over the book.")]
            public Texture2D[] front;
            [Tooltip("Same order; null where the rim never falls on the book.")]
            public Texture2D[] ring;
        }
        public Dir drawn = new Dir();
        public Dir mirrored;   // same order, the mirror direction's sprites
        // Book skins: one texture set per skin. An unknown skin name falls
        // back to "red".
        [Tooltip("Book skin (one of BookCompositor.Skins).")]
        public string bookSkin = "red";
        [Serializable]
        public sealed class SkinTextures
        {
            public string name;
            public Texture2D cover, spine, pages, pagesTop, fore;
        }
        public SkinTextures[] skins;

        /// <summary>
        /// _plain is whatever material the renderer had before the first book sprite appeared.
        /// </summary>
        Material _book, _plain;
        SpriteRenderer _sr;
        Dictionary<Sprite, Entry> _map;
        string _skin;
        /// <summary>
        /// Keyed by the cover texture plus the skin name, so prefabs sharing a skin share one
        /// material.
        /// </summary>
        static readonly Dictionary<ValueTuple<Texture2D, string>, Material> Materials
            = new Dictionary<ValueTuple<Texture2D, string>, Material>();

        // Parsed tracks, once per track per skin, with their lazily built
        // frames. A track without a book gets an empty frame array.
        static readonly Dictionary<ValueTuple<TextAsset, string>, ValueTuple<BookCompositor.Track, BookCompositor.Frame[]>> Tracks
            = new Dictionary<ValueTuple<TextAsset, string>, ValueTuple<BookCompositor.Track, BookCompositor.Frame[]>>();

        // Shader IDs resolved once: the property blocks below are set
        // every frame.
        static readonly int CanvasId = Shader.PropertyToID("_BkCanvas");
        static readonly int MiscId = Shader.PropertyToID("_BkMisc");
        static readonly int RimId = Shader.PropertyToID("_BkRim");
        static readonly int BoxId = Shader.PropertyToID("_BkBox");
        static readonly int CountsId = Shader.PropertyToID("_BkCounts");
        static readonly int FaceTexId = Shader.PropertyToID("_BkFaceTex");
        static readonly int FaceAId = Shader.PropertyToID("_BkFaceA");
        static readonly int FaceBId = Shader.PropertyToID("_BkFaceB");
        static readonly int EdgeId = Shader.PropertyToID("_BkEdge");
        static readonly int InnerId = Shader.PropertyToID("_BkInner");
        static readonly int FrontRectId = Shader.PropertyToID("_BkFrontRect");
        static readonly int RingRectId = Shader.PropertyToID("_BkRingRect");
        static readonly int FrontId = Shader.PropertyToID("_BkFront");
        static readonly int RingId = Shader.PropertyToID("_BkRing");

        MaterialPropertyBlock _mpb;

        sealed class Entry
        {
            public BookCompositor.Track t;
            public BookCompositor.Frame[] frames;
            public int k;
            public Texture2D front, ring;
            public Vector4 frontRect, ringRect;
        }

        // Wall-clock ms of the last Init() that built the sprite map.
        public double LastSpawnMs { get; private set; }

        public Material BookMaterial
        {
            get
            {
                Init();
                return _book;
            }
        }

        // Static caches hold Materials and parsed tracks for the player's
        // lifetime. Clears them.
        internal static void ClearCaches()
        {
            Materials.Clear();
            Tracks.Clear();
        }

        void Awake()
        {
            // Built before the first render rather than on the next Refresh.
            Init();
        }

        // DefaultExecutionOrder 1002: after the clip's sprite has been set.
        void LateUpdate()
        {
            Refresh();
        }

        // Public: callers may drive the book independently of this own
        // LateUpdate.
        public void Refresh()
        {
            Init();
            var sp = _sr.sprite;
            Entry e;
            // Only sprites listed in drawn or mirrored with a book track have entries; every other
            // sprite keeps the plain material.
            if (sp != null && _map.TryGetValue(sp, out e))
            {
                // Swap to the book material on the first book sprite and
                // remember the plain one to switch back to.
                if (_sr.sharedMaterial != _book)
                {
                    _plain = _sr.sharedMaterial; // the sprite's plain material
                    _sr.sharedMaterial = _book;
                }
                Apply(e);
            }
            else if (_sr.sharedMaterial == _book && _plain != null)
            {
                _sr.sharedMaterial = _plain; // clip without book sprites
            }
        }

        void Init()
        {
            // Rebuilt when the skin changes. Tracks under the old skin stay
            // in the static cache, unused.
            if (_map != null && _skin == bookSkin) return;
            // The timing feeds LastSpawnMs and the log line.
            var sw = Stopwatch.StartNew();
            _sr = GetComponent<SpriteRenderer>();
            _mpb = _mpb ?? new MaterialPropertyBlock();
            var skins = this.skins ?? new SkinTextures[0];
            // "red" skips the existence check; if the prefab has no "red" textures, the Find below
            // throws.
            if (bookSkin != "red" && Array.FindIndex(skins, x => x.name == bookSkin) < 0)
            {
                // An unknown skin gets the default one, not a broken book
                UnityEngine.Debug.LogWarning(bookSkin + ": no such book skin on " + name + ", using red");
                bookSkin = "red";
                // After the fallback, the map may already be built for "red", so nothing needs
                // rebuilding.
                if (_map != null && _skin == bookSkin) return;
            }
            // A skin the prefab has no textures for is an authoring error.
            var st = Array.Find(skins, x => x.name == bookSkin)
                ?? throw new InvalidOperationException(
                    bookSkin + ": no book skin textures on " + name + " (re-run FrameClipImporter)");
            // If the old book material is on our renderer, put the new one
            // in its place.
            bool onRenderer = _book != null && _sr.sharedMaterial == _book;
            _book = MaterialFor(st);
            if (onRenderer) _sr.sharedMaterial = _book;
            _map = new Dictionary<Sprite, Entry>();
            _skin = bookSkin;
            // Mirrored goes second, so a sprite listed in both directions maps to the mirrored
            // entry.
            Add(drawn);
            Add(mirrored);
            LastSpawnMs = sw.Elapsed.TotalMilliseconds;
            UnityEngine.Debug.Log(string.Format("BookLayer: spawn {0:F2} ms ({1}, {2}, {3} frames)",
                LastSpawnMs, name, bookSkin, _map.Count));
        }

        static Material MaterialFor(SkinTextures st)
        {
            Material m;
            // A cached material that has been destroyed is null under Unity's equality and gets
            // rebuilt.
            if (Materials.TryGetValue(new ValueTuple<Texture2D, string>(st.cover, st.name), out m) && m != null) return m;
            // Code-built, not an Assets/ .mat; a missing shader throws here.
            m = new Material(Shader.Find(ShaderName)
                ?? throw new InvalidOperationException("shader " + ShaderName + " not found"))
            { name = "BookLayer_" + st.name };
            m.EnableKeyword(Keyword);
            m.SetTexture("_BkCover", st.cover);
            m.SetTexture("_BkSpine", st.spine);
            // Top pages and fore-edge fall back to the shared pages texture when unset.
            m.SetTexture("_BkPages", st.pagesTop != null ? st.pagesTop : st.pages);
            m.SetTexture("_BkFore", st.fore != null ? st.fore : st.pages);
            Materials[new ValueTuple<Texture2D, string>(st.cover, st.name)] = m;
            return m;
        }

        void Add(Dir d)
        {
            // A rectangle must have exactly four ints; anything else becomes zero, meaning no
            // overlay.
            Vector4 R(int[] r) => r != null && r.Length == 4
                ? new Vector4(r[0], r[1], r[2], r[3]) : Vector4.zero;
            if (d == null || d.track == null || d.body == null) return;
            var tt = TrackFor(d.track, bookSkin);
            var t = tt.Item1;
            var frames = tt.Item2;
            if (!t.HasBook) return;
            // Bounded by both lists, so extra body sprites or extra track frames are ignored.
            for (int k = 0; k < d.body.Length && k < frames.Length; k++)
            {
                if (d.body[k] == null) continue;
                _map[d.body[k]] = new Entry
                {
                    t = t, frames = frames, k = k,
                    front = d.front != null && k < d.front.Length ? d.front[k] : null,
                    ring = d.ring != null && k < d.ring.Length ? d.ring[k] : null,
                    frontRect = R(t.frames[k].front), ringRect = R(t.frames[k].ring)
                };
                if (_map[d.body[k]].front == null) _map[d.body[k]].frontRect = Vector4.zero;
                if (_map[d.body[k]].ring == null) _map[d.body[k]].ringRect = Vector4.zero;
            }
        }

        static ValueTuple<BookCompositor.Track, BookCompositor.Frame[]> TrackFor(TextAsset ta, string skin)
        {
            ValueTuple<BookCompositor.Track, BookCompositor.Frame[]> r;
            // The key includes the skin, so each skin parses the same track separately.
            if (Tracks.TryGetValue(new ValueTuple<TextAsset, string>(ta, skin), out r)) return r;
            var t = BookCompositor.Track.Parse(ta.text);
            return Tracks[new ValueTuple<TextAsset, string>(ta, skin)] = new ValueTuple<BookCompositor.Track, BookCompositor.Frame[]>(
                t, new BookCompositor.Frame[t.HasBook ? t.frames.Length : 0]);
        }

        void Apply(Entry e)
        {
            var t = e.t;
            var f = e.frames[e.k];
            // Built lazily, so spawn time covers only the parse; the first display of each frame
            // pays for the build.
            if (f == null)
            {
                // First use of this frame: build it once and cache it.
                f = e.frames[e.k] = BookCompositor.BuildFrame(t, e.k, t.Param(bookSkin));
                if (!f.convex)
                    UnityEngine.Debug.LogWarning(string.Format("BookLayer: {0} f{1}: visible faces not convex, outline approximate", t.dir, e.k));
            }
            // Read first so other properties already in the block survive.
            _sr.GetPropertyBlock(_mpb);
            _mpb.SetVector(CanvasId, new Vector4(t.canvas[0], t.canvas[1], t.crop[0], t.crop[1]));
            // Colours are stored as 0–255 ints and normalised here; for example, 255 becomes 1.
            _mpb.SetVector(MiscId, new Vector4(t.flipped ? 1f : 0f,
                t.outline_rgb[0] / 255f, t.outline_rgb[1] / 255f, t.outline_rgb[2] / 255f));
            _mpb.SetVector(RimId, new Vector4(t.rim_rgb[0] / 255f, t.rim_rgb[1] / 255f, t.rim_rgb[2] / 255f, (float)t.rim_mix));
            _mpb.SetVector(BoxId, f.box);
            _mpb.SetVector(CountsId, f.counts);
            _mpb.SetVector(FaceTexId, f.faceTex);
            _mpb.SetVectorArray(FaceAId, f.faceA);
            _mpb.SetVectorArray(FaceBId, f.faceB);
            _mpb.SetVectorArray(EdgeId, f.edgeV);
            _mpb.SetVectorArray(InnerId, f.innerV);
            _mpb.SetVector(FrontRectId, e.frontRect);
            _mpb.SetVector(RingRectId, e.ringRect);
            _mpb.SetTexture(FrontId, e.front != null ? e.front : Texture2D.blackTexture);
            // Black stands in for a missing texture so the slot never keeps a previous frame's
            // texture.
            _mpb.SetTexture(RingId, e.ring != null ? e.ring : Texture2D.blackTexture);
            _sr.SetPropertyBlock(_mpb);
        }
    }
}

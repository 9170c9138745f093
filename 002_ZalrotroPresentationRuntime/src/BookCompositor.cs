/*
 * Turns one animation frame's book pose into per-pixel colour that is layered between a
 * character's body and front layers. BuildFrame runs first for a frame: it projects the visible
 * faces through the frame's q map, finds a padded bounding box, and stores each face's origin,
 * edge vectors, determinant, shade and texture slot. It also stores the silhouette and inner
 * edges, the convex flag and float copies packed as Vector4s. BookAt and Texel then read only that
 * Frame, so a Frame must come from BuildFrame with the same Track before any pixel is sampled.
 * Track, Skin, Tex and Layer carry the parsed JSON, the textures and the raw pixel buffers, and
 * FromUnity produces those buffers from Unity pixel arrays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Composites a projected, textured book into a character's animation frames:
    // each visible book face is an inverse-mapped parallelogram, supersampled SS×SS
    // per canvas pixel, with silhouette outlines, inner-edge lines and a rim tint.
    public static class BookCompositor
    {
        /// <summary>
        /// Each canvas pixel is sampled on an SS×SS grid, so fine coordinates are box-relative
        /// canvas coordinates times SS, and coverage alpha steps in 1/(SS*SS).
        /// </summary>
        public const int SS = 4;
        /// <summary>
        /// These caps size every array in Frame, and BuildFrame throws rather than drop a face,
        /// silhouette edge or inner edge beyond them.
        /// </summary>
        public const int MaxFaces = 3;
        public const int MaxEdges = 6;
        public const int MaxInner = 3;
        public const string DefaultSkin = "red";

        // face kind → texture index (cover | spine | pages top/bottom | pages/fore).
        public static int TexIndex(string face) =>
            face == "front" || face == "back" ? 0 :
            face == "spine" ? 1 :
            (face == "top" || face == "bottom") ? 2 : 3;

        // ---------- geometry ----------
        static double[][] Corners3(string face, double thick, int grow)
        {
            // The first two axes span the unit square [-0.5, 0.5]. The third axis is a slab of
            // depth thick that starts at -0.5, or ends at 0.5 when grow is negative: thick 0.25
            // gives -0.5..-0.25 with grow 1, and 0.25..0.5 with grow -1.
            double a = -0.5, b = 0.5, c = -0.5, d = 0.5;
            double eLo = -0.5, eHi = eLo + thick;
            if (grow < 0) { eLo = 0.5 - thick; eHi = 0.5; }
            switch (face)
            {
                // Each face lists its origin corner, then the corner along its first edge, then
                // the corner along its second edge. That order fixes the face's u and v directions
                // and so which nrm entry in BuildFrame points outward.
                case "front": return new[] { new[] { a, c, eLo }, new[] { b, c, eLo }, new[] { a, d, eLo } };
                case "back":  return new[] { new[] { b, c, eHi }, new[] { a, c, eHi }, new[] { b, d, eHi } };
                case "spine": return new[] { new[] { a, c, eHi }, new[] { a, c, eLo }, new[] { a, d, eHi } };
                case "fore":  return new[] { new[] { b, c, eLo }, new[] { b, d, eLo }, new[] { b, c, eHi } };
                case "top":   return new[] { new[] { a, c, eLo }, new[] { b, c, eLo }, new[] { a, c, eHi } };
                case "bottom":return new[] { new[] { a, d, eLo }, new[] { b, d, eLo }, new[] { a, d, eHi } };
            }
            // Any name other than the six faces throws, and a face that reaches here is one of the
            // names in Track.vis.
            throw new ArgumentException("unknown book face " + face);
        }

        // Project one face's 3 corners through the 2x3 map q[0..5] plus translation q[6..7].
        public static double[][] Face(double[] q, string face, double thick = 1.0, int grow = 1)
        {
            // q must hold at least 8 values. With q = {10,0,0, 0,10,0, 50,50}, the front corner
            // (-0.5,-0.5,-0.5) maps to (45,45), and depth is ignored because q[2] and q[5] are
            // zero.
            var c = Corners3(face, thick, grow);
            var o = new double[3][];
            for (int i = 0; i < 3; i++)
                o[i] = new[]
                {
                    q[0] * c[i][0] + q[1] * c[i][1] + q[2] * c[i][2] + q[6],
                    q[3] * c[i][0] + q[4] * c[i][1] + q[5] * c[i][2] + q[7],
                };
            return o;
        }

        // Quads stay parallelograms: the fourth corner is f1 + f2 - f0.
        public static double[][] Quad(double[][] f) =>
            new[] { f[0], f[1], new[] { f[1][0] + f[2][0] - f[0][0], f[1][1] + f[2][1] - f[0][1] }, f[2] };

        // Ellipse half-widths per row offset.
        public static int[] EllipseHalfWidths(int r)
        {
            // Entry dy holds round(sqrt(r²-d²)) for row offset d = dy - r. For r = 2 this gives
            // [0,2,2,2,0], and r = 0 gives [0].
            var hw = new int[2 * r + 1];
            for (int dy = 0; dy <= 2 * r; dy++)
            {
                int d = dy - r;
                hw[dy] = (int)Math.Round(r * Math.Sqrt((r * r - d * d) * (r > 0 ? 1.0 / (r * r) : 0.0)));
            }
            return hw;
        }

        // round(x*1000)/1000, round-half-even — edge dedup key.
        static double R3(double x) => Math.Round(x * 1000) / 1000;

        // ---------- per-frame book geometry ----------
        public sealed class Frame
        {
            /// <summary>
            /// x0..y1 is a half-open box in cropped-sprite pixels (BookAt rejects ax &gt;= x1). nf,
            /// ne and ni count the filled entries of the per-face, edge and inner arrays.
            /// </summary>
            public int x0, y0, x1, y1, nf, ne, ni;
            public bool convex = true;                 // every face footprint inside every edge half-plane
            /// <summary>
            /// a is a face's origin and e1, e2 its edge vectors, all in fine coordinates. det is
            /// the cross product of e1 and e2, and zero marks a degenerate face that gets no
            /// coverage and no silhouette edge.
            /// </summary>
            public readonly double[][] a = new double[MaxFaces][], e1 = new double[MaxFaces][], e2 = new double[MaxFaces][];
            public readonly double[] det = new double[MaxFaces], shade = new double[MaxFaces];
            public readonly int[] tex = new int[MaxFaces];    // per-visible-face texture index
            public readonly double[][] edge = new double[MaxEdges][];   // [face, nx, ny, c, c0]
            public readonly double[][] inner = new double[MaxInner][];  // inner edge [ax,ay,bx,by]
            // Float copies of the frame fields, packed as Vector4s for the GPU.
            public UnityEngine.Vector4 box, faceTex, counts;
            public readonly UnityEngine.Vector4[] faceA = new UnityEngine.Vector4[MaxFaces], faceB = new UnityEngine.Vector4[MaxFaces],
                edgeV = new UnityEngine.Vector4[MaxEdges], innerV = new UnityEngine.Vector4[MaxInner];
        }

        /// <summary>
        /// k indexes t.frames. When the track has no visible faces, the result is an empty Frame
        /// with nf = 0, which BookAt treats as no coverage.
        /// </summary>
        public static Frame BuildFrame(Track t, int k, SkinParam p)
        {
            (double ax, double ay, double bx, double by) Key(double[] start, double[] end)
            {
                // Ordering the endpoints makes the edge a→b and the edge b→a the same key, so an
                // edge that two faces walk in opposite directions is counted twice.
                var a = new[] { R3(start[0]), R3(start[1]) };
                var b = new[] { R3(end[0]), R3(end[1]) };
                return a[0] < b[0] || (a[0] == b[0] && a[1] <= b[1])
                    ? (a[0], a[1], b[0], b[1])
                    : (b[0], b[1], a[0], a[1]);
            }

            var fr = new Frame();
            // These closures read fr.x0 and fr.y0 when they are called, so they give correct
            // results only after the box is set below. For example, hs = 12.5 with x0 = 10 gives
            // 10 fine units.
            double Fx(double hs) => (hs - fr.x0) * BookCompositor.SS;
            double Fy(double hz) => (hz - fr.y0) * BookCompositor.SS;
            // This returns before the box is computed, so x0..y1 stay zero.
            if (!t.HasBook) return fr;

            var q = t.frames[k].q;
            int nf = t.vis.Length;
            if (nf > MaxFaces)
                throw new InvalidOperationException($"{t.dir} f{k}: {nf} visible faces > {MaxFaces}");

            // Pass 1: project all faces, bbox over their quads.
            var tri = new double[nf][][];
            // tri keeps the three projected corners used for the inverse map, and quad adds the
            // fourth corner for the bounding box and the edge keys.
            var quad = new double[nf][][];
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            for (int i = 0; i < nf; i++)
            {
                tri[i] = Face(q, t.vis[i], p.thick, p.grow);
                quad[i] = Quad(tri[i]);
                foreach (var v in quad[i])
                { mnx = Math.Min(mnx, v[0]); mny = Math.Min(mny, v[1]);
                  mxx = Math.Max(mxx, v[0]); mxy = Math.Max(mxy, v[1]); }
            }
            // The box is padded by 3 pixels and clamped to [0, size]. For example, mnx = 12.3
            // gives x0 = 9, and mxx = 40.2 gives x1 = 44 unless size[0] is smaller.
            const int ring = 3;
            fr.x0 = Math.Max((int)Math.Floor(mnx) - ring, 0);
            fr.y0 = Math.Max((int)Math.Floor(mny) - ring, 0);
            fr.x1 = Math.Min((int)Math.Ceiling(mxx) + ring, t.size[0]);
            fr.y1 = Math.Min((int)Math.Ceiling(mxy) + ring, t.size[1]);

            // Per-face inverse parallelogram map, fine coords.
            for (int i = 0; i < nf; i++)
            {
                // Corners are converted to fine coordinates relative to the box origin, the same
                // space in which BookAt places its samples.
                fr.a[i]  = new[] { Fx(tri[i][0][0]), Fy(tri[i][0][1]) };
                fr.e1[i] = new[] { Fx(tri[i][1][0]) - fr.a[i][0], Fy(tri[i][1][1]) - fr.a[i][1] };
                fr.e2[i] = new[] { Fx(tri[i][2][0]) - fr.a[i][0], Fy(tri[i][2][1]) - fr.a[i][1] };
                // The sign of det follows the face's winding. The inversions in BookAt and in the
                // convexity check divide by det, so either sign gives correct u and v.
                fr.det[i] = fr.e1[i][0] * fr.e2[i][1] - fr.e1[i][1] * fr.e2[i][0];
                // t.shade and t.vis are read in parallel, so shade needs at least nf entries.
                fr.shade[i] = t.shade[i];
                fr.tex[i] = TexIndex(t.vis[i]);
            }
            fr.nf = nf;

            // Pass 2: edges shared by two quads are inner edges; the rest are silhouette edges.
            var counts = new Dictionary<(double ax, double ay, double bx, double by), int>();
            // Each quad edge is tallied under its canonical key, so an edge shared by two
            // projected faces reaches a count of 2.
            foreach (var loop in quad)
                for (int i = 0; i < 4; i++)
                { var key = Key(loop[i], loop[(i + 1) % 4]);
                  counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1; }

            // W is the outline radius in fine pixels. The default outline_px of 1.4 gives
            // round(5.6) = 6, and hw then holds a 13-row disk.
            int W = (int)Math.Round(t.outline_px * BookCompositor.SS);
            var hw = EllipseHalfWidths(W);

            // Outward normals in uv space per quad edge: (nx, ny, c0).
            var nrm = new[] { new[] { 0.0, 1, 0 }, new[] { -1.0, 0, 1 }, new[] { 0.0, -1, 1 }, new[] { 1.0, 0, 0 } };
            var innerSeen = new HashSet<(double ax, double ay, double bx, double by)>();
            for (int i = 0; i < nf; i++)
                for (int e = 0; e < 4; e++)
                {
                    var key = Key(quad[i][e], quad[i][(e + 1) % 4]);
                    // Both faces reach a shared edge, and innerSeen records it only the first
                    // time.
                    if (counts[key] >= 2)
                    {
                        if (innerSeen.Add(key))
                        {
                            // The endpoints come from the rounded canonical key and are converted
                            // to fine coordinates.
                            double ax = Fx(key.ax), ay = Fy(key.ay), bx = Fx(key.bx), by = Fy(key.by);
                            // A zero-length segment is skipped because BookAt divides by its
                            // squared length.
                            if ((bx - ax) * (bx - ax) + (by - ay) * (by - ay) == 0) continue;
                            if (fr.ni >= MaxInner)
                                throw new InvalidOperationException($"{t.dir} f{k}: > {MaxInner} inner edges");
                            fr.inner[fr.ni++] = new[] { ax, ay, bx, by };
                        }
                        continue;
                    }

                    // A degenerate face has no usable inverse map, so its edges get no silhouette
                    // record.
                    if (fr.det[i] == 0) continue;
                    if (fr.ne >= MaxEdges)
                        throw new InvalidOperationException($"{t.dir} f{k}: > {MaxEdges} silhouette edges");
                    // c = min over the outline disk of the normal's uv offset.
                    double nx = nrm[e][0], ny = nrm[e][1], c0 = nrm[e][2];
                    // Each disk offset (dq, dz) in fine pixels is mapped to a uv offset through
                    // the inverse of [e1 e2]. cc keeps the most negative change in the edge value,
                    // and it is never above 0 because the zero offset is included. Example: e1 =
                    // (40,0), e2 = (0,40), det 1600, edge 0, W = 6 gives cc = -6·40/1600 = -0.15,
                    // so samples with v < 0.15 are drawn as outline.
                    double cc = double.MaxValue;
                    var a1 = fr.e1[i]; var a2 = fr.e2[i]; double dt = fr.det[i];
                    for (int dz = -W; dz <= W; dz++)
                        for (int dq = -hw[dz + W]; dq <= hw[dz + W]; dq++)
                            cc = Math.Min(cc, (nx * (dq * a2[1] - dz * a2[0]) / dt
                                              + ny * (a1[0] * dz - a1[1] * dq) / dt));
                    // The record is [face, nx, ny, inset constant, c0]. edgeV packs only the first
                    // four entries, while the convexity check below reads c0.
                    fr.edge[fr.ne++] = new[] { (double)i, nx, ny, c0 + cc, c0 };
                }

            // All-convex: every face footprint inside every edge half-plane.
            for (int f = 0; f < fr.ne && fr.convex; f++)
            {
                var edge = fr.edge[f]; int ff = (int)edge[0];
                foreach (var loop in quad)
                    foreach (var v in loop)
                    {
                        double rx = Fx(v[0]) - fr.a[ff][0];
                        double ry = Fy(v[1]) - fr.a[ff][1];
                        double uf = (rx * fr.e2[ff][1] - ry * fr.e2[ff][0]) / fr.det[ff];
                        double vf = (fr.e1[ff][0] * ry - fr.e1[ff][1] * rx) / fr.det[ff];
                        if (edge[1] * uf + edge[2] * vf + edge[4] < -1e-6) fr.convex = false;
                    }
            }

            // GPU mirror: narrow to float and pack; unused face slots are zero.
            for (int i = 0; i < MaxFaces; i++)
            {
                // faceA holds the origin and e1, faceB holds e2, det and shade. Slots at or beyond
                // nf stay zero.
                fr.faceA[i] = i < nf
                    ? new UnityEngine.Vector4((float)fr.a[i][0], (float)fr.a[i][1], (float)fr.e1[i][0], (float)fr.e1[i][1])
                    : UnityEngine.Vector4.zero;
                fr.faceB[i] = i < nf
                    ? new UnityEngine.Vector4((float)fr.e2[i][0], (float)fr.e2[i][1], (float)fr.det[i], (float)fr.shade[i])
                    : UnityEngine.Vector4.zero;
            }
            // Only the first ne and ni entries are written, and the rest keep the zero defaults of
            // a new Frame.
            for (int i = 0; i < fr.ne; i++) fr.edgeV[i]
                = new UnityEngine.Vector4((float)fr.edge[i][0], (float)fr.edge[i][1],
                                          (float)fr.edge[i][2], (float)fr.edge[i][3]);
            for (int i = 0; i < fr.ni; i++) fr.innerV[i]
                = new UnityEngine.Vector4((float)fr.inner[i][0], (float)fr.inner[i][1],
                                          (float)fr.inner[i][2], (float)fr.inner[i][3]);
            fr.box = new UnityEngine.Vector4(fr.x0, fr.y0, fr.x1, fr.y1);
            fr.faceTex = new UnityEngine.Vector4(nf > 0 ? fr.tex[0] : 0, nf > 1 ? fr.tex[1] : 0,
                                                 nf > 2 ? fr.tex[2] : 0, 0);
            fr.counts = new UnityEngine.Vector4(fr.nf, fr.ne, fr.ni, 0);
            return fr;
        }

        // ---------- texture sampling (bilinear, clamped) ----------
        static void Bilinear(Tex tex, double sx, double sy, double[] o)
        {
            // tex.rgb is packed RGB, row-major. Both neighbours are clamped to the texture, so sx
            // = w - 0.5 reads texel w-1 twice and repeats the edge. The output stays in the 0..255
            // range.
            int w = tex.w, h = tex.h;
            double fx = Math.Floor(sx), fy = Math.Floor(sy), tx = sx - fx, ty = sy - fy;
            int x0 = Clamp((int)fx, w), x1 = Clamp((int)fx + 1, w);
            int y0 = Clamp((int)fy, h), y1 = Clamp((int)fy + 1, h);
            for (int p = 0; p < 3; p++)
            {
                double p00 = tex.rgb[(y0 * w + x0) * 3 + p], p10 = tex.rgb[(y0 * w + x1) * 3 + p];
                double p01 = tex.rgb[(y1 * w + x0) * 3 + p], p11 = tex.rgb[(y1 * w + x1) * 3 + p];
                o[p] = (p00 * (1 - tx) + p10 * tx) * (1 - ty) + (p01 * (1 - tx) + p11 * tx) * ty;
            }
        }

        static int Clamp(int v, int n) => v < 0 ? 0 : v >= n ? n - 1 : v;

        // One canvas pixel's book coverage: RGB = mean of the covered samples, alpha = covered/16.
        public static void BookAt(Track t, Frame fr, Skin skin, Layer ring, int X, int Y, double[] o)
        {
            // The output is cleared first, so every early return yields transparent black.
            o[0] = o[1] = o[2] = o[3] = 0;
            if (fr.nf == 0) return;
            // A flipped track mirrors X across the canvas width before adding the crop offset. For
            // example, width 64, X = 0, crop[0] = 10 gives ax = 73.
            int canvasX = t.flipped ? t.canvas[0] - 1 - X : X;
            int ax = canvasX + t.crop[0], ay = Y + t.crop[1];
            if (ax < fr.x0 || ay < fr.y0 || ax >= fr.x1 || ay >= fr.y1) return;  // cheap cull

            double r = 0, g = 0, b = 0;
            int cov = 0;
            // u and v are kept for every face, so a silhouette edge can be tested in its own
            // face's uv space even when another face wins the sample.
            var us = new double[MaxFaces];
            var vs = new double[MaxFaces];
            var texel = new double[3];
            // An inner line covers samples within 2 fine pixels of its segment, which is half a
            // canvas pixel at SS = 4.
            const double lineDist2 = 4;
            for (int i = 0; i < BookCompositor.SS; i++)
                for (int j = 0; j < BookCompositor.SS; j++)
                {
                    // Samples sit at the integer corners of the pixel's fine block (offsets 0..3),
                    // not at sub-pixel centres.
                    double hs = (ax - fr.x0) * BookCompositor.SS + j;   // sample position, fine coords
                    double hz = (ay - fr.y0) * BookCompositor.SS + i;
                    // The last face whose parallelogram holds the sample wins.
                    int f = -1;
                    for (int t1 = 0; t1 < fr.nf; t1++)
                    {
                        if (fr.det[t1] != 0)
                        {
                            double rx = hs - fr.a[t1][0], ry = hz - fr.a[t1][1];
                            us[t1] = (rx * fr.e2[t1][1] - ry * fr.e2[t1][0]) / fr.det[t1];
                            vs[t1] = (fr.e1[t1][0] * ry - fr.e1[t1][1] * rx) / fr.det[t1];
                            // The bounds are inclusive, so a sample exactly on a shared edge
                            // belongs to the later face in vis order.
                            if (us[t1] >= 0 && us[t1] <= 1 && vs[t1] >= 0 && vs[t1] <= 1) f = t1;
                        }
                    }
                    if (f < 0) continue;
                    cov++;

                    // Outline: outside a silhouette edge's inset, or near an inner edge.
                    bool line = false;
                    // Every silhouette edge is tested using its own face's u and v, not only the
                    // edges of the face that won the sample.
                    for (int e = 0; e < fr.ne && !line; e++)
                    {
                        int ff = (int)fr.edge[e][0];
                        if (fr.edge[e][1] * us[ff] + fr.edge[e][2] * vs[ff] + fr.edge[e][3] < 0) line = true;
                    }
                    for (int e = 0; e < fr.ni && !line; e++)
                    {
                        double ex = fr.inner[e][0], ey = fr.inner[e][1];
                        double bdx = fr.inner[e][2] - ex, bdy = fr.inner[e][3] - ey;
                        // tu is the sample's projection onto the segment, clamped to [0, 1], so
                        // distance is measured to the nearest point of the segment rather than of
                        // the infinite line.
                        double tu = ((hs - ex) * bdx + (hz - ey) * bdy) / (bdx * bdx + bdy * bdy);
                        tu = tu < 0 ? 0 : tu > 1 ? 1 : tu;
                        double dx = hs - (ex + tu * bdx), dy = hz - (ey + tu * bdy);
                        if (dx * dx + dy * dy <= lineDist2) line = true;
                    }

                    // Outline samples use the flat outline colour, with no shade and no texture.
                    if (line)
                    {
                        r += t.outline_rgb[0] / 255.0;
                        g += t.outline_rgb[1] / 255.0;
                        b += t.outline_rgb[2] / 255.0;
                    }
                    else
                    {
                        var tex = skin.At(fr.tex[f]);
                        // u and v are scaled to texel units, so u = 1 lands on the last texel
                        // through clamping.
                        Bilinear(tex, us[f] * tex.w, vs[f] * tex.h, texel);
                        r += texel[0] / 255.0 * fr.shade[f];
                        g += texel[1] / 255.0 * fr.shade[f];
                        b += texel[2] / 255.0 * fr.shade[f];
                    }
                }
            // When no sample is covered, the output stays zero.
            if (cov == 0) return;
            o[0] = r / cov; o[1] = g / cov; o[2] = b / cov;
            o[3] = cov / (double)(BookCompositor.SS * BookCompositor.SS);
            // The rim tint applies only where the ring layer's first byte at this pixel exceeds
            // 127, and it blends only the book colour. With rim_mix 0.25, the result is three
            // quarters book colour and one quarter rim colour.
            if (ring != null && ring.Has(X, Y) && ring.px[ring.I(X, Y)] > 127)
                for (int s = 0; s < 3; s++)
                    o[s] = o[s] * (1 - t.rim_mix) + t.rim_rgb[s] / 255.0 * t.rim_mix;
        }

        // Per canvas pixel: front over (book over body).
        public static void Texel(Track t, Frame fr, Skin skin, Layer body, Layer front, Layer ring, int X, int Y, double[] o)
        {
            // Layers are combined in a fixed order: book over body, then front over that result. A
            // missing or out-of-bounds layer contributes transparent zeros.
            var book = new double[4];
            BookAt(t, fr, skin, ring, X, Y, book);
            double[] a = new double[4], c = new double[4];
            if (body.Has(X, Y))
            {
                int i = body.I(X, Y);
                for (int s = 0; s < 4; s++) a[s] = body.px[i + s] / 255.0;
            }
            if (front != null && front.Has(X, Y))
            {
                int i = front.I(X, Y);
                for (int s = 0; s < 4; s++) c[s] = front.px[i + s] / 255.0;
            }
            var bot = new double[4]; Over(book, a, bot); Over(c, bot, o);
        }

        static void Over(double[] top, double[] bot, double[] o)
        {
            // Colours are straight alpha, and dividing by the result alpha turns the premultiplied
            // sum back into straight colour. Example: half-alpha red over opaque blue gives alpha
            // 1 and RGB (0.5, 0, 0.5). The 1e-6 floor keeps two transparent inputs from dividing
            // by zero, which yields black.
            double at = top[3], ab = bot[3];
            double oa = at + ab * (1 - at);
            double d = Math.Max(oa, 1e-6);
            for (int k = 0; k < 3; k++)
                o[k] = (top[k] * at + bot[k] * ab * (1 - at)) / d;
            o[3] = oa;
        }

        // ---------- Unity mirrors ----------
        public static readonly string[] Skins = { "red", "black", "white" };

        [Serializable]
        public sealed class TrackFrame
        {
            /// <summary>
            /// q carries the eight numbers read by Face: two rows of three for the linear map, then
            /// the translation.
            /// </summary>
            public double[] q;
            public int[] front;
            public int[] ring;
        }

        [Serializable]
        public sealed class SkinParam
        {
            public string name;
            public double thick = 1.0;
            public int grow = 1;
        }

        [Serializable]
        public sealed class Track
        {
            public string dir;
            public int[] size;
            public int[] crop;
            public int[] canvas;
            public bool flipped;
            public string[] vis;
            public double[] shade;
            public int[] outline_rgb;
            public SkinParam[] skins;
            public int[] rim_rgb;
            public double rim_mix;
            public int rim_px;
            public TrackFrame[] frames;
            public double outline_px = 1.4;

            public static Track Parse(string json) => JsonUtility.FromJson<Track>(json);

            /// <summary>
            /// The first skin whose name matches is returned. When none matches, or skins is null,
            /// a new SkinParam with thick 1 and grow 1 is returned.
            /// </summary>
            public SkinParam Param(string skin)
            {
                foreach (var s in skins ?? new SkinParam[0])
                    if (s.name == skin) return s;
                return new SkinParam { name = skin };
            }

            public bool HasBook => vis != null && vis.Length != 0;
        }

        public sealed class Tex
        {
            public int w, h;
            public byte[] rgb;   // raw RGB
        }

        public sealed class Skin      // {cover, spine, pages, pagesTop, fore}; missing pagesTop/fore fall back to pages
        {
            public Tex cover, spine, pages, pagesTop, fore;
            /// <summary>
            /// Slots follow TexIndex: 0 is the cover, 1 the spine, 2 pagesTop or else pages, and 3
            /// fore or else pages.
            /// </summary>
            public Tex At(int i) => i == 0 ? cover : i == 1 ? spine : i == 2 ? (pagesTop ?? pages) : (fore ?? pages);
        }

        // A canvas layer, top-left aligned.
        public sealed class Layer
        {
            public int x, y, w, h;
            public byte[] px;   // raw RGBA, null = empty
            public bool Has(int X, int Y) => px != null && X >= x && Y >= y && X < x + w && Y < y + h;
            public int I(int X, int Y) => ((Y - y) * w + (X - x)) * 4;
        }

        // Bottom-up Color32 pixels → top-down raw RGBA bytes.
        public static byte[] FromUnity(Color32[] px, int w, int h)
        {
            // The source rows run bottom-up, so output row y reads source row h-1-y; with h = 2,
            // output row 0 comes from source row 1. px must hold at least w·h entries.
            var b = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                { var p = px[(h - 1 - y) * w + x]; int i = (y * w + x) * 4; b[i] = p.r; b[i + 1] = p.g; b[i + 2] = p.b; b[i + 3] = p.a; }
            return b;
        }
    }
}

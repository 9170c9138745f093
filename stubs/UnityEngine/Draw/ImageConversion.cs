// Stand-in for the Unity engine (it can't be had here): PNG encode/decode, blank screen captures; holds only what the client calls.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // Writes an 8-bit RGBA PNG of the texture's pixels (Unity rows are bottom-up, PNG rows top-down).
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.ReadablePixels;
            var raw = new byte[h * (w * 4 + 1)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
            // The output is always colour type 6 (RGBA, 8 bits per sample), whatever the texture's
            // format. Unity leaves out the alpha channel when it encodes an RGB24 texture.
            ihdr[8] = 8; ihdr[9] = 6; // 8-bit RGBA
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", idat);
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        // Blank PNG of the given size (what a capture of the undrawn screen holds).
        internal static byte[] BlankPng(int w, int h)
        {
            var t = new Texture2D(Math.Max(1, w), Math.Max(1, h), TextureFormat.RGBA32, false);
            byte[] bytes = t.EncodeToPNG();
            Object.DestroyImmediate(t);
            return bytes;
        }

        // Decodes a PNG into the texture, resizing it to the image. Other formats fail (false).
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is read here, while Unity's LoadImage also decodes JPEG. On failure this
            // stub leaves the texture untouched; Unity replaces it with a small placeholder image.
            if (data == null || data.Length < 33 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int w = 0, h = 0, depth = 8, type = 6, interlace = 0;
            byte[] palette = null, trns = null;
            using var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, p);
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (kind)
                {
                    case "IHDR":
                        w = (int)ReadBE(data, body); h = (int)ReadBE(data, body + 4);
                        depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12];
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, body, palette, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(data, body, trns, 0, len); break;
                    case "IDAT": idat.Write(data, body, len); break;
                }
                if (kind == "IEND") break;
                p = body + len + 4;
            }
            if (w <= 0 || h <= 0) return false;
            tex.MakeReadable();
            tex.Reinitialize(w, h, TextureFormat.RGBA32, tex.mipmapCount > 1);
            // Interlaced (Adam7) images are not decoded here. The texture keeps its new size but
            // not the image's pixels, and the call still returns true, whereas Unity decodes
            // interlaced PNGs.
            if (interlace == 0) Decode(tex.RawPixels, w, h, depth, type, palette, trns, idat.ToArray());
            tex.Apply(true, markNonReadable);
            return true;
        }

        private static void Decode(Color32[] dst, int w, int h, int depth, int type, byte[] palette, byte[] trns, byte[] compressed)
        {
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return;
            int bitsPerPixel = channels * depth;
            int stride = (w * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            byte[] raw;
            try
            {
                using var ms = new MemoryStream();
                using (var z = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress)) z.CopyTo(ms);
                raw = ms.ToArray();
            }
            catch (InvalidDataException) { return; }
            if (raw.Length < h * (stride + 1)) return;
            var prev = new byte[stride];
            var cur = new byte[stride];
            int maxSample = (1 << Math.Min(depth, 8)) - 1;
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int v = f switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) >> 1,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    cur[i] = (byte)(cur[i] + v);
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int s0 = Sample(cur, x * channels, depth), s1 = 0, s2 = 0, s3 = 0;
                    if (channels > 1) s1 = Sample(cur, x * channels + 1, depth);
                    if (channels > 2) { s2 = Sample(cur, x * channels + 2, depth); }
                    if (channels > 3) s3 = Sample(cur, x * channels + 3, depth);
                    Color32 col;
                    switch (type)
                    {
                        case 0:
                            { byte g = Scale(s0, maxSample); col = new Color32(g, g, g, trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == s0 ? (byte)0 : (byte)255); }
                            break;
                        case 2: col = new Color32(Scale(s0, maxSample), Scale(s1, maxSample), Scale(s2, maxSample), 255); break;
                        case 3:
                            if (palette != null && s0 * 3 + 2 < palette.Length)
                                col = new Color32(palette[s0 * 3], palette[s0 * 3 + 1], palette[s0 * 3 + 2], trns != null && s0 < trns.Length ? trns[s0] : (byte)255);
                            else col = new Color32(0, 0, 0, 255);
                            break;
                        case 4: { byte g = Scale(s0, maxSample); col = new Color32(g, g, g, Scale(s1, maxSample)); } break;
                        default: col = new Color32(Scale(s0, maxSample), Scale(s1, maxSample), Scale(s2, maxSample), Scale(s3, maxSample)); break;
                    }
                    dst[row + x] = col;
                }
                (prev, cur) = (cur, prev);
            }
        }

        // The n-th sample of a row; 16-bit samples keep their high byte.
        private static int Sample(byte[] row, int n, int depth)
        {
            if (depth == 8) return row[n];
            if (depth == 16) return row[n * 2];
            int bit = n * depth;
            return (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
        }

        private static byte Scale(int v, int max) => max == 255 ? (byte)v : (byte)(v * 255 / max);

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream s, string kind, byte[] body)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)body.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)kind[i];
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(body, 0, body.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        private static uint[] s_crcTable;
        private static uint Crc(byte[] b, int off, int len, uint crc)
        {
            if (s_crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_crcTable = t;
            }
            for (int i = off; i < off + len; i++) crc = s_crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void WriteBE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static uint ReadBE(byte[] b, int o) => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
    }

    public static class ScreenCapture
    {
        // The screen draws nothing, so the file is a blank PNG of the screen's size.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int k = Math.Max(1, superSize);
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written at once, during the call. Unity writes the screenshot only after
            // the current frame has finished rendering, so it appears later there.
            File.WriteAllBytes(filename, ImageConversion.BlankPng(Screen.width * k, Screen.height * k));
        }

        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int k = Math.Max(1, superSize);
            // A new texture is returned and nothing is read from the screen. Unity expects this
            // call only after the frame's rendering is done and fills the texture with what was
            // drawn.
            return new Texture2D(Math.Max(1, Screen.width * k), Math.Max(1, Screen.height * k), TextureFormat.RGBA32, false);
        }
    }
}

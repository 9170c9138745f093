/*
 * Names the frozen-block sprite files inside one folder and measures sprite sizes. The block names
 * follow the shared static Variant. Shard and sparkle indices wrap by their counts. AllFiles lists
 * every folder/file pair for both block variants.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public static class FrozenBlockArt
    {
        public const string Folder = "frozen-block";
        public const string Ring = "ring.png";
        public const string RingUnder = "ring_under.png";

        public const int ShardCount = 8;
        public const int SparkleCount = 4;

        /// <summary>
        /// This is a mutable static shared by every reader: changing it changes the file each block
        /// property returns. AllFiles lists only variants "a" and "b".
        /// </summary>
        public static string Variant = "a";

        public static string Block => $"block_{Variant}.png";
        public static string BlockLight => $"block_{Variant}_light.png";
        public static string BlockHeavy => $"block_{Variant}_heavy.png";
        public static string BlockUnder => $"block_{Variant}_under.png";
        public static string BlockTint => $"block_{Variant}_tint.png";
        public static string BlockOutline => $"block_{Variant}_outline.png";

        /// <summary>
        /// Indices wrap, so Shard(9) names shard_1.png. A negative index keeps its sign under C#
        /// remainder, so Shard(-1) gives shard_-1.png.
        /// </summary>
        public static string Shard(int i) => $"shard_{i % ShardCount}.png";
        public static string Sparkle(int i) => $"sparkle_{i % SparkleCount}.png";

        /// <summary>
        /// Yields 12 block files (2 variants × 6 suffixes), 2 ring files, 8 shards and 4 sparkles:
        /// 26 pairs in all.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> AllFiles()
        {
            foreach (string v in new[] { "a", "b" })
                foreach (string suffix in new[] { "", "_light", "_heavy", "_tint", "_outline", "_under" })
                    yield return new KeyValuePair<string, string>(Folder, $"block_{v}{suffix}.png");
            yield return new KeyValuePair<string, string>(Folder, Ring);
            yield return new KeyValuePair<string, string>(Folder, RingUnder);
            for (int i = 0; i < ShardCount; i++)
                yield return new KeyValuePair<string, string>(Folder, $"shard_{i}.png");
            for (int i = 0; i < SparkleCount; i++)
                yield return new KeyValuePair<string, string>(Folder, $"sparkle_{i}.png");
        }

        /// <summary>
        /// The pivot is horizontally centered and 5% up from the bottom edge of the sprite.
        /// </summary>
        public static readonly Vector2 BlockPivot = new Vector2(0.5f, 0.05f);

        /// <summary>
        /// Returns the sprite's bounds size, or (1, 1) when the renderer or its sprite is null.
        /// Each side is floored at 0.0001, so callers that divide by it never divide by zero.
        /// </summary>
        public static Vector2 SizeOf(SpriteRenderer renderer)
        {
            Sprite s = renderer != null ? renderer.sprite : null;
            if (s == null) return Vector2.one;
            Vector3 b = s.bounds.size;
            return new Vector2(Mathf.Max(b.x, 0.0001f), Mathf.Max(b.y, 0.0001f));
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation
{
    /// <summary>
    /// Per-direction alternate sprite for one part, stored as parallel serialized lists paired by
    /// index.
    /// </summary>
    public sealed class RigPaintSecondaryPartSprites : MonoBehaviour
    {
        [SerializeField] private List<string> directions = new List<string>();
        [SerializeField] private List<Sprite> sprites = new List<Sprite>();

        public void Set(string direction, Sprite sprite)
        {
            int i = directions.IndexOf(direction);

            if (i >= 0)
            {
                sprites[i] = sprite;
            }
            else
            {
                directions.Add(direction);
                sprites.Add(sprite);
            }
        }

        /// <summary>
        /// A direction stored with a null sprite is reported as missing, so callers keep the part's
        /// existing sprite.
        /// </summary>
        public bool TryGet(string direction, out Sprite sprite)
        {
            int i = directions.IndexOf(direction);
            sprite = i >= 0 ? sprites[i] : null;
            return i >= 0 && sprite != null;
        }
    }
}

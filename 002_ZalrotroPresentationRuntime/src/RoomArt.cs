using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Registry of authored room-art sprites (backdrops, floors, detail props).
    ///
    /// Keyed by the name of each registered Sprite. Registering a new set replaces the
    /// previous one. Keyed lookups only.
    /// </summary>
    public static class RoomArt
    {
        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();

        /// <summary>Install the full set of authored sprites, keyed by each Sprite's name.</summary>
        public static void Register(IEnumerable<Sprite> sprites)
        {
            // Clearing comes before the null check, so passing null empties the registry.
            s_sprites.Clear();
            if (sprites == null) return;
            foreach (var s in sprites)
            {
                // Sprites sharing a name overwrite each other, so the last one in the sequence
                // wins and Count can be lower than the number passed in.
                if (s != null) s_sprites[s.name] = s;
            }
        }

        /// <summary>Look up an authored sprite by name; null if unregistered or name unknown.</summary>
        public static Sprite Get(string name)
        {
            // A null name returns null here because Dictionary.TryGetValue throws on a null key.
            return name != null && s_sprites.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>Number of authored sprites currently registered.</summary>
        public static int Count { get { return s_sprites.Count; } }
    }
}

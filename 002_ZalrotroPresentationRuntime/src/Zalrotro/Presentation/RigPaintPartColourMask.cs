/*
 * Maps each direction key to a mask texture through two index-aligned serialized lists, where Set
 * replaces the texture of a known key or appends a new pair.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation
{
    public sealed class RigPaintPartColourMask : MonoBehaviour
    {
        [SerializeField] private List<string> directions = new List<string>();
        [SerializeField] private List<Texture2D> masks = new List<Texture2D>();

        public void Set(string direction, Texture2D mask)
        {
            int i = directions.IndexOf(direction);

            if (i >= 0)
            {
                masks[i] = mask;
            }
            else
            {
                directions.Add(direction);
                masks.Add(mask);
            }
        }

        public bool TryGet(string direction, out Texture2D mask)
        {
            int i = directions.IndexOf(direction);
            mask = i >= 0 ? masks[i] : null;
            // A key that is present but holds a null texture still reports false, so callers treat
            // it the same as a missing direction.
            return i >= 0 && mask != null;
        }
    }
}

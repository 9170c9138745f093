// Stand-in for the Unity engine (it can't be had here): UnityEngine.U2D.Animation sprite libraries and resolvers, holding only what the client calls.
using System.Collections.Generic;

namespace UnityEngine.U2D.Animation
{
    public class SpriteLibraryAsset : ScriptableObject
    {
        /// <summary>
        /// Nothing in this stub adds to this list, so GetSprite always gives null and
        /// GetCategoryLabelNames an empty list, unlike a Unity asset with authored entries.
        /// </summary>
        private readonly List<(string category, string label, Sprite sprite)> _entries = new List<(string, string, Sprite)>();

        public IEnumerable<string> GetCategoryLabelNames(string category)
        {
            var names = new List<string>();
            foreach (var e in _entries) if (e.category == category) names.Add(e.label);
            return names;
        }

        public Sprite GetSprite(string category, string label)
        {
            foreach (var e in _entries) if (e.category == category && e.label == label) return e.sprite;
            return null;
        }
    }

    public class SpriteLibrary : MonoBehaviour
    {
        public SpriteLibraryAsset spriteLibraryAsset { get; set; }
    }

    // Picks its SpriteRenderer's sprite from the nearest SpriteLibrary up the hierarchy by category and label.
    public class SpriteResolver : MonoBehaviour
    {
        private string _category = "";
        private string _label = "";

        public SpriteLibrary spriteLibrary => GetComponentInParent<SpriteLibrary>(true);

        public string GetCategory() => _category;

        public bool SetCategoryAndLabel(string category, string label)
        {
            _category = category ?? "";
            _label = label ?? "";
            return ResolveSpriteToSpriteRenderer();
        }

        public bool ResolveSpriteToSpriteRenderer()
        {
            Sprite sprite = spriteLibrary != null && spriteLibrary.spriteLibraryAsset != null
                ? spriteLibrary.spriteLibraryAsset.GetSprite(_category, _label) : null;
            var renderer = GetComponent<SpriteRenderer>();
            if (sprite == null || renderer == null) return false;
            renderer.sprite = sprite;
            return true;
        }
    }
}

using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Class portrait sprites, one per class, for every surface that shows the character's face.
    /// A Sprite (not a StyleBackground) so the UGUI-rendered surfaces can use image.sprite and the
    /// UI Toolkit ones style.backgroundImage.
    /// </summary>
    public static class ClassPortraits
    {
        /// <summary>The portrait sprite for a class id + sex pair, or null when it cannot resolve.</summary>
        /// <remarks>Female resolves the `-female` variant first and falls back to the neutral sprite
        /// when no variant exists; a male never consults the variant.</remarks>
        public static Sprite Get(string classId, CharacterSex sex = CharacterSex.Male)
        {
            // A null or empty id would load the bare folder path, so it resolves to no portrait
            // instead.
            if (string.IsNullOrEmpty(classId))
                return null;
            // Only a female viewer pays for the variant lookup; a male goes straight to the
            // neutral sprite.
            var female = sex == CharacterSex.Female
                ? Resources.Load<Sprite>("ClassPortraits/" + classId + "-female")
                : null;
            // A missing variant loads as null, which falls through to the neutral sprite.
            if (female != null)
                return female;
            return Resources.Load<Sprite>("ClassPortraits/" + classId);
        }

        /// <summary>Applies the class portrait for an id + sex to a UI Toolkit element and toggles its
        /// has-portrait class. Returns whether a portrait was found — when false the element is left on
        /// its fallback label (dev client without art, or an unknown class).</summary>
        public static bool Apply(VisualElement element, string classId, CharacterSex sex = CharacterSex.Male)
        {
            var sprite = Get(classId, sex);
            // StyleKeyword.Null clears a portrait left by an earlier class, so a reused element
            // never keeps a stale face.
            element.style.backgroundImage = sprite != null ? new StyleBackground(sprite) : new StyleBackground(StyleKeyword.Null);
            // The has-portrait class tracks the same test as the image so the stylesheet can hide
            // the fallback label only when art exists.
            element.EnableInClassList("has-portrait", sprite != null);
            return sprite != null;
        }
    }
}

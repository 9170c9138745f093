using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Loaded on demand rather than on the main menu, so the art is not paid for by a player who
    /// never opens the shop. Cached once loaded; ReleasePacks lets the pack art go.
    /// </summary>
    public static class ShopArt
    {
        public const string ThemeResource = "ShopTheme";
        public const int PackCount = 5;

        private static Texture2D _icon;
        private static readonly Texture2D[] _packs = new Texture2D[PackCount];

        public static void ApplyTheme(VisualElement root)
        {
            StyleSheet sheet = Resources.Load<StyleSheet>(ThemeResource);
            // The Contains check keeps repeated calls from stacking the same sheet on one root.
            if (sheet != null && !root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
        }

        /// <summary>
        /// Unity's null check also catches a destroyed texture, which is then loaded again.
        /// </summary>
        public static Texture2D Icon => _icon != null ? _icon : _icon = Resources.Load<Texture2D>("ShopArt/gem_icon");

        /// <summary>
        /// Slots are zero-based but files start at one: index 0 loads gem_pack_1. An out-of-range
        /// index returns null.
        /// </summary>
        public static Texture2D Pack(int index) =>
            index < 0 || index >= PackCount ? null
                : _packs[index] != null ? _packs[index]
                : _packs[index] = Resources.Load<Texture2D>("ShopArt/gem_pack_" + (index + 1));

        public static void ReleasePacks()
        {
            for (int i = 0; i < PackCount; i++)
            {
                if (_packs[i] != null) Resources.UnloadAsset(_packs[i]);
                // Clearing the slot makes the next Pack call reload from Resources. The icon is
                // not released here.
                _packs[i] = null;
            }
        }
    }
}

/*
 * Loads a style sheet from Unity Resources by a fixed name and adds it to the given UI root.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    internal static class FrontendArt
    {
        public const string ResourceName = "FrontendArt";

        public static void Apply(VisualElement screenRoot)
        {
            var stylesheet = Resources.Load<StyleSheet>(ResourceName);
            // A missing asset makes Load return null, so the screen is left unstyled rather than
            // failing.
            if (stylesheet != null)
            {
                screenRoot.styleSheets.Add(stylesheet);
            }
        }
    }
}

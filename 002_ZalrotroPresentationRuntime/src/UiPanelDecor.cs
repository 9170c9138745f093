using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Reusable "wall of text" panel decoration, parameterised over a target container:
    ///   A — drop shadow (offset sheet behind the panel)
    ///   B — trim border (thin inset frame over the panel edge)
    ///   C — header plate (decorative label backdrop with corner star)
    /// </summary>
    public static class UiPanelDecor
    {
        /// <summary>
        /// Wraps `body` in a shadow that follows the panel's border-radius (UI Toolkit draws the shadow
        /// sheet as a backgroundImage on an absolute element positioned under the panel). Returns the
        /// wrapper; caller appends the wrapper to its parent in place of `body`.
        /// </summary>
        public static VisualElement Wrap(VisualElement body, float shadowOffsetY = 5f, float shadowAlpha = 0.55f)
        {
            var wrapper = new VisualElement
            {
                name = body.name + "-wrap",
                pickingMode = PickingMode.Ignore,
                style = { flexDirection = FlexDirection.Row }
            };
            // The shadow is added before the body so it draws underneath it.
            var shadow = MakeShadow(shadowOffsetY, new Color(0f, 0f, 0f, shadowAlpha));
            shadow.AddToClassList("panel-shadow-off");
            wrapper.Add(shadow);
            wrapper.Add(body);
            // The trim is appended last inside the body, so it draws over the body's other
            // content.
            AddTrim(body);
            return wrapper;
        }

        public static VisualElement MakeShadow(float offsetY, Color tint)
        {
            var s = new VisualElement { name = "panel-shadow", pickingMode = PickingMode.Ignore };
            s.AddToClassList("panel-shadow");
            // The shadow extends 14 px past each edge and is shifted down by offsetY. With the
            // default offset of 5, top is -9 and bottom is -19.
            float spread = 14f;
            s.style.left = -spread;
            s.style.right = -spread;
            s.style.top = -spread + offsetY;
            s.style.bottom = -spread - offsetY;
            SetSliced(s, UiTextures.Shadow, tint);
            return s;
        }

        public static VisualElement AddTrim(VisualElement body)
        {
            var trim = new VisualElement { name = "panel-trim", pickingMode = PickingMode.Ignore };
            trim.AddToClassList("panel-trim");
            SetSliced(trim, UiTextures.Trim, Color.white);
            body.Add(trim);
            return trim;
        }

        /// <summary>
        /// Builds a decorative header plate: a dark rounded rect behind the supplied Label with a
        /// gold corner star, giving a "title strip" for an otherwise plain label area.
        /// </summary>
        public static VisualElement Header(Label label)
        {
            var plate = new VisualElement
            {
                name = label.name + "-plate",
                pickingMode = PickingMode.Ignore
            };
            plate.AddToClassList("hdr-plate");
            plate.Add(label);

            var star = new VisualElement { name = "hdr-star", pickingMode = PickingMode.Ignore };
            star.AddToClassList("hdr-star");
            plate.Add(star);
            return plate;
        }

        /// <summary>
        /// A fixed 26 px nine-slice border keeps the corners of the texture unstretched at any
        /// element size. Elements smaller than 52 px across will squeeze the corners.
        /// </summary>
        private static void SetSliced(VisualElement element, Texture2D texture, Color tint)
        {
            element.style.backgroundImage = new StyleBackground(texture);
            element.style.unityBackgroundImageTintColor = tint;
            element.style.unitySliceLeft = 26;
            element.style.unitySliceRight = 26;
            element.style.unitySliceTop = 26;
            element.style.unitySliceBottom = 26;
        }
    }
}

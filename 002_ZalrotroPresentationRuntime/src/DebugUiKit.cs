using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The uGUI building blocks the debug, tuning, prep and gallery panels are made of: a dark
    /// panel that stacks its children, rows, labels, buttons, a slider and an input field, all in
    /// the built-in font. It also answers whether the player is typing into a text field (a uGUI
    /// input field or a UI Toolkit text field), so hotkeys stay quiet while they type.
    /// </summary>
    public static class DebugUiKit
    {
        static readonly Color PanelColor = new Color(0f, 0f, 0f, 0.72f);
        static readonly Color ButtonColor = new Color(0.22f, 0.24f, 0.3f, 0.95f);
        static readonly Color FieldColor = new Color(0.1f, 0.1f, 0.12f, 0.95f);
        static readonly Color FillColor = new Color(0.45f, 0.7f, 1f, 1f);

        static Font s_font;

        /// <summary>The built-in font every label uses, loaded once.</summary>
        public static Font DefaultFont
        {
            get
            {
                if (s_font == null)
                {
                    s_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return s_font;
            }
        }

        /// <summary>
        /// A panel anchored at <paramref name="anchorMin"/>..<paramref name="anchorMax"/> (and pivoted on
        /// that corner), offset by <paramref name="anchoredPosition"/>, <paramref name="width"/> wide and
        /// as tall as its children, which it stacks top to bottom.
        /// </summary>
        public static GameObject CreatePanel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 anchoredPosition, float width)
        {
            GameObject panel = TuningPanelController.CreateTabContent(parent);
            panel.name = name;
            panel.AddComponent<Image>().color = PanelColor;
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = anchorMin;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = new Vector2(width, 0f);
            panel.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(8, 8, 8, 8);
            return panel;
        }

        /// <summary>A row that lays its children out left to right, <paramref name="height"/> tall.</summary>
        public static GameObject CreateRow(Transform parent, float height = 22f)
        {
            var row = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            var element = row.GetComponent<LayoutElement>();
            element.minHeight = height;
            element.preferredHeight = height;
            return row;
        }

        /// <summary>A white label in the built-in font; it wraps inside its parent's width.</summary>
        public static Text CreateLabel(Transform parent, string text, int fontSize = 13, FontStyle fontStyle = FontStyle.Normal)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<Text>();
            label.font = DefaultFont;
            label.fontSize = fontSize;
            label.fontStyle = fontStyle;
            label.color = Color.white;
            label.alignment = TextAnchor.MiddleLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            label.text = text ?? "";
            return label;
        }

        /// <summary>A fixed-size button with a centred caption (read back through
        /// <c>GetComponentInChildren&lt;Text&gt;()</c>).</summary>
        public static Button CreateSmallButton(Transform parent, string label, float width = 24f, float height = 22f)
        {
            Button button = CreateButton(parent, label, out _);
            var element = button.GetComponent<LayoutElement>();
            element.minWidth = width;
            element.preferredWidth = width;
            element.minHeight = height;
            element.preferredHeight = height;
            return button;
        }

        /// <summary>A button spanning the panel's width; <paramref name="labelText"/> is its caption,
        /// for callers that relabel it (ON/OFF toggles).</summary>
        public static Button CreateWideButton(Transform parent, string label, out Text labelText)
        {
            Button button = CreateButton(parent, label, out labelText);
            var element = button.GetComponent<LayoutElement>();
            element.minHeight = 26f;
            element.preferredHeight = 26f;
            element.flexibleWidth = 1f;
            return button;
        }

        /// <summary>A horizontal slider over <paramref name="minValue"/>..<paramref name="maxValue"/>
        /// set to <paramref name="currentValue"/> (no change event is raised for it).</summary>
        public static Slider CreateSlider(Transform parent, float width, float height, float minValue, float maxValue,
            float currentValue, bool wholeNumbers)
        {
            var go = new GameObject("Slider", typeof(RectTransform), typeof(Slider), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var element = go.GetComponent<LayoutElement>();
            element.minWidth = width;
            element.preferredWidth = width;
            element.minHeight = height;
            element.preferredHeight = height;

            var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(go.transform, false);
            Stretch((RectTransform)background.transform);
            background.GetComponent<Image>().color = FieldColor;

            var fillArea = new GameObject("Fill Area", typeof(RectTransform));
            fillArea.transform.SetParent(go.transform, false);
            Stretch((RectTransform)fillArea.transform);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(fillArea.transform, false);
            Stretch((RectTransform)fill.transform);
            fill.GetComponent<Image>().color = FillColor;

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(go.transform, false);
            ((RectTransform)handle.transform).sizeDelta = new Vector2(8f, height);
            handle.GetComponent<Image>().color = Color.white;

            var slider = go.GetComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            slider.SetValueWithoutNotify(currentValue);
            return slider;
        }

        /// <summary>A single-line input field showing <paramref name="value"/>.</summary>
        public static InputField CreateInputField(Transform parent, float width, float height, string value)
        {
            var go = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = FieldColor;
            var element = go.GetComponent<LayoutElement>();
            element.minWidth = width;
            element.preferredWidth = width;
            element.minHeight = height;
            element.preferredHeight = height;

            Text text = CreateLabel(go.transform, "", 12);
            Stretch(text.rectTransform);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.supportRichText = false;

            var field = go.GetComponent<InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            field.textComponent = text;
            field.lineType = InputField.LineType.SingleLine;
            field.SetTextWithoutNotify(value ?? "");
            return field;
        }

        /// <summary>
        /// True while keyboard input belongs to a text field: the focused uGUI input field of the
        /// current event system, or a focused UI Toolkit text field.
        /// </summary>
        public static bool IsTypingInField()
        {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            if (selected != null)
            {
                var field = selected.GetComponent<InputField>();
                if (field != null && field.isFocused)
                {
                    return true;
                }
            }
            return UiToolkitFocus.IsTextFieldFocused();
        }

        static Button CreateButton(Transform parent, string label, out Text labelText)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = ButtonColor;
            var button = go.GetComponent<Button>();
            button.targetGraphic = image;

            labelText = CreateLabel(go.transform, label, 12);
            labelText.alignment = TextAnchor.MiddleCenter;
            labelText.horizontalOverflow = HorizontalWrapMode.Overflow;
            Stretch(labelText.rectTransform);
            return button;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}

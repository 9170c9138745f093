// Stand-in for the Unity engine (UI Toolkit controls): values, text and callbacks kept and dispatched; draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }

    public interface ITextEdition
    {
        bool isReadOnly { get; set; }
    }

    public interface ITextSelection
    {
        bool isSelectable { get; set; }
    }

    internal sealed class TextSelection : ITextSelection
    {
        public bool isSelectable { get; set; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }

        internal override Vector2 MeasureOwnContent()
        {
            if (image != null) return new Vector2(image.width, image.height);
            if (sprite != null) return sprite.rect.size;
            return Vector2.zero;
        }
    }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        private string m_Text = string.Empty;
        private TextSelection m_Selection;

        public virtual string text
        {
            get => m_Text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        /// <summary>Setting the text of an attached element sends ChangeEvent&lt;string&gt;, as in Unity.</summary>
        string INotifyValueChanged<string>.value
        {
            get => m_Text ?? string.Empty;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                var old = m_Text;
                m_Text = value;
                MarkDirtyRepaint();
                if (panel == null) return;
                using (var e = ChangeEvent<string>.GetPooled(old, m_Text))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue)
        {
            m_Text = newValue ?? string.Empty;
            MarkDirtyRepaint();
        }

        public bool enableRichText { get; set; } = true;
        public ITextSelection selection => m_Selection ??= new TextSelection();

        internal override Vector2 MeasureOwnContent() => TextMetrics.Measure(enableRichText ? TextMetrics.StripTags(m_Text) : m_Text);
    }

    internal static class TextMetrics
    {
        /// <summary>Rough text box at a 12 px font (size when not given): 0.55 em per character, 1.3 em per line.</summary>
        public static Vector2 Measure(string text, float fontSize = 12f)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            int lines = 1, longest = 0, cur = 0;
            foreach (char c in text)
            {
                if (c == '\n') { lines++; longest = Math.Max(longest, cur); cur = 0; }
                else cur++;
            }
            longest = Math.Max(longest, cur);
            return new Vector2(longest * fontSize * 0.55f, lines * fontSize * 1.3f);
        }

        public static string StripTags(string text)
        {
            // Any run from a '<' to the next '>' is dropped, whether or not it names a rich-text
            // tag, and a '<' with no later '>' is kept; Unity's rich-text parser leaves
            // unrecognised tags as visible text.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? string.Empty;
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i) { i = close; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        private Action m_Clicked;

        public Button() : this(null) { }

        /// <summary>The click handler listens on the button itself, so a click on any child counts; a disabled button gets none.</summary>
        public Button(Action clickEvent)
        {
            focusable = true;
            m_Clicked = clickEvent;
            RegisterCallback<ClickEvent>(_ => m_Clicked?.Invoke());
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        protected TValueType m_Value;
        private readonly Label m_Label = new Label { pickingMode = PickingMode.Ignore };

        protected BaseField(string label)
        {
            focusable = true;
            this.label = label;
        }

        public string label
        {
            get => m_Label.text;
            set
            {
                // the field's own label sends no ChangeEvent<string> (it would reach the field's value callbacks)
                ((INotifyValueChanged<string>)m_Label).SetValueWithoutNotify(value);
                if (string.IsNullOrEmpty(value)) { if (m_Label.hierarchy.parent == this) hierarchy.Remove(m_Label); }
                else if (m_Label.hierarchy.parent != this) hierarchy.Insert(0, m_Label);
            }
        }

        /// <summary>A change sends ChangeEvent&lt;T&gt; from an attached field.</summary>
        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                var previous = m_Value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, m_Value) || panel == null) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(previous, m_Value))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => m_Value = newValue;
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        private string m_Text = string.Empty;

        public TextField() : this(null) { }
        public TextField(string label) : base(label) { m_Value = string.Empty; }

        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool multiline { get; set; }

        /// <summary>The edit buffer; a delayed field hands it to value on Enter or focus loss, others at once.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (maxLength >= 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
                m_Text = value;
                if (!isDelayed) this.value = value;
            }
        }

        public override string value
        {
            get => base.value ?? string.Empty;
            set => base.value = value ?? string.Empty;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            base.SetValueWithoutNotify(newValue);
            m_Text = newValue;
        }

        /// <summary>
        /// This does nothing here, whereas in Unity it selects the whole text of the field.
        /// </summary>
        public void SelectAll() { }

        /// <summary>Typing: a printable character is appended, Backspace removes one, Enter commits (or breaks a multiline field's line).</summary>
        protected override void ExecuteDefaultActionAtTarget(EventBase evt)
        {
            base.ExecuteDefaultActionAtTarget(evt);
            // Edits happen only at the end of the buffer, because there is no caret or selection:
            // Backspace drops the last character and a typed one is appended, whereas Unity's
            // field inserts and deletes at the cursor.
            if (evt is KeyDownEvent k && !isReadOnly)
            {
                if (k.keyCode == KeyCode.Return || k.keyCode == KeyCode.KeypadEnter)
                {
                    if (multiline) text = m_Text + "\n";
                    else value = m_Text;
                }
                else if (k.keyCode == KeyCode.Backspace)
                {
                    if (m_Text.Length > 0) text = m_Text.Substring(0, m_Text.Length - 1);
                }
                else if (k.character != '\0' && !char.IsControl(k.character))
                {
                    text = m_Text + k.character;
                }
            }
            else if (evt is FocusOutEvent && isDelayed)
            {
                value = m_Text;
            }
        }

        internal override Vector2 MeasureOwnContent() => TextMetrics.Measure(string.IsNullOrEmpty(m_Text) ? " " : m_Text);
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }

        /// <summary>A click flips the value (and sends the change).</summary>
        public Toggle(string label) : base(label)
        {
            RegisterCallback<ClickEvent>(_ => value = !value);
        }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType m_Low, m_High;

        protected BaseSlider(TValueType start, TValueType end) : base(null)
        {
            m_Low = start;
            m_High = end;
        }

        public bool showInputField { get; set; }

        /// <summary>Values are clamped to the range.</summary>
        public override void SetValueWithoutNotify(TValueType newValue)
        {
            TValueType lo = m_Low, hi = m_High;
            if (lo.CompareTo(hi) > 0) (lo, hi) = (hi, lo);
            base.SetValueWithoutNotify(newValue.CompareTo(lo) < 0 ? lo : newValue.CompareTo(hi) > 0 ? hi : newValue);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(0f, 10f) { }
        public Slider(float start, float end) : base(start, end) { }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(0, 10) { }
        public SliderInt(int start, int end) : base(start, end) { }
    }

    /// <summary>
    /// The field holds only a string value, with no choices, index or popup menu, unlike Unity's
    /// DropdownField, so clicking it opens nothing.
    /// </summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : base(null) { }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>
    /// value and highValue are plain properties here: value is not clamped and setting it does not
    /// scroll the view, whereas in Unity the Scroller wraps a slider whose changes move the
    /// ScrollView.
    /// </summary>
    public class Scroller : VisualElement
    {
        public float highValue { get; set; }
        public float value { get; set; }
    }

    internal sealed class ScrollContentContainer : VisualElement
    {
        internal ScrollView Owner;
    }

    /// <summary>A viewport clipping a content container that moves by scrollOffset (clamped to the content's overflow).</summary>
    public class ScrollView : VisualElement
    {
        private readonly ScrollContentContainer m_Content;
        private Vector2 m_Offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.style.overflow = Overflow.Hidden;
            contentViewport.style.flexGrow = 1f;
            m_Content = new ScrollContentContainer { name = "unity-content-container", Owner = this };
            contentViewport.hierarchy.Add(m_Content);
            hierarchy.Add(contentViewport);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            // The vertical scroller stays hidden whatever verticalScrollerVisibility says, and no
            // horizontal scroller is made; Unity shows scrollers according to those settings and
            // the content's overflow.
            verticalScroller.style.display = DisplayStyle.None;
            hierarchy.Add(verticalScroller);
            RegisterCallback<WheelEvent>(w => scrollOffset = m_Offset + new Vector2(0, w.delta.y * 18f));
        }

        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => m_Content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                var max = new Vector2(
                    Math.Max(0, m_Content.layout.width - contentViewport.layout.width),
                    Math.Max(0, m_Content.layout.height - contentViewport.layout.height));
                m_Offset = new Vector2(Mathf.Clamp(value.x, 0, max.x), Mathf.Clamp(value.y, 0, max.y));
                verticalScroller.highValue = max.y;
                verticalScroller.value = m_Offset.y;
            }
        }

        /// <summary>Scrolls the least needed to bring a child of the content into the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            // A null child, or one outside the content, is ignored here, whereas Unity throws an
            // argument exception; only the vertical offset is adjusted, while Unity's ScrollTo
            // also scrolls horizontally.
            if (child == null || !m_Content.Contains(child)) return;
            float top = child.worldBound.y - m_Content.worldBound.y;
            float h = contentViewport.layout.height;
            var o = m_Offset;
            if (top < o.y) o.y = top;
            else if (top + child.layout.height > o.y + h) o.y = top + child.layout.height - h;
            scrollOffset = o;
        }
    }
}

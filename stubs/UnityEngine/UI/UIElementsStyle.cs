// Stand-in for the Unity engine (UI Toolkit style values): keeps what the client sets and reads back.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Overflow { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    /// <summary>
    /// Unity's AngleUnit also has Gradian and Turn. Only Degree and Radian exist here, so ToDegrees
    /// converts radians and otherwise returns the value unchanged.
    /// </summary>
    public enum AngleUnit { Degree, Radian }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";

        internal float Resolve(float parentSize) => unit == LengthUnit.Percent ? parentSize * value / 100f : value;
    }

    public struct Angle
    {
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }

        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);

        public float ToDegrees() => unit == AngleUnit.Radian ? value * 180f / (float)Math.PI : value;

        public override string ToString() => value + (unit == AngleUnit.Radian ? "rad" : "deg");
    }

    public struct Rotate
    {
        public Rotate(Angle angle) { this.angle = angle; }
        public Angle angle { get; set; }
    }

    public struct Scale
    {
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Vector3 value { get; set; }
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public Length x { get; set; }
        public Length y { get; set; }
    }

    /// <summary>
    /// Holds only a texture and a sprite. Unity's Background can also carry a render texture or a
    /// vector image.
    /// </summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }

        public bool Equals(Background other) => texture == other.texture && sprite == other.sprite;
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
    }

    /// <summary>A style value: a value, or a keyword (Null = not set inline).</summary>
    public interface IStyleValue<T>
    {
        /// <summary>
        /// Unity's IStyleValue also declares a T value property. Here only the keyword is declared,
        /// so generic code such as LayoutEngine.Set can test the keyword but must read value
        /// through the concrete struct.
        /// </summary>
        StyleKeyword keyword { get; set; }
    }

    /// <summary>
    /// This struct, like StyleFloat, StyleInt, StyleColor and StyleBackground below, has no == or
    /// != operator, unlike Unity's versions of them, so compare these with Equals.
    /// </summary>
    public struct StyleLength : IStyleValue<Length>, IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public bool Equals(StyleLength o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValue<float>, IEquatable<StyleFloat>
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public bool Equals(StyleFloat o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleInt : IStyleValue<int>, IEquatable<StyleInt>
    {
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public bool Equals(StyleInt o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleInt s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleColor : IStyleValue<Color>, IEquatable<StyleColor>
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public bool Equals(StyleColor o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IStyleValue<T>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public bool Equals(StyleEnum<T> o) => EqualityComparer<T>.Default.Equals(value, o.value) && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    /// <summary>
    /// There is no implicit conversion from Background here, unlike Unity's StyleBackground. Use
    /// one of the constructors or a keyword.
    /// </summary>
    public struct StyleBackground : IStyleValue<Background>, IEquatable<StyleBackground>
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(new Background { texture = v }) { }
        public StyleBackground(Sprite v) : this(new Background { sprite = v }) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public bool Equals(StyleBackground o) => value == o.value && keyword == o.keyword;
        public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleRotate : IStyleValue<Rotate>
    {
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleScale : IStyleValue<Scale>
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    /// <summary>Inline style of an element. Every property starts at StyleKeyword.Null (not set).</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only these properties exist. Unity's IStyle also has the other margins, padding, border
        /// widths, flexShrink, flexBasis, alignment and justification, min and max sizes, fonts and
        /// more, so code that sets those does not compile against this stub.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleLength marginTop { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleFloat opacity { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceLeft { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceTop { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceRight { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceBottom { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
    }

    /// <summary>Computed values: the inline value where one is set, else the default; sizes from the layout.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Unity's IResolvedStyle exposes many more computed values. Only these six can be read
        /// here.
        /// </summary>
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float width { get; }
        float height { get; }
        float opacity { get; }
        Background backgroundImage { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }

        /// <summary>
        /// Each value comes from the inline style or a fixed default, because no style sheets are
        /// applied. In Unity, resolvedStyle also reflects USS rules, so an element hidden by a
        /// class reads as Flex here.
        /// </summary>
        public DisplayStyle display => _e.style.display.keyword == StyleKeyword.Undefined ? _e.style.display.value : DisplayStyle.Flex;

        public Visibility visibility
        {
            get
            {
                // visibility is inherited
                for (var e = _e; e != null; e = e.hierarchy.parent)
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }

        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public float opacity => _e.style.opacity.keyword == StyleKeyword.Undefined ? _e.style.opacity.value : 1f;
        public Background backgroundImage => _e.style.backgroundImage.keyword == StyleKeyword.Undefined ? _e.style.backgroundImage.value : default;
    }
}

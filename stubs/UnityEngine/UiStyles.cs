// Stand-in for Unity's UI Toolkit styles (UnityEngine.UIElements): written from the plug-in's calls; not Unity's code.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Style values are plain holders with no cascade, inheritance or transitions, and each
    /// property simply keeps what was set. The enums keep only some of Unity's members, so the
    /// numbers behind the names can differ: Auto is 1 in StyleKeyword here but 2 in Unity's, which
    /// also has Null, None and Initial.
    /// </summary>
    public enum StyleKeyword { Undefined, Auto }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, Row }
    public enum Align { Auto, Center, Stretch }
    public enum Justify { FlexStart, Center, SpaceBetween }
    public enum Wrap { NoWrap, Wrap }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum DisplayStyle { Flex, None }
    public enum Repeat { NoRepeat, Repeat }

    public struct Length
    {
        public float value;
        public bool percent;

        public Length(float value) { this.value = value; percent = false; }

        public static Length Percent(float value) => new Length(value) { percent = true };

        public static implicit operator Length(float value) => new Length(value);

        public override string ToString() => percent ? value + "%" : value + "px";
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;

        public static implicit operator StyleLength(float value) => new StyleLength { value = new Length(value) };
        public static implicit operator StyleLength(Length value) => new StyleLength { value = value };
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength { keyword = keyword };
    }

    /// <summary>
    /// This struct and StyleColor have no keyword here, so they cannot be set to a keyword the way
    /// Unity's can.
    /// </summary>
    public struct StyleFloat
    {
        public float value;

        public static implicit operator StyleFloat(float value) => new StyleFloat { value = value };
    }

    public struct StyleColor
    {
        public Color value;

        public static implicit operator StyleColor(Color value) => new StyleColor { value = value };
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public T value;

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T> { value = value };
    }

    public struct StyleBackground
    {
        public Texture2D texture;

        public StyleBackground(Texture2D texture) { this.texture = texture; }
    }

    public struct BackgroundRepeat
    {
        public Repeat x, y;

        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
    }

    public struct StyleBackgroundRepeat
    {
        public BackgroundRepeat value;

        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat value) => new StyleBackgroundRepeat { value = value };
    }

    public struct BackgroundSize
    {
        public Length x, y;

        public BackgroundSize(Length sizeX, Length sizeY) { x = sizeX; y = sizeY; }
    }

    public struct StyleBackgroundSize
    {
        public BackgroundSize value;

        public static implicit operator StyleBackgroundSize(BackgroundSize value) => new StyleBackgroundSize { value = value };
    }

    public struct Translate
    {
        public Length x, y;

        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct StyleTranslate
    {
        public Translate value;

        public static implicit operator StyleTranslate(Translate value) => new StyleTranslate { value = value };
    }

    public struct TimeValue
    {
        public float value;

        public TimeValue(float value) { this.value = value; }
    }

    public struct StyleList<T>
    {
        public List<T> value;

        public StyleList(List<T> values) { value = values; }
    }

    public struct FontDefinition
    {
        public Font font;

        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value;

        public StyleFontDefinition(FontDefinition f) { value = f; }
    }

    /// <summary>
    /// Only a subset of Unity's style properties is declared here.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleTranslate translate { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    internal class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleBackgroundRepeat backgroundRepeat { get; set; }
        public StyleBackgroundSize backgroundSize { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleLength bottom { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleLength fontSize { get; set; }
        /// <summary>
        /// Height and width start as Auto so that resolvedStyle gives NaN for a size that was never
        /// set. With the zero default, Size would take keyword Undefined as a set size of 0 pixels.
        /// </summary>
        public StyleLength height { get; set; } = StyleKeyword.Auto;
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength left { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleFloat opacity { get; set; } = 1f;
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleList<TimeValue> transitionDuration { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; } = StyleKeyword.Auto;
    }

    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
    }
}

// Stand-in for the outside widget library (Gui.Rendering.Text): how a text is drawn.
using OpenTK.Mathematics;

namespace Gui.Rendering.Text
{
    public enum TextAlign { Left, Center, Right }

    public sealed class TextStyle
    {
        public float FontSize = 14f;
        public Vector4 Color = new Vector4(1f, 1f, 1f, 1f);
        public bool Bold;
        public bool Italic;
        public bool SmallCaps;
        public bool Tabular;
        /// <summary>One line, cut with an ellipsis when too long.</summary>
        public bool SingleLine;
        public TextAlign Align = TextAlign.Left;

        public TextStyle Copy() => (TextStyle)MemberwiseClone();

        /// <summary>Rough width of a text in this style (no glyph metrics: half the font size per character).</summary>
        public float Measure(string text) => (text ?? "").Length * FontSize * (Bold ? 0.56f : 0.5f);
        public float LineHeight => FontSize * 1.25f;
    }
}

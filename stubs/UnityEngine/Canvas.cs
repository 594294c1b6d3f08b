// Stand-in for Unity's Canvas, CanvasRenderer, Font and text enums (UnityEngine namespace): only what Cartografo calls.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    // A root RectTransform with a Canvas fills the screen (see RectTransform).
    public sealed class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color cor = Color.white;
        public void SetColor(Color color) => cor = color;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}

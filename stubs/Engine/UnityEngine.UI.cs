// Stand-in for Unity's UI module (UnityEngine.UI): the graphics the overlay builds. They draw nothing;
// they hold what a renderer would draw, so the game stand-in can print it.
using System;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Unity adds a RectTransform along with any Graphic; this stub does not, so this is null
        /// unless one was added with AddComponent.
        /// </summary>
        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

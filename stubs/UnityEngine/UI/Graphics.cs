// Engine stand-in (Unity): uGUI graphics (Graphic, Image, RawImage, Text); they keep their values.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Tiled and Filled, but this stub offers only Simple and
        /// Sliced.
        /// </summary>
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;

        // Estimated: about half an em per character, wrapped to the rect's width when wrapping.
        public float preferredHeight
        {
            get
            {
                // Unity measures with the font's glyph metrics, but this estimate ignores font and
                // fontStyle and counts characters only.
                float charW = fontSize * 0.5f;
                var rt = rectTransform;
                float width = rt != null ? rt.rect.width : 0f;
                bool wrap = horizontalOverflow == HorizontalWrapMode.Wrap && width > charW;
                int lines = 0;
                foreach (var line in StripTags(_text).Split('\n'))
                    lines += wrap ? Math.Max(1, (int)Math.Ceiling(line.Length * charW / width)) : 1;
                return lines * fontSize * lineSpacing * 1.15f;
            }
        }

        static string StripTags(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "");
    }
}

// Stand-in for the Unity engine's immediate-mode GUI: it draws nothing, but keeps the text drawn in a frame
// and takes the stand-in player's clicks and typing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyleState { public Texture2D background; public Color textColor; }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyle() { }
        /// <summary>
        /// Copies only alignment, font size and font style; Unity's copy constructor copies the
        /// whole style, including state backgrounds, text colours, border and padding.
        /// </summary>
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; }
    }

    public sealed class GUISkin { public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(); }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        // What the frame drew, and the player's pending press and typing.
        internal static readonly List<string> drawn = new List<string>();
        internal static string pendingClick, pendingText;

        static void Draw(string text) { if (!string.IsNullOrEmpty(text)) drawn.Add(text); }
        public static void Label(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
        public static void Box(Rect position, string text) => Draw(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw(content.text);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Draw("[" + text + "]");
            if (pendingClick == null || pendingClick != text) return false;
            pendingClick = null; return true;
        }
        public static string TextField(Rect position, string text) => TextField(position, text, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            if (pendingText != null) { text = pendingText; pendingText = null; }
            Draw("<" + text + ">"); return text;
        }
        /// <summary>
        /// Draws nothing here, whereas Unity draws the texture in the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }
}

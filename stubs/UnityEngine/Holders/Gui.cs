// Stand-in for Unity (IMGUI module): GUI, GUISkin, GUIStyle, GUIContent, GUIUtility; draw calls record nothing (nothing renders).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; name = other.name;
        }

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        // Monospace estimate: a glyph is half the font size wide, a line 1.2 font sizes high (default font 13).
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            float lineHeight = size * 1.2f, glyph = size * 0.5f;
            string text = content?.text ?? "";
            int perLine = wordWrap && width > glyph ? Math.Max(1, (int)(width / glyph)) : int.MaxValue;
            int lines = 0;
            foreach (var line in text.Split('\n'))
                lines += perLine == int.MaxValue ? 1 : Math.Max(1, (line.Length + perLine - 1) / perLine);
            return lines * lineHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = false };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", wordWrap = false };
    }

    public static class GUI
    {
        static readonly Stack<Rect> Groups = new Stack<Rect>();
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void BeginGroup(Rect position) => Groups.Push(position);
        public static void EndGroup()
        {
            if (Groups.Count == 0) { Debug.LogError("GUI Error: You are popping more GUIClips than you are pushing. Make sure they are balanced."); return; }
            Groups.Pop();
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string here, whereas Unity reads and writes the operating system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

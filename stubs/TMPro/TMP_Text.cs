// Stand-in for Unity's UI package TextMeshPro: TMP_Text and TextMeshProUGUI (text state, rich-text parsing, link info).
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic, ILayoutSizeSource
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = (TextAlignmentOptions)0x101; // top left
        [SerializeField] private Vector4 m_margin;
        [SerializeField] private int m_maxVisibleCharacters = 99999;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;

        [System.NonSerialized] private TMP_TextInfo m_textInfo;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value;
                TextChanged();
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; TextChanged(); } }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; TextChanged(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { if (m_fontStyle == value) return; m_fontStyle = value; TextChanged(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { if (m_textAlignment == value) return; m_textAlignment = value; SetVerticesDirty(); } }
        public virtual Vector4 margin { get => m_margin; set { if (m_margin.Equals(value)) return; m_margin = value; TextChanged(); } }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set { if (m_maxVisibleCharacters == value) return; m_maxVisibleCharacters = value; SetVerticesDirty(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { if (m_overflowMode == value) return; m_overflowMode = value; TextChanged(); } }
        public bool richText { get => m_isRichText; set { if (m_isRichText == value) return; m_isRichText = value; TextChanged(); } }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { if (m_TextWrappingMode == value) return; m_TextWrappingMode = value; TextChanged(); } }

        // The info of the last generated mesh (after ForceMeshUpdate or the end-of-frame rebuild).
        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo();

        private void TextChanged()
        {
            SetVerticesDirty();
            NotifyLayoutDirty();
        }

        /// <summary>
        /// forceTextReparsing is not read. This stub reparses the whole text on every update, which
        /// TextMeshPro does only when the text changed or that flag is set.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !IsActive()) return;
            CancelRebuild();
            GenerateTextMesh();
        }

        internal override void Rebuild() => GenerateTextMesh();

        private void GenerateTextMesh()
        {
            var info = textInfo;
            // No glyphs, vertices or line data are produced here, unlike TextMeshPro. Only the
            // character count and link ranges of textInfo are filled.
            TMP_TextParser.Parse(m_text ?? string.Empty, m_isRichText, info);
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        // No glyph metrics exist, so sizes assume a fixed advance of half the font size and a line height of 1.2 times it.
        private float EstimateWidth()
        {
            string parsed = TMP_TextParser.Parse(m_text ?? string.Empty, m_isRichText, null);
            if (parsed.Length == 0) return 0f;
            int longest = 0;
            foreach (var line in parsed.Split('\n')) longest = Mathf.Max(longest, line.Length);
            return longest * m_fontSize * 0.5f + m_margin.x + m_margin.z;
        }

        private float EstimateHeight()
        {
            string parsed = TMP_TextParser.Parse(m_text ?? string.Empty, m_isRichText, null);
            if (parsed.Length == 0) return 0f;
            var rt = rectTransform;
            float width = rt != null ? rt.rect.width - m_margin.x - m_margin.z : 0f;
            int perLine = m_TextWrappingMode != TextWrappingModes.NoWrap && width > 0f ? Mathf.Max(1, Mathf.FloorToInt(width / (m_fontSize * 0.5f))) : int.MaxValue;
            int lines = 0;
            foreach (var line in parsed.Split('\n'))
                lines += perLine == int.MaxValue ? 1 : Mathf.Max(1, Mathf.CeilToInt(line.Length / (float)perLine));
            return lines * m_fontSize * 1.2f + m_margin.y + m_margin.w;
        }

        int ILayoutSizeSource.layoutPriority => 0;
        float ILayoutSizeSource.minWidth => 0f;
        float ILayoutSizeSource.preferredWidth => EstimateWidth();
        float ILayoutSizeSource.flexibleWidth => -1f;
        float ILayoutSizeSource.minHeight => 0f;
        float ILayoutSizeSource.preferredHeight => EstimateHeight();
        float ILayoutSizeSource.flexibleHeight => -1f;
        void ILayoutSizeSource.CalculateLayoutInputHorizontal() { }
        void ILayoutSizeSource.CalculateLayoutInputVertical() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    /// <summary>
    /// This stub holds only the link ID and the visible text range, kept internal. TextMeshPro's
    /// TMP_LinkInfo exposes these as public fields and also offers GetLinkText.
    /// </summary>
    public struct TMP_LinkInfo
    {
        internal string linkId;
        internal int linkTextfirstCharacterIndex;
        internal int linkTextLength;
        public string GetLinkID() => linkId ?? string.Empty;
    }

    public static class TMP_TextUtilities
    {
        // Hit-tests a screen point against the link glyphs; nothing is laid out, so no glyph is ever under the point.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }

    // Internal: strips rich-text tags, counts characters and records <link> ranges.
    internal static class TMP_TextParser
    {
        private static readonly HashSet<string> s_Tags = new HashSet<string>
        {
            "b", "i", "u", "s", "color", "size", "link", "sprite", "br", "align", "alpha", "mark", "font", "material",
            "cspace", "indent", "line-height", "line-indent", "lowercase", "uppercase", "smallcaps", "allcaps", "margin",
            "margin-left", "margin-right", "mspace", "nobr", "noparse", "page", "pos", "rotate", "space", "style", "sub",
            "sup", "voffset", "width", "gradient", "font-weight", "strikethrough", "underline",
        };

        public static string Parse(string source, bool richText, TMP_TextInfo info)
        {
            var sb = new StringBuilder(source.Length);
            var links = new List<TMP_LinkInfo>();
            int openLink = -1;
            bool noParse = false;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '\\' && i + 1 < source.Length && (source[i + 1] == 'n' || source[i + 1] == 't'))
                {
                    sb.Append(source[i + 1] == 'n' ? '\n' : '\t');
                    i++;
                    continue;
                }
                if (richText && c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = source.Substring(i + 1, close - i - 1);
                        if (TryTag(tag, noParse, out var name, out var value, out var closing))
                        {
                            i = close;
                            if (name == "noparse") noParse = !closing;
                            else if (name == "br") sb.Append('\n');
                            else if (name == "sprite") sb.Append('\uE000');
                            else if (name == "link")
                            {
                                if (!closing)
                                {
                                    if (openLink >= 0) EndLink(links, openLink, sb.Length);
                                    links.Add(new TMP_LinkInfo { linkId = value, linkTextfirstCharacterIndex = sb.Length });
                                    openLink = links.Count - 1;
                                }
                                else if (openLink >= 0) { EndLink(links, openLink, sb.Length); openLink = -1; }
                            }
                            continue;
                        }
                    }
                }
                sb.Append(c);
            }
            if (openLink >= 0) EndLink(links, openLink, sb.Length);
            if (info != null)
            {
                info.characterCount = sb.Length;
                info.linkCount = links.Count;
                info.linkInfo = links.ToArray();
            }
            return sb.ToString();
        }

        private static void EndLink(List<TMP_LinkInfo> links, int index, int end)
        {
            var link = links[index];
            link.linkTextLength = end - link.linkTextfirstCharacterIndex;
            links[index] = link;
        }

        private static bool TryTag(string tag, bool noParse, out string name, out string value, out bool closing)
        {
            name = value = null;
            closing = tag.StartsWith("/");
            string body = closing ? tag.Substring(1) : tag;
            if (body.StartsWith("#")) { name = "color"; return !noParse; }
            int eq = body.IndexOf('=');
            int space = body.IndexOf(' ');
            int end = eq >= 0 && (space < 0 || eq < space) ? eq : space;
            name = (end >= 0 ? body.Substring(0, end) : body).Trim().ToLowerInvariant();
            if (noParse && name != "noparse") return false;
            if (!s_Tags.Contains(name)) return false;
            if (eq >= 0)
            {
                value = body.Substring(eq + 1).Trim();
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                    value = value.Substring(1, value.Length - 2);
            }
            return true;
        }
    }
}

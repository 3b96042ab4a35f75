/*
 * Wraps text in rich-text link, underline and colour tags, and strips tags back out. AddColor
 * writes the colour as an RGBA hex string, for example "#FF0000FF" for opaque red.
 */
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Utility.StringFormatter
{
    public static class RichTextTagAdder
    {
        public static string AddLink(string text, string link)
        {
            var sb = new StringBuilder();
            // link is inserted as written, so it must not contain ">".
            sb.Append("<link=").Append(link).Append(">").Append(text).Append("</link>");
            return sb.ToString();
        }

        public static string AddUnderLine(string text)
        {
            var sb = new StringBuilder();
            sb.Append("<u>").Append(text).Append("</u>");
            return sb.ToString();
        }

        public static string AddColor(string text, Color color)
        {
            var sb = new StringBuilder();
            // The same builder first produces the hex value and is then cleared for reuse.
            var colorHex = sb.Append("#").Append(ColorUtility.ToHtmlStringRGBA(color)).ToString();
            sb.Clear();
            sb.Append("<color=").Append(colorHex).Append(">").Append(text).Append("</color>");
            return sb.ToString();
        }

        public static string RemoveRichTextTag(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The lazy pattern removes each "<...>" span separately, including angle-bracketed
            // text that is not a tag.
            return Regex.Replace(text, @"<.*?>", string.Empty);
        }

        public static string RemoveColorAndUnderlineTags(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Removes only opening or closing color and u tags, with or without "=value". Link
            // tags stay, so "<link=x><u>A</u></link>" becomes "<link=x>A</link>".
            return Regex.Replace(text, @"</?(?:color|u)(?:=[^<>]+)?>", string.Empty, RegexOptions.IgnoreCase);
        }
    }
}

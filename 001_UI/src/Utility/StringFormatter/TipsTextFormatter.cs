/*
 * Prepares tip text by first resolving table links with decoration on, then replacing action tags
 * in bracketed form. Links go first because ReplaceAllLinks leaves action tags untouched for the
 * second step.
 */
namespace Utility.StringFormatter
{
    public static class TipsTextFormatter
    {
        public static string Format(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // 自己関連リンク置換時にString Table / Pact Table が解除されるケースを避けるため、
            // 装飾ON/OFFに関係なくリンク装飾を常時適用する。
            var linkConverted = TableLinkReplacer.ReplaceAllLinks(text, true);
            return ActionTagReplacer.ConvertActionTagWithBracket(linkConverted);
        }
    }
}

/*
 * Replaces placeholder strings in text, either one pair or parallel arrays of pairs. Null or empty
 * input text is returned unchanged, an empty search string is skipped because string.Replace
 * rejects it, and a null replacement deletes the match.
 */
namespace Utility.StringFormatter
{
    /// <summary>
    /// テキスト中のパラメータを、指定したタグまたは文字列で置換するクラス
    /// </summary>
    public static class ParamReplacer
    {
        /// <summary>
        /// テキスト中の複数の置換対象を指定した文字列で置き換え、置換後のテキストを返す
        /// config.json等にパラメータを切り出した場合、数値以外も同じAPIを使用する
        /// </summary>
        /// <param name="target">置換対象文字列</param>
        /// <param name="replaceFrom">置き換えたい対象文字列の配列</param>
        /// <param name="replaceTo">変更後の文字列の配列</param>
        public static string ReplaceParam(string target, string[] replaceFrom, string[] replaceTo)
        {
            if (string.IsNullOrEmpty(target) || replaceFrom == null || replaceTo == null)
                return target;

            var replaceToned = target;
            // Only the shorter array's length is used. With from {"{0}","{1}"} and to {"5"}, only
            // "{0}" is replaced.
            var length = replaceFrom.Length < replaceTo.Length ? replaceFrom.Length : replaceTo.Length;
            for (var i = 0; i < length; i++)
            {
                if (string.IsNullOrEmpty(replaceFrom[i]))
                    continue;

                // Each pair runs on the previous result, in order, so a later pair can match text
                // inserted by an earlier one.
                replaceToned = replaceToned.Replace(replaceFrom[i], replaceTo[i] ?? string.Empty);
            }

            return replaceToned;
        }

        /// <summary>
        /// テキスト中の置換対象を指定した文字列で置き換え、置換後のテキストを返す
        /// config.json等にパラメータを切り出した場合、数値以外も同じAPIを使用する
        /// </summary>
        /// <param name="target">置換対象文字列</param>
        /// <param name="replaceFrom">置き換えたい対象文字列</param>
        /// <param name="replaceTo">変更後の文字列</param>
        public static string ReplaceParam(string target, string replaceFrom, string replaceTo)
        {
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(replaceFrom))
                return target;

            // Replaces every occurrence, not just the first.
            return target.Replace(replaceFrom, replaceTo ?? string.Empty);
        }
    }
}

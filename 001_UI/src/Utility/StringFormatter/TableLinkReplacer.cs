/*
 * Finds "<table/key>" tokens in text and replaces each with the value from
 * LocalizedTextGetter.Get{Table}Data(string), found by reflection. Pact entries are then wrapped
 * as link tags with optional underline and colour. Tokens whose table is "action" are left in
 * place for ActionTagReplacer. Problems are returned as inline "Error:" text instead of being
 * thrown.
 */
using System;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Pact;
using Utility.Localization;
using Utility.ZALRALIAApp;

namespace Utility.StringFormatter
{
    public static class TableLinkReplacer
    {
        /// <summary>
        /// Compared case-insensitively against the part before the first "/".
        /// </summary>
        private const string ActionTagTableName = "action";

        /// <summary>
        /// 全てのリンクタグを置換する。
        /// &lt; 左はリンク記号
        /// &gt; 右はリンク記号
        /// link はリンクの対象情報
        /// </summary>
        /// <param name="text">対象テキスト</param>
        /// <param name="useLinkDecoration">リンクの装飾の有無</param>
        /// <param name="pactLinkDecorationPredicate">盟約リンクの装飾可否判定</param>
        public static string ReplaceAllLinks(
            string text,
            bool useLinkDecoration = true,
            Func<string, bool> pactLinkDecorationPredicate = null)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // The part before the first "/" must be non-empty, so closing tags like "</color>"
            // never match. Tags without a slash, like "<action_confirm>", are not touched either.
            return Regex.Replace(text, @"<(?<link>[^<>/]+/[^<>]+)>", match =>
            {
                var link = match.Groups["link"].Value;
                // Returning the whole match leaves the action tag unchanged for later conversion.
                if (IsActionTagLink(link))
                    return match.Value;

                var replacedText = ReplaceLinkInternal(link, pactLinkDecorationPredicate);
                // Without decoration, colour and underline are stripped but the link tag is kept.
                return useLinkDecoration
                    ? replacedText
                    : RichTextTagAdder.RemoveColorAndUnderlineTags(replacedText);
            });
        }

        private static bool IsActionTagLink(string link)
        {
            var tableSeparatorIndex = link.IndexOf('/');
            // Because of the regex, matches reaching here always have a slash after at least one
            // character. This check covers other inputs.
            if (tableSeparatorIndex <= 0)
                return false;

            return string.Equals(
                link.Substring(0, tableSeparatorIndex),
                ActionTagTableName,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 獲得盟約のようにインスペクタ等から静的名と情報を同時に設定するためのリンク。
        /// </summary>
        public static string CreatePactLink(string displayName, string pactID, bool useLinkDecoration)
        {
            // Underline goes inside and colour outside, giving
            // "<link=ID><color=#...><u>Name</u></color></link>".
            if (useLinkDecoration)
            {
                displayName = RichTextTagAdder.AddUnderLine(displayName);
                displayName = RichTextTagAdder.AddColor(displayName, ZALRALIAColors.ORANGE_COLOR);
            }

            return RichTextTagAdder.AddLink(displayName, pactID);
        }

        /// <summary>
        /// リンクをテーブルから値に置き換える
        /// </summary>
        /// <param name="link">リンク情報</param>
        /// <param name="pactLinkDecorationPredicate">盟約リンクの装飾可否判定</param>
        private static string ReplaceLinkInternal(string link, Func<string, bool> pactLinkDecorationPredicate)
        {
            (var tableType, var tableKey) = GetTableKeyTuple(link);
            // Neither value names a real table. In the Undefined case, tableKey holds the reason
            // built by GetTableKeyTuple.
            if (tableType == LocalizationInitializer.StringTableType.Num ||
                tableType == LocalizationInitializer.StringTableType.Undefined)
            {
                return new StringBuilder().Append("Error:Table Undefined:").Append(tableKey).ToString();
            }

            // For example, a "pact" table parses to Pact and gives "GetPactData".
            var tableName = new StringBuilder().Append("Get").Append(tableType).Append("Data").ToString();
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public;
            var paramType = new[] { typeof(string) };

            // メソッドを名前で取得 (引数の型も指定して曖昧性を排除)
            var method = typeof(LocalizedTextGetter).GetMethod(tableName, flags, null, paramType, null);
            if (method == null)
            {
                return new StringBuilder().Append("Error:Func Undefined:")
                    .Append("LocalizedTextGetter.")
                    .Append(tableName)
                    .Append("(string)")
                    .ToString();
            }

            // メソッドのシグネチャを厳密にチェック
            var parameters = method.GetParameters();
            // The return type is also checked, because the result is cast to string below.
            if (parameters.Length != 1 || parameters[0].ParameterType != typeof(string) ||
                method.ReturnType != typeof(string))
            {
                return new StringBuilder().Append("Error:Incorrect signature")
                    .Append("LocalizedTextGetter.")
                    .Append(tableName)
                    .Append(" のシグネチャが不正です。期待値: string ")
                    .Append(tableName)
                    .Append("(string key)")
                    .ToString();
            }

            // メソッドを呼び出す。引数にリンク情報を渡して置き換えが可能な場合は、置き換えた値を取得
            var replaceString = (string)method.Invoke(null, new object[] { tableKey });
            // Tables other than Pact return the looked-up string without decoration.
            if (tableType != LocalizationInitializer.StringTableType.Pact)
                return replaceString;

            replaceString = PactNameFormatter.FormatDisplayName(tableKey, replaceString);
            // The pact key becomes the link ID. Decoration happens only when the predicate returns
            // true, and a null predicate means no decoration.
            return CreatePactLink(replaceString, tableKey, pactLinkDecorationPredicate?.Invoke(tableKey) ?? false);
        }

        /// <summary>
        /// Returns the parsed table and key, or Undefined with an error message in the key slot.
        /// </summary>
        private static (LocalizationInitializer.StringTableType, string) GetTableKeyTuple(string link)
        {
            if (string.IsNullOrEmpty(link))
            {
                return (LocalizationInitializer.StringTableType.Undefined,
                    new StringBuilder().Append("link is null or empty").Append(link).ToString());
            }

            // "/" で分割
            var parts = link.Split('/');
            // A key containing another "/", as in "a/b/c", splits into more than two parts and is
            // rejected.
            if (parts.Length != 2)
            {
                return (LocalizationInitializer.StringTableType.Undefined,
                    new StringBuilder().Append("Invalid format: ").Append($"{link}").Append(". Expected format is 'table/key'.")
                        .ToString());
            }

            var table = parts[0];
            var index = parts[1];


            // table 文字列を LocalizationInitializer.StringTableType にキャスト
            if (!Enum.TryParse(table, true, out LocalizationInitializer.StringTableType tableType))
            {
                return (LocalizationInitializer.StringTableType.Undefined,
                    new StringBuilder().Append("StringTableType '").Append(table).Append("' does not exist.").ToString());
            }

            return (tableType, index);
        }
    }
}

/*
 * Formats a cost with NumberFormatter. When the cost is waived, the original amount is struck
 * through in one colour and followed by " 0", all inside an outer colour. For example, 1500 waived
 * shows a struck "1.5K" and then " 0".
 */
using System.Text;

namespace Utility.StringFormatter
{
    /// <summary>
    /// コストテキストのフォーマッター
    /// </summary>
    public static class CostTextFormatter
    {
        /// <summary>
        /// コストテキストをフォーマットして返します。
        /// </summary>
        /// <param name="costWithoutWaiver">免除前のコスト</param>
        /// <param name="isWaived">免除されているかどうか</param>
        /// <returns>フォーマットされたコストテキスト</returns>
        public static string Format(int costWithoutWaiver, bool isWaived)
        {
            // 免除前のコストを適切な単位に変換
            var costText = NumberFormatter.Format(costWithoutWaiver);
            if (!isWaived)
                return costText;

            return new StringBuilder()
                .Append("<color=#FF8E0B>")
                .Append("<s>")
                .Append("<color=#917A5C>")
                .Append(costText)
                .Append("</color>")
                .Append("</s>")
                .Append(" 0")
                .Append("</color>")
                .ToString();
        }
    }
}

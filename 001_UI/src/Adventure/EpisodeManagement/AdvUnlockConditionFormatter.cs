namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// 解放条件の表示テキストを「条件文 : [対象]」の形にそろえる。
    /// </summary>
    public static class AdvUnlockConditionFormatter
    {
        /// <summary>
        /// The message template under messageKey, with its links replaced, followed by the subject
        /// in brackets.
        /// </summary>
        public static string Format(string messageKey, string subject)
        {
            var template = Utility.Localization.LocalizedTextGetter.GetMessageData(messageKey);
            return new System.Text.StringBuilder()
                .Append(Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(template))
                .Append(" : [")
                .Append(subject)
                .Append("]")
                .ToString();
        }
    }
}

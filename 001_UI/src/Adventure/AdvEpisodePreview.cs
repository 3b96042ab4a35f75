namespace Adventure
{
    /// <summary>
    /// ADV エピソードの先頭会話から抽出したプレビュー情報。
    /// UI 層へ Utage の型を漏らさないための値オブジェクト。
    /// </summary>
    public readonly struct AdvEpisodePreview
    {
        public readonly string SpeakerName;
        public readonly string Dialogue;

        /// <summary>
        /// Either field can be null or empty if the episode's first line carries no speaker or
        /// text.
        /// </summary>
        public AdvEpisodePreview(string speakerName, string dialogue)
        {
            SpeakerName = speakerName;
            Dialogue = dialogue;
        }
    }
}

/*
 * Immutable value handed to the dialogue controller's Show, carrying the icon name, text and
 * display seconds; it validates nothing itself.
 */
namespace UI.InGameDialogue
{
    /// <summary>
    /// CSV定義から作成されるゲーム中会話1回分の表示要求。
    /// </summary>
    public readonly struct InGameDialogueRequest
    {
        public InGameDialogueRequest(string utageIconName, string text, float displaySeconds)
        {
            UtageIconName = utageIconName;
            Text = text;
            DisplaySeconds = displaySeconds;
        }

        public string UtageIconName { get; }
        public string Text { get; }
        public float DisplaySeconds { get; }
    }
}

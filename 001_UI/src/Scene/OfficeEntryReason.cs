/*
 * Why the office screen is entered: the default, or after a tutorial, a completed game or a
 * cleared game.
 */
namespace Scene
{
    /// <summary> オフィス画面へ入る理由。 </summary>
    public enum OfficeEntryReason
    {
        Default,
        InGameTutorialCompleted,
        InGameCompleted,
        InGameCleared
    }
}

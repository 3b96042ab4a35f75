/*
 * Two state enums, an internal one for drop-Momoko input and a public one for paste input, each
 * with Disposed.
 */
namespace Input.PlayerAction
{
    internal enum DropMomokoInputState
    {
        Inactive,
        BirdsEyeSelecting,
        ReturningNormally,
        DropReturningCamera,
        HoleReady,
        Disposed,
    }

    /// <summary>
    /// 貼り付け入力の状態。
    /// </summary>
    public enum PasteInputState
    {
        Idle,
        Holding,
        ExecutingHeld,
        ExecutingReleased,
        Disposed,
    }
}

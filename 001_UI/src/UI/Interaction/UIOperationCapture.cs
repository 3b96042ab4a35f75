/*
 * Immutable record of one arbitration: the action, the chosen target with its context and a frozen
 * copy of its surface, the registration generation and session, and whether the result was a
 * rejection. The router checks it against the live target before dispatch.
 */
using GameActions = Input.GameActions;
namespace UI.Interaction
{
    /// <summary>Action受付時に裁定した対象・context・面・登録世代・sessionの記録。</summary>
    public sealed class UIOperationCapture
    {
        internal UIOperationCapture(
            IUIOperationTarget target, long generation, long session, bool rejected = false,
            GameActions action = GameActions.MainAction)
        {
            Action = action;
            // Snapshot copies the surface references, so a later change to the target's live
            // surface shows up as a mismatch and does not alter this record.
            Target = target; Context = target?.Context; Surface = target?.Surface?.Snapshot();
            Generation = generation; Session = session; Rejected = rejected;
        }

        public GameActions Action { get; }
        public IUIOperationTarget Target { get; }
        public object Context { get; }
        public UIOperationSurface Surface { get; }
        public long Generation { get; }
        public long Session { get; }
        public bool Rejected { get; }
    }
}

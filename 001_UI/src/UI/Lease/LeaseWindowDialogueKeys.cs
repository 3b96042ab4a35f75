/*
 * Maps the reason a lease window is opened to its dialogue message key; the conveyor depletion
 * guide gets its own key, and any other reason falls back to the default.
 */
namespace UI.Lease
{
    public static class LeaseWindowDialogueKeys
    {
        public const string Default = "LeaseDialogue";
        public const string ConveyorDepletionGuide = "LeaseDepletionGuideDialogue";

        public static string GetMessageKey(LeaseWindowOpenReason reason)
        {
            return reason == LeaseWindowOpenReason.ConveyorDepletionGuide
                ? ConveyorDepletionGuide
                : Default;
        }
    }
}

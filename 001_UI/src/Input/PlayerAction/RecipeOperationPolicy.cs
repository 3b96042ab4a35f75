/*
 * Holds an immutable value carrying two sequence numbers, untyped source and target objects, a
 * crafter kind, a recipe ID and a placed-new flag. It also holds a policy that allows an attempt
 * to replace an occupied target only for catalyst IDs in the conveyor catalyst set.
 */
using Fams;
using Items.Craft;

namespace Input.PlayerAction
{
    public readonly struct RecipeOperationNotification
    {
        public RecipeOperationNotification(long sequence, long copySequence, object source, object target,
            CrafterKind crafterKind, string recipeID, bool placedNew)
        {
            Sequence = sequence; CopySequence = copySequence; Source = source; Target = target;
            CrafterKind = crafterKind; RecipeID = recipeID; PlacedNew = placedNew;
        }
        public long Sequence { get; }
        public long CopySequence { get; }
        public object Source { get; }
        public object Target { get; }
        public CrafterKind CrafterKind { get; }
        public string RecipeID { get; }
        public bool PlacedNew { get; }
    }
    
    public static class RecipePasteTargetPolicy
    {
        /// <summary>
        /// True only when the copied catalyst ID is found in FamTypes.CONVEYOR_CATALYSTS.
        /// </summary>
        public static bool CanAttemptOccupiedReplacement(string copiedCatalystID)
            => FamTypes.CONVEYOR_CATALYSTS.Contains(copiedCatalystID);
    }
}

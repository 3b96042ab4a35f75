/*
 * Null-object provider that writes no items and reports zero max speed, shared through the single
 * static Instance.
 */
namespace UI.Information.ItemPerSec
{
    public sealed class EmptyItemPerSecProvider : IItemPerSecProvider
    {
        public static readonly EmptyItemPerSecProvider Instance = new();

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            return 0;
        }

        public float MaxSpeedPerSec => 0f;
    }
}

/*
 * Supplies a count of recently mined items for stats.
 */
namespace Stats
{
    public interface IRecentMinedItemCountProvider
    {
        int GetRecentMinedItemCount();
    }
}

/*
 * Rarity tiers Common through Legendary take the values 0 to 4.
 */
namespace BaseSystem
{
    /// <summary>
    /// レアリティ
    /// </summary>
    public enum Rarity
    {
        Common = 0,
        Uncommon = 1,
        Rare = 2,
        Epic = 3,
        Legendary = 4,
        /// <summary>
        /// Num equals the tier count, five.
        /// </summary>
        Num = 5,
        Skip = 6,
    }
}

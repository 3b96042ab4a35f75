namespace Harvestable
{
    /// <summary>
    /// The drop count always stays within HARVESTABLE_DROP_COUNT_MIN..MAX, both at construction and
    /// after multiplying.
    /// </summary>
    public record DropTableData
    {
        private readonly string _itemID;
        private int _dropCount;

        public DropTableData(string itemID, int dropCount)
        {
            _itemID = itemID;
            _dropCount = ClampDropCount(dropCount);
        }

        public string GetItemID => _itemID;

        /// <summary>
        /// The multiply and clamp happen in one step through ZALRALIAParamLimits, so an overflowing
        /// product ends up at the range limit.
        /// </summary>
        public void MultiplyDropCount(int multiplier)
        {
            _dropCount = Player.ZALRALIAParamLimits.MultiplyAndClampInt(
                _dropCount,
                multiplier,
                Player.ZALRALIAParamLimits.HARVESTABLE_DROP_COUNT_MIN,
                Player.ZALRALIAParamLimits.HARVESTABLE_DROP_COUNT_MAX
            );
        }

        public int GetDropCount() => _dropCount;

        /// <summary>
        /// This takes a long so callers can pass an unclamped product without int overflow.
        /// </summary>
        private static int ClampDropCount(long count)
        {
            return Player.ZALRALIAParamLimits.ClampInt(count, Player.ZALRALIAParamLimits.HARVESTABLE_DROP_COUNT_MIN,
                Player.ZALRALIAParamLimits.HARVESTABLE_DROP_COUNT_MAX);
        }
    }
}

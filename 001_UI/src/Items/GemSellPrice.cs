/*
 * Because this is a const, its value is compiled into each caller that reads it.
 */
namespace Items
{
    /// <summary>
    /// 売却価格の下限。Cashタグの合計がこの値以上のアイテムを売却品として扱う
    /// （BuffOnDeliveryPatronResources.MinimumCashPrice と同じ値）。
    /// </summary>
    public static class GemSellPrice
    {
        public const int MIN_SELL_RATE = Buff.Buffs.BuffOnDeliveryPatronResources.MinimumCashPrice;
    }
}

namespace Items
{
    /// <summary>
    /// 基準値を持つ通貨の種類。
    /// </summary>
    public enum CurrencyIDs
    {
        DebtorResources
    }
}

namespace Items.Delivery
{
    /// <summary>
    /// アイテムのタグ枠番号。値は Item.GetTagKind / GetTagCount に渡すスロット番号（1〜3）。
    /// </summary>
    public enum TagsType
    {
        Tag1 = 1,
        Tag3 = 3
    }
}

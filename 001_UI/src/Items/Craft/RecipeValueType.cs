namespace Items.Craft
{
    /// <summary>
    /// クラフターの増加値 / 材料要求の参照対象種別
    /// </summary>
    public enum RecipeValueType
    {
        /// <summary>
        /// アイテム（例：金の板）
        /// </summary>
        Item = 0,

        /// <summary>
        /// タグ（例：金属タグ）
        /// </summary>
        Tag = 1,
    }
}

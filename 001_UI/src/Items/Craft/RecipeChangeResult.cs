namespace Items.Craft
{
    /// <summary>
    /// クラフターの種類変更処理の判定結果
    /// </summary>
    public enum RecipeChangeResult
    {
        /// <summary>
        /// 対応が無いため変更しない
        /// </summary>
        NoChange = 0,

        /// <summary>
        /// レシピを適用した
        /// </summary>
        Applied = 1,

        /// <summary>
        /// NoneTagに戻した
        /// </summary>
        Cleared = 2,
    }
}

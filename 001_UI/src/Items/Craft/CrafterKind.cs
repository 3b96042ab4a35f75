namespace Items.Craft
{
    /// <summary>
    /// 製作レシピの種類
    /// </summary>
    public enum CrafterKind
    {
        /// <summary>
        /// 製作種類なし
        /// </summary>
        Undefined = -1,

        /// <summary>
        /// クラフター制作
        /// </summary>
        Crafter,

        /// <summary>
        /// サモナー制作
        /// </summary>
        Summoner,

        /// <summary>
        /// スメルター制作
        /// </summary>
        Smelter,

        /// <summary>
        /// ケアテイカー制作
        /// </summary>
        Caretaker,

        /// <summary>
        /// ファーマー制作
        /// </summary>
        Farmer,

        /// <summary>
        /// 制作種類の数
        /// </summary>
        Num,
    }
}

namespace Items.Craft
{
    /// <summary>
    /// 製作完了報告IF
    /// </summary>
    public interface IOnCraftComplete
    {
        /// <summary>
        /// 製作完了を報告
        /// </summary>
        /// <param name="crafter">製作したクラフターの種類</param>
        /// <param name="recipe">製作したレシピのデータ</param>
        void OnCompleteCraft(CrafterKind crafter, Recipe recipe);
    }
}

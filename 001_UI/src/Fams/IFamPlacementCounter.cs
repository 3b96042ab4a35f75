using Fams.EditIfFamAdd;

namespace Fams
{
    /// <summary>
    /// Fam配置数表示用の読み取り専用IF。
    /// 有効Famのみを種別ごとにカウントする。
    /// </summary>
    public interface IFamPlacementCounter
    {
        /// <summary>
        /// 指定種別のFam配置数を取得。
        /// </summary>
        /// <param name="famType">数える種別</param>
        /// <returns>その種別で有効なFamの配置数</returns>
        int GetFamCount(EditIfFamAdd.FamType famType);
    }
}

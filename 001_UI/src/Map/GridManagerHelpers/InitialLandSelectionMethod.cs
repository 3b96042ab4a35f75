using Map.Biome;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// 初期区画の選択方法。
    /// </summary>
    public enum InitialLandSelectionMethod
    {
        /// <summary>
        /// 現在候補から重複なしで抽選する。
        /// </summary>
        RandomWithoutReplacement
    }
}

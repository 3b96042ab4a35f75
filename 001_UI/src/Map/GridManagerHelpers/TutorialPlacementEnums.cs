namespace Map.GridManagerHelpers
{
    /// <summary>
    /// チュートリアル用 子オブジェクト設置時の配置方式。
    /// </summary>
    public enum TutorialPlacementMode
    {
        /// <summary>
        /// 固定オフセットで配置する。
        /// </summary>
        FixedChild,

        /// <summary>
        /// ランダムに配置位置を選ぶ。
        /// </summary>
        Random,

        /// <summary>
        /// ポータルを強制配置する。
        /// </summary>
        ForcePlacePortal
    }

    /// <summary>チュートリアル領域の配置ブロックが生成しようとする対象の種別。</summary>
    public enum TutorialObjectKind
    {
        /// <summary>資源生成の対象として扱うオブジェクト。</summary>
        Harvestable,
        /// <summary>専用生成物として扱うオブジェクト。</summary>
        UniqueObject
    }

    /// <summary>
    /// チュートリアル子オブジェクト配置で参照する親グリッド条件の種別。
    /// </summary>
    public enum TutorialParentGridRuleType
    {
        /// <summary>
        /// 固定アドレスを指定する。
        /// </summary>
        FixedAddress,

        /// <summary>
        /// 必要条件を満たさない場合の代替を指定する。
        /// </summary>
        Fallback
    }
}

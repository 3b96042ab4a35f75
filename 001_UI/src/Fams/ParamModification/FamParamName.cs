namespace Fams.ParamModification
{
    /// <summary>
    /// Values are persisted or referenced numerically, so keep the explicit numbers when adding
    /// entries.
    /// </summary>
    public enum FamParamName
    {
        /// <summary>
        /// 作業速度
        /// </summary>
        WorkSpeed = 0,
        /// <summary>
        /// 所持可能なアイテムの種類
        /// </summary>
        InventoryCells = 2,
        /// <summary>
        /// 1マスに所持できるアイテム数
        /// </summary>
        CellCapacity = 3,
        /// <summary>
        /// 攻撃力
        /// </summary>
        AttackDamage = 5,
        //他特殊効果用
        CarryingSpeed = 10000,
        /// <summary>
        /// No explicit limit is defined for this one, so it clamps to [0, float.MaxValue].
        /// </summary>
        WorkerStack = 10001,
        WorkerExpRate = 10002,
        /// <summary>
        /// 運搬する個数
        /// </summary>
        PickUpCount = 10003,
        /// <summary>
        /// 運搬の効果測定範囲
        /// </summary>
        CarryingRange = 10004,
        /// <summary>
        /// Clamped with its own transport limits in FamParamValueLimiter.
        /// </summary>
        TransportCountPerSec = 10005,
    }
}

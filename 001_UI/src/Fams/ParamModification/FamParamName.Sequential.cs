namespace Fams.ParamModification
{
    /// <summary>
    /// Famのパラメータ名
    /// </summary>
    public enum FamParamName
    {
        /// <summary>未定義</summary>
        Undefined = -1,
        /// <summary>作業速度</summary>
        WorkSpeed = 0,
        /// <summary>インベントリセル数</summary>
        InventoryCells = 1,
        /// <summary>セルキャパシティ</summary>
        CellCapacity = 2,
        /// <summary>攻撃ダメージ</summary>
        AttackDamage = 3,
        /// <summary>1度に拾える個数</summary>
        PickUpCount = 4,
        /// <summary>運搬範囲</summary>
        CarryingRange = 5,
        /// <summary>コンベア上毎秒運搬個数（Transporter用）</summary>
        TransportCountPerSec = 6,
    }
}

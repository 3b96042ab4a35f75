/*
 * Reports the item ID at a conveyor end together with a global source grid address.
 */
using UnityEngine;

namespace Map.FieldItem
{
    /// <summary>コンベア末端のアイテム情報を提供する</summary>
    public interface IConveyorTerminalItemProvider
    {
        string CheckTerminalItemID();

        Vector2Int SourceGlobalAddress { get; }
    }
}

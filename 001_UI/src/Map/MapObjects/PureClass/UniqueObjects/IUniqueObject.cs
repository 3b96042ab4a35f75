/*
 * Shared data for unique objects: a rarity, a patron and a string ID.
 */
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトが持つ共通情報。
    /// </summary>
    public interface IUniqueObject
    {
        BaseSystem.Rarity Rarity { get; }
        
        BaseSystem.Patron Patron { get; }
        
        string ID { get; }
    }
}

/*
 * Keeps one rarity per unique object ID in a static table. A null or empty ID is ignored, and
 * registering the same ID again replaces its earlier value.
 */
using System.Collections.Generic;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトIDごとのレアリティ登録。後から登録した値で上書きする。
    /// </summary>
    public static class UniqueObjectRarities
    {
        private static readonly Dictionary<string, BaseSystem.Rarity> _rarities = new();

        public static void SetRarity(string objectID, BaseSystem.Rarity rarity)
        {
            if (string.IsNullOrEmpty(objectID)) return;
            _rarities[objectID] = rarity;
        }
    }
}

using System;
using BaseSystem;
using Harvestable;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトIDの解釈。金庫ID（Patrons.SAFE の値）は同名の HarvestableType として置かれる。
    /// </summary>
    public static class UniqueObjectIDs
    {
        /// <summary>
        /// The harvestable a unique ID is placed as, or Undefined for IDs that are not
        /// harvestables (portals, trades, telephones, unknown IDs).
        /// </summary>
        public static HarvestableType TryGetHarvestableType(string objectID)
        {
            if (GetSafeIndex(objectID) < 0)
            {
                return HarvestableType.Undefined;
            }

            return Enum.TryParse(objectID, false, out HarvestableType type) && Enum.IsDefined(typeof(HarvestableType), type)
                ? type
                : HarvestableType.Undefined;
        }

        /// <summary>
        /// The patron value whose safe has this ID (Safe1 is Gehenna's, so 1), or -1 (Undefined)
        /// when the ID is no safe.
        /// </summary>
        public static int GetSafeIndex(string objectID)
        {
            foreach (var (patron, safeID) in Patrons.SAFE)
            {
                if (string.Equals(safeID, objectID, StringComparison.Ordinal))
                {
                    return (int)patron;
                }
            }

            return (int)Patron.Undefined;
        }
    }
}

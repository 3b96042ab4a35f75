/*
 * Counts how many fams of one type, or of several types, the player has. The count is the number
 * placed on the map plus the summon catalysts in stock for each type, clamped to the record range.
 */
using Fams;
using Fams.EditIfFamAdd;
using Items;
using Player;
using UnityEngine;

namespace Fams
{
    public static class FamStockCounter
    {
        public static int GetCurrentCount(FamType famType, IFamPlacementCounter placementCounter, IValueCountRecorder stockRecorder)
        {
            // A null placement counter adds 0. Sums are kept in a long so that adding several
            // counts cannot overflow before clamping.
            long count = placementCounter != null ? placementCounter.GetFamCount(famType) : 0;

            if (stockRecorder != null
                && FamTypes.FAM_CATALYST.TryGetValue(famType, out var catalystID))
            {
                // Negative stock adds nothing: 3 placed with stock -2 gives 3, and with stock 4
                // gives 7. Types without a FAM_CATALYST entry count placements only.
                count += Mathf.Max(0, stockRecorder.GetCount(catalystID));
            }

            return ClampCount(count);
        }

        public static int GetCurrentCount(System.Collections.Generic.IEnumerable<FamType> famTypes, IFamPlacementCounter placementCounter, IValueCountRecorder stockRecorder)
        {
            // A null sequence gives 0, and an empty one reaches ClampCount with 0.
            if (famTypes == null)
            {
                return 0;
            }

            long count = 0;
            foreach (var famType in famTypes)
            {
                count += placementCounter != null ? placementCounter.GetFamCount(famType) : 0;
                if (stockRecorder != null
                    && FamTypes.FAM_CATALYST.TryGetValue(famType, out var catalystID))
                {
                    count += Mathf.Max(0, stockRecorder.GetCount(catalystID));
                }
            }

            return ClampCount(count);
        }

        internal static int ClampCount(long count)
        {
            return ZALRALIAParamLimits.ClampInt(count, 0, ZALRALIAParamLimits.RECORD_MAX);
        }
    }
}

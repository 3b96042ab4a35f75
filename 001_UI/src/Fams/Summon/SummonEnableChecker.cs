/*
 * Decides whether a familiar may be summoned at the cursor. OnEmptyGrid needs a target child grid,
 * no summon interruption for the type, and a hit grid the player owns. ByHarvestable adds that the
 * neighbour in the placement direction is a HarvestableObject accepting HarvestableInput from that
 * direction. When asked, failures spawn messages, but the returned result never depends on whether
 * messages were requested.
 */
using Fams.EditIfFamAdd;
using Map;
using Map.Directions;
using Map.MapObjects.PureClass;
using UI.Cursor;
using UI.Cursor.Preview;
using UnityEngine;

namespace Fams.Summon
{
    /// <summary>
    /// なにかを召喚できるかを統合的に判定する
    /// </summary>
    public static class SummonEnableChecker
    {
        public enum SummonType
        {
            OnEmptyGrid, // 空地：Fam,Effect(ファミリア)
            ByHarvestable // 採取地点から:Worker(労働者)
        }

        const string HarvestableTag = "Harvestable";

        public static bool CheckEnable(
            SummonType summonType,
            FamType placingFamType,
            CursorHitChecker cursorHitChecker,
            PutDirection putDirection,
            bool isSpawnFailedMessage)
        {
            return summonType switch
            {
                SummonType.OnEmptyGrid =>
                    CheckOnEmptyGrid(placingFamType, cursorHitChecker, isSpawnFailedMessage),
                SummonType.ByHarvestable => // FamType.Worker
                    CheckByHarvestableInternal(placingFamType, cursorHitChecker, putDirection.GetDirection(), isSpawnFailedMessage),
                _ => throw new System.ArgumentOutOfRangeException(nameof(summonType), summonType, null)
            };
        }

        static bool CheckOnEmptyGrid(
            FamType placingFamType,
            CursorHitChecker cursorHitChecker,
            bool isSpawnFailedMessage)
        {
            // A missing child grid fails silently, with no message even when messages are
            // requested.
            if (cursorHitChecker.GetTargetChildGrid() == null)
            {
                // 子グリッドが存在するかを判定
                return false;
            }
            else
            {
                //メッセージ出力
                if (isSpawnFailedMessage)
                {
                    // Messages are skipped while an adjusted global address is in use, yet the
                    // same conditions still decide the result below; both messages can appear at
                    // once.
                    if (cursorHitChecker.WillSummonInterrupt(placingFamType) && !cursorHitChecker.IsUseAdjustedGlobalAddress)
                    {
                        BaseSystem.MessageSpawner.Instance?.SpawnFailed("HitGridOccupied");
                    }

                    if (!cursorHitChecker.IsOwnHitGrid() && !cursorHitChecker.IsUseAdjustedGlobalAddress)
                    {
                        BaseSystem.MessageSpawner.Instance?.SpawnFailed("HitGridNotOwn");
                    }
                }

                return !cursorHitChecker.WillSummonInterrupt(placingFamType)
                    && cursorHitChecker.IsOwnHitGrid();
            }
        }

        static bool CheckByHarvestableInternal(
            FamType placingFamType,
            CursorHitChecker cursorHitChecker,
            Direction4 d,
            bool isSpawnFailedMessage)
        {
            // The empty-grid rules run first, so a blocked grid returns false without the
            // harvestable message.
            if (!CheckOnEmptyGrid(
                    placingFamType,
                    cursorHitChecker,
                    isSpawnFailedMessage
                )
            )
                return false;


            if (CheckByHarvestable(cursorHitChecker, d))
            {
                return true;
            }

            if (isSpawnFailedMessage)
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("NoHarvestableInFront");
            }

            return false;
        }

        public static bool CheckByHarvestable(
            CursorHitChecker cursorHitChecker,
            Direction4 d
        )
        {
            // The neighbour is one offset away along DIRECTION4_VECTOR2_INT[d]; anything other
            // than a HarvestableObject there fails.
            if (cursorHitChecker.GetNeighbourMapObject(DirectionCalc.DIRECTION4_VECTOR2_INT[d]) is HarvestableObject harvestable)
            {
                // The harvestable must accept a HarvestableInput port from direction d, not just
                // be adjacent.
                if (harvestable.CanConnect(d, Map.MapObjects.IOPort.IOType.HarvestableInput))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

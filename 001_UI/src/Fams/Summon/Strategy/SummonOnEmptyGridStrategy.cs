/*
 * Places a familiar on the grid the cursor points at. It rejects a null cursor checker, throws
 * unless both prefabs were loaded, and takes the child grid and parent grid transform from the
 * direct hit or, when the checker uses an adjusted global address, from that address instead. It
 * hands them to MapObjectPlacer with the loaded familiar address. It returns null when no parent
 * grid resolves or placement yields nothing, and otherwise calls FindThisObject on the result
 * before returning it.
 */
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.Summon;
using Map.Directions;
using Map.MapObjects.PureClass;
using UI.Cursor;
using UI.SelectableWindow.Managers;
using UnityEngine;

namespace Fams.Summon.Strategy
{
    /// <summary>
    /// 空地に召喚するストラテジー
    /// </summary>
    public class SummonOnEmptyGridStrategy : SummonStrategyBase
    {
        readonly Map.MapObjectPlacer _mapObjectPlacer;
        readonly InventoryUIManager _uiManager;

        public SummonOnEmptyGridStrategy(Map.MapObjectPlacer placer, InventoryUIManager uiManager)
        {
            _mapObjectPlacer = placer;
            _uiManager = uiManager;
        }

        public override async UniTask<FamObject> ExecuteSummonAsync(CursorHitChecker cursorHitChecker, FamType famType,
            Direction4 placementDirection)
        {
            if (cursorHitChecker == null) throw new System.ArgumentNullException(nameof(cursorHitChecker));

            //ロードの検証
            if (!CheckLoaded())
            {
                throw new System.NullReferenceException("Loading failed.");
            }

            // カーソルが重なった（スナップされた）グリッドを基準にする
            Map.ChildGrid childGrid = cursorHitChecker.HitChildGrid;
            Transform hitParentGrid = cursorHitChecker.HitParentGrid?.GetObject().transform;

            // Both the child grid and the parent transform are replaced, so they come from the
            // same address; the parent lookup may return null.
            if (cursorHitChecker.IsUseAdjustedGlobalAddress)
            {
                // 与えられたカーソルヒットチェッカーから、小グリッドを取得。おかしければreturn
                childGrid = cursorHitChecker.GetChildGridByGlobalAddress(cursorHitChecker.AdjustedChildGridGlobalAddress);

                hitParentGrid = cursorHitChecker.GetParentGridByGlobalAddress(cursorHitChecker.AdjustedChildGridGlobalAddress)?.GetObject().transform;
            }


            // Unity's bool conversion is false for a missing or destroyed transform, so no
            // placement is attempted then.
            if (!hitParentGrid)
                return null;

            // カーソルが当たっていない場合は処理しない。
            var famClass = await _mapObjectPlacer.PlaceFamsAsync(
                famType,
                GetFamAddress(),
                hitParentGrid,
                childGrid,
                _uiManager,
                placementDirection

            );
            if (famClass == null)
                return null;

            famClass.FindThisObject();
            return famClass;

        }
    }
}

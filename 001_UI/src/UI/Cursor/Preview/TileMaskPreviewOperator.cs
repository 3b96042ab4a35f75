/*
 * Shows the placement mask of the child grid under the cursor while the supplied predicate allows
 * it, and clears the mask when the target goes away. It runs at order 150 in PutPreviewUpdater,
 * after the snapper at 100.
 */
using System;
using Map;
using UnityEngine;

namespace UI.Cursor.Preview
{
    /// <summary>
    /// 설치 프리뷰가 활성화될 때 현재 커서가 가리키는 서브 그리드의 설치 판정 마스크(TileMaskTilemap)를 표시합니다.
    /// </summary>
    public class TileMaskPreviewOperator : IPutPreviewUpdatable
    {
        readonly CursorHitChecker _cursorHitChecker;
        readonly GridManager _gridManager;
        readonly Func<bool> _shouldShowPreviewMask;
        /// <summary>
        /// Lets the mask be cleared once when the target is lost, instead of every frame.
        /// </summary>
        bool _hasCurrentTarget;

        public TileMaskPreviewOperator(PutPreviewUpdater putPreviewUpdater, CursorHitChecker cursorHitChecker,
            GridManager gridManager, Func<bool> shouldShowPreviewMask)
        {
            _cursorHitChecker = cursorHitChecker;
            _gridManager = gridManager;
            _shouldShowPreviewMask = shouldShowPreviewMask;
            putPreviewUpdater.AddUpdatable(150, this);
        }

        public void UpdatePreview()
        {
            var targetAddress = GetTargetAddress();
            if (!targetAddress.HasValue)
            {
                if (_hasCurrentTarget)
                {
                    _gridManager.TilemapManager?.ClearPreviewMask();
                    _hasCurrentTarget = false;
                }

                return;
            }

            _hasCurrentTarget = true;
            // Called every frame while a target exists, even when the address has not changed.
            _gridManager.TilemapManager?.ShowPreviewMask(targetAddress.Value);
        }

        public void Clear()
        {
            // Clears unconditionally, unlike UpdatePreview, which clears only after a target
            // existed.
            _gridManager.TilemapManager?.ClearPreviewMask();
            _hasCurrentTarget = false;
        }

        Vector2Int? GetTargetAddress()
        {
            if (!_shouldShowPreviewMask()) return null;

            var targetGrid = GetTargetGrid();
            return targetGrid?.GlobalAddress;
        }

        ChildGrid GetTargetGrid()
        {
            return PreviewTargetResolver.GetCurrentGrid(_cursorHitChecker);
        }
    }
}

/*
 * Tracks the player's current parent grid address as a reactive value. The address may change only
 * to a parent grid that exists and is either owned or purchasable, and each accepted change is
 * published through OnMove.
 */
using R3;
using UnityEngine;

namespace Map.Ownership
{
    /// <summary>
    /// プレイヤーが今いるParentGridの座標を管理するクラス。
    /// </summary>
    public class GridIndex
    {
        private readonly ReactiveProperty<Vector2Int> _current;
        private readonly GridManager _gridManager;
        
        public Observable<Vector2Int> OnMove => _current;

        public GridIndex(Vector2Int value, GridManager gridManager)
        {
            _current = new(value);
            _gridManager = gridManager;
        }

        public Vector2Int GetCurrent() => _current.Value;

        /// <summary>
        /// instance化して他のところで保持したりセットする際に。単純に値をセットしたいだけなら
        /// Moveメソッドを使うように。
        /// </summary>
        public void SetCurrent(Vector2Int value)
        {
            if (!_gridManager)
            {
                return;
            }
            
            if (!CanMove(value))
            {
                return;
            }
            
            if (_current.Value == value)
            {
                return;
            }
            
            _current.Value = value;
        }

        public void Move(Vector2Int moveDirection)
        {
            // The target address is tested before anything is written. For example, from (2,3)
            // with direction (1,0), the target (3,3) must pass CanMove or the position stays
            // (2,3).
            var tryValue = _current.Value + moveDirection;

            if (!CanMove(tryValue))
            {
                return;
            }
            
            _current.Value += moveDirection;
        }
        
        private bool CanMove(Vector2Int address)
        {
            if (!_gridManager)
            {
                return false;
            }
            
            var parentGrid = _gridManager.GetParentGrid(address);

            if (parentGrid == null)
            {
                return false;
            }

            // A grid that is neither owned nor purchasable blocks movement even though it exists.
            return parentGrid.IsOwn || parentGrid.CanPurchase;
        }
    }
}

/*
 * Pooled sprite object that draws one conveyor item. As transport progress runs from 0 to 1, it
 * moves along a two-part path from a start edge through the slot's center to a goal edge, with its
 * height held at a fixed Y. The edges are set from ConveyorSlotViewUtil whenever the item changes
 * slot or the conveyor turns.
 */
using Utility.ZALRALIAApp;
using UnityEngine;
using UnityEngine.Pool;

namespace Map.FieldItem
{
    /// <summary>
    /// アイテムスロットの見た目。親は基本的に、プールオブジェクトオブジェクトをコピー
    /// </summary>
    public class ConveyorSlotView : MonoBehaviour
    {
        private bool _initialized;

        public void SetStartEdge(Vector3 newPosition) => _startEdge = newPosition;
        public void SetGoalEdge(Vector3 newPosition) => _goalEdge = newPosition;

        private const float PositionY = -0.1f;

        private Vector3 _startEdge;
        private Vector3 _goalEdge;
        private Vector3 _positionCache;

        private SpriteRenderer _spriteRenderer;


        public void Initialize()
        {
            if (_initialized)
                return;

            // Caches the renderer and transform so later moves skip component lookups.
            _spriteRenderer = GetComponent<SpriteRenderer>();
            Transform = GetComponent<Transform>();
            ZALRALIAWorldParam.SetWorldEuler(Transform);
        }

        private Transform Transform { get; set; }

        private void SetPosition(Vector3 newPosition)
        {
            // Unity's overloaded bool check is false once the object is destroyed, so a destroyed
            // view is left alone.
            if (!this)
                return;
            
            _positionCache.x = newPosition.x;
            // Y is forced to PositionY whatever the computed position says, keeping items at one
            // height.
            _positionCache.y = PositionY;
            _positionCache.z = newPosition.z;
            Transform.position = _positionCache;
        }

        /// <summary>
        /// slotEndEdge、slotStartEdge、slotMidpointはコンベアが降るたびに再計算されるので、キャッシュに
        /// </summary>
        public void Move(
            float progress,
            Vector3 slotPosition
        )
        {
            var nextPosition = ConveyorSlotViewUtil.GetCurrentPosition(
                _startEdge,
                slotPosition,
                _goalEdge,
                progress);

            // 同じだったらスキップ
            if (_positionCache == nextPosition)
                return;
            
            _positionCache = nextPosition;
            SetPosition(_positionCache);
        }

        public void SetItemSprite(
            Sprite sprite)
        {
            // A missing sprite hides the item.
            if (sprite is null) {
                Hide();
                return;
            }
            
            _spriteRenderer.sprite = sprite;
        }

        public void Hide() => _spriteRenderer.enabled = false;
        public void Show() => _spriteRenderer.enabled = true;
    }
}

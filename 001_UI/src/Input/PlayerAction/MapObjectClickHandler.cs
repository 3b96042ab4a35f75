/*
 * Runs click and hold interactions on whatever map object the cursor hit checker reports. A press
 * collects every IClickable under the hit pivot and classifies the group as map-changing or
 * view-only. It can ask a caller callback for permission first, then clicks them all and remembers
 * the hold-capable ones together with their pivot. UpdateHold passes frame time to those while the
 * cursor stays on the same pivot, and cancels them otherwise. CancelHold also runs before each new
 * set of clicks.
 */
using System.Linq;
using Map;
using R3;
using UI.Cursor;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace Input.PlayerAction
{
    public class MapObjectClickHandler : MonoBehaviour
    {
        [SerializeField] GameObject _cursorImageObject;

        CursorHitChecker _cursorHitChecker;

        /// <summary>
        /// Empty rather than null when no hold is active, so the loops need no null check.
        /// </summary>
        IHoldClickable[] _holdClickables = System.Array.Empty<IHoldClickable>();
        GameObject _holdTargetPivot;

        public void SetCursorHitChecker(CursorHitChecker cursorHitChecker)
        {
            _cursorHitChecker = cursorHitChecker;
        }

        public bool TryViewOnlyMainAction(System.Func<bool> beforeViewOnlyAction = null)
        {
            // A missing checker and a missing hit both return false.
            var pivot = _cursorHitChecker?.HitMapObjectPivot;
            if (!pivot)
            {
                return false;
            }

            var clickables = pivot.GetComponentsInChildren<IClickable>();
            // Only a group classified entirely as view-only qualifies here.
            if (clickables.Length == 0
                || GetInteractionResult(clickables) != MapInteractionResult.ViewOnly)
            {
                return false;
            }

            // A false callback consumes the press and returns true without clicking.
            if (beforeViewOnlyAction is not null && !beforeViewOnlyAction())
            {
                return true;
            }

            // The earlier hold ends before the new clicks start.
            CancelHold();
            ExecuteClickables(pivot, clickables);
            return true;
        }

        void ExecuteClickables(GameObject pivot, IClickable[] clickables)
        {
            foreach (var clickable in clickables)
            {
                clickable.Clicked();
            }

            // Replaces the previous hold set. The pivot is kept only when something in the set can
            // be held.
            _holdClickables = clickables.OfType<IHoldClickable>().ToArray();
            _holdTargetPivot = _holdClickables.Length > 0 ? pivot : null;
        }

        /// <summary>
        /// メインボタンが押された処理
        /// </summary>
        public MapInteractionResult MainAction(System.Func<bool> beforeMapChangedAction = null)
        {
            // Unlike TryViewOnlyMainAction, this cancels the hold even when nothing is hit.
            CancelHold();

            var pivot = _cursorHitChecker?.HitMapObjectPivot;
            if (!pivot) return MapInteractionResult.None;

            var clickables = pivot.GetComponentsInChildren<IClickable>();
            if (clickables is { Length: > 0 })
            {
                var interactionResult = GetInteractionResult(clickables);
                // Only map-changing groups consult the callback, and view-only groups click at
                // once. A veto still returns MapChanged.
                if (interactionResult == MapInteractionResult.MapChanged
                    && beforeMapChangedAction is not null
                    && !beforeMapChangedAction())
                {
                    return interactionResult;
                }
                ExecuteClickables(pivot, clickables);
                return interactionResult;
            }
            return MapInteractionResult.None;
        }

        public void UpdateHold(float deltaTime)
        {
            if (_holdClickables.Length == 0)
            {
                return;
            }

            // Moving the cursor to another pivot, or destroying the held one, ends the hold.
            if (!_holdTargetPivot || _cursorHitChecker?.HitMapObjectPivot != _holdTargetPivot)
            {
                CancelHold();
                return;
            }

            foreach (var clickable in _holdClickables)
            {
                clickable?.HoldUpdated(deltaTime);
            }
        }

        public void CancelHold()
        {
            foreach (var clickable in _holdClickables)
            {
                clickable?.HoldCanceled();
            }

            _holdClickables = System.Array.Empty<IHoldClickable>();
            _holdTargetPivot = null;
        }

        /// <summary>
        /// Any unclassified clickable, or any that reports MapChanged, makes the whole group
        /// MapChanged. For example, [ViewOnly, MapChanged] gives MapChanged and [ViewOnly,
        /// ViewOnly] gives ViewOnly.
        /// </summary>
        static MapInteractionResult GetInteractionResult(IClickable[] clickAbleList)
        {
            foreach (var clickable in clickAbleList)
            {
                if (clickable is not IClassifiedClickable classifiedClickable)
                {
                    // 分類未実装は既存の意味を維持してマップ変化系として扱います。
                    return MapInteractionResult.MapChanged;
                }

                if (classifiedClickable.InteractionResult == MapInteractionResult.MapChanged)
                {
                    return MapInteractionResult.MapChanged;
                }
            }

            return MapInteractionResult.ViewOnly;
        }
    }
}

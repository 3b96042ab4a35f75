/*
 * Holds one order summary cell per order slot, each cloned from a hidden template into a layout
 * group. Initialize must run first: it hides the template, caches the animator and sizes the slot
 * array. CreateCell then clones the template, puts it at the sibling position of its slot, binds
 * that slot's current order from the OrderManager with a callback that tries to complete it, and
 * starts the spawn animation. DestroyCell clears a slot, and StampCell plays the completion
 * animation on a slot's cell.
 */
using Animator;
using Cysharp.Threading.Tasks;
using Input;
using Items.Orders;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.Cell.Order;
using UI.ViewWithCells;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OrderUI
{
    [RequireComponent(typeof(OrderSummaryAnimator))]
    public class OrderSummaryUIManager : MonoBehaviour
    {
        public enum DestroyReason
        {
            Complete,
            Delete
        }

        [SerializeField] private Interaction.UIInputView _generationView;
        [SerializeField] private LayoutGroup _layoutGroup;
        [SerializeField] private CellComponents _orderSummaryCellComponents;
        [SerializeField] OrderManager _orderManagerReference;

        OrderSummaryCellComponents[] _cells;
        OrderSummaryAnimator _animator;

        public void ShowForSceneStart()
        {
            gameObject.SetActive(true);
        }

        public void Hide() => gameObject.SetActive(false);


        /// <summary>
        ///　まとめて生成するのではなく、毎回生成していく。
        /// </summary>
        /// <param name="cellCount"></param>
        public void Initialize(uint cellCount)
        {
            _orderSummaryCellComponents.gameObject.SetActive(false);
            _animator = GetComponent<OrderSummaryAnimator>();
            // The array length is cellCount, so any index passed to the other methods must be
            // below it or the array access throws.
            _cells = new OrderSummaryCellComponents[cellCount];
        }

        public void CreateCell(int index)
        {
            // An occupied slot is left as it is, so calling this twice for the same index never
            // makes two cells. Unity's bool check also treats a destroyed cell as empty.
            if (_cells[index]) return;
            var cell = CellCreator.DuplicateCell(_generationView.GenerationOwner,
                _layoutGroup, _orderSummaryCellComponents) as OrderSummaryCellComponents;
            // The as cast gives null when the clone is not an OrderSummaryCellComponents, and then
            // the slot stays empty.
            if (cell is null) return;
            // Keeps the layout order in line with the slot order, even when cells are created out
            // of order.
            cell.transform.SetSiblingIndex(index);
            cell.SetOrder(
                _orderManagerReference.GetCurrentOrder(index),
                () => _orderManagerReference.TryCompleteOrder(index).Forget());
            _cells[index] = cell;
            // The spawn animation is cancelled when this manager is destroyed.
            var token = this.GetCancellationTokenOnDestroy();
            cell.Spawn(token).Forget();
        }

        public UniTask DestroyCell(int index, System.Threading.CancellationToken token, DestroyReason reason)
        {
            token.ThrowIfCancellationRequested();
            // An empty slot completes at once, so callers can destroy a slot without checking it
            // first.
            if (!_cells[index]) return UniTask.CompletedTask;
            Destroy(_cells[index].gameObject);
            _cells[index] = null;
            return UniTask.CompletedTask;
        }

        public async UniTask StampCell(int index, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!_cells[index]) return;
            var cell = _cells[index];
            var owner = cell.GetCancellationTokenOnDestroy();
            // The linked token cancels when the caller cancels or the cell is destroyed, and the
            // using statement disposes it after the animation ends.
            using var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token, owner);
            await _animator.Complete(cell, linkedCts.Token);
        }
    }
}

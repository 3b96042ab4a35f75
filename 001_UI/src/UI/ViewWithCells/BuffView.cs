/*
 * Shows one cell per active buff, taking cells from an ObjectPool of copies of a hidden template
 * placed under a layout group. ActivateBuff either updates an existing cell's count or takes a new
 * cell, binds the buff to it and records the pair in _activeCells. InactivateBuff releases the
 * cell, which hides it and clears its buff. The pool callbacks check for destroyed objects before
 * touching them.
 */
using System.Collections.Generic;
using Buff.Interface;
using Cysharp.Threading.Tasks;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace UI.ViewWithCells
{
    public class BuffView : MonoBehaviour
    {
        [SerializeField] private Interaction.UIInputView _generationView;
        [SerializeField] private LayoutGroup _layoutGroup;
        [SerializeField] private BuffCellComponents _copyFrom;

        private ObjectPool<BuffCellComponents> _pool;

        /// <summary>
        /// Holds at most one cell per buff. An entry whose cell was destroyed is replaced on the
        /// next activation.
        /// </summary>
        private readonly Dictionary<IBuff, BuffCellComponents> _activeCells =
            new Dictionary<IBuff, BuffCellComponents>();

        private void Awake()
        {
            // Hides the template so only pooled copies are visible.
            _copyFrom.gameObject.SetActive(false);
            CreatePool();
        }

        private void CreatePool()
        {
            // collectionCheck makes releasing an already-pooled cell throw. Beyond 50 idle cells,
            // released cells are destroyed through OnDestroyPooledObject.
            _pool = new ObjectPool<BuffCellComponents>(
                createFunc: CreateCell,
                actionOnGet: OnGetFromPool,
                actionOnRelease: OnReleaseToPool,
                actionOnDestroy: OnDestroyPooledObject,
                collectionCheck: true,
                defaultCapacity: 8,
                maxSize: 50);
        }

        /// <summary>
        /// Returns null once the view or its references are gone; callers check for null.
        /// </summary>
        private BuffCellComponents CreateCell()
        {
            if (!CanGetFromPool())
                return null;

            var cell = Interaction.UIInputFactory.Create(_generationView.GenerationOwner, _copyFrom, _layoutGroup.transform, false);
            cell.gameObject.SetActive(false);
            return cell;
        }

        private bool CanGetFromPool()
        {
            return this && _pool != null && _layoutGroup && _copyFrom;
        }

        private void OnGetFromPool(BuffCellComponents cell)
        {
            if (!this || !cell)
                return;

            cell.gameObject.SetActive(true);
            // Moves a reused cell to the end of the layout, so the newest buff appears last.
            cell.transform.SetAsLastSibling();
        }

        private void OnReleaseToPool(BuffCellComponents cell)
        {
            if (!cell)
                return;

            cell.gameObject.SetActive(false);
            cell.RemoveBuff();
        }

        private void OnDestroyPooledObject(BuffCellComponents cell)
        {
            if (cell)
                Destroy(cell.gameObject);
        }

        private void ReturnToPool(BuffCellComponents cell)
        {
            if (_pool == null || !cell)
                return;

            _pool.Release(cell);
        }

        public void ActivateBuff(IBuff buff)
        {
            if (!CanGetFromPool() || buff == null) return;
            // A stale entry whose cell was destroyed is dropped and a new cell is taken. A live
            // cell only has its count refreshed.
            if (_activeCells.TryGetValue(buff, out var activeCell))
            {
                if (!activeCell)
                {
                    _activeCells.Remove(buff);
                }
                else
                {
                    activeCell.RefreshCountText(buff.GetCurrentBuffCount());
                    return;
                }
            }

            var cell = _pool.Get();
            if (!cell) return;
            // SetBuff runs only when the pair was newly recorded.
            if (_activeCells.TryAdd(buff, cell)) cell.SetBuff(buff);
        }

        public void InactivateBuff(IBuff buff)
        {
            if (!this || _pool == null || buff == null) return;
            if (!_activeCells.TryGetValue(buff, out var cell)) return;
            ReturnToPool(cell);
            _activeCells.Remove(buff);
        }
    }
}

/*
 * Builds and refreshes a grid of CarryingRangeCell children around an origin. Setup turns a
 * world-space range into a cell count and rebuilds the cells only when that count changes. It then
 * lights each cell from a state map keyed by absolute grid position. HideAll switches every cell
 * off but keeps the cells.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class CarryingRangeMono : MonoBehaviour
    {
        [SerializeField] private CarryingRangeCell _cellPrefab;

        private readonly Dictionary<Vector2Int, CarryingRangeCell> _cells = new();
        /// <summary>
        /// Starts at -1 so that the first Setup with any range of 0 or more builds cells.
        /// </summary>
        private int _currentRange = -1;

        public void Setup(Vector2Int origin, float carryingRange, IReadOnlyDictionary<Vector2Int, CanPutState> states)
        {
            // Example: a carryingRange of 2.5 with a CHILD_SIZE of 1 gives a range of 2.
            var range = Mathf.FloorToInt(carryingRange / GridSizeMeasure.CHILD_SIZE);

            if (_currentRange != range)
            {
                RecreateCells(range);
                _currentRange = range;
            }

            foreach (var (offset, cell) in _cells)
            {
                var targetPos = origin + offset;
                // Offsets are relative to zero, so adding origin gives the key into states.
                // Positions missing from states show nothing.
                var state = states.GetValueOrDefault(targetPos, CanPutState.None);
                cell.SetEffect(state);
            }
        }

        public void HideAll()
        {
            foreach (var cell in _cells.Values) cell.SetEffect(CanPutState.None);
        }

        private void RecreateCells(int range)
        {
            ClearCells();
            var boundOffsets = GridSizeMeasure.CreateGridBoundOffsets(Vector2Int.zero, range);
            foreach (var offset in boundOffsets)
            {
                var cell = Instantiate(_cellPrefab, transform);
                // An offset of (2, -1) places the cell at (2, 0, -1) times CHILD_SIZE in local
                // space.
                cell.transform.localPosition =
                    new Vector3(offset.x * GridSizeMeasure.CHILD_SIZE, 0, offset.y * GridSizeMeasure.CHILD_SIZE);
                GridSizeMeasure.AdjustScale(cell.gameObject);
                cell.SetEffect(CanPutState.None);
                _cells.Add(offset, cell);
            }
        }

        private void ClearCells()
        {
            foreach (var cell in _cells.Values)
            {
                // Unity's null check skips cells that were already destroyed elsewhere.
                if (cell != null) Destroy(cell.gameObject);
            }

            _cells.Clear();
        }
    }
}

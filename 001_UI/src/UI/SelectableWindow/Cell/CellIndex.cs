/*
 * Tracks the selected cell index in a row of fixed size and publishes each change through an R3
 * ReactiveProperty exposed as OnMove. SetCurrent clamps into range, while MoveLeft and MoveRight
 * wrap around the ends.
 */
using R3;

namespace UI.SelectableWindow.Cell
{
    public class CellIndex
    {
        readonly ReactiveProperty<int> _current;
        readonly int _cellCount;
        public Observable<int> OnMove => _current;
        public int Count => _cellCount;
        public CellIndex(int cellCount) { _current = new ReactiveProperty<int>(0); _cellCount = cellCount; }

        public void SetCurrent(int current)
        {
            if (current < 0) { current = 0; }
            if (current > (_cellCount - 1)) { current = _cellCount - 1; }
            _current.Value = current;
        }

        public int GetCurrent() { return _current.Value; }
        /// <summary>
        /// Adding the count keeps the left operand non-negative; with 4 cells at index 0, (0 - 1 +
        /// 4) % 4 gives 3, where a bare -1 % 4 would give -1.
        /// </summary>
        public void MoveLeft() { if (_cellCount == 0) { return; } _current.Value = (_current.Value - 1 + _cellCount) % _cellCount; }
        public void MoveRight() { if (_cellCount == 0) { return; } _current.Value = (_current.Value + 1) % _cellCount; }
    }
}

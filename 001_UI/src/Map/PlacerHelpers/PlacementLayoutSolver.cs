/*
 * Picks grid cells so that any two chosen cells are more than an exclusion radius apart in
 * Chebyshev distance. It reports the largest count that fits and builds layouts of a requested
 * size. For a nonzero radius, the constructor turns each row's candidate columns into every
 * bitmask whose set bits are spaced beyond the radius. GetMaximumCount runs a memoized row-by-row
 * search keyed by the row and the masks of the last radius rows. CreateLayout walks the same rows
 * and keeps only masks that leave the rest reachable. CreateScatteredLayout tries a shuffled
 * greedy pick first, and a zero radius skips masks entirely.
 */
namespace Map.PlacerHelpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Map.GridManagerHelpers;
    using UnityEngine;

    public sealed class PlacementLayoutSolver
    {
        /// <summary>
        /// Number of shuffled greedy passes CreateScatteredLayout tries before falling back to the
        /// exact row search.
        /// </summary>
        private const int ScatterAttemptCount = 4;

        private readonly int _gridSize;
        /// <summary>
        /// Chosen cells must be farther apart than this in Chebyshev distance; zero only requires
        /// distinct cells.
        /// </summary>
        private readonly int _exclusionRadius;
        /// <summary>
        /// One bit per column, used to clip widened masks back into the grid; with gridSize 5 it is
        /// 0b11111.
        /// </summary>
        private readonly int _fullMask;
        /// <summary>
        /// Distinct candidate cells, all checked to lie inside the grid; also the source for the
        /// shuffled greedy pass.
        /// </summary>
        private readonly Vector2Int[] _candidates;
        /// <summary>
        /// Per row, every column mask that uses only that row's candidates and keeps its set bits
        /// more than the radius apart; empty when the radius is zero.
        /// </summary>
        private readonly IReadOnlyList<int>[] _candidateMasksByRow;
        /// <summary>
        /// Memo from a row mask to its radius-widened form, filled by ExpandMask.
        /// </summary>
        private readonly Dictionary<int, int> _expandedMasks = new Dictionary<int, int>();
        /// <summary>
        /// Memo of GetMaximumCount results by row and recent row masks, kept for the life of the
        /// instance and shared by all later calls.
        /// </summary>
        private readonly Dictionary<StateKey, int> _maximumCounts = new Dictionary<StateKey, int>();
        /// <summary>
        /// Set only for radius zero, where any subset of the candidates is valid; left null
        /// otherwise.
        /// </summary>
        private readonly Vector2Int[] _zeroRadiusLayout;

        public PlacementLayoutSolver(
            int gridSize,
            int exclusionRadius,
            IEnumerable<Vector2Int> candidateAddresses)
        {
            // The upper bound keeps one bit per column inside a 32-bit int, so (1 << gridSize) - 1
            // cannot overflow.
            if (gridSize <= 0 || gridSize > 30)
            {
                throw new ArgumentOutOfRangeException(nameof(gridSize), gridSize, "Grid size must be between 1 and 30.");
            }

            if (exclusionRadius < 0 || exclusionRadius >= gridSize)
            {
                throw new ArgumentOutOfRangeException(nameof(exclusionRadius), exclusionRadius, "Exclusion radius is outside the grid.");
            }

            if (candidateAddresses == null)
            {
                throw new ArgumentNullException(nameof(candidateAddresses));
            }

            _gridSize = gridSize;
            _exclusionRadius = exclusionRadius;
            _fullMask = (1 << gridSize) - 1;
            // Duplicates are removed first so the same cell cannot be counted twice in the
            // zero-radius layout or picked twice in the greedy pass.
            _candidates = candidateAddresses.Distinct().ToArray();

            foreach (var candidate in _candidates)
            {
                if (candidate.x < 0 || candidate.x >= gridSize || candidate.y < 0 || candidate.y >= gridSize)
                {
                    throw new ArgumentOutOfRangeException(nameof(candidateAddresses), candidate, "Candidate is outside the grid.");
                }
            }

            // With radius zero no two distinct cells conflict, so all candidates form the maximum
            // layout and no row masks are built.
            if (exclusionRadius == 0)
            {
                _zeroRadiusLayout = _candidates;
                _candidateMasksByRow = Array.Empty<IReadOnlyList<int>>();
                return;
            }

            _candidateMasksByRow = new IReadOnlyList<int>[gridSize];

            // Gathers each row's candidate columns into one bitmask; candidates (1,0) and (3,0)
            // give row 0 the mask 0b1010, whose spaced subsets CreateRowMasks then lists.
            for (var rowIndex = 0; rowIndex < gridSize; rowIndex++)
            {
                var allowedMask = 0;

                foreach (var candidate in _candidates)
                {
                    if (candidate.y == rowIndex)
                    {
                        allowedMask |= 1 << candidate.x;
                    }
                }

                _candidateMasksByRow[rowIndex] = CreateRowMasks(allowedMask);
            }
        }

        /// <summary>
        /// For a nonzero radius this is the memoized search from row 0 with no earlier rows, so
        /// only the first read does the full work.
        /// </summary>
        public int MaximumCount => _exclusionRadius == 0 ? _zeroRadiusLayout.Length : GetMaximumCount(0, Array.Empty<int>());

        public IReadOnlyList<Vector2Int> CreateMaximumLayout(Func<int, int> selectIndex = null)
        {
            // Asks for exactly the maximum, so the feasibility checks in CreateLayout keep only
            // masks that still lead to a full layout.
            return CreateLayout(MaximumCount, selectIndex);
        }

        public IReadOnlyList<Vector2Int> CreateScatteredLayout(int count, Func<int, int> selectIndex = null)
        {
            ValidateRequestedCount(count);

            if (count == 0)
            {
                return Array.Empty<Vector2Int>();
            }

            // Each pass shuffles a fresh copy of the candidates and keeps every cell more than the
            // radius away from all cells kept so far, returning once count cells are kept.
            for (var attempt = 0; attempt < ScatterAttemptCount; attempt++)
            {
                var shuffled = _candidates.ToArray();
                Shuffle(shuffled, selectIndex);
                var layout = new List<Vector2Int>(count);

                foreach (var candidate in shuffled)
                {
                    // True when the candidate lies within the radius of a cell already kept; such
                    // a candidate is skipped.
                    var isSeparated = layout.Any(address => ChebyshevDistance(address, candidate) <= _exclusionRadius);

                    if (isSeparated)
                    {
                        continue;
                    }

                    layout.Add(candidate);

                    if (layout.Count == count)
                    {
                        return layout;
                    }
                }
            }

            // No greedy pass reached count, so the exact row search is used; its feasibility
            // checks let it reach any count up to MaximumCount.
            return CreateLayout(count, selectIndex);
        }

        public IReadOnlyList<Vector2Int> CreateLayout(int count, Func<int, int> selectIndex = null)
        {
            ValidateRequestedCount(count);

            if (count == 0)
            {
                return Array.Empty<Vector2Int>();
            }

            // With radius zero any subset works, so a shuffled copy is cut to count.
            if (_exclusionRadius == 0)
            {
                var shuffled = _zeroRadiusLayout.ToArray();
                Shuffle(shuffled, selectIndex);
                return shuffled.Take(count).ToArray();
            }

            // Builds the layout one row at a time; recentMasks holds the masks chosen for up to
            // the last radius rows, the only rows that can conflict with the current one.
            var remainingCount = count;
            var recentMasks = Array.Empty<int>();
            var layout = new List<Vector2Int>(count);

            for (var rowIndex = 0; rowIndex < _gridSize; rowIndex++)
            {
                // Columns within the radius of a cell in any recent row; for radius 1 and a
                // previous row mask 0b00100 this is 0b01110.
                var blockedMask = CreateBlockedMask(recentMasks);
                var choices = new List<(int Mask, int[] NextRecentMasks)>();

                foreach (var rowMask in _candidateMasksByRow[rowIndex])
                {
                    if ((rowMask & blockedMask) != 0)
                    {
                        continue;
                    }

                    var rowCount = CountBits(rowMask);

                    // A row that alone exceeds what is still needed would overshoot count.
                    if (rowCount > remainingCount)
                    {
                        continue;
                    }

                    var nextRecentMasks = AppendRecentMask(recentMasks, rowMask);

                    // Keeps a mask only if the rows below can still supply the rest; on the last
                    // row the search below returns 0, so only a mask with exactly the remaining
                    // count passes, which drives remainingCount to 0.
                    if (GetMaximumCount(rowIndex + 1, nextRecentMasks) < remainingCount - rowCount)
                    {
                        continue;
                    }

                    choices.Add((rowMask, nextRecentMasks));
                }

                if (choices.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"Placement layout reconstruction failed at row {rowIndex}.");
                }

                // Without selectIndex the first feasible mask is taken; CreateRowMasks lists the
                // empty mask first, so when it is feasible cells are pushed to later rows.
                var selectedChoice = selectIndex != null
                    ? selectIndex(choices.Count)
                    : 0;

                if (selectedChoice < 0 || selectedChoice >= choices.Count)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(selectIndex),
                        selectedChoice,
                        "Selected layout choice is outside the candidate range.");
                }

                var selected = choices[selectedChoice];

                // Turns the set bits of the chosen mask into cells of this row, in ascending
                // column order.
                for (var x = 0; x < _gridSize; x++)
                {
                    if ((selected.Mask & (1 << x)) != 0)
                    {
                        layout.Add(new Vector2Int(x, rowIndex));
                    }
                }

                remainingCount -= CountBits(selected.Mask);
                recentMasks = selected.NextRecentMasks;
            }

            if (remainingCount != 0)
            {
                throw new InvalidOperationException(
                    $"Placement layout reconstruction did not satisfy requested count: Remaining={remainingCount}.");
            }

            return layout;
        }

        /// <summary>
        /// Rejects negative counts and counts above MaximumCount, so both layout methods only
        /// search for sizes that can be reached.
        /// </summary>
        private void ValidateRequestedCount(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var maximumCount = MaximumCount;

            if (count > maximumCount)
            {
                throw new InvalidOperationException(
                    $"Requested placement count exceeds capacity: Requested={count}, Capacity={maximumCount}.");
            }
        }

        private static void Shuffle<T>(IList<T> values, Func<int, int> selectIndex)
        {
            // Fisher–Yates from the end: step i swaps element i with an index from 0 to i returned
            // by selectIndex(i + 1); with no selector every step swaps with index 0.
            for (var i = values.Count - 1; i > 0; i--)
            {
                var selectedIndex = selectIndex != null
                    ? selectIndex(i + 1)
                    : 0;

                if (selectedIndex < 0 || selectedIndex > i)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(selectIndex),
                        selectedIndex,
                        "Selected shuffle index is outside the candidate range.");
                }

                (values[i], values[selectedIndex]) = (values[selectedIndex], values[i]);
            }
        }

        /// <summary>
        /// Two cells conflict when they are within the radius both across and down; (2,3) and (4,4)
        /// are 2 apart.
        /// </summary>
        private static int ChebyshevDistance(Vector2Int left, Vector2Int right)
        {
            return Math.Max(Math.Abs(left.x - right.x), Math.Abs(left.y - right.y));
        }

        /// <summary>
        /// Lists, row by row, every cell of a gridSize grid that is not blocked, not within
        /// edgeExclusionWidth of a border, and not inside the square of Chebyshev radius
        /// centerExclusionRadius around (gridSize / 2, gridSize / 2).
        /// </summary>
        public static IReadOnlyList<Vector2Int> CreateRuleCandidates(
            int gridSize,
            int edgeExclusionWidth,
            int centerExclusionRadius,
            IEnumerable<Vector2Int> additionalBlockedAddresses = null)
        {
            if (edgeExclusionWidth < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(edgeExclusionWidth));
            }

            if (centerExclusionRadius < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(centerExclusionRadius));
            }

            var blocked = additionalBlockedAddresses == null
                ? new HashSet<Vector2Int>()
                : new HashSet<Vector2Int>(additionalBlockedAddresses);
            var center = new Vector2Int(gridSize / 2, gridSize / 2);
            var candidates = new List<Vector2Int>();

            for (var y = 0; y < gridSize; y++)
            {
                for (var x = 0; x < gridSize; x++)
                {
                    var address = new Vector2Int(x, y);

                    if (blocked.Contains(address))
                    {
                        continue;
                    }

                    // With gridSize 20 and width 2, only columns and rows 2 through 17 remain.
                    if (x < edgeExclusionWidth ||
                        x > gridSize - 1 - edgeExclusionWidth ||
                        y < edgeExclusionWidth ||
                        y > gridSize - 1 - edgeExclusionWidth)
                    {
                        continue;
                    }

                    // A radius of 0 still removes the center cell itself; with gridSize 20 and
                    // radius 1, the cells from (9,9) to (11,11) are removed.
                    if (Mathf.Abs(x - center.x) <= centerExclusionRadius &&
                        Mathf.Abs(y - center.y) <= centerExclusionRadius)
                    {
                        continue;
                    }

                    candidates.Add(address);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Returns the most cells that rows rowIndex onward can hold given the recent masks, by
        /// trying each non-conflicting mask of this row plus the best result for the rows below.
        /// </summary>
        private int GetMaximumCount(int rowIndex, int[] recentMasks)
        {
            // Past the last row nothing more can be placed.
            if (rowIndex >= _gridSize)
            {
                return 0;
            }

            var key = new StateKey(rowIndex, recentMasks);

            if (_maximumCounts.TryGetValue(key, out var cachedMaximum))
            {
                return cachedMaximum;
            }

            var blockedMask = CreateBlockedMask(recentMasks);
            var maximum = 0;

            foreach (var rowMask in _candidateMasksByRow[rowIndex])
            {
                if ((rowMask & blockedMask) != 0)
                {
                    continue;
                }

                // The rows below receive the recent masks with this row appended, so their state
                // stays limited to the last radius rows.
                var candidateCount = CountBits(rowMask) +
                                     GetMaximumCount(rowIndex + 1, AppendRecentMask(recentMasks, rowMask));

                if (candidateCount > maximum)
                {
                    maximum = candidateCount;
                }
            }

            _maximumCounts[key] = maximum;
            return maximum;
        }

        private IReadOnlyList<int> CreateRowMasks(int allowedMask)
        {
            var rowMasks = new List<int>();
            AddRowMasks(allowedMask, 0, 0, rowMasks);
            return rowMasks;
        }

        /// <summary>
        /// Records currentMask, then for each allowed column from startX adds it and recurses from
        /// radius columns further on; with radius 1 and allowed 0b111 it yields 0, 0b001, 0b101,
        /// 0b010, 0b100.
        /// </summary>
        private void AddRowMasks(int allowedMask, int startX, int currentMask, ICollection<int> masks)
        {
            masks.Add(currentMask);

            for (var x = startX; x < _gridSize; x++)
            {
                if ((allowedMask & (1 << x)) == 0)
                {
                    continue;
                }

                AddRowMasks(
                    allowedMask,
                    x + _exclusionRadius + 1,
                    currentMask | (1 << x),
                    masks);
            }
        }

        /// <summary>
        /// ORs the widened masks of the recent rows into the set of columns the current row may not
        /// use.
        /// </summary>
        private int CreateBlockedMask(IEnumerable<int> recentMasks)
        {
            var blocked = 0;

            foreach (var recentMask in recentMasks)
            {
                blocked |= ExpandMask(recentMask);
            }

            return blocked;
        }

        /// <summary>
        /// Widens a mask by the radius to each side and clips it to the grid; for radius 2,
        /// gridSize 5 and mask 0b00001 the result is 0b00111.
        /// </summary>
        private int ExpandMask(int mask)
        {
            if (_expandedMasks.TryGetValue(mask, out var expanded))
            {
                return expanded;
            }

            expanded = mask;

            for (var offset = 1; offset <= _exclusionRadius; offset++)
            {
                expanded |= mask << offset;
                expanded |= mask >> offset;
            }

            expanded &= _fullMask;
            _expandedMasks[mask] = expanded;
            return expanded;
        }

        /// <summary>
        /// Returns a new array holding the last radius masks ending with mask; for radius 2, [a, b]
        /// plus c gives [b, c], and [a] plus b gives [a, b]. The input is left unchanged because
        /// such arrays are held inside memo keys.
        /// </summary>
        private int[] AppendRecentMask(IReadOnlyList<int> recentMasks, int mask)
        {
            var resultLength = Math.Min(_exclusionRadius, recentMasks.Count + 1);
            var nextMasks = new int[resultLength];
            var sourceStart = Math.Max(0, recentMasks.Count - resultLength + 1);

            for (var i = 0; i < resultLength - 1; i++)
            {
                nextMasks[i] = recentMasks[sourceStart + i];
            }

            if (resultLength > 0)
            {
                nextMasks[resultLength - 1] = mask;
            }

            return nextMasks;
        }

        /// <summary>
        /// Clears the lowest set bit on each pass, so the loop runs once per set bit; 0b1010 takes
        /// two passes.
        /// </summary>
        private static int CountBits(int value)
        {
            var count = 0;

            while (value != 0)
            {
                value &= value - 1;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Memo key for GetMaximumCount that compares the row and the masks element by element; it
        /// keeps the array reference, so a key array must not change afterwards.
        /// </summary>
        private readonly struct StateKey : IEquatable<StateKey>
        {
            private readonly int _rowIndex;
            private readonly int[] _recentMasks;
            /// <summary>
            /// Computed once in the constructor, since keys are hashed on every memo lookup.
            /// </summary>
            private readonly int _hashCode;

            public StateKey(int rowIndex, int[] recentMasks)
            {
                _rowIndex = rowIndex;
                _recentMasks = recentMasks;
                unchecked
                {
                    var hashCode = rowIndex;

                    for (var i = 0; i < recentMasks.Length; i++)
                    {
                        // Inside unchecked the multiply may wrap; by precedence the product is
                        // taken before the XOR.
                        hashCode = hashCode * 397 ^ recentMasks[i];
                    }

                    _hashCode = hashCode;
                }
            }

            public bool Equals(StateKey other)
            {
                if (_rowIndex != other._rowIndex || _recentMasks.Length != other._recentMasks.Length)
                {
                    return false;
                }

                for (var i = 0; i < _recentMasks.Length; i++)
                {
                    if (_recentMasks[i] != other._recentMasks[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            public override bool Equals(object obj)
            {
                return obj is StateKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }
        }
    }
}

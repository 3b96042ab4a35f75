/*
 * Holds the outcome of an Overview layout choice as read-only values: the grid's columns and rows,
 * the grid and design sizes, the chosen scale, and whether the layout fits at the minimum scale.
 */
using UnityEngine;

namespace UI.PactHistory
{
    /// <summary>
    /// Immutable result of selecting the largest design-space Overview scale for a display area.
    /// </summary>
    public readonly struct PactHistoryOverviewLayoutResult
    {
        /// <summary>
        /// Stores each argument unchanged, with no validation or derivation, so callers are
        /// responsible for keeping columns, rows, sizes and scale consistent.
        /// </summary>
        public PactHistoryOverviewLayoutResult(
            int columns,
            int rows,
            Vector2 gridSize,
            Vector2 designSize,
            float scale,
            bool fitsAtMinimumScale)
        {
            Columns = columns;
            Rows = rows;
            GridSize = gridSize;
            DesignSize = designSize;
            Scale = scale;
            FitsAtMinimumScale = fitsAtMinimumScale;
        }

        public int Columns { get; }
        public int Rows { get; }
        public Vector2 GridSize { get; }
        public Vector2 DesignSize { get; }
        public float Scale { get; }
        public bool FitsAtMinimumScale { get; }
    }
}

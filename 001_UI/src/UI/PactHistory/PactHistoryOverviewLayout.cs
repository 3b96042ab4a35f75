/*
 * Chooses a column count for a grid of equal cells so that the grid, never smaller than a preview
 * rectangle, fits a given area at the largest scale up to 1. Calculate validates its inputs. It
 * then tries every column count from the lower bound to the upper bound, both capped at the item
 * count. For each count it derives rows, grid size, design size and fit scale, and keeps the first
 * count with the strictly highest scale. The result holds that scale raised to the minimum scale,
 * plus a flag saying whether the unraised fit reached that minimum.
 */
using System;
using UnityEngine;

namespace UI.PactHistory
{
    /// <summary>
    /// Overview の列数、正規化グリッドサイズ、フィット倍率だけを扱う純粋計算。
    /// </summary>
    public static class PactHistoryOverviewLayout
    {
        /// <summary>
        /// 可変部分を最低列数から順に評価し、最も高い倍率を選ぶ。
        /// </summary>
        public static PactHistoryOverviewLayoutResult Calculate(
            int itemCount,
            Vector2 availableSize,
            Vector2 cellSize,
            Vector2 previewSize,
            Vector2 spacing,
            int minimumColumns,
            int maximumColumns,
            float minimumScale)
        {
            // Negative counts, non-positive sizes, negative spacing, a lower column bound below 1
            // or above the upper one, and a minimum scale outside (0, 1] all throw. Positive sizes
            // keep the divisions in CalculateFitScale finite.
            if (itemCount < 0) throw new ArgumentOutOfRangeException(nameof(itemCount));
            if (availableSize.x <= 0.0f || availableSize.y <= 0.0f) throw new ArgumentOutOfRangeException(nameof(availableSize));
            if (cellSize.x <= 0.0f || cellSize.y <= 0.0f) throw new ArgumentOutOfRangeException(nameof(cellSize));
            if (previewSize.x <= 0.0f || previewSize.y <= 0.0f) throw new ArgumentOutOfRangeException(nameof(previewSize));
            if (spacing.x < 0.0f || spacing.y < 0.0f) throw new ArgumentOutOfRangeException(nameof(spacing));
            if (minimumColumns < 1) throw new ArgumentOutOfRangeException(nameof(minimumColumns));
            if (maximumColumns < minimumColumns) throw new ArgumentOutOfRangeException(nameof(maximumColumns));
            if (minimumScale <= 0.0f || minimumScale > 1.0f) throw new ArgumentOutOfRangeException(nameof(minimumScale));

            // With no items there is no grid: columns, rows and grid size are zero, and the design
            // size is just the preview, so the preview can still be scaled to fit.
            if (itemCount == 0)
            {
                float emptyScale = CalculateFitScale(availableSize, previewSize);
                return new PactHistoryOverviewLayoutResult(
                    0,
                    0,
                    Vector2.zero,
                    previewSize,
                    Mathf.Max(minimumScale, emptyScale),
                    emptyScale >= minimumScale);
            }

            // Capping both bounds by itemCount avoids empty columns. For example, 3 items with
            // minimumColumns 4 give 3 columns and 1 row.
            int bestColumns = Mathf.Min(itemCount, minimumColumns);
            int maxColumns = Mathf.Min(itemCount, maximumColumns);
            // Rows round up, so 10 items in 3 columns give ceil(10/3) = 4 rows.
            int bestRows = Mathf.CeilToInt(itemCount / (float)bestColumns);
            Vector2 bestGridSize = CalculateGridSize(bestColumns, bestRows, cellSize, spacing);
            // The design size takes the larger of grid and preview on each axis, so the preview
            // always fits inside the scaled area.
            Vector2 bestDesignSize = Max(bestGridSize, previewSize);
            float bestFitScale = CalculateFitScale(availableSize, bestDesignSize);

            for (int columns = bestColumns + 1; columns <= maxColumns; columns++)
            {
                int rows = Mathf.CeilToInt(itemCount / (float)columns);
                Vector2 gridSize = CalculateGridSize(columns, rows, cellSize, spacing);
                Vector2 designSize = Max(gridSize, previewSize);
                float fitScale = CalculateFitScale(availableSize, designSize);
                // The strict comparison keeps the fewer columns on a tie. Once the scale reaches
                // 1, no wider layout can replace it.
                if (fitScale <= bestFitScale) continue;
                bestColumns = columns;
                bestRows = rows;
                bestGridSize = gridSize;
                bestDesignSize = designSize;
                bestFitScale = fitScale;
            }

            // The scale is raised to minimumScale so content never shrinks below it. The flag is
            // false when that raised scale will overflow the available size.
            return new PactHistoryOverviewLayoutResult(
                bestColumns,
                bestRows,
                bestGridSize,
                bestDesignSize,
                Mathf.Max(minimumScale, bestFitScale),
                bestFitScale >= minimumScale);
        }

        private static Vector2 CalculateGridSize(int columns, int rows, Vector2 cellSize, Vector2 spacing)
        {
            // Spacing counts only the gaps between cells: 3 columns of width 100 with spacing 10
            // give 3*100 + 2*10 = 320.
            return new Vector2(
                columns * cellSize.x + Mathf.Max(0, columns - 1) * spacing.x,
                rows * cellSize.y + Mathf.Max(0, rows - 1) * spacing.y);
        }

        private static Vector2 Max(Vector2 left, Vector2 right)
        {
            return new Vector2(Mathf.Max(left.x, right.x), Mathf.Max(left.y, right.y));
        }

        private static float CalculateFitScale(Vector2 availableSize, Vector2 requiredSize)
        {
            // Capping at 1 means a layout only shrinks and never enlarges. For example, available
            // 800x600 and required 1000x400 give min(1, 0.8, 1.5) = 0.8.
            return Mathf.Min(1.0f, availableSize.x / requiredSize.x, availableSize.y / requiredSize.y);
        }
    }
}

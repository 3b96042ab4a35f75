/*
 * Chooses which child grids of a parent grid receive harvestables, using PlacementLayoutSolver to
 * keep chosen cells beyond the rule's exclusion radius and away from edges, center and occupied
 * cells. Each parent grid gets a PlacementPool, a layout computed once whose addresses
 * SelectRandomChildGrids hands out from the end and records as selected. PrepareRandomChildGrids
 * can size that pool for the whole demand before any selection. When a pool runs short, a new
 * layout is built around the cells already selected. In tutorial mode, a fixed-child definition
 * bypasses the pools.
 */
namespace Map.PlacerHelpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Harvestable;
    using Map.GridManagerHelpers;
    using UnityEngine;
    using Random = UnityEngine.Random;

    /// @note Berechnet Kandidaten, Mindestabstände und
    ///   die initialen Grid-Zuordnungen ohne Szene- oder Entitätszugriff.
    public sealed class PlacementPlanner
    {
        /// <summary>
        /// Row used for every tutorial fixed-child address; only the column comes from the
        /// definition.
        /// </summary>
        private const int TutorialFixedChildRow = 5;

        /// <summary>
        /// One pool per parent grid, kept across calls so later selections continue from earlier
        /// ones.
        /// </summary>
        private readonly Dictionary<ParentGrid, PlacementPool>
            _placementPools = new();
        /// <summary>
        /// Solver for the case with no occupied or selected cells, reused while the rule instance
        /// stays the same so its memo tables are shared.
        /// </summary>
        private PlacementLayoutSolver _baseLayoutSolver;
        private PlacementRuleDefinition _baseLayoutRule;

        /// @note Bestimmt die benötigten Harvestables
        ///   und die exklusive Zuordnung zu auswählbaren ChildGrids.
        public List<(ChildGrid, HarvestableType)> DetermineInitialPlacements(
            ParentGrid parentGrid,
            Dictionary<HarvestableType, int> harvestableInfo,
            GameState.GameMode gameMode
        )
        {
            if (parentGrid == null)
            {
                throw new ArgumentNullException(nameof(parentGrid));
            }

            if (harvestableInfo == null)
            {
                throw new ArgumentNullException(nameof(harvestableInfo));
            }

            var requestedTypes = new List<HarvestableType>();

            // Expands counts into one entry per harvestable in the order the dictionary yields
            // them; {A: 2, B: 1} becomes [A, A, B].
            foreach ((var type, var count) in harvestableInfo)
            {
                if (count < 0)
                {
                    throw new InvalidOperationException(
                        $"Harvestable count must be non-negative: {type}={count}");
                }

                for (var i = 0; i < count; i++)
                {
                    requestedTypes.Add(type);
                }
            }

            var childGrids = SelectRandomChildGrids(
                parentGrid,
                requestedTypes.Count,
                gameMode);

            if (childGrids.Count != requestedTypes.Count)
            {
                throw new InvalidOperationException(
                    "Initial placement count mismatch: " +
                    $"ParentGrid={parentGrid.Address}, " +
                    $"Requested={requestedTypes.Count}, " +
                    $"Selected={childGrids.Count}.");
            }

            // Pairs grids and types by index, so the first selected grid gets the first expanded
            // type.
            var assigned = new List<(ChildGrid, HarvestableType)>(
                requestedTypes.Count);

            for (var i = 0; i < childGrids.Count; i++)
            {
                assigned.Add((childGrids[i], requestedTypes[i]));
            }

            return assigned;
        }

        /// @note Prüft den gesamten Bedarf vor Beginn
        ///   des Harvestable-Setups und erstellt einen neutralen Planungsspeicher.
        /// @invariant ParentGrid und Anzahl sind gültig
        public void PrepareRandomChildGrids(
            ParentGrid grid,
            int totalCount,
            GameState.GameMode gameMode)
        {
            if (grid == null)
            {
                throw new ArgumentNullException(nameof(grid));
            }

            if (totalCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(totalCount));
            }

            // Nothing to prepare for a zero total, or when the tutorial fixed child will serve the
            // request instead of a pool.
            if (totalCount == 0 || HasTutorialFixedChild(grid, gameMode))
            {
                return;
            }

            // A fresh pool starts with no selected cells, so replacing one that has already handed
            // out addresses would lose their separation; preparation is refused then.
            if (_placementPools.TryGetValue(grid, out var existing) && existing.Selected.Count > 0)
            {
                throw new InvalidOperationException(
                    "Random placement preparation must complete before " +
                    "selection starts: " +
                    $"ParentGrid={grid.Address}.");
            }

            // An existing pool without selections is replaced by one sized for the full total.
            _placementPools[grid] = CreatePlacementPool(
                grid,
                Array.Empty<Vector2Int>(),
                totalCount);
        }

        /// @note Verwaltet den aktuellen Zufallsspeicher
        ///   und trennt dessen Erstellungskosten von der Auswahl einzelner Objekte.
        public List<ChildGrid> SelectRandomChildGrids(
            ParentGrid grid,
            int count,
            GameState.GameMode gameMode)
        {
            if (grid == null)
            {
                throw new ArgumentNullException(nameof(grid));
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (count == 0)
            {
                return new List<ChildGrid>();
            }

            // In tutorial mode, a fixed-child definition for this parent grid takes precedence
            // over random selection.
            if (gameMode == GameState.GameMode.TutorialGame &&
                TrySelectTutorialFixedChild(grid, count, out var tutorialGrid))
            {
                return tutorialGrid;
            }

            // Without earlier preparation, the pool is sized for just this request.
            if (!_placementPools.TryGetValue(grid, out var placementPool))
            {
                placementPool = CreatePlacementPool(
                    grid,
                    Array.Empty<Vector2Int>(),
                    count);
                _placementPools.Add(grid, placementPool);
            }

            // Cells that became occupied after the pool was built are dropped before checking what
            // is left.
            placementPool.RemoveOccupied(grid);

            if (placementPool.Remaining.Count < count)
            {
                // When too few remain, Remaining is replaced by a new layout of count cells that
                // avoids occupied cells and keeps the radius from every selected one;
                // InitialCapacity keeps its earlier value.
                placementPool.ReplaceRemaining(
                    CreatePlacementPool(
                        grid,
                        placementPool.Selected,
                        count).Remaining);
            }

            if (placementPool.Remaining.Count < count)
            {
                throw new InvalidOperationException(
                    "Random placement capacity exceeded: " +
                    $"ParentGrid={grid.Address}, " +
                    $"Requested={count}, " +
                    $"RemainingCapacity={placementPool.Remaining.Count}, " +
                    $"InitialCapacity={placementPool.InitialCapacity}.");
            }

            var result = new List<ChildGrid>(count);

            // Takes addresses from the end of Remaining and records each in Selected, so later
            // rebuilds keep their distance from it.
            for (var i = 0; i < count; i++)
            {
                var childAddress = placementPool.Remaining[
                    placementPool.Remaining.Count - 1];
                placementPool.Remaining.RemoveAt(
                    placementPool.Remaining.Count - 1);
                placementPool.Selected.Add(childAddress);
                result.Add(grid.GetChildGrid(childAddress));
            }

            return result;
        }

        private PlacementPool CreatePlacementPool(
            ParentGrid grid,
            IReadOnlyCollection<Vector2Int> previouslySelected,
            int requestedCount)
        {
            var rule = GridCreationMaster.PlacementRule;
            // Occupied child grids become blocked addresses and are excluded from the candidates.
            var blockedAddresses = new List<Vector2Int>();
            var childGrids = grid.ChildGrids;

            for (var x = childGrids.GetLowerBound(0);
                 x <= childGrids.GetUpperBound(0);
                 x++)
            {
                for (var y = childGrids.GetLowerBound(1);
                     y <= childGrids.GetUpperBound(1);
                     y++)
                {
                    var childGrid = childGrids[x, y];

                    if (childGrid.IsOccupied)
                    {
                        blockedAddresses.Add(childGrid.LocalAddress);
                    }
                }
            }

            // Candidates come from the rule on a grid of size 20, then any cell within
            // HarvestableExclusionRadius of a previously selected cell is dropped, using the
            // solver's Chebyshev measure.
            var candidateAddresses = PlacementLayoutSolver.CreateRuleCandidates(
                    20,
                    rule.EdgeExclusionWidth,
                    rule.CenterExclusionRadius,
                    blockedAddresses)
                .Where(candidate => previouslySelected.All(selected =>
                    Mathf.Max(
                        Mathf.Abs(candidate.x - selected.x),
                        Mathf.Abs(candidate.y - selected.y)) >
                    rule.HarvestableExclusionRadius))
                .ToArray();
            // The cached base solver is used only when nothing is blocked or selected, since only
            // then do the candidates depend on the rule alone.
            var layoutSolver = blockedAddresses.Count == 0 &&
                               previouslySelected.Count == 0
                ? GetBaseLayoutSolver(rule, candidateAddresses)
                : new PlacementLayoutSolver(
                    20,
                    rule.HarvestableExclusionRadius,
                    candidateAddresses);

            // Checked here so the error names the parent grid; CreateScatteredLayout would also
            // reject the count.
            if (requestedCount > layoutSolver.MaximumCount)
            {
                throw new InvalidOperationException(
                    "Random placement capacity exceeded: " +
                    $"ParentGrid={grid.Address}, " +
                    $"Requested={requestedCount}, " +
                    $"RemainingCapacity={layoutSolver.MaximumCount}.");
            }

            // Random.Range with int bounds excludes the upper bound, so it returns 0 to
            // choiceCount - 1, as the solver's selectIndex requires.
            var layout = layoutSolver.CreateScatteredLayout(
                requestedCount,
                choiceCount => Random.Range(0, choiceCount));
            var remaining = layout.ToList();

            // The solver's maximum becomes InitialCapacity, and the previously selected cells are
            // copied into the new pool's Selected list.
            return new PlacementPool(
                remaining,
                layoutSolver.MaximumCount,
                previouslySelected);
        }

        private PlacementLayoutSolver GetBaseLayoutSolver(
            PlacementRuleDefinition rule,
            IEnumerable<Vector2Int> candidates)
        {
            // The rule is compared by reference; on a hit the passed candidates are not used.
            if (ReferenceEquals(_baseLayoutRule, rule) &&
                _baseLayoutSolver != null)
            {
                return _baseLayoutSolver;
            }

            _baseLayoutRule = rule;
            _baseLayoutSolver = new PlacementLayoutSolver(
                20,
                rule.HarvestableExclusionRadius,
                candidates);
            return _baseLayoutSolver;
        }

        /// <summary>
        /// Per-parent-grid state: Remaining is used as a stack of planned addresses, and Selected
        /// lists those already handed out plus any carried over.
        /// </summary>
        private sealed class PlacementPool
        {
            public PlacementPool(
                List<Vector2Int> remaining,
                int initialCapacity,
                IEnumerable<Vector2Int> selected)
            {
                Remaining = remaining;
                InitialCapacity = initialCapacity;
                Selected = new List<Vector2Int>(selected);
            }

            public List<Vector2Int> Remaining { get; private set; }

            public int InitialCapacity { get; }

            public List<Vector2Int> Selected { get; }

            public void RemoveOccupied(ParentGrid grid)
            {
                // Checks each address against the live grid, so cells occupied after planning are
                // not handed out.
                Remaining.RemoveAll(address =>
                    grid.GetChildGrid(address).IsOccupied);
            }

            public void ReplaceRemaining(List<Vector2Int> remaining)
            {
                Remaining = remaining;
            }
        }

        private static bool TrySelectTutorialFixedChild(
            ParentGrid grid,
            int count,
            out List<ChildGrid> selected)
        {
            // SingleOrDefault throws if the parent grid has more than one fixed-child definition.
            var definition = GridCreationMaster
                .GetTutorialObjects(grid.Address)
                .SingleOrDefault(value =>
                    value.PlacementMode ==
                    TutorialPlacementMode.FixedChild);

            if (definition == null)
            {
                selected = null;
                return false;
            }

            // The requested count must equal the definition's count; the result is the single grid
            // at column ChildX of the fixed row.
            if (count != definition.Count)
            {
                throw new InvalidOperationException(
                    "Tutorial FixedChild count mismatch: " +
                    $"ParentGrid={grid.Address}, " +
                    $"Requested={count}, Master={definition.Count}.");
            }

            var childAddress = new Vector2Int(
                definition.ChildX.Value,
                TutorialFixedChildRow);
            var childGrid = grid.GetChildGrid(childAddress);

            if (childGrid == null || childGrid.IsOccupied)
            {
                throw new InvalidOperationException(
                    "Tutorial FixedChild is unavailable: " +
                    $"ParentGrid={grid.Address}, " +
                    $"ChildGrid={childAddress}.");
            }

            selected = new List<ChildGrid> { childGrid };
            return true;
        }

        private static bool HasTutorialFixedChild(
            ParentGrid grid,
            GameState.GameMode gameMode)
        {
            // Uses Any and checks neither count nor availability; it only tells
            // PrepareRandomChildGrids to skip building a pool.
            return gameMode == GameState.GameMode.TutorialGame &&
                GridCreationMaster.GetTutorialObjects(grid.Address).Any(
                    value => value.PlacementMode ==
                        TutorialPlacementMode.FixedChild);
        }
    }
}

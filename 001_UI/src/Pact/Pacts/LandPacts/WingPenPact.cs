/*
 * Buys, without purchase effects, every unowned land next to a land that holds a delivery box.
 * PrepareEffectAsync collects the neighbouring addresses, loads each grid and stores the unowned
 * ones. ExecuteEffect consumes that stored list once, preparing first if nothing is stored, and
 * owns each grid that is still unowned. CancelPreparedEffect drops the list, and each preparation
 * also starts by dropping it.
 */
using Cysharp.Threading.Tasks;
using Map.GridManagerHelpers;
using Map.Ownership;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GameState;
using Map;
using Map.Directions;
using Utility.Localization;
using UnityEngine;

namespace Pact.Pacts.LandPacts
{
    /// <summary>
    /// 納品ボックスのある土地の周囲のマスを全て購入状態にするパクト。
    /// </summary>
    public sealed class WingPenPact : PactBase
    {
        private readonly MapObjectDictionary _mapObjectDictionary;
        private readonly LandPurchaseManager _landPurchaseManager;
        private readonly GridStreamingLoader _gridStreamingLoader;
        /// <summary>
        /// Null means nothing is prepared. It is set only after a preparation finishes without
        /// cancellation, and it is cleared when consumed or cancelled.
        /// </summary>
        private List<ParentGrid> _preparedGrids;

        public WingPenPact(PactProperty property, MapObjectDictionary mapObjectDictionary,
            LandPurchaseManager landPurchaseManager, GridStreamingLoader gridStreamingLoader) : base(property)
        {
            _mapObjectDictionary = mapObjectDictionary;
            _landPurchaseManager = landPurchaseManager;
            _gridStreamingLoader = gridStreamingLoader;
        }

        protected override string GenerateDescription()
        {
            return CreateDescription();
        }

        public static string CreateDescription()
        {
            return LocalizedTextGetter.GetPactData(nameof(WingPenPact) + "D").Replace("<delivery_box_name>",
                LocalizedTextGetter.GetDeliveryBoxDisplayName());
        }

        public override async UniTask PrepareEffectAsync(CancellationToken cancellationToken)
        {
            // Clearing first means a preparation cancelled midway leaves nothing prepared instead
            // of an older list.
            CancelPreparedEffect();

            var targetLandAddresses = GetTargetLandAddresses();
            var preparedGrids = new List<ParentGrid>(targetLandAddresses.Count);

            foreach (var targetLandAddress in targetLandAddresses)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Without a streaming loader the grid is fetched from the grid manager at once;
                // otherwise it is loaded and awaited.
                var parentGrid = _gridStreamingLoader == null
                    ? GameStateManager.Instance.GetGridManager().GetParentGrid(targetLandAddress)
                    : await _gridStreamingLoader.LoadNowAsync(targetLandAddress, cancellationToken);

                if (parentGrid != null && !parentGrid.IsOwn)
                {
                    preparedGrids.Add(parentGrid);
                }
            }

            // This final check means a cancellation during the last load still prevents the list
            // from being stored.
            cancellationToken.ThrowIfCancellationRequested();
            _preparedGrids = preparedGrids;
        }

        public override async UniTask ExecuteEffect()
        {
            var preparedGrids = _preparedGrids;
            if (preparedGrids == null)
            {
                var gameState = GameStateManager.Instance;
                // Uses the game state's destroy token when the instance tests true, and
                // CancellationToken.None otherwise; a cancellation surfaces as an exception from
                // this method.
                var cancellationToken = gameState
                    ? gameState.GetCancellationTokenOnDestroy()
                    : CancellationToken.None;
                await PrepareEffectAsync(cancellationToken);
            }

            // The field is read again after the await and cleared, so the same prepared list
            // cannot be applied twice.
            preparedGrids = _preparedGrids;
            _preparedGrids = null;

            if (preparedGrids == null)
            {
                return;
            }

            foreach (var parentGrid in preparedGrids)
            {
                // Ownership is checked again in case a land became owned after preparation.
                if (parentGrid == null || parentGrid.IsOwn)
                {
                    continue;
                }

                _landPurchaseManager.OwnGridWithoutPurchaseEffects(parentGrid);
            }
        }

        public override void CancelPreparedEffect()
        {
            _preparedGrids = null;
        }

        private IReadOnlyCollection<Vector2Int> GetTargetLandAddresses()
        {
            var targetLandAddresses = new HashSet<Vector2Int>();
            // The neighbour addresses of every delivery-box land go into a set, so a land next to
            // two boxes appears once; addresses whose grid comes back null are skipped during
            // preparation.
            var deliveryBoxesLand = _mapObjectDictionary.GetParentGridsContainingUniqueObject("DeliveryBox").ToArray();

            foreach (var parentGrid in deliveryBoxesLand)
            {
                foreach (var direction in DirectionCalc.DIRECTION4_VECTOR2_INT.Values)
                {
                    targetLandAddresses.Add(parentGrid.Address + direction);
                }
            }

            return targetLandAddresses;
        }
    }
}

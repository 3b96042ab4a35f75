/*
 * Replaces a harvestable on its tile. It plays the replace animation and destroys the old pivot,
 * then waits until the child grid stops reporting occupied. It then places the new type under the
 * same parent transform at the same grid and returns whether that placement holds a valid lease.
 */
using System;
using Cysharp.Threading.Tasks;
using Map.MapObjects.PureClass;
using Harvestable;
using System.Threading;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// 同一タイルへの撤去完了を待ってから置き換える責務
    /// </summary>
    public sealed class HarvestableReplace
    {
        private const float RemovalWaitTimeoutSeconds = 100f;

        private readonly MapObjectPlacer _mapObjectPlacer;

        public HarvestableReplace(MapObjectPlacer mapObjectPlacer)
        {
            _mapObjectPlacer = mapObjectPlacer;
        }

        public async UniTask<bool> ReplaceAsync(HarvestableObject destroyTarget, HarvestableType typeToPut,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (_mapObjectPlacer == null || destroyTarget?.pivot == null) return false;

            // The grid and parent are captured before DestroyPivot runs, so placement does not
            // read the old pivot afterwards.
            var addressGrid = destroyTarget.GetAddressGrid();
            var parentTransform = destroyTarget.pivot.transform.parent;
            if (addressGrid == null || parentTransform == null) return false;

            destroyTarget.GetEffectExecutor()?.ReplaceAnimation();
            destroyTarget.DestroyPivot();

            await WaitUntilRemovedFromGridAsync(addressGrid, token);

            var placedObject = await _mapObjectPlacer.PlaceHarvestableAsync(typeToPut, parentTransform, addressGrid);
            // The placement call takes no token, so cancellation is rechecked once it completes.
            token.ThrowIfCancellationRequested();
            if (placedObject == null || !placedObject.IsLeaseValid) return false;

            placedObject.FindThisObject();
            return placedObject != null;
        }

        private static async UniTask WaitUntilRemovedFromGridAsync(ChildGrid addressGrid, CancellationToken token)
        {
            float elapsedSeconds = 0f;
            while (addressGrid != null && addressGrid.IsOccupied)
            {
                token.ThrowIfCancellationRequested();

                // Elapsed time sums scaled deltaTime, so it stops growing while timeScale is 0.
                // After 100 seconds of game time with the tile still occupied, a TimeoutException
                // is thrown.
                if (elapsedSeconds >= RemovalWaitTimeoutSeconds)
                    throw new TimeoutException();

                await UniTask.Yield(PlayerLoopTiming.Update, token);
                elapsedSeconds += Time.deltaTime;
            }
        }
    }
}

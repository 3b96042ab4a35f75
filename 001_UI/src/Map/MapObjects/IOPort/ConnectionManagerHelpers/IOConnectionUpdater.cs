/*
 * Recomputes the port links of connectable objects on the map from their IO types and positions.
 * UpdateConnectionsAt checks each of an object's four sides against the object next to it and
 * connects or disconnects through the shared executor. UpdateLocalConnections runs this for one
 * address with an optional footing flash. UpdateConnectionsAround runs it for the four neighbours
 * of an address.
 */
using Cysharp.Threading.Tasks;
using Map.Directions;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using System.Threading;
using UnityEngine;

namespace Map.MapObjects.IOPort.ConnectionManagerHelpers
{
    /// <summary>
    ///     ConnectableObjectの接続情報を更新するクラス。
    /// </summary>
    public class IOConnectionUpdater
    {
        private readonly IOConnectionExecutor _executor;
        private readonly MapObjectDictionary _mapObjects;

        public IOConnectionUpdater(MapObjectDictionary mapObjects, IOConnectionExecutor executor)
        {
            _mapObjects = mapObjects;
            _executor = executor;
        }

        /// <summary>
        ///     centerAddressにあるオブジェクトの接続情報を更新する。
        /// </summary>
        public async UniTask UpdateLocalConnections(Vector2Int centerAddress, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Consume the flash request before updating this object's connections.
            // When requested, existing connections are dropped first so that they
            // are re-established with the flash.
            var flashRequested = false;
            if (_mapObjects.ConnectableDic.TryGetValue(centerAddress, out var centralObj))
            {
                // The request is consumed here, so it affects only this update.
                flashRequested = centralObj.ConsumeConnectionFootingFlashRequest();
                if (flashRequested) _executor.DisconnectAll(centralObj);
            }

            await UpdateConnectionsAt(centerAddress, ct, flashRequested);
        }

        /// <summary>
        ///     objの接続をすべて切り、相手側の記録も消す。
        /// </summary>
        public void DisconnectAll(ConnectableObject obj) => _executor.DisconnectAll(obj);

        /// <summary>
        ///     centerAddressの周囲4方向のオブジェクトの接続情報を更新する。
        /// </summary>
        public async UniTask UpdateConnectionsAround(Vector2Int centerAddress, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Neighbours are updated one after another, each awaited, and never with a flash.
            for (var i = 0; i < (int)Direction4.Num; i++)
            {
                var direction = (Direction4)i;
                // The center address itself is not updated here; UpdateLocalConnections handles
                // it.
                var neighborGlobalAddress = centerAddress + DirectionCalc.DIRECTION4_VECTOR2_INT[direction];
                await UpdateConnectionsAt(neighborGlobalAddress, ct, false);
            }
        }

        /// <summary>
        ///     globalAddressにあるオブジェクトの接続情報を更新する。
        /// </summary>
        private async UniTask UpdateConnectionsAt(
            Vector2Int globalAddress,
            CancellationToken ct,
            bool shouldFlashFooting
        )
        {
            ct.ThrowIfCancellationRequested();

            if (!_mapObjects.ConnectableDic.TryGetValue(globalAddress, out var currentObj))
                // オブジェクトが見つからない場合でも、bufferで周囲のオブジェクトへのConnectableは更新する必要がある
                return;

            for (var i = 0; i < (int)Direction4.Num; i++)
            {
                var direction = (Direction4)i;
                var currentIO = currentObj.GetIOByDirection(direction);

                // A side is disconnected if it has no IO, has no neighbour, or its neighbour's
                // facing IO is incompatible. Only a side passing all three checks is connected.
                if (currentIO == IOType.None)
                {
                    _executor.Disconnect(currentObj, direction);
                    continue;
                }

                var neighborGlobalAddress = globalAddress + DirectionCalc.DIRECTION4_VECTOR2_INT[direction];

                if (!_mapObjects.ConnectableDic.TryGetValue(neighborGlobalAddress, out var neighborObj))
                {
                    _executor.Disconnect(currentObj, direction);
                    continue;
                }

                // Reads the neighbour's IO on the side that faces back toward currentObj.
                var neighborIO = neighborObj.GetIOByDirection(DirectionCalc.GetOpposite(direction));

                if (!IOCompatibilityChecker.AreCompatible(currentIO, neighborIO))
                {
                    _executor.Disconnect(currentObj, direction);
                    continue;
                }

                // Sides are connected in direction order and awaited one by one, so an exception
                // here stops the remaining directions.
                await _executor.Connect(currentObj, direction, neighborObj, currentIO, neighborIO, shouldFlashFooting);
            }
        }
    }
}

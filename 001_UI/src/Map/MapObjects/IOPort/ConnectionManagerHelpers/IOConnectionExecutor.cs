/*
 * Carries out connect and disconnect requests between adjacent connectable objects and keeps a
 * record of which object is linked on which side. Connect records the link before telling both
 * ends and removes the record again if either end throws. Disconnect clears both ends and then the
 * record.
 */
using Map.Directions;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using System;

namespace Map.MapObjects.IOPort.ConnectionManagerHelpers
{
    /// <summary>
    ///     connect命令の実行窓口
    /// </summary>
    public class IOConnectionExecutor
    {
        /// <summary>
        /// Connection record keyed by object and direction, built from the map dictionary.
        /// </summary>
        private readonly IOConnectionDictionary _connectionDictionary;

        public IOConnectionExecutor(MapObjectDictionary mapObjectDictionary)
        {
            _connectionDictionary = new IOConnectionDictionary(mapObjectDictionary);
        }

        public async Cysharp.Threading.Tasks.UniTask Connect(
            ConnectableObject currentObj,
            Direction4 direction,
            ConnectableObject neighborObj,
            IOType currentIO,
            IOType neighborIO,
            bool shouldFlashFooting
        )
        {
            if (direction == Direction4.Invalid || direction == Direction4.Num)
            {
                UnityEngine.Debug.LogWarning("Invalid Direction");
                return;
            }

            // When the record rejects the entry, neither end is connected.
            if (!_connectionDictionary.AddConnections((currentObj, direction))) return;

            try
            {
                await currentObj.Connect(direction, neighborObj, neighborIO);
                // The neighbour is given the opposite direction, so both ends describe the same
                // link from their own side.
                await neighborObj.Connect(DirectionCalc.GetOpposite(direction), currentObj, currentIO);
            }
            catch
            {
                _connectionDictionary.RemoveConnections((currentObj, direction));
                throw;
            }

            // Without flashing, the method ends here. Otherwise both footings flash and currentObj
            // is told which neighbour it flashed with.
            if (!shouldFlashFooting) return;

            currentObj.FlashConnectionFooting();
            neighborObj.FlashConnectionFooting();
            currentObj.NotifyConnectionFootingFlashedWith(neighborObj);
        }

        public void DisconnectAll(ConnectableObject currentObj)
        {
            // Runs Disconnect for each direction value from 0 up to, but not including, Num.
            for (var i = 0; i < (int)Direction4.Num; i++) Disconnect(currentObj, (Direction4)i);
        }

        public void Disconnect(ConnectableObject currentObj, Direction4 direction)
        {
            if (direction == Direction4.Invalid || direction == Direction4.Num)
            {
                UnityEngine.Debug.LogWarning("Invalid Direction");
                return;
            }

            currentObj.Disconnect(direction);

            // The neighbour is read before the record is removed; when Item1 is null only
            // currentObj is disconnected.
            var neighbor = _connectionDictionary.GetConnection((currentObj, direction));
            neighbor.Item1?.Disconnect(DirectionCalc.GetOpposite(direction));

            _connectionDictionary.RemoveConnections((currentObj, direction));
        }
    }
}

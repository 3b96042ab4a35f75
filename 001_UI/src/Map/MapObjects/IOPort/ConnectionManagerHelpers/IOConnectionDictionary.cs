/*
 * Keeps a two-way registry of port links between connectable objects, keyed by an object and one
 * of its sides. AddConnections finds the neighbour one step away on that side and stores the link
 * under both ends. RemoveConnections drops both entries, and GetConnection reads the partner.
 */
using System.Collections.Generic;
using Map.Directions;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace Map.MapObjects.IOPort.ConnectionManagerHelpers
{
    public class IOConnectionDictionary
    {
        readonly Dictionary<(ConnectableObject, Direction4), (ConnectableObject, Direction4)> _connections = new();
        readonly MapObjectDictionary _mapObjectDictionary;

        public IOConnectionDictionary(MapObjectDictionary mapObjectDictionary)
        {
            _mapObjectDictionary = mapObjectDictionary;
        }

        public bool AddConnections((ConnectableObject, Direction4) center)
        {
            var targetPos = center.Item1.GetAddressGrid().GlobalAddress + DirectionCalc.DIRECTION4_VECTOR2_INT[center.Item2];

            _mapObjectDictionary.ConnectableDic.TryGetValue(targetPos, out var target);
            // The neighbour meets this link on its opposite side, so both keys describe the same
            // shared edge.
            var target2 = (target, DirectionCalc.GetOpposite(center.Item2));

            if (target == null) return false;

            // If either end is already linked, no link is added, which keeps every stored pair
            // matched one-to-one.
            if (_connections.ContainsKey(center) || _connections.ContainsKey(target2)) return false;

            _connections.Add(center, target2);
            _connections.Add(target2, center);
            return true;
        }

        public void RemoveConnections((ConnectableObject, Direction4) center)
        {
            _connections.TryGetValue(center, out var pair);
            // A missing key yields the default tuple with a null object, so a side with no link is
            // ignored.
            if (pair.Item1 == null) return;

            _connections.Remove(center);
            _connections.Remove(pair);
        }

        public (ConnectableObject, Direction4) GetConnection((ConnectableObject, Direction4) center)
        {
            // Returns a tuple whose object is null when the side has no link.
            return _connections.GetValueOrDefault(center);
        }
    }
}

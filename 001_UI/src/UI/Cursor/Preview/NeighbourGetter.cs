/*
 * Looks up what surrounds the cell at the child global address, which is re-read through the
 * delegate on every call so results follow the cursor. Each neighbour is found by adding a
 * direction's offset vector to that address. Cubes come from the grid manager, while map objects
 * and connectables come from the map object dictionary.
 */
using Map;
using Map.Directions;
using Map.GridManagerHelpers;
using Map.MapObjects.IOPort;
using Map.MapObjects.Mono;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class NeighbourGetter
    {
        private readonly GridManager _gridManager;
        private readonly MapObjectDictionary _mapObjectDictionary;
        private readonly System.Func<Vector2Int> _getChildGlobalAddress;

        public NeighbourGetter(GridManager gridManager, System.Func<Vector2Int> getChildGlobalAddress)
        {
            _gridManager = gridManager;
            _mapObjectDictionary = gridManager.GetMapObjectDictionary();
            _getChildGlobalAddress = getChildGlobalAddress;
        }

        /// <summary>
        /// Returns null when no grid exists at the offset address.
        /// </summary>
        public ChildGridCubeMono? GetCube(Direction4 searchTo)
            => _gridManager
                .GetGridFromAddress(_getChildGlobalAddress() + DirectionCalc.DIRECTION4_VECTOR2_INT[searchTo])
                ?.cubeMono;

        /// <summary>
        /// Result slots are indexed by the direction's int value; slots with no map object stay
        /// null.
        /// </summary>
        public MapObject[] GetNeighbours()
        {
            var result = new MapObject[4];
            var childGlobalAddress = _getChildGlobalAddress();
            foreach (var (dir, vec) in DirectionCalc.DIRECTION4_VECTOR2_INT)
            {
                var searchTarget = childGlobalAddress + vec;

                var mapObject = _mapObjectDictionary.GetMapObject(searchTarget);
                if (mapObject != null)
                {
                    result[(int)dir] = mapObject;
                }
            }

            return result;
        }
 
        /// <summary>
        /// Flags, per direction index, whether the neighbour there has an Output port on its side
        /// facing back toward this cell, which is why the opposite direction is queried; cells
        /// without a connectable give false.
        /// </summary>
        public bool[] AreOutPortFrom4Dir()
        {
            var childGlobalAddress = _getChildGlobalAddress();
            var result = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                var vec = DirectionCalc.DIRECTION4_VECTOR2_INT[(Direction4)i];
                if (_mapObjectDictionary.ConnectableDic.ContainsKey(childGlobalAddress + vec))
                {    
                    var connectable = _mapObjectDictionary.ConnectableDic[childGlobalAddress + vec];
                    var oppositeDir = DirectionCalc.GetOpposite((Direction4)i);
                    result[i] = connectable.GetIOByDirection(oppositeDir) == IOType.Output;
                }
                else
                    result[i] = false;
            }
            return result;
        }
    }
}

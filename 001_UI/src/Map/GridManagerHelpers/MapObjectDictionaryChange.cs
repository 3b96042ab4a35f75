/*
 * Immutable value that bundles a map object, its parent grid and a change kind, so one map object
 * dictionary mutation travels as a single value.
 */
using Map;
using Map.MapObjects.PureClass;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// Represents one map object dictionary mutation.
    /// </summary>
    public readonly struct MapObjectDictionaryChange
    {
        public readonly MapObject MapObject;
        public readonly ParentGrid ParentGrid;
        public readonly MapObjectChangeKind Kind;

        /// <summary>
        /// Stores the three arguments as they are, without checking them.
        /// </summary>
        public MapObjectDictionaryChange(
            MapObject mapObject,
            ParentGrid parentGrid,
            MapObjectChangeKind kind)
        {
            MapObject = mapObject;
            ParentGrid = parentGrid;
            Kind = kind;
        }
    }
}

using System;
using System.Collections.Generic;
using Fams;
using Fams.EditIfFamAdd;
using Map.MapObjects;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using Map.Tilemaps;
using ObservableCollections;
using R3;
using UnityEngine;

namespace Map.GridManagerHelpers
{
    /// <summary>
    /// 配置済みMapObjectの台帳。セル（グローバルアドレス）と親グリッドから引ける。
    /// 登録時にセルを占有し床タイルを消す。ピボットの除去通知で台帳から外し、セルと床を戻す。
    /// </summary>
    public class MapObjectDictionary : IFamPlacementCounter
    {
        private readonly TilemapManager _tilemapManager;

        private readonly Dictionary<Vector2Int, MapObject> _mapObjects = new();
        private readonly Dictionary<ParentGrid, List<MapObject>> _mapObjectsByParentGrid = new();

        /// <summary>
        /// Quest portals, trade objects and telephones are cached per parent grid. A parent grid
        /// holds one of each kind unless the debug switch allows several.
        /// </summary>
        private readonly Dictionary<ParentGrid, List<QuestPortalObject>> _questPortals = new();
        private readonly Dictionary<ParentGrid, List<TradeObject>> _tradeObjects = new();
        private readonly Dictionary<ParentGrid, List<TelephoneObject>> _telephoneObjects = new();
        private bool _allowMultipleUniqueObjects;

        private readonly Subject<MapObjectDictionaryChange> _onMapObjectChanged = new();
        private readonly Subject<TradeObject> _onTradeObjectRemoved = new();

        public ObservableDictionary<Vector2Int, ConnectableObject> ConnectableDic { get; } = new();
        public ObservableDictionary<Vector2Int, HarvestableObject> HarvestableDic { get; } = new();

        /// <summary>
        /// Raised after every add and every removal, once the dictionaries are up to date.
        /// </summary>
        public Observable<MapObjectDictionaryChange> OnMapObjectChanged => _onMapObjectChanged;
        public Observable<TradeObject> OnTradeObjectRemoved => _onTradeObjectRemoved;

        public MapObjectDictionary(TilemapManager tilemapManager)
        {
            _tilemapManager = tilemapManager;
        }

        /// <summary>
        /// Registers an object already moved to its cell. The cell is occupied for this placement
        /// and freed again when the placement's removal is notified (DestroyPivot, or the pivot
        /// being destroyed).
        /// </summary>
        public void AddNew(MapObject mapObject)
        {
            if (mapObject == null) throw new ArgumentNullException(nameof(mapObject));
            ChildGrid childGrid = mapObject.GetAddressGrid()
                                  ?? throw new InvalidOperationException("MapObject has no address grid.");
            ParentGrid parentGrid = childGrid.ParentGrid;
            Vector2Int address = childGrid.GlobalAddress;

            // Checked before anything is registered, so a refused object leaves no trace.
            if (!_allowMultipleUniqueObjects)
            {
                if (mapObject is QuestPortalObject && HasAny(_questPortals, parentGrid)
                    || mapObject is TradeObject && HasAny(_tradeObjects, parentGrid)
                    || mapObject is TelephoneObject && HasAny(_telephoneObjects, parentGrid))
                {
                    throw new InvalidOperationException(
                        $"ParentGrid {parentGrid.Address} already holds a {mapObject.GetType().Name}.");
                }
            }

            GameObject pivot = mapObject.pivot;
            if (!pivot.TryGetComponent(out RemovedNotifier notifier))
                notifier = pivot.AddComponent<RemovedNotifier>();
            if (!pivot.TryGetComponent(out ChildGridOccupancyHolder occupancyHolder))
                occupancyHolder = pivot.AddComponent<ChildGridOccupancyHolder>();

            RemovedNotifier.Registration registration = notifier.BeginPlacement();
            occupancyHolder.SetOccupancy(childGrid, registration);
            mapObject.SetRemovalRegistration(registration);

            _mapObjects[address] = mapObject;
            GetOrCreate(_mapObjectsByParentGrid, parentGrid).Add(mapObject);
            switch (mapObject)
            {
                case QuestPortalObject portal:
                    GetOrCreate(_questPortals, parentGrid).Add(portal);
                    break;
                case TradeObject tradeObject:
                    GetOrCreate(_tradeObjects, parentGrid).Add(tradeObject);
                    break;
                case TelephoneObject telephoneObject:
                    GetOrCreate(_telephoneObjects, parentGrid).Add(telephoneObject);
                    break;
            }

            // The floor tile under a placed object is erased, and recovered on removal.
            _tilemapManager?.TileDisplayManager?.EnableTile(false, address);

            registration.OnRemoved.Subscribe(_ =>
                OnRemoved(mapObject, childGrid, registration, occupancyHolder));

            if (mapObject is HarvestableObject harvestable)
                HarvestableDic[address] = harvestable;
            if (mapObject is ConnectableObject connectable)
                ConnectableDic[address] = connectable;

            _onMapObjectChanged.OnNext(new MapObjectDictionaryChange(
                mapObject, parentGrid, MapObjectChangeKind.Added));
        }

        private void OnRemoved(
            MapObject mapObject,
            ChildGrid childGrid,
            RemovedNotifier.Registration registration,
            ChildGridOccupancyHolder occupancyHolder)
        {
            ParentGrid parentGrid = childGrid.ParentGrid;
            Vector2Int address = childGrid.GlobalAddress;

            // Entries are removed only while they still point at this object, so a stale
            // notification cannot drop a newer occupant of the same cell.
            if (_mapObjects.TryGetValue(address, out var current) && ReferenceEquals(current, mapObject))
                _mapObjects.Remove(address);
            if (_mapObjectsByParentGrid.TryGetValue(parentGrid, out var onGrid))
                onGrid.Remove(mapObject);
            switch (mapObject)
            {
                case QuestPortalObject portal when _questPortals.TryGetValue(parentGrid, out var portals):
                    portals.Remove(portal);
                    break;
                case TradeObject tradeObject when _tradeObjects.TryGetValue(parentGrid, out var tradeObjects):
                    tradeObjects.Remove(tradeObject);
                    break;
                case TelephoneObject telephoneObject when _telephoneObjects.TryGetValue(parentGrid, out var telephones):
                    telephones.Remove(telephoneObject);
                    break;
            }

            // Called even on a destroyed holder: the registration check keeps a newer placement's
            // cell untouched.
            occupancyHolder.ReleaseOccupancy(registration);
            _tilemapManager?.TileDisplayManager?.EnableTile(true, address);

            // The wrapper is released before the connection dictionary reports the removal, so
            // neighbours refreshing their links no longer see it connected.
            mapObject.OnPivotDestruction();

            if (HarvestableDic.TryGetValue(address, out var harvestable) && ReferenceEquals(harvestable, mapObject))
                HarvestableDic.Remove(address);
            if (ConnectableDic.TryGetValue(address, out var connectable) && ReferenceEquals(connectable, mapObject))
                ConnectableDic.Remove(address);

            _onMapObjectChanged.OnNext(new MapObjectDictionaryChange(
                mapObject, parentGrid, MapObjectChangeKind.Removed));
            if (mapObject is TradeObject removedTradeObject)
                _onTradeObjectRemoved.OnNext(removedTradeObject);
        }

        public MapObject GetMapObject(Vector2Int globalAddress)
        {
            return _mapObjects.GetValueOrDefault(globalAddress);
        }

        /// <summary>
        /// Returns a snapshot, so callers may remove objects while walking it.
        /// </summary>
        public IReadOnlyList<MapObject> GetMapObjectsOnParentGrid(ParentGrid parentGrid)
        {
            return parentGrid != null && _mapObjectsByParentGrid.TryGetValue(parentGrid, out var objects)
                ? objects.ToArray()
                : Array.Empty<MapObject>();
        }

        public IReadOnlyList<HarvestableObject> GetHarvestableObjectsOnParentGrid(ParentGrid parentGrid)
        {
            return OfTypeOnParentGrid<HarvestableObject>(parentGrid);
        }

        public IReadOnlyList<FamObject> GetFamsOnParentGrid(ParentGrid parentGrid)
        {
            return OfTypeOnParentGrid<FamObject>(parentGrid);
        }

        public QuestPortalObject GetQuestPortal(ParentGrid parentGrid) => GetFirst(_questPortals, parentGrid);

        public TradeObject GetTradeObject(ParentGrid parentGrid) => GetFirst(_tradeObjects, parentGrid);

        public TelephoneObject GetTelephoneObject(ParentGrid parentGrid) => GetFirst(_telephoneObjects, parentGrid);

        /// <summary>
        /// Counts unique objects with the given definition ID on one parent grid.
        /// </summary>
        public int GetUniqueObjectCount(ParentGrid parentGrid, string uniqueObjectID)
        {
            if (parentGrid == null || !_mapObjectsByParentGrid.TryGetValue(parentGrid, out var objects))
                return 0;

            int count = 0;
            foreach (var mapObject in objects)
            {
                if (mapObject is IUniqueObject uniqueObject && uniqueObject.ID == uniqueObjectID)
                    count++;
            }

            return count;
        }

        public IEnumerable<ParentGrid> GetParentGridsContainingUniqueObject(string uniqueObjectID)
        {
            var parentGrids = new List<ParentGrid>();
            foreach (var parentGrid in _mapObjectsByParentGrid.Keys)
            {
                if (GetUniqueObjectCount(parentGrid, uniqueObjectID) > 0)
                    parentGrids.Add(parentGrid);
            }

            return parentGrids;
        }

        /// <summary>
        /// Counts placed fams of the type whose pivot is still valid (not released or re-leased).
        /// </summary>
        public int GetFamCount(FamType famType)
        {
            int count = 0;
            foreach (var connectable in ConnectableDic.Values)
            {
                if (connectable is FamObject famObject && famObject.IsLeaseValid && famObject.GetFamType() == famType)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Lets debug fills put several quest portals, trade objects or telephones on one parent
        /// grid. There is no way back for the rest of the run.
        /// </summary>
        public void DebugEnableMultipleUniqueObjectCaches()
        {
            _allowMultipleUniqueObjects = true;
        }

        private IReadOnlyList<T> OfTypeOnParentGrid<T>(ParentGrid parentGrid) where T : MapObject
        {
            var result = new List<T>();
            if (parentGrid == null || !_mapObjectsByParentGrid.TryGetValue(parentGrid, out var objects))
                return result;

            foreach (var mapObject in objects)
            {
                if (mapObject is T typed)
                    result.Add(typed);
            }

            return result;
        }

        private static List<T> GetOrCreate<T>(Dictionary<ParentGrid, List<T>> cache, ParentGrid parentGrid)
        {
            if (!cache.TryGetValue(parentGrid, out var list))
            {
                list = new List<T>();
                cache.Add(parentGrid, list);
            }

            return list;
        }

        private static bool HasAny<T>(Dictionary<ParentGrid, List<T>> cache, ParentGrid parentGrid)
        {
            return cache.TryGetValue(parentGrid, out var list) && list.Count > 0;
        }

        private static T GetFirst<T>(Dictionary<ParentGrid, List<T>> cache, ParentGrid parentGrid) where T : class
        {
            return parentGrid != null && cache.TryGetValue(parentGrid, out var list) && list.Count > 0
                ? list[0]
                : null;
        }
    }
}

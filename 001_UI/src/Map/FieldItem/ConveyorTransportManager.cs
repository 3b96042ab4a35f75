/*
 * Front for the conveyor routing system. Initialize adds a ConveyorTransportUpdater component and
 * builds a ConveyorRouteMap and its registrator; after that, map objects are registered,
 * re-registered on rotation and removed through this class. Route changes and flow-hint requests
 * are passed on as events. It also remembers objects whose route cell was kept on removal, so the
 * later removal notice for the same object does not tear that cell down.
 */
using Map.Directions;
using Map.MapObjects.PureClass;
using System;
using System.Collections.Generic;
using Utility;
using UnityEngine;
using Items.Inventory;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;
using Map.MapObjects;
using R3;
using Utage;

namespace Map.FieldItem {
    /// <summary>
    /// Pairs the route cell an item leaves with the route cell it enters.
    /// </summary>
    public readonly struct ConveyorTransportConnection {
        public ConveyorTransportConnection(
            ConveyorRouteCell source,
            ConveyorRouteCell destination) {
            Source = source;
            Destination = destination;
        }

        public ConveyorRouteCell Source { get; }
        public ConveyorRouteCell Destination { get; }
    }

    /// <summary>
    /// Links a route cell, and the pusher that outputs from it, to the puller on the receiving
    /// side.
    /// </summary>
    public readonly struct ConveyorTerminalConnection {
        public ConveyorTerminalConnection(
            ConveyorRouteCell sourceCell,
            IConveyorSlotPusher source,
            IConveyorSlotPullerIOConnection destination) {
            SourceCell = sourceCell;
            Source = source;
            Destination = destination;
        }

        public ConveyorRouteCell SourceCell { get; }
        public IConveyorSlotPusher Source { get; }
        public IConveyorSlotPullerIOConnection Destination { get; }
    }

    public class ConveyorTransportManager : MonoBehaviour {
        private ConveyorRouteMap _conveyorRouteMap;
        private ConveyorRouteMapRegistrator _conveyorRouteMapRegistrator;
        private ConveyorTransportUpdater _updater;
        /// <summary>
        /// Keyed by global grid address. Holds the object whose removal kept its route cell until
        /// its removal notice arrives or a conveyor is registered there again.
        /// </summary>
        private readonly Dictionary<Vector2Int, MapObject> _preservedRemovalOwners = new();

        public event Action RoutesChanged;
        public event Action<ConnectableObject, ConnectableObject> ConnectionFootingFlashed;
        public event Action<IReadOnlyList<Vector2Int>> TemporaryFlowHintRequested;
        public event Action TemporaryFlowHintStopRequested;
        public event Action<Vector2Int> TemporaryFlowHintStopIfContainsRequested;

        /// <summary>
        /// Must run before any registration or removal call, since those use the map and
        /// registrator created here; getWorldPosition is shared by both.
        /// </summary>
        public void Initialize(System.Func<Vector2Int, Vector3> getWorldPosition) {
            _updater = gameObject.AddComponent<ConveyorTransportUpdater>();
            _conveyorRouteMap = new ConveyorRouteMap(_updater, getWorldPosition);
            _conveyorRouteMap.RoutesChanged += OnRoutesChanged;
            _conveyorRouteMapRegistrator = new ConveyorRouteMapRegistrator(_conveyorRouteMap, getWorldPosition);
            _updater.Initialize();
        }



        /// <summary>
        /// Returns null before Initialize.
        /// </summary>
        public IReadOnlyList<ConveyorFlowEdge> GetFlowEdges() =>
            _conveyorRouteMap?.GetFlowEdges();

        public void NotifyConnectionFootingFlashed(ConnectableObject currentObj, ConnectableObject neighborObj) {
            if (currentObj == null || neighborObj == null)
                return;

            ConnectionFootingFlashed?.Invoke(currentObj, neighborObj);
        }

        public void ShowTemporaryFlowHintForAddresses(IReadOnlyList<Vector2Int> globalAddresses) {
            // A null or empty address list raises no event.
            if (globalAddresses == null || globalAddresses.Count <= 0)
                return;

            TemporaryFlowHintRequested?.Invoke(globalAddresses);
        }

        public void StopTemporaryFlowHint() {
            TemporaryFlowHintStopRequested?.Invoke();
        }

        public void StopTemporaryFlowHintIfContains(Vector2Int globalAddress) {
            TemporaryFlowHintStopIfContainsRequested?.Invoke(globalAddress);
        }

        public void RegisterConveyorState(
            Vector2Int globalGridAddress,
            Direction4 mapObjectDirection,
            FamObject conveyorFamObject) {
            // A newly registered conveyor replaces any preserved removal record at this address.
            _preservedRemovalOwners.Remove(globalGridAddress);
            _conveyorRouteMapRegistrator.RegisterConveyorState(globalGridAddress, mapObjectDirection, conveyorFamObject);
        }

        public void RegisterOtherState(Vector2Int globalGridAddress, MapObject mapObject) {
            _conveyorRouteMapRegistrator.RegisterOtherFamState(globalGridAddress, mapObject);
        }

        public void OnConveyorRotate(
            Vector2Int globalGridAddress,
            Direction4 newMapObjectDirection,
            FamObject conveyorFamObject) {
            // Rotation is handled as a fresh registration with the new direction, which also drops
            // any preserved removal record.
            RegisterConveyorState(globalGridAddress, newMapObjectDirection, conveyorFamObject);
        }

        public void OnOtherRotate(Vector2Int globalGridAddress, ConnectableObject connectableObject) {
            RegisterOtherState(globalGridAddress, connectableObject);
        }

        public void RemoveObject(Vector2Int globalGridAddress, bool preserveConveyorRouteCell = false) {
            MapObject removedMapObject = _conveyorRouteMapRegistrator.RemoveObject(
                globalGridAddress,
                preserveConveyorRouteCell,
                out bool routeCellPreserved);
            // Recorded only when the registrator actually kept the cell and returned an owner.
            if (routeCellPreserved && removedMapObject != null) {
                _preservedRemovalOwners[globalGridAddress] = removedMapObject;
            }
        }

        public void OnMapObjectRemoved(Map.MapObjects.PureClass.MapObject mapObject) {
            if (mapObject == null)
                return;

            var childGrid = mapObject.GetAddressGrid();
            if (childGrid == null)
                return;

            var globalGridAddress = childGrid.GlobalAddress;

            // Matched by reference, and the record is used once. The first notice for that exact
            // object is swallowed, while a different object at the same address goes on to
            // RemoveObjectIfRegistered.
            if (_preservedRemovalOwners.TryGetValue(globalGridAddress, out var preservedOwner) &&
                ReferenceEquals(preservedOwner, mapObject)) {
                _preservedRemovalOwners.Remove(globalGridAddress);
                return;
            }

            _conveyorRouteMapRegistrator?.RemoveObjectIfRegistered(globalGridAddress, mapObject);
        }

        private void OnRoutesChanged() {
            RoutesChanged?.Invoke();
        }

        private void OnDestroy() {
            _preservedRemovalOwners.Clear();
            // Unsubscribes so the route map holds no delegate back to a destroyed manager.
            if (_conveyorRouteMap != null) {
                _conveyorRouteMap.RoutesChanged -= OnRoutesChanged;
            }
        }
    }
}

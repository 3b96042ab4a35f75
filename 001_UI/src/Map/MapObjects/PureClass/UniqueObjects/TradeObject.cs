/*
 * Represents a trade map object built from a trade property definition. The constructor gives the
 * base map object a name key from the trade type and the given icon, records its rarity under its
 * trade ID, and points the discovery effect at the main renderer and the view. It then builds its
 * demand list from the repository's demand definitions for that ID. Completion is a one-way flag,
 * and land ownership is read from the parent of the grid the object is addressed to.
 */
using System;
using System.Collections.Generic;
using global::Map.GridManagerHelpers;
using global::Map.MapObjects.Mono;
using global::Items.IDemands;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TradeObject : MapObject, IUniqueObject
    {
        private readonly UnityEngine.Sprite _icon;
        private readonly TradeObjectView _view;
        private readonly global::System.Collections.Generic.List<global::Items.IDemands.IDemand> _demands = new global::System.Collections.Generic.List<global::Items.IDemands.IDemand>();
        private bool _areDemandsActivated;

        public TradeObject(
            TradeObjectPropertyDefinition property,
            UnityEngine.GameObject pivot,
            UnityEngine.Sprite icon,
            MainRenderer mainRenderer,
            TradeObjectView view,
            DemandProgressLedger progressLedger,
            MapObjectDictionary mapObjectDictionary)
            : base(new MapObjectParameters(GetMapObjectNameKey(property.TradeType), pivot, () => icon, () => string.Empty))
        {
            Property = property;
            _icon = icon;
            _view = view;
            // ID and Rarity both read Property, so Property must be assigned before this call.
            UniqueObjectRarities.SetRarity(ID, Rarity);
            InitializeDiscoveryEffect(new IMapObjectDiscoveryColorTarget[] { mainRenderer, _view });
            // Needs TradeObjectMaster to be initialized, because GetRepository throws otherwise; a
            // null progressLedger throws ArgumentNullException here.
            InitializeDemands(progressLedger, mapObjectDictionary);
        }

        public TradeObjectPropertyDefinition Property { get; }

        public global::System.Collections.Generic.IReadOnlyList<global::Items.IDemands.IDemand> Demands => _demands;

        public bool AreDemandsActivated => _areDemandsActivated;

        public bool IsLandOwned
        {
            get
            {
                var grid = GetAddressGrid();
                // False when the object has no address grid or that grid has no parent; only an
                // IsOwn of exactly true counts.
                return grid != null && grid.ParentGrid?.IsOwn == true;
            }
        }

        public bool IsCompleted { get; private set; }

        public global::BaseSystem.Rarity Rarity => Property.Rarity;

        public global::BaseSystem.Patron Patron => Property.Patron;

        public string ID => Property.TradeID;

        public override UnityEngine.Sprite GetIcon()
        {
            return _icon;
        }

        /// <summary>
        /// Once set, IsCompleted stays true, and repeated calls do nothing.
        /// </summary>
        public void MarkCompleted()
        {
            if (IsCompleted)
            {
                return;
            }

            IsCompleted = true;
        }

        private static string GetMapObjectNameKey(TradeObjectType tradeType)
        {
            // The enum member's name is the key, e.g. TradeObjectType.TradePact gives "TradePact".
            return tradeType.ToString();
        }

        private void InitializeDemands(DemandProgressLedger progressLedger, MapObjectDictionary mapObjectDictionary)
        {
            if (progressLedger == null)
            {
                throw new global::System.ArgumentNullException(nameof(progressLedger));
            }

            // Clearing first means a repeated call rebuilds the list instead of appending
            // duplicates.
            _demands.Clear();
            foreach (var definition in global::Map.MapObjects.PureClass.UniqueObjects.TradeObjectMaster.GetRepository().GetDemands(ID))
            {
                _demands.Add(TradeDemandFactory.Create(definition, progressLedger, mapObjectDictionary));
            }

            _areDemandsActivated = true;
        }

    }
}

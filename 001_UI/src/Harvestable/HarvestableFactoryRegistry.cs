/*
 * Creates harvestable MapObjects through one HarvestableObjectFactory per type in
 * HarvestableDB.Instance.Configs, so the database must exist before this registry is built. Create
 * remembers the object it made for each type, and GetCreatedObject returns it.
 */
using System.Collections.Generic;
using Map.FieldItem;
using Map.MapObjects.PureClass;
using Pact.Pacts.WandPacts;
using UnityEngine;

namespace Harvestable
{
    public class HarvestableFactoryRegistry
    {
        private readonly Dictionary<HarvestableType, IMapObjectFactory> _factories = new();
        private readonly Dictionary<HarvestableType, MapObject> _createdObjects = new();

        private readonly Dictionary<HarvestableType, IMapObjectFactory> _factoriesBig = new();
        private readonly Dictionary<HarvestableType, MapObject> _createdObjectsBig = new();

        public HarvestableFactoryRegistry(HarvestableConverter converter, ConveyorTransportManager conveyorTransportManager)
        {
            // Types missing from Configs at construction get no factory, and Create then logs a
            // warning and returns null for them.
            foreach (var type in HarvestableDB.Instance.Configs.Keys)
            {
                _factories[type] = new HarvestableObjectFactory(type, converter, conveyorTransportManager);
            }
        }
        
        public MapObject Create(HarvestableType type, GameObject instance)
        {
            if (_factories.TryGetValue(type, out var factory))
            {
                var obj = factory.Create(instance);
                // Overwrites any earlier object of the same type, so only the latest one is kept.
                _createdObjects[type] = obj;
                
                return obj;
            }

            Debug.LogWarning($"Factory for {type} is not registered.");
            return null;
        }

        public MapObject GetCreatedObject(HarvestableType type)
        {
            return _createdObjects.GetValueOrDefault(type, null);
        }
    }
}

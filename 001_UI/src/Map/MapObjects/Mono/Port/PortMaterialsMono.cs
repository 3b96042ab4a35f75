/*
 * Switches port renderers between available and unavailable materials. On first use it maps each
 * configured MaterialPair by type. It then gathers renderers, grouped by material type, from every
 * IIOPortMono among its children, inactive ones included. ChangeMaterial sets each group's
 * material from the matching pair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class PortMaterialsMono : MonoBehaviour
    {
        private readonly Dictionary<PortMaterialType, HashSet<MeshRenderer>> _renderersByType = new();
        [SerializeField] private MaterialPair[] _materialSettings;

        private Dictionary<PortMaterialType, MaterialPair> _materialByType;
        private bool _isInitialized;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Awake and ChangeMaterial both call this, so collection happens only once, even if
            // ChangeMaterial runs before Awake.
            if (_isInitialized) return;

            _materialByType = new Dictionary<PortMaterialType, MaterialPair>();
            if (_materialSettings != null)
            {
                // When two settings share a type, the later one wins.
                foreach (var setting in _materialSettings) _materialByType[setting.type] = setting;
            }

            // Creates one empty set per type from Woody up to integer value 3. Renderers of any
            // other type are not tracked.
            for (var portType = PortMaterialType.Woody; (int)portType < 4; portType++)
                _renderersByType[portType] = new HashSet<MeshRenderer>();

            var ioPorts = gameObject.GetComponentsInChildren<IIOPortMono>(true);
            foreach (var ioPort in ioPorts)
            foreach (var pair in ioPort.GetPortMaterialDict())
                if (_renderersByType.TryGetValue(pair.Value, out var renderers)) renderers.Add(pair.Key);

            _isInitialized = true;
        }

        public void ChangeMaterial(bool isAvailable)
        {
            Initialize();

            foreach (var (type, renderers) in _renderersByType)
                if (_materialByType.TryGetValue(type, out var setting))
                {
                    var targetMaterial = isAvailable ? setting.available : setting.unavailable;
                    foreach (var renderer in renderers) renderer.material = targetMaterial;
                }
        }

        [Serializable]
        private class MaterialPair
        {
            public PortMaterialType type;
            public Material available;
            public Material unavailable;
        }
    }
}

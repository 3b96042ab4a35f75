/*
 * Describes an input port. It reports its net and port renderers with their material types for
 * recoloring, and its arrow sprites with their direction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class IOPortInMono : MonoBehaviour, IIOPortMono
    {
        [SerializeField] private MeshRenderer[] _net;
        [SerializeField] private PortMaterialType _netType;
        [SerializeField] private MeshRenderer _port;
        [SerializeField] private PortMaterialType _portType;
        [SerializeField] private SpriteRenderer[] _arrows;
        [SerializeField] private SpriteRenderer _conveyor;
        [SerializeField] private Directions.Direction4 _direction;
        private readonly Dictionary<MeshRenderer, PortMaterialType> _portMaterialDict = new();

        public Dictionary<MeshRenderer, PortMaterialType> GetPortMaterialDict()
        {
            // Each renderer group is added only if its type's integer value is 0 to 3.
            // Dictionary.Add throws on a renderer that is already present, so a second call on the
            // same instance throws.
            for (var i = 0; i < 4; i++)
            {
                if ((int)_netType == i)
                {
                    foreach (var net in _net)
                    {
                        // Unassigned entries are logged and skipped, since a null key would make
                        // Add throw.
                        if (net == null)
                        {
                            Debug.LogWarning(
                                $"[IOPortInMono] _net contains null MeshRenderer on {gameObject.name}.",
                                gameObject);
                            continue;
                        }

                        _portMaterialDict.Add(net, _netType);
                    }
                }

                if ((int)_portType == i)
                {
                    if (_port == null)
                    {
                        Debug.LogWarning(
                            $"[IOPortInMono] _port is null on {gameObject.name}. Assign MeshRenderer in Inspector.",
                            gameObject);
                        // continue moves on to the next type index. Because this is the loop
                        // body's last step, it only skips adding the port.
                        continue;
                    }

                    _portMaterialDict.Add(_port, _portType);
                }
            }

            return _portMaterialDict;
        }

        public (Directions.Direction4, SpriteRenderer[]) GetArrow()
        {
            return (_direction, _arrows);
        }
    }
}

/*
 * Reports a single frame renderer with its material type for port recoloring, and reports that it
 * has no arrow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class IOPortFramesMono : MonoBehaviour, IIOPortMono
    {
        [SerializeField] private MeshRenderer _frame;
        [SerializeField] private PortMaterialType _portType;
        private readonly Dictionary<MeshRenderer, PortMaterialType> _portMaterialDict = new();

        public Dictionary<MeshRenderer, PortMaterialType> GetPortMaterialDict()
        {
            // Adds the frame only when the type's integer value is 0 to 3. Call this once, because
            // a second Add of the same renderer throws.
            for (var i = 0; i < 4; i++)
            {
                if ((int)_portType == i) _portMaterialDict.Add(_frame, _portType);
            }

            return _portMaterialDict;
        }

        public (Directions.Direction4, SpriteRenderer[]) GetArrow()
        {
            // An Invalid direction and null sprites mean this port has no arrow to show.
            return (Directions.Direction4.Invalid, null);
        }
    }
}

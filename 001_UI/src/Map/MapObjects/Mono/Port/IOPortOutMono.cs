/*
 * Describes an output port. It reports its port renderer and material type for recoloring, its
 * arrow sprites and direction, and a preview sprite that shows the item it outputs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class IOPortOutMono : MonoBehaviour, IIOPortMono
    {
        [SerializeField] private SpriteRenderer _outputPreview;
        [SerializeField] private MeshRenderer _port;
        [SerializeField] private PortMaterialType _portType;
        [SerializeField] private SpriteRenderer[] _arrows;
        [SerializeField] private SpriteRenderer _conveyor;
        [SerializeField] private Directions.Direction4 _direction;
        private readonly Dictionary<MeshRenderer, PortMaterialType> _portMaterialDict = new();

        public Dictionary<MeshRenderer, PortMaterialType> GetPortMaterialDict()
        {
            // With no port renderer, the dictionary is returned as it is, which is empty on a
            // first call.
            if (_port == null) return _portMaterialDict;

            for (var i = 0; i < 4; i++)
            {
                // Added only for a type value of 0 to 3. A second call would Add the same renderer
                // again and throw.
                if ((int)_portType == i) _portMaterialDict.Add(_port, _portType);
            }

            return _portMaterialDict;
        }

        public (Directions.Direction4, SpriteRenderer[]) GetArrow()
        {
            return (_direction, _arrows);
        }

        public Directions.Direction4 GetDirection()
        {
            return _direction;
        }

        public void SetItemSprite(Sprite itemSprite, Color color)
        {
            // Skips the update when the preview renderer is unassigned or destroyed.
            if (!_outputPreview) return;
            _outputPreview.sprite = itemSprite;
            _outputPreview.color = color;
        }
    }
}

/*
 * Tints every listed conveyor sprite with a given color, or restores them all to white. An empty
 * list makes both calls do nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.Mono.Port
{
    public class ConveyorColorChanger : MonoBehaviour, IChangeColor
    {
        private readonly Color _defaultColor = Color.white;
        [SerializeField] private List<SpriteRenderer> _conveyors;

        public void SetColor(Color color)
        {
            foreach (var sprite in _conveyors) sprite.color = color;
        }

        public void ResetColor()
        {
            foreach (var sprite in _conveyors) sprite.color = _defaultColor;
        }
    }
}

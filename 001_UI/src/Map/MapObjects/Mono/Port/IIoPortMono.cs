/*
 * Supplies a port's visuals: a map from MeshRenderer to PortMaterialType, and a direction paired
 * with arrow SpriteRenderers.
 */
using System.Collections.Generic;
using Map.Directions;
using TMPro;
using Utility;
using UnityEngine;
using UnityEngine.Serialization;

namespace Map.MapObjects.Mono.Port
{
    public interface IIOPortMono
    {
        public Dictionary<MeshRenderer,PortMaterialType> GetPortMaterialDict();
        /// <summary> [i] に方角がないときはアクティベートしない </summary>
        public (Direction4, SpriteRenderer[]) GetArrow();
        
    }
}

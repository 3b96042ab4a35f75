/*
 * Adjusts the factory object's scale to the grid once, when it awakes.
 */
using GameState;
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class FactoryFamMono : MonoBehaviour
    {
        private void Awake()
        {
            GridSizeMeasure.AdjustScale(gameObject);
        }
    }
}

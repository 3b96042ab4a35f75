/*
 * Puts the biome's material on this object's Renderer once per instance; after the first
 * successful call, later calls with any biome are ignored.
 */
using EditorExtensions;
using Map.Biome;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    [RequireComponent(typeof(Renderer))]
    public class BiomeMaterialSelector : MonoBehaviour
    {
        [NamedArray(typeof(BiomeType), new string[] { "Undefined", "Num" })]
        [SerializeField] Material[] _material = new Material[7];
        bool _hasInitialized;

        public void SelectMaterial(BiomeType biomeType)
        {
            if (_hasInitialized)
            {
                return;
            }

            if (TryGetComponent(out Renderer thisRenderer))
            {
                // The biome's int value indexes _material directly.
                thisRenderer.sharedMaterial = _material[(int)biomeType];
                _hasInitialized = true;
            }
        }
    }
}

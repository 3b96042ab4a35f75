// Stand-in for Volumetric Fog & Mist 2: a fog volume that holds its state (renderer, fog-of-war alpha changes); nothing renders.
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricFogAndMist2
{
    public class VolumetricFog : MonoBehaviour
    {
        public MeshRenderer meshRenderer;

        private readonly List<(Vector3 position, float radius, float alpha, float duration)> fogOfWarChanges =
            new List<(Vector3 position, float radius, float alpha, float duration)>();

        // A negative radius clears the whole fog-of-war layer to the given alpha.
        public void SetFogOfWarAlpha(Vector3 worldPosition, float radius, float fogNewAlpha, float duration)
        {
            if (radius < 0f) fogOfWarChanges.Clear();
            fogOfWarChanges.Add((worldPosition, radius, Mathf.Clamp01(fogNewAlpha), Mathf.Max(0f, duration)));
        }

        private void Awake()
        {
            if (meshRenderer == null) meshRenderer = GetComponent<MeshRenderer>();
        }
    }
}

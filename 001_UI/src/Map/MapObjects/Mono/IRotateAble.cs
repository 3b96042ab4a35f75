/*
 * Rotates by a number of clockwise steps and reports the resulting Direction4 facing.
 */
using Cysharp.Threading.Tasks;
using JetBrains.Annotations;
using Map.Directions;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    public interface IRotateAble
    {
        public void RotateDirection(int clockwiseSteps);

        public Direction4 GetCurrentDirection();
    }
}

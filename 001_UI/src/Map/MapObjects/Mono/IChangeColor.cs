/*
 * Objects whose colour can be tinted and later restored to the default.
 */
using DG.Tweening;
using Items.Equip;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Utility;

namespace Map.MapObjects.Mono
{
    public interface IChangeColor
    {
        void SetColor(Color color);
        void ResetColor();
    }
}

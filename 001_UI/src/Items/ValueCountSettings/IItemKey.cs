/*
 * Common key for an item-like entry: a sprite, an ID and a display name.
 */
using UnityEngine;

namespace Items.ValueCountSettings
{
    public interface IItemKey
    {
        Sprite GetSprite();
        
        /// <summary>補充判定など</summary>
        string GetID();
        
        string GetName();
    }
}

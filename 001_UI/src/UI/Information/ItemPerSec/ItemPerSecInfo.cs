/*
 * One display entry: the key used to merge duplicates, the sprite to draw and the rate per second.
 */
using UnityEngine;

namespace UI.Information.ItemPerSec
{
    public struct ItemPerSecInfo
    {
        public string Key;
        public Sprite Sprite;
        public float PerSec;

        public ItemPerSecInfo(string key, Sprite sprite, float perSec)
        {
            Key = key;
            Sprite = sprite;
            PerSec = perSec;
        }
    }
}

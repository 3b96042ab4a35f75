/*
 * Lets an object hand over the GameObject prefab used as its placement preview.
 */
using UnityEngine;

namespace Items.Equip
{
    public interface ICreatePutPreview
    {
        GameObject GetPreviewPrefab();
    }
}

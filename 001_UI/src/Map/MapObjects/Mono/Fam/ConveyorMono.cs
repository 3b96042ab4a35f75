/*
 * Lowers a conveyor once at Start, choosing the amount by whether the object's name contains
 * "Preview".
 */
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class ConveyorMono : MonoBehaviour
    {
        private void Start()
        {
            var gameObjectName = transform.name;
            var isPreview = gameObjectName.Contains("Preview");
            SetHeight(isPreview);
        }

        private void SetHeight(bool isPreview)
        {
            var pos = transform.position;
            float down;
            if (!isPreview)
                down = (float)(GridSizeMeasure.CHILD_SIZE * 0.2);
            else
                down = -0.01f; //プレビューは奇数配置地点からレイを飛ばされるので，少しずらして偶数配置地点につけられるようにしている．
            // Because down is subtracted, a placed conveyor drops by 0.2 of CHILD_SIZE, while a
            // preview's negative value lifts it by 0.01.
            var changedY = pos.y - down;
            transform.position = new Vector3(pos.x, changedY, pos.z);
        }
    }
}

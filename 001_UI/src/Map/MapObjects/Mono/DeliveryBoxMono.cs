using UnityEngine;

namespace Map.MapObjects.Mono
{
    public class DeliveryBoxMono : MonoBehaviour
    {
        [SerializeField] GameObject _cube;

        void Start()
        {
            float size = GridSizeMeasure.CHILD_SIZE;
            // Puts the box top half a cell down plus the conveyor height offset, so it sits level
            // with the lowered conveyor meshes.
            Vector3 targetPos = new(0f, -size / 2 + ChildGridCubeMono.ConveyorCubesHeightOffset, 0f);
            
            // A local position, so the box is placed relative to its parent.
            _cube.transform.localPosition = targetPos;
            _cube.transform.localScale = new Vector3(size, size, size);
        }
    }
}

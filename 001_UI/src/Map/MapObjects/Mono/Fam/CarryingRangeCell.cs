/*
 * Shows one grid cell of a carrying-range overlay. One renderer lights for CanPut and another for
 * CanShare, and every other state turns both off. Calls that come after OnDestroy are ignored.
 */
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class CarryingRangeCell : MonoBehaviour
    {
        [SerializeField] private MeshRenderer _effectCanPut;
        [SerializeField] private MeshRenderer _effectCanShare;
        private bool _isDestroyed;

        private void Awake()
        {
            SetEffect(CanPutState.None);
        }

        public void SetEffect(CanPutState state)
        {
            if (_isDestroyed) return;

            _effectCanPut.enabled = state == CanPutState.CanPut;
            _effectCanShare.enabled = state == CanPutState.CanShare;
        }

        private void OnDestroy()
        {
            _isDestroyed = true;
        }
    }
}

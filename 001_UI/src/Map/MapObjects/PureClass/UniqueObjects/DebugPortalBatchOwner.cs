/*
 * Ties a batch of portals to this component's lifetime. Release runs once, whether called directly
 * or from OnDestroy, and tears down every portal not already released.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class DebugPortalBatchOwner : MonoBehaviour
    {
        private IReadOnlyCollection<QuestPortalObject> _portals;
        private bool _isReleased;

        public void Initialize(
            IReadOnlyCollection<QuestPortalObject> portals)
        {
            _portals = portals;
        }

        public void Release()
        {
            if (_isReleased)
                return;

            _isReleased = true;
            if (_portals == null)
                return;

            foreach (var portal in _portals)
            {
                if (portal == null || portal.IsReleased)
                    continue;

                // Placed portals are removed through DestroyPivot. Unplaced ones are marked
                // released and their pivots destroyed directly.
                if (portal.GetAddressGrid() != null)
                {
                    portal.DestroyPivot();
                    continue;
                }

                portal.OnPivotDestruction();
                if (portal.pivot)
                    Destroy(portal.pivot);
            }
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}

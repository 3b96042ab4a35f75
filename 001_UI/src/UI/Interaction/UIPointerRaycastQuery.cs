/*
 * Runs a UGUI raycast at a given pointer sample and reports no event system, no hit, or the first
 * usable hit. The PointerEventData and result list are reused across calls, with the event data
 * rebuilt only when the current EventSystem changes.
 */
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UI.Interaction
{
    /// <summary>Observes the current UGUI raycast result without requiring a focused Selectable.</summary>
    public sealed class UIPointerRaycastQuery
    {
        private readonly List<RaycastResult> _results = new List<RaycastResult>();
        private EventSystem _eventSystem;
        private PointerEventData _eventData;

        public UIPointerSnapshot Capture(in UIPointerSample pointer)
        {
            var current = EventSystem.current;
            if (!current || !current.isActiveAndEnabled)
                return new UIPointerSnapshot(UIPointerRaycastState.Unavailable);

            // PointerEventData is bound to an EventSystem when constructed, so a new one is made
            // whenever EventSystem.current differs.
            if (_eventSystem != current || _eventData == null)
            {
                _eventSystem = current;
                _eventData = new PointerEventData(current);
            }

            // Reset plus the explicit fields clear state left by the previous query.
            _eventData.Reset();
            _eventData.position = pointer.Position;
            _eventData.pointerId = pointer.PointerId;
            _eventData.displayIndex = pointer.DisplayIndex;
            // The list is cleared here and again in finally, so it holds no results between calls.
            _results.Clear();
            try
            {
                current.RaycastAll(_eventData, _results);
                // RaycastAll sorts results front-first, so the first entry with a live GameObject
                // and an active raycaster module is the top hit; entries from disabled modules or
                // destroyed objects are skipped.
                foreach (var result in _results)
                    if (result.gameObject && result.module && result.module.isActiveAndEnabled)
                        return new UIPointerSnapshot(UIPointerRaycastState.Hit, result);
                return new UIPointerSnapshot(UIPointerRaycastState.NoHit);
            }
            finally { _results.Clear(); }
        }
    }
}

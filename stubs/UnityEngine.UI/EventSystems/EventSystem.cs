// Stand-in for Unity's UI package (uGUI EventSystems): EventSystem (current system, selection, raycasts).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        [System.NonSerialized] private GameObject m_CurrentSelected;
        [System.NonSerialized] private bool m_SelectionGuard;

        // The most recently enabled EventSystem that is still enabled.
        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                // uGUI returns the first entry, the earliest enabled system, since its OnEnable
                // appends to the list; this stub returns the last.
                return s_Systems.Count > 0 ? s_Systems[s_Systems.Count - 1] : null;
            }
            set
            {
                // Setting here adds any non-null system, even one never enabled; uGUI only moves
                // an already registered system to the front and logs an error for an unknown one.
                s_Systems.Remove(value);
                if (value != null) s_Systems.Add(value);
            }
        }

        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        internal bool alreadySelecting => m_SelectionGuard;

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Remove(this);
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                var previous = m_CurrentSelected;
                var deselect = new List<IDeselectHandler>();
                ExecuteEvents.CollectHandlers(previous, deselect);
                foreach (var handler in deselect) handler.OnDeselect(pointer);
                m_CurrentSelected = selected;
                var select = new List<ISelectHandler>();
                ExecuteEvents.CollectHandlers(selected, select);
                foreach (var handler in select) handler.OnSelect(pointer);
            }
            finally { m_SelectionGuard = false; }
        }

        // Asks every active raycaster for hits; nothing is drawn, so the built-in raycasters find none.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in BaseRaycaster.Active())
            {
                if (raycaster == null || !raycaster.IsActive()) continue;
                raycaster.Raycast(eventData, raycastResults);
            }
            raycastResults.Sort(Compare);
        }

        private static int Compare(RaycastResult a, RaycastResult b)
        {
            // Unlike uGUI's comparer, hits from different raycasters are not first ordered by
            // event camera depth, and there is no sorting-layer step.
            if (a.module != b.module && a.module != null && b.module != null)
            {
                if (a.module.sortOrderPriority != b.module.sortOrderPriority) return b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                if (a.module.renderOrderPriority != b.module.renderOrderPriority) return b.module.renderOrderPriority.CompareTo(a.module.renderOrderPriority);
            }
            if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.depth != b.depth && a.module != null && a.module.rootRaycaster == b.module?.rootRaycaster) return b.depth.CompareTo(a.depth);
            if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
            return a.index.CompareTo(b.index);
        }

    }
}

// Stand-in for Unity's UI package (uGUI): GraphicRaycaster, the Canvas's raycaster (nothing is drawn, so it finds no hits).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [System.NonSerialized] private Canvas m_Canvas;
        private Canvas canvas => m_Canvas != null ? m_Canvas : (m_Canvas = GetComponent<Canvas>());

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                // A world-space canvas with no worldCamera gives null here, where Unity falls back
                // to Camera.main.
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return c.worldCamera;
            }
        }

        public override int sortOrderPriority
        {
            get
            {
                var c = canvas;
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : base.sortOrderPriority;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}

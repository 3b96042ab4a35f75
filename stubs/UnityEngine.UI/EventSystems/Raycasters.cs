// Stand-in for Unity's UI package (uGUI EventSystems): BaseRaycaster and PhysicsRaycaster.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        private static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();
        internal static List<BaseRaycaster> Active() { s_Raycasters.RemoveAll(r => r == null); return new List<BaseRaycaster>(s_Raycasters); }

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        // The outermost raycaster among this object and its parents.
        public BaseRaycaster rootRaycaster
        {
            get
            {
                var all = GetComponentsInParent<BaseRaycaster>();
                return all.Length > 0 ? all[all.Length - 1] : null;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Raycasters.Contains(this)) s_Raycasters.Add(this);
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }
    }

    // Casts into 3D physics; the stand-in has no colliders to hit.
    public class PhysicsRaycaster : BaseRaycaster
    {
        [System.NonSerialized] private Camera m_Camera;
        public override Camera eventCamera
        {
            get
            {
                if (m_Camera == null) m_Camera = GetComponent<Camera>();
                return m_Camera != null ? m_Camera : Camera.main;
            }
        }
        /// <summary>
        /// The empty body adds no results. Unity's PhysicsRaycaster casts a ray from eventCamera
        /// into the physics scene and appends a RaycastResult for each collider it hits.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}

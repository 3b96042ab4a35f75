// Stand-in for Unity's UI package (uGUI EventSystems): event data passed to the handler interfaces.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        private bool m_Used;
        /// <summary>
        /// used is internal and not virtual here, while in uGUI it is a public virtual property.
        /// </summary>
        internal bool used => m_Used;
        public virtual void Reset() { m_Used = false; }
        public virtual void Use() { m_Used = true; }
    }

    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        internal EventSystem eventSystem => m_EventSystem;
    }

    public enum MoveDirection { Left, Up, Right, Down, None }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { moveDir = MoveDirection.None; }
        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left is defined in this stub; uGUI's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public int displayIndex { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerPress { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        internal RaycastResult pointerPressRaycast { get; set; }
        public Camera enterEventCamera => pointerCurrentRaycast.module == null ? null : pointerCurrentRaycast.module.eventCamera;
        public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;
    }

    public struct RaycastResult
    {
        private GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        /// <summary>
        /// These ordering fields are internal in this stub, so only code inside it can set them;
        /// uGUI exposes them as public fields.
        /// </summary>
        internal float distance;
        internal int depth;
        internal int sortingOrder;
        internal int index;
    }
}

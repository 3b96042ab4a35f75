// Stand-in for Unity's UI package (uGUI EventSystems): ExecuteEvents, sends an event to the handlers on a GameObject.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        private static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T typed) return typed;
            throw new System.ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
        {
            var handlers = new List<T>();
            CollectHandlers(target, handlers);
            foreach (var handler in handlers)
            {
                try { functor(handler, eventData); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        // Handlers are the components of the object implementing T; a Behaviour counts only while active and enabled.
        internal static void CollectHandlers<T>(GameObject target, List<T> results)
        {
            if (target == null || !target.activeInHierarchy) return;
            foreach (var component in target.GetComponents<Component>())
            {
                if (component is not T handler) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                results.Add(handler);
            }
        }
    }
}

// Stand-in for Unity's UI package (uGUI): LayoutRebuilder, LayoutUtility and CanvasUpdateRegistry (layout passes on the frame loop).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    // Runs the queued layout rebuilds, then the dirty graphics, when canvases render (and at the end of every frame).
    public class CanvasUpdateRegistry
    {
        private static readonly CanvasUpdateRegistry s_Instance = new CanvasUpdateRegistry();
        internal static int rebuildingDepth;
        private static bool s_Hooked;
        protected CanvasUpdateRegistry() { }
        public static CanvasUpdateRegistry instance => s_Instance;
        public static bool IsRebuildingLayout() => rebuildingDepth > 0;

        internal static void EnsureHooked()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            Canvas.willRenderCanvases += PerformUpdate;
            EngineLoop.Register(EngineLoop.Phase.PostLateUpdate, PerformUpdate);
            EngineLoop.Resetting += () => { LayoutRebuilder.ClearPending(); Graphic.ClearDirty(); };
        }

        private static void PerformUpdate()
        {
            LayoutRebuilder.ProcessPending();
            Graphic.RebuildDirty();
        }
    }

    public class LayoutRebuilder
    {
        private static readonly List<RectTransform> s_Pending = new List<RectTransform>();
        private LayoutRebuilder() { }

        // Queues the outermost layout root above rect; queued roots rebuild when canvases render.
        // Requests made while a layout rebuild runs are dropped, as the rebuild already covers them.
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || CanvasUpdateRegistry.IsRebuildingLayout()) return;
            var root = rect;
            var parent = rect.parent as RectTransform;
            while (parent != null && HasActive<LayoutGroup>(parent))
            {
                root = parent;
                parent = parent.parent as RectTransform;
            }
            if (root == rect && !HasActive<LayoutGroup>(rect) && !HasActive<ContentSizeFitter>(rect)) return;
            CanvasUpdateRegistry.EnsureHooked();
            if (!s_Pending.Contains(root)) s_Pending.Add(root);
        }

        internal static void ClearPending() => s_Pending.Clear();

        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0 || CanvasUpdateRegistry.IsRebuildingLayout()) return;
            // Roots rebuild in the order they were queued, while Unity sorts its layout queue so
            // that roots with fewer parents go first.
            var roots = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var root in roots)
                if (root != null) Rebuild(root);
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Rebuild(layoutRoot);
        }

        private static void Rebuild(RectTransform root)
        {
            if (!root.gameObject.activeInHierarchy) return;
            CanvasUpdateRegistry.rebuildingDepth++;
            try
            {
                Calculate(root, s => s.CalculateLayoutInputHorizontal());
                Place(root, p => p.SetLayoutHorizontal());
                Calculate(root, s => s.CalculateLayoutInputVertical());
                Place(root, p => p.SetLayoutVertical());
            }
            finally { CanvasUpdateRegistry.rebuildingDepth--; }
        }

        private static bool HasActive<T>(Transform t) where T : Behaviour
        {
            foreach (var c in t.GetComponents<T>()) if (c.isActiveAndEnabled) return true;
            return false;
        }

        private static List<T> Active<T>(Transform t)
        {
            var list = new List<T>();
            foreach (var c in t.GetComponents<Component>())
                if (c is T item && (c is not Behaviour b || b.isActiveAndEnabled)) list.Add(item);
            return list;
        }

        // Children before parents, so a group sees its children's sizes.
        private static void Calculate(RectTransform rect, Action<ILayoutSizeSource> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            for (int i = 0; i < rect.childCount; i++) Calculate(rect.GetChild(i) as RectTransform, action);
            foreach (var s in Active<ILayoutSizeSource>(rect)) action(s);
        }

        // Parents before children; a rect's own fitter runs before its group places the children.
        private static void Place(RectTransform rect, Action<ILayoutPlacer> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var placers = Active<ILayoutPlacer>(rect);
            placers.Sort((a, b) => (a is LayoutGroup ? 1 : 0).CompareTo(b is LayoutGroup ? 1 : 0));
            foreach (var p in placers) action(p);
            for (int i = 0; i < rect.childCount; i++) Place(rect.GetChild(i) as RectTransform, action);
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, s => s.minWidth, 0f), GetLayoutProperty(rect, s => s.preferredWidth, 0f));

        public static float GetPreferredHeight(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, s => s.minHeight, 0f), GetLayoutProperty(rect, s => s.preferredHeight, 0f));

        internal static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, s => s.minWidth, 0f);
        internal static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, s => s.minHeight, 0f);
        internal static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, s => s.flexibleWidth, 0f);
        internal static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, s => s.flexibleHeight, 0f);

        // The highest-priority source that sets the value (>= 0) wins; ties take the largest value.
        private static float GetLayoutProperty(RectTransform rect, Func<ILayoutSizeSource, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float best = defaultValue;
            int bestPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (c is not ILayoutSizeSource source || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                float value = property(source);
                if (value < 0f) continue;
                int priority = source.layoutPriority;
                if (priority > bestPriority) { best = value; bestPriority = priority; }
                else if (priority == bestPriority && value > best) best = value;
            }
            return best;
        }
    }
}

// Stand-in for Unity's UI package (uGUI): Graphic and MaskableGraphic; state only, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Vector4 m_RaycastPadding;
        private UnityAction m_OnDirtyLayoutCallback;

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color.Equals(value)) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public Vector4 raycastPadding { get => m_RaycastPadding; set => m_RaycastPadding = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;

        // The nearest Canvas among this object and its parents.
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                var renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        // Draw order under the root canvas (depth-first, parents before children); -1 when not drawn.
        public int depth
        {
            get
            {
                if (!IsActive()) return -1;
                var c = canvas;
                if (c == null) return -1;
                var root = c.rootCanvas != null ? c.rootCanvas : c;
                int index = 0;
                foreach (var g in root.GetComponentsInChildren<Graphic>())
                {
                    if (g == this) return index;
                    if (g.IsActive()) index++;
                }
                return -1;
            }
        }

        public void RegisterDirtyLayoutCallback(UnityAction action) { m_OnDirtyLayoutCallback += action; }
        public void UnregisterDirtyLayoutCallback(UnityAction action) { m_OnDirtyLayoutCallback -= action; }

        internal void NotifyLayoutDirty()
        {
            if (!IsActive()) return;
            if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            m_OnDirtyLayoutCallback?.Invoke();
        }

        // Marks the mesh for a rebuild; dirty graphics rebuild when canvases render (CanvasUpdateRegistry).
        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            CanvasUpdateRegistry.EnsureHooked();
            if (!s_Dirty.Contains(this)) s_Dirty.Add(this);
        }

        private static readonly List<Graphic> s_Dirty = new List<Graphic>();

        internal static void ClearDirty() => s_Dirty.Clear();

        internal static void RebuildDirty()
        {
            if (s_Dirty.Count == 0) return;
            var dirty = s_Dirty.ToArray();
            s_Dirty.Clear();
            foreach (var g in dirty)
            {
                if (g == null || !g.IsActive()) continue;
                try { g.Rebuild(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        internal void CancelRebuild() => s_Dirty.Remove(this);

        internal virtual void Rebuild()
        {
            // The filled VertexHelper is dropped here. Unity fills a mesh from it and hands that
            // mesh to the CanvasRenderer.
            var helper = new VertexHelper();
            OnPopulateMesh(helper);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rt = rectTransform;
            if (rt == null) return;
            var r = rt.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetVerticesDirty();
        }

        // Hit filter: active, inside every enclosing mask, and not blocked by a CanvasGroup.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            var t = transform;
            bool ignoreGroups = false;
            // Unity's Graphic.Raycast asks every ICanvasRaycastFilter on the way up, including the
            // Image's own alpha test. It also stops climbing at a Canvas with overrideSorting.
            // This stub checks only masks and CanvasGroups by type, and it climbs all the way to
            // the root.
            while (t != null)
            {
                foreach (var component in t.GetComponents<Component>())
                {
                    if (component is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (component is RectMask2D || (component is Mask && component.gameObject != gameObject))
                    {
                        if (!RectTransformUtility.RectangleContainsScreenPoint(t as RectTransform, sp, eventCamera)) return false;
                    }
                    else if (component is CanvasGroup group && !ignoreGroups)
                    {
                        if (!group.blocksRaycasts) return false;
                        if (group.ignoreParentGroups) ignoreGroups = true;
                    }
                }
                t = t.parent;
            }
            return true;
        }
    }

    /// <summary>
    /// This class is empty here, while Unity's MaskableGraphic adds the maskable flag, stencil
    /// materials and RectMask2D clipping.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class VertexHelper
    {
        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Color> m_Colors = new List<Color>();
        private readonly List<Vector2> m_Uv0 = new List<Vector2>();
        private readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;
        internal int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color color, Vector2 uv0)
        {
            m_Positions.Add(position); m_Colors.Add(color); m_Uv0.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }
    }
}

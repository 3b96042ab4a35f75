// Stand-in for Unity (UI module): Canvas (drives its root RectTransform from the screen), CanvasGroup, CanvasRenderer, RectTransformUtility; nothing renders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerCenter = 7, LowerRight = 8 }

    public interface ICanvasRaycastFilter
    {
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        static bool _hooked;
        /// <summary>
        /// Unity exposes this as the settable planeDistance property (default 100), but here it is
        /// a constant.
        /// </summary>
        const float PlaneDistance = 100f;

        RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        Camera _worldCamera;
        float _scaleFactor = 1f;
        string _sortingLayerName = "Default";

        Canvas() { Hook(); }

        public RenderMode renderMode { get => _renderMode; set { _renderMode = value; DriveRootRect(); } }
        public Camera worldCamera { get => _worldCamera; set { _worldCamera = value; DriveRootRect(); } }
        public float scaleFactor { get => _scaleFactor; set { _scaleFactor = Mathf.Max(0.0001f, value); DriveRootRect(); } }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get => SortingLayer.NameToID(_sortingLayerName); set => _sortingLayerName = SortingLayer.IDToName(value); }
        public int targetDisplay { get; set; }
        bool isRootCanvas => ParentCanvas() == null;

        // The top-most Canvas among this object and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var c = ParentCanvas(); c != null; c = c.ParentCanvas()) root = c;
                return root;
            }
        }

        public Vector2 renderingDisplaySize => new Vector2(Screen.width, Screen.height);

        public Rect pixelRect
        {
            get
            {
                var root = rootCanvas;
                if (root._renderMode == RenderMode.ScreenSpaceCamera && root._worldCamera != null) return root._worldCamera.pixelRect;
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindAll<Canvas>(false)) c.DriveRootRect();
            willRenderCanvases?.Invoke();
        }

        Canvas ParentCanvas()
        {
            var t = transform.parent;
            return t != null ? t.GetComponentInParent<Canvas>(true) : null;
        }

        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Because nothing renders, willRenderCanvases fires from the engine loop's
            // PostLateUpdate phase right after the root rects are re-driven, instead of just
            // before canvas rendering as in Unity.
            EngineLoop.Register(EngineLoop.Phase.PostLateUpdate, () =>
            {
                foreach (var c in FindAll<Canvas>(false)) c.DriveRootRect();
                willRenderCanvases?.Invoke();
            });
        }

        // A root screen-space canvas covers the screen: its RectTransform is sized to the screen (divided by
        // scaleFactor) and placed at the screen centre (overlay) or PlaneDistance in front of its camera.
        internal void DriveRootRect()
        {
            if (_destroyed || _gameObject == null || _renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            if (!(transform is RectTransform rt)) return;
            var cam = _renderMode == RenderMode.ScreenSpaceCamera ? _worldCamera : null;
            Rect px = cam != null ? cam.pixelRect : new Rect(0f, 0f, Screen.width, Screen.height);
            var size = new Vector2(px.width, px.height) / _scaleFactor;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            if (cam == null)
            {
                rt.localScale = new Vector3(_scaleFactor, _scaleFactor, _scaleFactor);
                rt.rotation = Quaternion.identity;
                rt.position = new Vector3(px.x + px.width * 0.5f, px.y + px.height * 0.5f, 0f);
                return;
            }
            var ct = cam.transform;
            float worldHeight = cam.orthographic ? 2f * cam.orthographicSize : 2f * PlaneDistance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float s = size.y > 0f ? worldHeight / size.y : 1f;
            rt.localScale = new Vector3(s, s, s);
            rt.rotation = ct.rotation;
            rt.position = ct.position + ct.rotation * new Vector3(0f, 0f, PlaneDistance);
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        float _alpha = 1f;
        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }

        // Product of the enabled CanvasGroup alphas from here up, stopping after a group that ignores its parents.
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!(g.enabled && g.gameObject.activeInHierarchy)) continue;
                    a *= g.alpha;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return a;
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float denom = Vector3.Dot(ray.direction, plane.normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float dist = -(Vector3.Dot(plane.normal, ray.origin) + plane.distance) / denom;
            worldPoint = ray.GetPoint(dist);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, Vector4.zero);

        // offset = padding (left, bottom, right, top); positive values shrink the hit area.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            Rect r = rect.rect;
            return p.x >= r.xMin + offset.x && p.x <= r.xMax - offset.z && p.y >= r.yMin + offset.y && p.y <= r.yMax - offset.w;
        }

        // Bounds, in root's local space, of the corners of child and every active RectTransform under it.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            if (root == null || child == null) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            bool any = false;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            foreach (var rt in child.GetComponentsInChildren<RectTransform>(false))
            {
                rt.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = root.InverseTransformPoint(corners[i]);
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                    any = true;
                }
            }
            if (!any) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            return b;
        }
    }
}

// Stand-in for Unity (UnityEngine core): RectTransform layout math (anchors, pivot, sizeDelta, rect, corners).
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);
        float _z;

        internal RectTransform() { }

        Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x;
                float ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
                return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
            }
        }
        internal override Vector3 LocalPositionCore
        {
            get { var r = AnchorReference; return new Vector3(r.x + _anchoredPosition.x, r.y + _anchoredPosition.y, _z); }
            set { var r = AnchorReference; _anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); _z = value.z; }
        }

        public Vector2 anchorMin { get => _anchorMin; set { if (_anchorMin == value) return; _anchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => _anchorMax; set { if (_anchorMax == value) return; _anchorMax = value; Changed(); } }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, _z); set { _anchoredPosition = new Vector2(value.x, value.y); _z = value.z; } }
        public Vector2 sizeDelta { get => _sizeDelta; set { if (_sizeDelta == value) return; _sizeDelta = value; Changed(); } }
        public Vector2 pivot { get => _pivot; set { if (_pivot == value) return; _pivot = value; Changed(); } }
        public Vector2 offsetMin
        {
            get => new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y);
            set
            {
                var d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += new Vector2(d.x * (1f - _pivot.x), d.y * (1f - _pivot.y));
                Changed();
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y));
            set
            {
                var d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += new Vector2(d.x * _pivot.x, d.y * _pivot.y);
                Changed();
            }
        }
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x;
                float h = pr.height * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var pr = ParentRect;
            float parentSize = i == 0 ? pr.width : pr.height;
            float span = i == 0 ? _anchorMax.x - _anchorMin.x : _anchorMax.y - _anchorMin.y;
            var sd = _sizeDelta;
            if (i == 0) sd.x = size - parentSize * span; else sd.y = size - parentSize * span;
            sizeDelta = sd;
        }

        /// <summary>
        /// GetLocalCorners is private in this stub, unlike Unity, where it is public.
        /// </summary>
        void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        void Changed()
        {
            if (_gameObject != null && !_destroyed) Lifecycle.DimensionsChanged(this);
        }
    }

    /// <summary>
    /// Only two of Unity's DrivenTransformProperties members are declared here.
    /// </summary>
    [Flags]
    public enum DrivenTransformProperties
    {
        None = 0, SizeDeltaY = 8192
    }

    /// <summary>
    /// Add and Clear do nothing in this stub, so no property is ever recorded as driven.
    /// </summary>
    public struct DrivenRectTransformTracker
    {
        public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties) { }
        public void Clear() { }
    }
}

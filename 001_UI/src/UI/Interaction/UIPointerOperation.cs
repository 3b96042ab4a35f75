/*
 * Guards a pointer interaction on one UI surface. Capture records the pointer id, the view's
 * session and pointer context, the coordinator epoch and a snapshot of the surface. IsCurrent
 * stays true only while all of these still match and dispatch is allowed. The scroll view and
 * slider check it on each event and call Release when their interaction ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>UIのpointer押下を捕捉し、同じ判定面・session・epochの間だけ有効とする部品。</summary>
    public sealed class UIPointerOperation : MonoBehaviour
    {
        [SerializeField] private UIOperationSurface _surface = new UIOperationSurface();
        public UIOperationSurface Surface => _surface;

        [SerializeField] private UIInputView _inputView;
        public UIInputView InputView => _inputView;
        private UIOperationSurface _capturedSurface;
        private object _viewContext;
        private long _session, _epoch;
        private int _pointerId;
        private bool _captured;

        public void Initialize(UIInputView view)
        {
            _inputView = view ?? throw new System.ArgumentNullException(nameof(view));
            if (!_surface.Graphic)
            {
                var path = name;
                // The path is built from the leaf upward; for example, a Button under Panel under
                // Root gives Root/Panel/Button.
                for (var parent = transform.parent; parent; parent = parent.parent) path = parent.name + "/" + path;
                throw new System.InvalidOperationException("Pointer operation Graphic is missing: " + path);
            }
            _surface.SetRenderContext(view.Canvas, view.Raycaster);
        }

        public void InitializeDynamic(UIInputView view)
        {
            if (!_surface.Graphic) throw new System.InvalidOperationException("Pointer operation Graphic is missing.");
            // A capture made for another view, or while the surface was bound to a canvas other
            // than the one the graphic now reports, is dropped before rebinding.
            if (_inputView != view || _surface.Canvas != _surface.Graphic.canvas) Release();
            _inputView = view ?? throw new System.ArgumentNullException(nameof(view));
            // Dynamic binding uses the graphic's own canvas rather than the view's canvas.
            _surface.SetGraphic(_surface.Graphic, _surface.Graphic.canvas, view.Raycaster);
        }

        public bool CanDispatch =>
            _inputView && _surface.IsActive && UIInputCoordinator.Current &&
            ReferenceEquals(_inputView.Router, UIInputCoordinator.Current.Router) &&
            UIInputCoordinator.Current.CanDispatchPointer(_surface);
        public bool IsCurrent => _captured && CanDispatch && _session == _inputView.Session &&
            ReferenceEquals(_inputView.PointerContext, _viewContext) && _epoch == UIInputCoordinator.Current.PointerEpoch &&
            _surface.Matches(_capturedSurface);

        public bool Capture(PointerEventData data)
        {
            // Cleared first, so a failed capture also drops any earlier one.
            _captured = false;
            if (data.button != PointerEventData.InputButton.Left || !CanDispatch) return false;
            _captured = true; _pointerId = data.pointerId; _session = _inputView.Session;
            _viewContext = _inputView.PointerContext; _epoch = UIInputCoordinator.Current.PointerEpoch;
            _capturedSurface = _surface.Snapshot();
            UIInputCoordinator.Current.ConsumePointer(data); return true;
        }
        /// <summary>
        /// Checks identity only and not staleness, so callers can claim their own events and still
        /// clean up a stale capture.
        /// </summary>
        public bool MatchesCapturedPointer(PointerEventData data) => _captured && data.pointerId == _pointerId;
        public bool IsCurrentPointer(PointerEventData data) => IsCurrent && data.pointerId == _pointerId;
        public void Release() { _captured = false; }

        private void OnDisable() => Release();
    }
}

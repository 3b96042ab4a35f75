/*
 * Checks every registered fullscreen blocker's background surface for viewport coverage and
 * reports each new coverage failure through a callback. On each Canvas.willRenderCanvases it
 * snapshots every presented blocker's render state and marks the entry Ready when that snapshot
 * equals the previous one. ProcessAfterCanvas, meant to run after canvases render, recaptures the
 * state and requires it to still match the published snapshot. It reuses the last result for
 * unchanged cacheable states and otherwise asks UIVisualOrderService.CoversViewport. An entry is
 * reset when its blocker is gone, hidden, or starts a new session, and Dispose unsubscribes and
 * drops all entries.
 */
using System;
using System.Collections.Generic;
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace UI.Interaction
{
    public sealed class UIViewportValidationService : IDisposable
    {
        private readonly UIVisualOrderService _order;
        private readonly Action<string> _report;
        private readonly IDisposable _canvasSubscription;
        private readonly List<Entry> _entries = new();
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Incremented on every willRenderCanvases callback; entries store it so ProcessAfterCanvas
        /// handles each publication of an entry at most once.
        /// </summary>
        private long _publication;
        private bool _disposed;

        /// <summary>
        /// Counts only real CoversViewport calls; skipped or cached entries leave it unchanged.
        /// </summary>
        public long ValidationCount { get; private set; }

        public UIViewportValidationService(
            UIVisualOrderService order,
            Action<string> report)
        {
            _order = order ?? throw new ArgumentNullException(nameof(order));
            _report = report ?? throw new ArgumentNullException(nameof(report));
            // Touching the singleton creates it, and its constructor subscribes its own layout and
            // graphic rebuild handler to willRenderCanvases. Because that happens before the
            // subscription below, the rebuild handler runs first and ObserveCanvasPublication sees
            // rebuilt state.
            _ = CanvasUpdateRegistry.instance;
            Canvas.willRenderCanvases += ObserveCanvasPublication;
            // The static event holds a delegate referencing this service, so only disposing this
            // subscription lets the service stop receiving callbacks.
            _canvasSubscription = Disposable.Create(() =>
                Canvas.willRenderCanvases -= ObserveCanvasPublication);
        }

        /// <summary>
        /// Each call adds an independent entry, even for a blocker that is already registered;
        /// disposing the returned handle removes just that entry.
        /// </summary>
        public IDisposable Register(UIFullscreenBlocker blocker)
        {
            var entry = new Entry { Blocker = blocker };
            _entries.Add(entry);
            return Disposable.Create(() => _entries.Remove(entry));
        }

        /// <summary>
        /// Resets readiness, the validation cache and the last reported fault, but keeps Session,
        /// the publication counters and the snapshot contents. The cleared flags make those
        /// snapshots ignored until they are recaptured.
        /// </summary>
        private static void Clear(Entry entry)
        {
            entry.HasPublication = false;
            entry.Ready = false;
            entry.HasValidation = false;
            entry.Fault = null;
        }

        /// <summary>
        /// Value snapshot of one raycast-filter component: its identity, enabled state, up to four
        /// type-specific values, rect and world matrix. Equality compares all five, so any move,
        /// resize or setting change counts as different.
        /// </summary>
        private readonly struct FilterState : IEquatable<FilterState>
        {
            private readonly Component _component;
            private readonly bool _enabled;
            private readonly Vector4 _values;
            private readonly Rect _rect;
            private readonly Matrix4x4 _matrix;

            public FilterState(Component component, Vector4 values = default)
            {
                _component = component;
                // Components that are not Behaviours have no enabled flag and count as enabled.
                _enabled = component is not Behaviour behaviour || behaviour.isActiveAndEnabled;
                _values = values;
                _rect = component.transform is RectTransform rect ? rect.rect : default;
                _matrix = component.transform.localToWorldMatrix;
            }

            public bool Equals(FilterState other)
                => _component == other._component
                   && _enabled == other._enabled
                   && _values.Equals(other._values)
                   && _rect.Equals(other._rect)
                   && _matrix.Equals(other._matrix);
        }

        /// <summary>
        /// Snapshot of the inputs that can change a surface's hit testing: objects, display, mode,
        /// flags, viewport, rect, matrices, alpha, clip planes, padding, and the raycast filters on
        /// the graphic and its ancestors. Matches compares two snapshots field by field, and
        /// CopyFrom copies one into another, so Published and Validated can hold earlier captures.
        /// </summary>
        sealed class RenderState
        {
            private readonly List<FilterState> _filters = new();
            private readonly List<Component> _components = new();
            private Graphic _graphic;
            private Canvas _canvas, _root;
            private Camera _camera;
            private BaseRaycaster _raycaster;
            private Rect _viewport;
            private Vector2 _displaySize;
            private Rect _rect;
            private Matrix4x4 _transform, _projection, _cameraTransform;
            private Vector4 _values, _raycastPadding;
            private int _display;
            private RenderMode _mode;
            private bool _configured, _active, _raycast, _culled;
            /// <summary>
            /// True only when the graphic's exact type is Image and every raycast filter found is a
            /// CanvasGroup or an exact Image; subclasses, Mask and RectMask2D all clear it.
            /// </summary>
            public bool Cacheable { get; private set; }

            public void Capture(UIOperationSurface surface)
            {
                _graphic = surface.Graphic;
                _canvas = surface.Canvas;
                _root = _canvas ? _canvas.rootCanvas : null;
                _camera = surface.Camera;
                _raycaster = surface.Raycaster;
                _viewport = surface.Viewport;
                _displaySize = _root ? _root.renderingDisplaySize : default;
                // Without a root canvas, the surface's own display index is recorded instead.
                _display = _root ? _root.targetDisplay : surface.DisplayIndex;
                // A missing canvas is recorded as overlay mode.
                _mode = _canvas ? _canvas.renderMode : RenderMode.ScreenSpaceOverlay;
                _configured = surface.IsConfigured;
                _active = surface.IsActive;
                _rect = _graphic ? _graphic.rectTransform.rect : default;
                _transform = _graphic ? _graphic.transform.localToWorldMatrix : default;
                _projection = _camera ? _camera.projectionMatrix : default;
                _cameraTransform = _camera ? _camera.worldToCameraMatrix : default;
                // Packs root scale factor, inherited alpha, near clip and far clip into one
                // vector; each missing object contributes 0.
                _values = new Vector4(
                    _root ? _root.scaleFactor : 0,
                    _graphic ? _graphic.canvasRenderer.GetInheritedAlpha() : 0,
                    _camera ? _camera.nearClipPlane : 0,
                    _camera ? _camera.farClipPlane : 0);
                _raycastPadding = _graphic
                    ? (Vector4)_graphic.raycastPadding
                    : default;
                _raycast = _graphic && _graphic.raycastTarget;
                _culled = _graphic && _graphic.canvasRenderer.cull;
                Cacheable = _graphic
                            && _graphic.GetType() == typeof(Image);
                _filters.Clear();
                if (!_graphic) return;
                // Walks from the graphic through every ancestor to the root, so a filter added or
                // changed anywhere above it alters the snapshot; filters are listed child first.
                for (var transform = _graphic.transform;
                     transform;
                     transform = transform.parent)
                {
                    // Refills the reused list with this transform's components, replacing the
                    // previous transform's.
                    transform.GetComponents(_components);
                    foreach (var component in _components)
                    {
                        if (component is ICanvasRaycastFilter)
                        {
                            var values = default(Vector4);
                            // A CanvasGroup is encoded as alpha plus three 1/0 flags; alpha 0.5,
                            // blocking, not ignoring parents and interactable gives (0.5, 1, 0,
                            // 1).
                            if (component is CanvasGroup group)
                                values = new Vector4(
                                    group.alpha,
                                    group.blocksRaycasts ? 1 : 0,
                                    group.ignoreParentGroups ? 1 : 0,
                                    group.interactable ? 1 : 0);
                            else if (component.GetType() == typeof(Image))
                                values.x
                                    = ((Image)component)
                                      .alphaHitTestMinimumThreshold;
                            else
                                Cacheable = false;
                            // A RectMask2D has already cleared Cacheable in the branch above; its
                            // padding replaces the default values.
                            if (component is RectMask2D mask)
                                values = mask.padding;
                            _filters.Add(new FilterState(component, values));
                        }
                    }
                }
            }

            /// <summary>
            /// Returns false at the first difference. Filter lists are compared position by
            /// position, so the same filters in a different order do not match.
            /// </summary>
            public bool Matches(RenderState other) {
                if (_graphic != other._graphic || _canvas != other._canvas || _root != other._root
                    || _camera != other._camera || _raycaster != other._raycaster
                    || _display != other._display || _mode != other._mode
                    || _configured != other._configured || _active != other._active
                    || _raycast != other._raycast || _culled != other._culled
                    || Cacheable != other.Cacheable
                    || !_viewport.Equals(other._viewport)
                    || !_displaySize.Equals(other._displaySize)
                    || !_rect.Equals(other._rect)
                    || !_transform.Equals(other._transform)
                    || !_projection.Equals(other._projection)
                    || !_cameraTransform.Equals(other._cameraTransform)
                    || !_values.Equals(other._values)
                    || !_raycastPadding.Equals(other._raycastPadding)
                    || _filters.Count != other._filters.Count)
                    return false;
                for (var i = 0; i < _filters.Count; i++)
                    if (!_filters[i].Equals(other._filters[i])) return false;
                return true;
            }

            /// <summary>
            /// FilterState is a struct, so AddRange copies the values into this list, and a later
            /// Capture on the source leaves this copy unchanged.
            /// </summary>
            public void CopyFrom(RenderState other) {
                _graphic = other._graphic;
                _canvas = other._canvas;
                _root = other._root;
                _camera = other._camera;
                _raycaster = other._raycaster;
                _display = other._display;
                _mode = other._mode;
                _configured = other._configured;
                _active = other._active;
                _raycast = other._raycast;
                _culled = other._culled;
                Cacheable = other.Cacheable;
                _viewport = other._viewport;
                _displaySize = other._displaySize;
                _rect = other._rect;
                _transform = other._transform;
                _projection = other._projection;
                _cameraTransform = other._cameraTransform;
                _values = other._values;
                _raycastPadding = other._raycastPadding;
                _filters.Clear();
                _filters.AddRange(other._filters);
            }
        }

        /// <summary>
        /// Per-registration bookkeeping. Session is the blocker session last seen, Publication is
        /// the counter value of the latest snapshot, and ProcessedPublication is the last one
        /// handled. Published holds the latest snapshot, Current is scratch space for captures, and
        /// Validated holds the state last checked for coverage.
        /// </summary>
        sealed class Entry
        {
            public UIFullscreenBlocker Blocker;
            public long Session;
            public long Publication, ProcessedPublication;
            public bool HasPublication, Ready, HasValidation;
            public string Fault;
            public readonly RenderState Published = new();
            public readonly RenderState Current = new();
            public readonly RenderState Validated = new();
        }

        /// <summary>
        /// Ready needs two consecutive identical publications. On a newly presented blocker the
        /// first capture sets Ready false because HasPublication is false, the next identical
        /// capture sets it true, and any change sets it false again.
        /// </summary>
        void ObserveCanvasPublication()
        {
            if (_disposed) return;
            _publication++;
            foreach (var entry in _entries)
            {
                if (!entry.Blocker || !entry.Blocker.IsPresented) { Clear(entry); continue; }
                if (entry.Session != entry.Blocker.Session)
                {
                    // A new session counts as a fresh presentation, so it must again publish two
                    // identical states before it becomes Ready.
                    Clear(entry);
                    entry.Session = entry.Blocker.Session;
                }
                entry.Current.Capture(entry.Blocker.Surface);
                entry.Ready = entry.HasPublication
                              && entry.Current.Matches(entry.Published);
                // Published is replaced with the latest capture even when it differed, so the next
                // comparison is against this frame.
                entry.Published.CopyFrom(entry.Current);
                entry.HasPublication = true;
                entry.Publication = _publication;
            }
        }

        public void ProcessAfterCanvas()
        {
            if (_disposed) return;
            foreach (var entry in _entries)
            {
                if (!entry.Blocker || !entry.Blocker.IsPresented) { Clear(entry); continue; }
                // Skips entries that are not Ready, that belong to a session not yet observed by a
                // publication, or whose current publication was already handled.
                if (!entry.Ready || entry.Session != entry.Blocker.Session
                                 || entry.ProcessedPublication
                                 == entry.Publication) continue;
                // Marked as handled before the depth and match checks, so a publication skipped
                // below is not retried; the next publication gives the next chance.
                entry.ProcessedPublication = entry.Publication;
                var surface = entry.Blocker.Surface;
                // An active graphic with negative depth has no draw order yet, so coverage is not
                // evaluated for this publication.
                if (surface.IsActive
                    && surface.Graphic
                    && surface.Graphic.depth < 0)
                    continue;
                // Recapturing catches changes made between willRenderCanvases and this call; any
                // difference abandons this publication.
                entry.Current.Capture(surface);
                if (!entry.Current.Matches(entry.Published)) continue;
                // Only cacheable states reuse the previous result, because for other filter types
                // the snapshot stores no settings and could match even though a filter's settings
                // changed.
                if (entry.Current.Cacheable && entry.HasValidation
                    && entry.Current.Matches(entry.Validated))
                    continue;
                ValidationCount++;
                var covered = _order.CoversViewport(surface, out var reason);
                // The validated state is stored whether or not the check passed, so an unchanged
                // failing cacheable state is not checked again.
                entry.Validated.CopyFrom(entry.Current);
                entry.HasValidation = true;
                // A failure is reported only when its reason differs from the stored fault, so a
                // persistent failure is reported once. Success clears the fault, so a later
                // recurrence is reported again.
                if (covered) entry.Fault = null;
                else if (entry.Fault != reason)
                {
                    entry.Fault = reason;
                    if (!surface.Graphic)
                        _report(reason + " Background=missing; session=" + entry.Session);
                    else
                    {
                        // GetWorldCorners yields bottom-left, top-left, top-right, bottom-right,
                        // and each corner is projected to screen space for the report.
                        surface.Graphic.rectTransform.GetWorldCorners(_corners);
                        var a = RectTransformUtility.WorldToScreenPoint(surface.Camera, _corners[0]);
                        var b = RectTransformUtility.WorldToScreenPoint(surface.Camera, _corners[1]);
                        var c = RectTransformUtility.WorldToScreenPoint(surface.Camera, _corners[2]);
                        var d = RectTransformUtility.WorldToScreenPoint(surface.Camera, _corners[3]);
                        _report(reason + " Background=" + surface.Graphic + "; screenCorners="
                                + a + "," + b + "," + c + "," + d + "; viewport=" + surface.Viewport
                                + "; CanvasScale=" + surface.Canvas.rootCanvas.scaleFactor
                                + "; display=" + surface.DisplayIndex + "; session=" + entry.Session
                                + "; failedPoint=" + _order.LastCoverageFailurePoint);
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly; afterwards both the canvas callback and ProcessAfterCanvas
        /// return immediately.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _canvasSubscription.Dispose();
            _entries.Clear();
        }
    }
}

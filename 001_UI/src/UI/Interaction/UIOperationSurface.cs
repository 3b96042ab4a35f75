/*
 * Describes where an operation target is drawn and hit-tested: either a UI Graphic with its Canvas
 * and raycaster, or a world render context with a camera. The derived properties for camera,
 * display, viewport, configuration, activity and visibility each branch on which of these two
 * modes is in use. A surface can be authored, built through the checked constructor or World, and
 * later given a missing canvas or raycaster or a whole replacement Graphic. Snapshot and Matches
 * let a capture freeze the references and later detect a change, and Overlaps supports blocker
 * tests by display and pixel rect.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>authored render + raycast ownerを保持する裁定に渡す値object。</summary>
    [Serializable]
    public sealed class UIOperationSurface
    {
        [SerializeField] private UnityEngine.UI.Graphic _graphic;
        [SerializeField] private Canvas _canvas;
        [SerializeField] private BaseRaycaster _raycaster;
        /// <summary>
        /// Not serialized, so a world context exists only when set at runtime through World or
        /// Snapshot; SetGraphic clears it.
        /// </summary>
        [NonSerialized] private IWorldOperationRenderContext _worldContext;

        public Graphic Graphic => _graphic;
        public Canvas Canvas => _canvas;
        public BaseRaycaster Raycaster => _raycaster;
        public Camera Camera => IsWorld
            ? _worldContext.ActiveCamera
            : (_raycaster ? _raycaster.eventCamera : null);
        /// <summary>
        /// World mode needs both a context and no Graphic; a surface holding both is treated as a
        /// UI surface.
        /// </summary>
        public bool IsWorld => _worldContext != null && _graphic == null;
        public int DisplayIndex => IsWorld
            ? (Camera ? Camera.targetDisplay : -1)
            : (_canvas ? _canvas.targetDisplay : -1);
        /// <summary>
        /// UI surfaces prefer the camera's pixel rect and fall back to the root canvas rect when
        /// there is no event camera; with neither, the empty default rect is returned.
        /// </summary>
        public Rect Viewport => IsWorld
            ? (Camera ? Camera.pixelRect : default)
            : (Camera ? Camera.pixelRect : _canvas ? _canvas.rootCanvas.pixelRect : default);
        /// <summary>
        /// The graphic.canvas identity check only applies when both Graphic and Canvas are active
        /// and enabled; while either is inactive, being inside the canvas hierarchy is enough.
        /// </summary>
        public bool IsConfigured => IsWorld
            ? _worldContext.IsConfigured
            : _graphic && _canvas && _raycaster && _graphic.transform.IsChildOf(_canvas.transform) &&
                (!_graphic.isActiveAndEnabled || !_canvas.isActiveAndEnabled || _graphic.canvas == _canvas);
        /// <summary>
        /// UI surfaces also need a positive inherited alpha, so a Graphic faded to zero through its
        /// parents is active but not operable.
        /// </summary>
        public bool IsVisibleForOperation => IsActive && (IsWorld || _graphic.canvasRenderer.GetInheritedAlpha() > 0f);
        public bool IsActive => IsWorld
            ? _worldContext.IsActive && Camera && Camera.isActiveAndEnabled
            : IsConfigured && _graphic.isActiveAndEnabled && _canvas.isActiveAndEnabled && _raycaster.isActiveAndEnabled;

        public UIOperationSurface()
        {
        }
        public UIOperationSurface(Graphic graphic, Canvas canvas, GraphicRaycaster raycaster)
        {
            _graphic = graphic; _canvas = canvas; _raycaster = raycaster;
            // Only this constructor validates; the parameterless constructor and World build
            // surfaces without the UI check.
            if (!IsConfigured) throw new ArgumentException("UI operation surface dependencies must match.");
        }

        /// <summary>開始時にauthoring側が未解決だった描画contextのみ注入する。
        /// graphicがcanvasを決められない構成は注入でも補わない。</summary>
        public void SetRenderContext(Canvas canvas, BaseRaycaster raycaster)
        {
            // A surface that is already consistent ignores injection entirely.
            if (IsConfigured) return;
            // Authored references win: an injected canvas or raycaster only fills an empty slot.
            // Example: an authored Graphic and Canvas with no raycaster take just the injected
            // raycaster and keep their own canvas.
            if (_canvas) canvas = _canvas;
            if (_raycaster) raycaster = _raycaster;
            // Validation runs on the merged pair before anything is assigned, so a failed
            // injection leaves the surface unchanged.
            if (!_graphic || !canvas || !raycaster || !_graphic.transform.IsChildOf(canvas.transform) ||
                _graphic.isActiveAndEnabled && canvas.isActiveAndEnabled && _graphic.canvas != canvas)
                throw new ArgumentException(
                    $"Injected render context does not match the authored Graphic: graphic={_graphic}, authoredCanvas={(_graphic ? _graphic.canvas : null)}, injectedCanvas={canvas}, raycaster={raycaster}.");
            _canvas = canvas; _raycaster = raycaster;
        }

        /// <summary>動的表示の部品ごとに、Graphicと判定面を同時に交換する。</summary>
        public void SetGraphic(Graphic graphic, Canvas canvas, BaseRaycaster raycaster)
        {
            // Unlike IsConfigured, this requires graphic.canvas to equal canvas whatever the
            // active state.
            if (!graphic || !canvas || !raycaster || graphic.canvas != canvas)
                throw new ArgumentException("Operation Graphic and explicit render context must match.");
            _graphic = graphic; _canvas = canvas; _raycaster = raycaster;
            // Clearing the world context makes the surface a UI surface even if it was created by
            // World.
            _worldContext = null;
        }

        /// <summary>返却後に座標差し替えで搬送面を変えられないよう照合用の値を作る。</summary>
        public UIOperationSurface Snapshot() => new UIOperationSurface
        {
            _graphic = _graphic, _canvas = _canvas, _raycaster = _raycaster, _worldContext = _worldContext
        };

        /// <summary>
        /// Unity objects compare with their overloaded ==, the world context by reference; a null
        /// other never matches.
        /// </summary>
        public bool Matches(UIOperationSurface other) => other != null &&
            _graphic == other._graphic && _canvas == other._canvas && _raycaster == other._raycaster &&
            ReferenceEquals(_worldContext, other._worldContext);

        public static UIOperationSurface World(IWorldOperationRenderContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (!context.IsConfigured)
                throw new ArgumentException("World render context must be configured.", nameof(context));
            return new UIOperationSurface { _worldContext = context };
        }

        public bool Overlaps(UIOperationSurface other)
        {
            // Example: two surfaces on display 0 with viewports (0,0,1920,1080) and
            // (960,0,960,1080) overlap; the same rects on displays 0 and 1 do not.
            return other != null && DisplayIndex == other.DisplayIndex && Viewport.Overlaps(other.Viewport);
        }
    }
}

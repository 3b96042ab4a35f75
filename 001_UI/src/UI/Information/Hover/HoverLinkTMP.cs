/*
 * Polls the mouse on a fixed unscaled interval, from Awake until the object is destroyed, to find
 * which TextMeshPro link lies under the cursor and show a cloned info popup for that link's ID.
 * The popup clone is built lazily from the configured prefab once a generation owner exists. It is
 * filled through SetInfo, then moved to the cursor unless the prefab's own placement is kept.
 * _currentLinkIndex and _currentLinkID record the link on display. ResetHoverState clears them and
 * hides the popup; it runs when the text, display context, passthrough root or configuration
 * changes, or when the component is disabled.
 */
using System;
using Cysharp.Threading.Tasks;
using Pact;
using TMPro;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;

namespace UI.Information.Hover
{
    // TMPリンク上にマウスカーソルが上に重なった時に動作するスクリプト
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class HoverLinkTMP : MonoBehaviour, IUIInputGeneratedOwner
    {
        [SerializeField]
        private UIInputView _generationView;

        private UIInputOwner _generatedOwner;

        /// <summary>
        /// Resolves the owner used to create the popup clone: an owner injected through
        /// InitializeGenerationOwner takes priority over the serialized view's owner.
        /// </summary>
        private UIInputOwner GenerationOwner => _generatedOwner ?? _generationView.GenerationOwner;

        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            owner.Validate();
            // Once stored, a non-null _generatedOwner also lets CheckHoverState stop waiting for
            // the serialized view's router.
            _generatedOwner = owner;
        }

        /// <summary>
        /// TMP_TextUtilities.FindIntersectingLink returns this value when the point hits no link;
        /// it also marks that no popup is currently tracked.
        /// </summary>
        private const int InvalidLinkIndex = -1;
        private readonly UIPointerRaycastQuery _pointerQuery = new UIPointerRaycastQuery();

        /// <summary>
        /// Seconds between polls, counted in unscaled time so a zero Time.timeScale does not stall
        /// hover checks; Configure overrides it only with a positive value.
        /// </summary>
        [SerializeField] private float _checkInterval = 1f;
        
        private TextMeshProUGUI _linkedText;

        private int _currentLinkIndex = InvalidLinkIndex;
        
        [SerializeField] private InfoPrefabController _infoPrefab;
        [SerializeField] private RectTransform _canvasUI;
        [Tooltip("有効時は表示用CloneをInfoPrefabと同じ親・RectTransform配置に生成し、カーソル位置へ移動しない")]
        [SerializeField] private bool _useInfoPrefabTransform;
        [SerializeField] private Transform _popupParent;
        /// <summary>
        /// Optional clip rect: when set, links are looked up only while the cursor is inside it, so
        /// parts of the text lying outside this rect cannot open a popup.
        /// </summary>
        [SerializeField] private RectTransform _hoverViewport;

        private Camera _uiCamera;
        private Canvas _parentCanvas;
        private InfoPrefabController _infoPrefabInstance;
        private string _currentLinkID;
        private string _observedText;
        /// <summary>
        /// Extra hierarchy whose raycast hits still count as hovering this text, checked in
        /// IsWithinHoverRaycastScope.
        /// </summary>
        private Transform _raycastPassthroughRoot;
        private InfoDisplayContext _displayContext;

        /// <summary>
        /// Makes sure the text component is fetched and accepts raycasts before returning it, so
        /// callers such as InfoPrefabController can use it even when this component's Awake has not
        /// run yet, for example on an inactive child.
        /// </summary>
        public TextMeshProUGUI GetLinkedText()
        {
            EnsureLinkedTextRaycastTarget();
            return _linkedText;
        }

        private void Awake()
        {
            EnsureLinkedTextRaycastTarget();
            // Baseline for the per-poll text comparison that drops the hover state when the text
            // is replaced.
            _observedText = _linkedText.text;

            if (_canvasUI)
            {
                _parentCanvas = _canvasUI.GetComponent<Canvas>();
            }

            // The loop is tied to the destroy token rather than to enable state, so it keeps
            // running while disabled and checks activity itself on each pass.
            CheckHoverState(this.GetCancellationTokenOnDestroy()).Forget();
        }

        private void OnValidate()
        {
            EnsureLinkedTextRaycastTarget();
        }

        private void OnDisable()
        {
            ResetHoverState();
        }

        private void OnDestroy()
        {
            // The clone is destroyed explicitly only when _popupParent is assigned; in the default
            // placement without it, the clone is a child of this transform and goes with it.
            if (_popupParent && _infoPrefabInstance)
            {
                Destroy(_infoPrefabInstance.gameObject);
            }
        }

        public void DismissHover()
        {
            ResetHoverState();
        }

        /// <summary>
        /// Rebinds the prefab and canvas at runtime; a checkInterval of zero or less (the default
        /// -1) keeps the current interval. Because EnsureInfoPrefabInstance returns early once a
        /// clone exists, a prefab passed after the first clone was created is not used.
        /// </summary>
        public void Configure(InfoPrefabController infoPrefab, RectTransform canvasUI, float checkInterval = -1f)
        {
            _infoPrefab = infoPrefab;
            _canvasUI = canvasUI;
            if (checkInterval > 0f)
            {
                _checkInterval = checkInterval;
            }

            EnsureLinkedTextRaycastTarget();
            ResetHoverState();
            _observedText = _linkedText.text;

            if (_canvasUI)
            {
                _parentCanvas = _canvasUI.GetComponent<Canvas>();
            }

            EnsureInfoPrefabInstance();
        }

        public void ConfigureRaycastPassthroughRoot(GameObject raycastPassthroughRoot)
        {
            // The implicit bool test turns a destroyed GameObject into null; an unchanged root
            // returns early so the popup is not hidden needlessly.
            var passthrough = raycastPassthroughRoot ? raycastPassthroughRoot.transform : null;
            if (_raycastPassthroughRoot == passthrough)
            {
                return;
            }

            _raycastPassthroughRoot = passthrough;
            ResetHoverState();
        }

        public void SetDisplayContext(InfoDisplayContext displayContext)
        {
            // Same-value calls are ignored; a real change hides the current popup so the next
            // hover shows content built with the new context.
            if (_displayContext == displayContext)
            {
                return;
            }

            _displayContext = displayContext;
            ResetHoverState();
        }

        private void EnsureInfoPrefabInstance()
        {
            // Runs on every poll but builds the clone at most once; with no prefab it stays a
            // no-op, and hovering then only updates the tracked link.
            if (!_infoPrefab || _infoPrefabInstance)
            {
                return;
            }

            if (_useInfoPrefabTransform)
            {
                var infoPrefabTransform = _infoPrefab.transform;
                _infoPrefabInstance = UIInputFactory.Create<InfoPrefabController>(
                    GenerationOwner,
                    _infoPrefab,
                    infoPrefabTransform.parent,
                    false);
                // Placing the clone directly after the prefab among its siblings makes it render
                // just above the prefab in the same parent.
                _infoPrefabInstance.transform.SetSiblingIndex(infoPrefabTransform.GetSiblingIndex() + 1);
            }
            else
            {
                _infoPrefabInstance = UIInputFactory.Create<InfoPrefabController>(
                    GenerationOwner,
                    _infoPrefab,
                    _popupParent ? _popupParent : transform,
                    false);
            }

            // SetParams gives the clone the canvas for positioning and raises its sorting order;
            // the clone stays hidden until a link is hovered.
            _infoPrefabInstance.SetParams(_canvasUI);
            _infoPrefabInstance.SetActive(false);
        }

        /// <summary>
        /// Each pass waits for an owner and keeps the popup hidden while the component is inactive
        /// or there is no mouse. It then resolves a camera, finds the hovered link and confirms
        /// that no other UI covers it. Finally it shows, keeps or hides the popup and sleeps
        /// _checkInterval before the next pass.
        /// </summary>
        private async UniTask CheckHoverState(System.Threading.CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Nothing can be created without an owner, so the loop waits until one is injected
                // or the view's router becomes available.
                if (_generatedOwner == null && (!_generationView || _generationView.Router == null))
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(_checkInterval), DelayType.UnscaledDeltaTime,
                        PlayerLoopTiming.Update, token);
                    continue;
                }

                EnsureInfoPrefabInstance();

                if (!_linkedText || !isActiveAndEnabled || !gameObject.activeInHierarchy)
                {
                    ResetHoverState();
                    await UniTask.Delay(TimeSpan.FromSeconds(_checkInterval), DelayType.UnscaledDeltaTime,
                        PlayerLoopTiming.Update, token);
                    continue;
                }

                // Link indices refer to the old text layout, so a changed text string hides the
                // popup and starts tracking afresh.
                if (!string.Equals(_observedText, _linkedText.text, StringComparison.Ordinal))
                {
                    _observedText = _linkedText.text;
                    ResetHoverState();
                }

                // Screen Space Overlay canvases take a null camera in the TMP and
                // RectTransformUtility calls. Other modes need the main camera, looked up once and
                // cached; the pass is skipped until one exists.
                var isOverlayCanvas = _parentCanvas != null &&
                                      _parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay;
                if (!isOverlayCanvas && !_uiCamera)
                {
                    if (CameraManager.Instance)
                    {
                        _uiCamera = CameraManager.Instance.MainCamera;
                    }

                    if (!_uiCamera)
                    {
                        await UniTask.Delay(TimeSpan.FromSeconds(_checkInterval), DelayType.UnscaledDeltaTime,
                            PlayerLoopTiming.Update, token);
                        continue;
                    }
                }

                var camera = isOverlayCanvas ? null : _uiCamera;

                if (!TryGetCursorPosition(out var cursorPosition))
                {
                    ResetHoverState();
                    await UniTask.Delay(TimeSpan.FromSeconds(_checkInterval), DelayType.UnscaledDeltaTime,
                        PlayerLoopTiming.Update, token);
                    continue;
                }

                // Example: with a viewport set and the cursor outside it, resolvedLinkIndex is -1
                // even if the text extends under the cursor, so an open popup is hidden once it
                // allows closing.
                var resolvedLinkIndex = _hoverViewport == null ||
                                        RectTransformUtility.RectangleContainsScreenPoint(
                                            _hoverViewport,
                                            cursorPosition,
                                            camera)
                    ? TMP_TextUtilities.FindIntersectingLink(_linkedText, cursorPosition, camera)
                    : InvalidLinkIndex;

                // The UI raycast runs only when a link was found or a popup is open. If the
                // topmost UI hit lies outside the text, the passthrough root and the visible
                // popup, some other element covers the text and the popup is hidden.
                if (resolvedLinkIndex != InvalidLinkIndex || _currentLinkIndex != InvalidLinkIndex)
                {
                    if (!IsTopUiRaycastWithinHoverScope(cursorPosition))
                    {
                        ResetHoverState();
                        await UniTask.Delay(TimeSpan.FromSeconds(_checkInterval), DelayType.UnscaledDeltaTime,
                            PlayerLoopTiming.Update, token);
                        continue;
                    }
                }

                if (resolvedLinkIndex != InvalidLinkIndex)
                {
                    var linkInfo = _linkedText.textInfo.linkInfo[resolvedLinkIndex];
                    var linkID = linkInfo.GetLinkID();

                    // Both index and ID are compared, so a link that keeps its index but changes
                    // ID after a text rebuild still refreshes the popup. Hovering the same link
                    // again does nothing, leaving the popup where it first appeared.
                    if (resolvedLinkIndex != _currentLinkIndex ||
                        !string.Equals(linkID, _currentLinkID, StringComparison.Ordinal))
                    {
                        _currentLinkIndex = resolvedLinkIndex;
                        _currentLinkID = linkID;
                        OnLinkChanged(linkID, cursorPosition);
                    }
                }
                else if (_currentLinkIndex != InvalidLinkIndex && _infoPrefabInstance &&
                         _infoPrefabInstance.AllowClose)
                {
                    // While the cursor rests on the popup its AllowClose is false, so moving from
                    // the link onto the popup keeps it open.
                    ResetHoverState();
                }

                await UniTask.Delay(TimeSpan.FromSeconds(_checkInterval), DelayType.UnscaledDeltaTime,
                    PlayerLoopTiming.Update, token);
            }
        }

        /// <summary>
        /// With _useInfoPrefabTransform the clone keeps the prefab's layout position; otherwise it
        /// is moved to the cursor before being shown.
        /// </summary>
        private void OnLinkChanged(string linkID, Vector2 cursorPosition)
        {
            if (_infoPrefabInstance)
            {
                _infoPrefabInstance.SetInfo(linkID, _displayContext);
                if (!_useInfoPrefabTransform)
                {
                    _infoPrefabInstance.PositionSetting(cursorPosition);
                }

                _infoPrefabInstance.SetActive(true);
            }
        }

        private void OnLinkHoverExit()
        {
            _infoPrefabInstance?.SetActive(false);
        }

        private void ResetHoverState()
        {
            _currentLinkIndex = InvalidLinkIndex;
            _currentLinkID = null;
            OnLinkHoverExit();
        }

        private void EnsureLinkedTextRaycastTarget()
        {
            // The lookup runs only until a component has been stored; later calls just re-enable
            // raycastTarget, which the UI raycast scope check needs to see this text as the top
            // hit.
            if (_linkedText is null)
            {
                _linkedText = GetComponent<TextMeshProUGUI>();
            }

            if (_linkedText)
            {
                _linkedText.raycastTarget = true;
            }
        }

        /// <summary>
        /// Device ID and display index fall back to 0 when no mouse is present; only a Hit snapshot
        /// whose top UI object is in scope counts.
        /// </summary>
        private bool IsTopUiRaycastWithinHoverScope(Vector2 cursorPosition)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            var sample = new UIPointerSample(
                cursorPosition,
                mouse?.deviceId ?? 0,
                mouse?.displayIndex.ReadValue() ?? 0);
            var snapshot = _pointerQuery.Capture(sample);
            return snapshot.State == UIPointerRaycastState.Hit
                   && IsWithinHoverRaycastScope(snapshot.TopUiHit.gameObject.transform);
        }

        /// <summary>
        /// Scope is checked in this order: the text itself or its children, then the passthrough
        /// root's subtree, then the popup clone's subtree while the clone is active in the
        /// hierarchy.
        /// </summary>
        private bool IsWithinHoverRaycastScope(Transform hitTransform)
        {
            if (!hitTransform || !_linkedText)
            {
                return false;
            }

            var linkedTextTransform = _linkedText.transform;
            if (hitTransform == linkedTextTransform || hitTransform.IsChildOf(linkedTextTransform))
            {
                return true;
            }

            if (_raycastPassthroughRoot)
            {
                if (hitTransform == _raycastPassthroughRoot || hitTransform.IsChildOf(_raycastPassthroughRoot))
                {
                    return true;
                }
            }

            if (!_infoPrefabInstance || !_infoPrefabInstance.gameObject.activeInHierarchy)
            {
                return false;
            }

            var infoTransform = _infoPrefabInstance.transform;
            return hitTransform == infoTransform || hitTransform.IsChildOf(infoTransform);
        }

        /// <summary>
        /// Only the Input System mouse is read; without one, the hover loop treats the cursor as
        /// absent and hides the popup.
        /// </summary>
        private static bool TryGetCursorPosition(out Vector2 cursorPosition)
        {
            if (UnityEngine.InputSystem.Mouse.current != null)
            {
                cursorPosition = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
                return true;
            }

            cursorPosition = default;
            return false;
        }
    }
}

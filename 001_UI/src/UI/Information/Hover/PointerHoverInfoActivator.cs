/*
 * Shows an info target while the pointer is over a trigger rect, polling each frame rather than
 * relying on pointer events alone. Configure prepares a trigger object: it destroys its
 * EventTriggers, disables other Buttons under an optional passthrough root, makes its Graphic
 * raycastable and binds the target. Update and OnPointerEnter decide hover through SetHovering,
 * which toggles the target and plays a sound on change. While hovering, RefreshInfoPrefab
 * configures the InfoPrefabController, applies the info ID once per hover and positions it at the
 * cursor; left presses and clicks in scope are forwarded to an optional Button.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Items;
using Sounds;
using UI.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UI.Information.Hover
{
    /// <summary>
    /// 概要：
    /// 指定トリガー領域にポインタが入った時だけ情報プレハブを表示するアクティベーター。
    ///
    /// 親トリガー領域へポインタが入ったらアクティベート：
    /// 既存のEventTriggerの発火を信頼せず、毎フレーム親トリガーRectTransform内か判定する。
    /// 判定成功時に表示GameObjectをSetActive(true)し、必要ならInfoPrefabControllerを現在座標へ追従させる。
    ///
    /// 親トリガー領域から退場したら非アクティベート：
    /// 親トリガー領域から出た時点でSetActive(false)し、非表示の間は位置更新を行わない。
    /// 再表示時は現在座標で位置と情報を設定し直す。
    ///
    /// ボタンの押下処理を継続させたい場合はクリック中継対象を指定し、トリガー領域内では親トリガー側へイベントを
    /// 流さず、対象Buttonへ中継する。
    /// 中継対象の見た目ホバー表示は親トリガーの表示対象となっているため、親トリガー範囲内であれば継続して表示される。
    /// 子ボタンはイベント中継用なので、中継対象以外のパススルー配下Buttonと表示対象配下のGraphicRaycasterを
    /// 無効化して誤った見た目ホバー処理を避ける。
    /// </summary>
    public sealed class PointerHoverInfoActivator : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        /// <summary>
        /// Holds at most the one target set by SetTarget; hiding walks every entry and skips
        /// destroyed ones.
        /// </summary>
        private readonly List<GameObject> _targets = new List<GameObject>();

        private Button _clickForwardButton;
        private InfoPrefabController _infoPrefabController;
        /// <summary>
        /// Controller and canvas last passed to SetParams; SetParams runs again only when either
        /// changes.
        /// </summary>
        private InfoPrefabController _configuredInfoPrefabController;
        private Transform _raycastPassthroughRoot;
        private RectTransform _triggerRectTransform;
        private RectTransform _configuredCanvasRectTransform;
        private Canvas _rootCanvas;
        private CanvasGroup[] _parentCanvasGroups = System.Array.Empty<CanvasGroup>();
        private string _infoID;
        private InfoDisplayContext _displayContext;
        /// <summary>
        /// Info ID last sent to SetInfo; reset to null at each hover start so the info is applied
        /// once per hover.
        /// </summary>
        private string _appliedInfoID;
        private bool _isHovering;
        private bool _hideOnDisable = true;
        private bool _disableTargetGraphicRaycasters = true;
        private readonly UIPointerRaycastQuery _pointerQuery = new UIPointerRaycastQuery();

        public static PointerHoverInfoActivator Configure(
            GameObject triggerObject,
            GameObject target,
            InfoDisplayContext displayContext,
            Button clickForwardButton = null,
            GameObject passthroughRoot = null,
            bool disableTargetGraphicRaycasters = true,
            string infoID = null)
        {
            // Returns null and changes nothing when either object is missing.
            if (!triggerObject || !target)
            {
                return null;
            }

            DisableLegacyEventTriggers(triggerObject);
            DisableChildButtons(passthroughRoot, clickForwardButton);
            EnableTriggerRaycast(triggerObject);

            // An existing activator on the trigger is reused and rebound, so calling Configure
            // again replaces its target rather than stacking components.
            PointerHoverInfoActivator activator = triggerObject.GetComponent<PointerHoverInfoActivator>();
            if (!activator)
            {
                activator = triggerObject.AddComponent<PointerHoverInfoActivator>();
            }

            activator.enabled = true;
            activator.SetTarget(target, displayContext, clickForwardButton, passthroughRoot, disableTargetGraphicRaycasters, infoID);
            return activator;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!CanDisplayHover())
            {
                SetHovering(false);
                return;
            }

            SetHovering(true);
            RefreshInfoPrefab(eventData.position);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetHovering(false);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only left presses whose top UI hit lies in the hover scope are consumed and
            // forwarded; others pass on untouched.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (!IsTopUiRaycastWithinHoverScope(eventData.position))
            {
                return;
            }

            UIInputCoordinator.Current?.ConsumePointer(eventData);
            if (_clickForwardButton)
            {
                _clickForwardButton.OnPointerDown(eventData);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Unlike down and click, release is consumed and forwarded without button or scope
            // checks, so the forwarded Button gets the release even after the pointer has moved
            // off.
            UIInputCoordinator.Current?.ConsumePointer(eventData);
            if (_clickForwardButton)
            {
                _clickForwardButton.OnPointerUp(eventData);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (!IsTopUiRaycastWithinHoverScope(eventData.position))
            {
                return;
            }

            UIInputCoordinator.Current?.ConsumePointer(eventData);
            // The click is consumed even when no active, interactable Button is there to receive
            // it.
            if (!_clickForwardButton || !_clickForwardButton.IsActive() || !_clickForwardButton.IsInteractable())
            {
                return;
            }

            _clickForwardButton.OnPointerClick(eventData);
        }

        private void Awake()
        {
            CacheTriggerContext();
        }

        private void Update()
        {
            // Without a RectTransform there is nothing to hit-test, so hover state is left alone.
            if (!_triggerRectTransform)
            {
                return;
            }

            if (!CanDisplayHover())
            {
                SetHovering(false);
                return;
            }

            // With no pointer device the previous hover state is kept.
            if (!TryGetCursorPosition(out Vector2 cursorPosition))
            {
                return;
            }

            // Both tests are needed: the rect test alone would keep the info up while another UI
            // element covering the trigger takes the pointer.
            bool isInside = RectTransformUtility.RectangleContainsScreenPoint(_triggerRectTransform, cursorPosition, GetEventCamera())
                && IsTopUiRaycastWithinHoverScope(cursorPosition);
            SetHovering(isInside);

            if (isInside)
            {
                RefreshInfoPrefab(cursorPosition);
            }
        }

        private void OnDisable()
        {
            // Hover is cleared without calling SetHovering, so re-enabling starts from a
            // not-hovering state and the sound plays again on the next entry.
            _isHovering = false;
            if (_hideOnDisable)
            {
                SetTargetsActive(false);
            }
        }

        private void SetTarget(GameObject target, InfoDisplayContext displayContext, Button clickForwardButton, GameObject passthroughRoot, bool disableTargetGraphicRaycasters, string infoID)
        {
            // Old targets are hidden before the list is replaced so none is left visible.
            SetTargetsActive(false);
            _targets.Clear();
            _targets.Add(target);
            _clickForwardButton = clickForwardButton;
            _raycastPassthroughRoot = passthroughRoot ? passthroughRoot.transform : null;
            _disableTargetGraphicRaycasters = disableTargetGraphicRaycasters;
            _infoPrefabController = target.GetComponent<InfoPrefabController>();
            _infoID = infoID;
            _displayContext = displayContext;
            _appliedInfoID = null;
            _isHovering = false;
            CacheTriggerContext();

            if (_disableTargetGraphicRaycasters)
            {
                // Includes inactive children so raycasters anywhere under the target are off
                // before it is first shown.
                GraphicRaycaster[] raycasters = target.GetComponentsInChildren<GraphicRaycaster>(true);
                for (int i = 0; i < raycasters.Length; i++)
                {
                    raycasters[i].enabled = false;
                }
            }

            target.SetActive(false);
        }

        private void SetHovering(bool isHovering)
        {
            // Only a change of state acts, so the snap sound plays once per entry while Update
            // calls this every frame.
            if (_isHovering == isHovering)
            {
                return;
            }

            _isHovering = isHovering;

            if (isHovering)
            {
                _appliedInfoID = null;
            }

            SetTargetsActive(isHovering);

            if (isHovering)
            {
                UISoundPlayer.Instance?.PlaySnapSE();
            }
        }

        private void SetTargetsActive(bool active)
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                GameObject target = _targets[i];
                if (target)
                {
                    target.SetActive(active);
                }
            }
        }

        private void CacheTriggerContext()
        {
            _triggerRectTransform = GetComponent<RectTransform>();
            Canvas canvas = GetComponentInParent<Canvas>(true);
            _rootCanvas = canvas ? canvas.rootCanvas : null;
            _parentCanvasGroups = GetComponentsInParent<CanvasGroup>(true);
        }

        private Camera GetEventCamera()
        {
            // Screen space overlay uses no camera; otherwise the canvas world camera, or
            // Camera.main when none is set, is passed to the rect test.
            if (!_rootCanvas || _rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return _rootCanvas.worldCamera ? _rootCanvas.worldCamera : Camera.main;
        }

        private void RefreshInfoPrefab(Vector2 cursorPosition)
        {
            if (!_infoPrefabController)
            {
                return;
            }

            RectTransform canvasRectTransform = GetCanvasRectTransform();
            if (!canvasRectTransform)
            {
                return;
            }

            // Targets are activated before setup so SetParams, SetInfo and PositionSetting all run
            // on an active object.
            SetTargetsActive(true);
            if (_configuredInfoPrefabController != _infoPrefabController || _configuredCanvasRectTransform != canvasRectTransform)
            {
                _infoPrefabController.SetParams(canvasRectTransform);
                _configuredInfoPrefabController = _infoPrefabController;
                _configuredCanvasRectTransform = canvasRectTransform;
            }
            ApplyInfoAfterActivation();
            _infoPrefabController.PositionSetting(cursorPosition);
        }

        private void ApplyInfoAfterActivation()
        {
            // Nothing is applied without a controller or an ID, or when this hover already applied
            // the same ID.
            if (!_infoPrefabController || string.IsNullOrEmpty(_infoID) || _appliedInfoID == _infoID)
            {
                return;
            }

            _infoPrefabController.SetInfo(_infoID, _displayContext);
            _appliedInfoID = _infoID;
        }

        private RectTransform GetCanvasRectTransform()
        {
            // Retries the parent lookup when no root canvas was found earlier; if there is still
            // none, the canvas above the info controller is used.
            if (!_rootCanvas)
            {
                CacheTriggerContext();
            }

            if (_rootCanvas)
            {
                RectTransform rootRectTransform = _rootCanvas.GetComponent<RectTransform>();
                if (rootRectTransform)
                {
                    return rootRectTransform;
                }
            }

            Canvas canvas = _infoPrefabController ? _infoPrefabController.GetComponentInParent<Canvas>(true) : null;
            return canvas ? canvas.GetComponent<RectTransform>() : null;
        }

        private bool CanDisplayHover()
        {
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
            {
                return false;
            }

            for (int i = 0; i < _parentCanvasGroups.Length; i++)
            {
                CanvasGroup group = _parentCanvasGroups[i];
                // An ancestor CanvasGroup at alpha 0.001 or below counts as hidden; the groups are
                // cached, so groups added above later are not seen until the cache is refreshed.
                if (group && group.alpha <= 0.001f)
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsTopUiRaycastWithinHoverScope(Vector2 cursorPosition)
        {
            Pointer pointer = Pointer.current;
            UIPointerSnapshot pointerSnapshot = _pointerQuery.Capture(new UIPointerSample(
                cursorPosition,
                pointer?.deviceId ?? -1,
                pointer?.displayIndex.ReadValue() ?? 0));
            // An unavailable raycast refuses hover, while a raycast that hits no UI at all counts
            // as in scope.
            if (pointerSnapshot.State == UIPointerRaycastState.Unavailable)
            {
                return false;
            }

            if (pointerSnapshot.State == UIPointerRaycastState.NoHit)
            {
                return true;
            }

            return IsWithinHoverRaycastScope(pointerSnapshot.TopUiHit.gameObject.transform);
        }

        private bool IsWithinHoverRaycastScope(Transform hitTransform)
        {
            if (!hitTransform)
            {
                return false;
            }

            // The hit counts when it is this trigger, the passthrough root, the forwarded Button
            // or any of their descendants, or the Button's target graphic.
            if (hitTransform == transform || hitTransform.IsChildOf(transform))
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

            if (!_clickForwardButton)
            {
                return false;
            }

            Transform buttonTransform = _clickForwardButton.transform;
            if (hitTransform == buttonTransform || hitTransform.IsChildOf(buttonTransform))
            {
                return true;
            }

            Graphic targetGraphic = _clickForwardButton.targetGraphic;
            return targetGraphic && hitTransform == targetGraphic.transform;
        }

        private static bool TryGetCursorPosition(out Vector2 cursorPosition)
        {
            if (Pointer.current != null)
            {
                cursorPosition = Pointer.current.position.ReadValue();
                return true;
            }

            cursorPosition = default;
            return false;
        }

        private static void DisableLegacyEventTriggers(GameObject triggerObject)
        {
            EventTrigger[] eventTriggers = triggerObject.GetComponents<EventTrigger>();
            for (int i = 0; i < eventTriggers.Length; i++)
            {
                // Disabled first because Destroy only takes effect after the current frame's
                // update, so the trigger stops handling events at once.
                eventTriggers[i].enabled = false;
                Destroy(eventTriggers[i]);
            }
        }

        private static void EnableTriggerRaycast(GameObject triggerObject)
        {
            Graphic graphic = triggerObject ? triggerObject.GetComponent<Graphic>() : null;
            if (graphic)
            {
                // The trigger's Graphic must be a raycast target to receive the pointer events
                // this component handles.
                graphic.raycastTarget = true;
            }
        }

        private static void DisableChildButtons(GameObject passthroughRoot, Button clickForwardButton)
        {
            if (!passthroughRoot)
            {
                return;
            }

            Button[] buttons = passthroughRoot.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                // The forwarded Button stays enabled; every other Button under the root, active or
                // not, is disabled.
                if (buttons[i] != clickForwardButton)
                {
                    buttons[i].enabled = false;
                }
            }
        }
    }
}

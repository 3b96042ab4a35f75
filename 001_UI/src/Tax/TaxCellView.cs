/*
 * Drives one row of the tax slot list: it fills texts, colours and visibility from slot data,
 * wires its buttons to the owning window controller, and lets the player drag the main button
 * vertically to reorder slots. A forwarder component relays pointer drag and drop events to its
 * TaxCellView. The cell reparents the button onto an overlay from the controller and moves it only
 * along y. On release it finds the cell under the pointer and asks the controller to insert there.
 * At begin drag the cell records the input view's session, pointer context and slot, plus the
 * coordinator's pointer epoch, and any later mismatch cancels the drag; the same store-and-restore
 * path also serves a scripted overlay move, and a separate group of methods reuses the row as a
 * read-only encyclopedia entry.
 */
namespace Tax
{
    using Utility.ZALRALIAApp;
    using Sounds;
    using UI.Interaction;
    using Utility;
    using Cysharp.Threading.Tasks;
    using DG.Tweening;
    using System.Threading;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// Relays Unity's begin-drag, drag, end-drag and drop events for the object it sits on to the
    /// assigned TaxCellView, and each handler does nothing when no owner is assigned.
    /// FindButtonDragTarget looks this component up in a hit object's parents to turn a raycast
    /// result back into a cell.
    /// </summary>
    public sealed class TaxCellButtonDragForwarder : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        /// <summary>
        /// Assigned in the inspector; it receives the forwarded events and is what Owner reports
        /// when this object is found under the pointer.
        /// </summary>
        [SerializeField] private TaxCellView _owner;

        public TaxCellView Owner => this._owner;

        public void OnBeginDrag(PointerEventData eventData)
        {
            this._owner?.HandleButtonBeginDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            this._owner?.HandleButtonDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            this._owner?.HandleButtonEndDrag(eventData);
        }

        public void OnDrop(PointerEventData eventData)
        {
            this._owner?.HandleButtonDrop(eventData);
        }
    }

    /// <summary>
    /// Initialize must run before Refresh or any drag handler, because those read _owner without a
    /// null check; after that the controller calls Refresh whenever slot data, selection or time
    /// changes.
    /// </summary>
    public sealed class TaxCellView : MonoBehaviour
    {
        private const bool IsCategoryImplemented = false;

        [SerializeField] private Button _mainButton;
        [SerializeField] private Image _mainButtonImage;
        [SerializeField] private RectTransform _mainButtonRect;
        [SerializeField] private CanvasGroup _mainButtonCanvasGroup;
        [SerializeField] private Button _buttonArrowUp;
        [SerializeField] private Button _buttonArrowDown;
        [SerializeField] private TextMeshProUGUI _tmpName;
        [SerializeField] private TextMeshProUGUI _tmpEffect;
        [SerializeField] private TextMeshProUGUI _tmpStatus;
        [SerializeField] private GameObject _category;
        [SerializeField] private GameObject _selectedEffect;
        [SerializeField] private GameObject _moveButtons;
        [SerializeField] private GameObject _frameEffective;
        [SerializeField] private Image _frameEffectiveImage;

        private TaxWindowController _owner;
        /// <summary>
        /// Position of this row in the controller's slot order; it is passed to every controller
        /// call and compared with _dragSlot so a drag ends if the row is given a new index
        /// mid-drag.
        /// </summary>
        private int _slotIndex;
        /// <summary>
        /// Lets one drag insert at most once, although both HandleButtonEndDrag on this cell and
        /// HandleButtonDrop on the target can try to complete it; it is cleared only by a
        /// successful begin drag and set again by EndTransientButtonVisual.
        /// </summary>
        private bool _dropHandledThisDrag;
        private bool _isButtonDragging;
        /// <summary>
        /// Snapshot taken at begin drag; IsDragCurrent compares these with live values, so a new
        /// input session, a replaced pointer context, a new slot index or an advanced pointer epoch
        /// ends the drag.
        /// </summary>
        private object _dragContext;
        private int _dragSlot;
        private int _dragPointerId;
        private long _dragSession;
        private long _dragEpoch;
        /// <summary>
        /// Image, canvas and raycaster the drag started on; on each check the coordinator is asked
        /// again whether pointer input may still be dispatched to it.
        /// </summary>
        private UIOperationSurface _dragSurface;
        /// <summary>
        /// True while TryBeginButtonOverlayMove has lifted the button for an animated move;
        /// separate from _isButtonDragging, but both use the one set of stored original fields
        /// below, so starting either first ends the other.
        /// </summary>
        private bool _isButtonOverlayMoving;
        /// <summary>
        /// Overlay-local y distance between the grab point and the button's anchored position, kept
        /// so the button does not jump to centre itself on the pointer.
        /// </summary>
        private float _buttonDragPointerOffsetY;
        private RectTransform _buttonDragParentRect;
        private Vector2 _buttonDragStartPosition;
        /// <summary>
        /// Layout captured by StoreButtonDragOriginalState before reparenting and written back by
        /// RestoreButtonDragOriginalState; the parent is nulled after each restore so an old value
        /// is not reused without a fresh store.
        /// </summary>
        private Transform _buttonDragOriginalParent;
        private int _buttonDragOriginalSiblingIndex;
        private Vector2 _buttonDragOriginalAnchorMin;
        private Vector2 _buttonDragOriginalAnchorMax;
        private Vector2 _buttonDragOriginalPivot;
        private Vector2 _buttonDragOriginalSizeDelta;
        private Vector3 _buttonDragOriginalAnchoredPosition;
        private Vector3 _buttonDragOriginalLocalScale;
        private Quaternion _buttonDragOriginalLocalRotation;
        /// <summary>
        /// Read from the images only the first time, so the black used for expired slots can never
        /// become the remembered default.
        /// </summary>
        private Color _defaultMainButtonColor;
        private Color _defaultFrameEffectiveColor;
        private bool _defaultColorsCaptured;
        /// <summary>
        /// CanvasGroup blocksRaycasts value saved when a drag or overlay move turns blocking off;
        /// restoring yields true only if it was true before, so a button that was already
        /// non-blocking stays that way.
        /// </summary>
        private bool _buttonBlocksRaycastsBeforeDrag = true;

        public int SlotIndex => this._slotIndex;

        public TextMeshProUGUI EncyclopediaEffectText => this._tmpEffect;

        /// <summary>
        /// Ends any drag or overlay move left from a previous binding before switching owner and
        /// index, so the button is not restored or dropped under the new slot.
        /// </summary>
        public void Initialize(TaxWindowController owner, int slotIndex)
        {
            EndTransientButtonVisual();
            this._owner = owner;
            this._slotIndex = slotIndex;
            this._category.SetActive(false);
            CaptureDefaultColors();
            // BindButtons removes existing listeners first, so calling Initialize again does not
            // stack handlers.
            BindButtons();
        }

        /// <summary>
        /// Rewrites every visible part from the given state, and each element is skipped when its
        /// reference is not assigned; _owner is needed when no result snapshot is passed or when
        /// the arrow buttons exist.
        /// </summary>
        public void Refresh(
            TaxSlotData slot,
            bool selected,
            bool editable,
            float remainingTime,
            GameState.GameMode gameMode,
            TaxEffectResultSnapshot? resultSnapshot = null)
        {
            var effectName = TaxEffectRegistry.GetName(slot.EffectID);
            var expired = TaxSlotConstants.IsExpired(this._slotIndex, remainingTime, gameMode);

            if (this._tmpName)
            {
                this._tmpName.text = effectName;
            }

            if (this._tmpEffect)
            {
                // A result snapshot, when given, supplies values already computed for this effect;
                // otherwise the text is built from the effect ID, this slot's position, the
                // owner's context and the game mode.
                this._tmpEffect.text = resultSnapshot.HasValue
                    ? TaxTextFormatter.GetEffectDescription(resultSnapshot.Value)
                    : TaxTextFormatter.GetEffectDescription(slot.EffectID, this._slotIndex, this._owner.Context, gameMode);
            }

            if (this._tmpStatus)
            {
                this._tmpStatus.text = TaxTextFormatter.GetStatusText(this._slotIndex, remainingTime, gameMode);
            }

            if (this._selectedEffect)
            {
                this._selectedEffect.SetActive(selected);
            }

            if (this._moveButtons)
            {
                // Editable and locked states exclude each other: the move buttons show only while
                // editable and the effective frame only while not.
                this._moveButtons.SetActive(editable);
            }

            if (this._frameEffective)
            {
                this._frameEffective.SetActive(!editable);
            }

            if (this._mainButtonImage)
            {
                // Expired slots are tinted black on both images; otherwise the colours captured at
                // Initialize are put back, which undoes an earlier expired tint.
                this._mainButtonImage.enabled = editable;
                this._mainButtonImage.color = expired ? ZALRALIAColors.BLACK_COLOR : this._defaultMainButtonColor;
            }

            if (this._frameEffectiveImage)
            {
                this._frameEffectiveImage.color = expired ? ZALRALIAColors.BLACK_COLOR : this._defaultFrameEffectiveColor;
            }

            if (this._buttonArrowUp)
            {
                // Up asks for a step of -1 and down for +1 in slot order; for example, the up
                // arrow on slot 0 is enabled only when editable and CanMoveSlot(0, -1) returns
                // true.
                this._buttonArrowUp.interactable = editable && this._owner.CanMoveSlot(this._slotIndex, -1);
            }

            if (this._buttonArrowDown)
            {
                this._buttonArrowDown.interactable = editable && this._owner.CanMoveSlot(this._slotIndex, 1);
            }
        }

        private void OnEnable()
        {
            // Clears any drag or overlay move left over from before the object was disabled, since
            // LateUpdate could not cancel it meanwhile.
            EndTransientButtonVisual();
        }

        private void OnDisable()
        {
            // Disabled components do not receive OnEnable/LateUpdate. Cleanup
            // is only valid while the owning object is still active.
            if (this.gameObject.activeInHierarchy)
            {
                EndTransientButtonVisual();
            }
        }

        /// <summary>
        /// World position of the button, or of the cell itself when no button rect is assigned.
        /// </summary>
        internal Vector3 GetMainButtonWorldPosition()
        {
            if (!this._mainButtonRect)
            {
                return this.transform.position;
            }

            return this._mainButtonRect.position;
        }

        /// <summary>
        /// Lifts the button onto the given overlay at a world position so it can be animated across
        /// rows, and returns false with nothing changed if either rect is absent. An active drag or
        /// earlier overlay move is restored first, because both share the stored original fields
        /// and storing again would otherwise record the lifted layout as the original.
        /// </summary>
        internal bool TryBeginButtonOverlayMove(RectTransform overlay, Vector3 startWorldPosition)
        {
            if (!this._mainButtonRect || !overlay)
            {
                return false;
            }

            if (this._isButtonDragging)
            {
                ResetButtonDragVisual();
            }

            if (this._isButtonOverlayMoving)
            {
                EndButtonOverlayMove();
            }

            StoreButtonDragOriginalState();

            this._isButtonOverlayMoving = true;
            // worldPositionStays true keeps the button's on-screen placement across the parent
            // change, last sibling draws it above the overlay's other children, and the next lines
            // then set the requested start.
            this._mainButtonRect.SetParent(overlay, true);
            this._mainButtonRect.SetAsLastSibling();
            this._mainButtonRect.position = startWorldPosition;
            // Raycasts are turned off so pointer events during the move reach the rows underneath.
            SetButtonBlocksRaycastsForDrag(false);
            return true;
        }

        /// <summary>
        /// Tweens the lifted button to a world position and completes at once when there is no
        /// rect. SetUpdate(true) makes the tween ignore Time.timeScale, and the link with
        /// KillOnDisable kills it when the button's object is disabled; the token is handed on to
        /// RunAsync.
        /// </summary>
        internal UniTask RunButtonOverlayMoveAsync(
            Vector3 endWorldPosition,
            float duration,
            Ease ease,
            CancellationToken cancellationToken)
        {
            if (!this._mainButtonRect)
            {
                return UniTask.CompletedTask;
            }

            return ZalraliaTweenRunner.RunAsync(
                this._mainButtonRect,
                cancellationToken,
                () => TweenSettingsExtensions.SetLink(
                    TweenSettingsExtensions.SetUpdate(
                        TweenSettingsExtensions.SetEase(
                            ShortcutExtensions.DOMove(this._mainButtonRect, endWorldPosition, duration),
                            ease),
                        true),
                    this._mainButtonRect.gameObject,
                    LinkBehaviour.KillOnDisable));
        }

        internal void EndButtonOverlayMove()
        {
            // Only an active overlay move is restored here; drag state is left to
            // ResetButtonDragVisual.
            if (!this._isButtonOverlayMoving)
            {
                return;
            }

            RestoreButtonDragOriginalState();
            SetButtonBlocksRaycastsForDrag(true);
            this._isButtonOverlayMoving = false;
            this._buttonDragOriginalParent = null;
        }

        internal void EndTransientButtonVisual()
        {
            // Marks any pending drop as handled before restoring, so a drop arriving afterwards
            // cannot insert; the next begin drag clears the flag again.
            this._dropHandledThisDrag = true;
            ResetButtonDragVisual();
            EndButtonOverlayMove();
        }

        /// <summary>
        /// Starts a reorder drag only for the left button, an editable slot, an existing
        /// coordinator and input view, and a surface the coordinator will dispatch pointer input
        /// to; a failed check returns with no state recorded except _dragSurface.
        /// </summary>
        internal void HandleButtonBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!this._owner.CanEditSlot(this._slotIndex))
            {
                return;
            }

            if (!UIInputCoordinator.Current || !this._owner.InputView)
            {
                return;
            }

            this._dragSurface = new UIOperationSurface(
                this._mainButtonImage,
                this._owner.InputView.Canvas,
                this._owner.InputView.Raycaster);

            if (!UIInputCoordinator.Current.CanDispatchPointer(this._dragSurface))
            {
                return;
            }

            // Records the values IsDragCurrent later compares against, all captured before the
            // pointer is consumed and the drop flag reset.
            this._dragContext = this._owner.InputView.PointerContext;
            this._dragSlot = this._slotIndex;
            this._dragPointerId = eventData.pointerId;
            this._dragSession = this._owner.InputView.Session;
            this._dragEpoch = UIInputCoordinator.Current.PointerEpoch;
            UIInputCoordinator.Current.ConsumePointer(eventData);
            this._dropHandledThisDrag = false;

            // The confirm sound plays only if the button was actually lifted, while the slot is
            // selected either way.
            if (BeginButtonDragVisual(eventData))
            {
                UISoundPlayer.Instance?.PlayConfirmSE(true);
            }

            this._owner.SelectSlot(this._slotIndex);
        }

        /// <summary>
        /// Ignores events from other pointers, such as a second touch, and cancels the drag as soon
        /// as its recorded context stops matching.
        /// </summary>
        internal void HandleButtonDrag(PointerEventData eventData)
        {
            if (!this._isButtonDragging)
            {
                return;
            }

            if (eventData.pointerId != this._dragPointerId)
            {
                return;
            }

            if (!IsDragCurrent())
            {
                ResetButtonDragVisual();
                return;
            }

            UpdateButtonDragVisual(eventData);
        }

        /// <summary>
        /// Runs on the dragged cell. The target comes from the current raycast, which finds the row
        /// underneath because the lifted button no longer blocks raycasts. The visual is restored
        /// before TryCompleteDropOn, so the button returns to its row whether or not the insert
        /// succeeds.
        /// </summary>
        internal void HandleButtonEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            if (!this._isButtonDragging || eventData.pointerId != this._dragPointerId)
            {
                return;
            }

            if (!IsDragCurrent())
            {
                ResetButtonDragVisual();
                return;
            }

            // May be null or this same cell; TryCompleteDropOn rejects both.
            var target = FindButtonDragTarget(eventData.pointerCurrentRaycast.gameObject);

            UISoundPlayer.Instance?.PlayRotateSE(true);
            ResetButtonDragVisual();
            TryCompleteDropOn(target);
        }

        /// <summary>
        /// Runs on the cell dropped onto: pointerDrag is the dragged object, mapped back to its
        /// cell, which then completes the drop with this cell as target, but only while that cell
        /// is still dragging with the same pointer.
        /// </summary>
        internal void HandleButtonDrop(PointerEventData eventData)
        {
            var target = FindButtonDragTarget(eventData.pointerDrag);
            if (!target || !target._isButtonDragging || eventData.pointerId != target._dragPointerId)
            {
                return;
            }

            target.TryCompleteDropOn(this);
        }

        /// <summary>
        /// True only while everything recorded at begin drag still holds and the coordinator still
        /// dispatches pointer input to the drag surface; for example, if the input view's session
        /// moves from 4 to 5, this returns false and the drag is cancelled.
        /// </summary>
        private bool IsDragCurrent()
        {
            return this._owner
                && this._owner.InputView
                && this._owner.InputView.Session == this._dragSession
                && ReferenceEquals(this._owner.InputView.PointerContext, this._dragContext)
                && this._slotIndex == this._dragSlot
                && UIInputCoordinator.Current
                && UIInputCoordinator.Current.PointerEpoch == this._dragEpoch
                && UIInputCoordinator.Current.CanDispatchPointer(this._dragSurface);
        }

        private void LateUpdate()
        {
            // Cancels the drag even when no further drag event arrives, for instance when the
            // pointer epoch changes while the pointer is held still.
            if (this._isButtonDragging && !IsDragCurrent())
            {
                ResetButtonDragVisual();
            }
        }

        /// <summary>
        /// Asks the controller to insert this cell's slot at the target's index, so dragging slot 2
        /// onto slot 0 calls TryInsertSlot(2, 0). A repeat completion, a missing target, a drop on
        /// itself or a stale drag is rejected, and the flag is set before the call, so even a
        /// failed insert counts as this drag's single attempt.
        /// </summary>
        private bool TryCompleteDropOn(TaxCellView target)
        {
            if (this._dropHandledThisDrag || !target || target == this || !IsDragCurrent())
            {
                return false;
            }

            this._dropHandledThisDrag = true;
            return this._owner.TryInsertSlot(this._slotIndex, target.SlotIndex);
        }

        /// <summary>
        /// Maps any object under the pointer, including a child of a row, to its cell through the
        /// nearest forwarder on it or its parents; null when there is none or that forwarder has no
        /// owner.
        /// </summary>
        private static TaxCellView FindButtonDragTarget(GameObject target)
        {
            if (!target)
            {
                return null;
            }

            var forwarder = target.GetComponentInParent<TaxCellButtonDragForwarder>();
            if (!forwarder)
            {
                return null;
            }

            return forwarder.Owner;
        }

        /// <summary>
        /// Lifts the button onto the controller's drag overlay so it draws above the other rows. It
        /// returns false if there is no rect or overlay; the drag identifiers stay recorded, but
        /// HandleButtonDrag then exits at its _isButtonDragging check.
        /// </summary>
        private bool BeginButtonDragVisual(PointerEventData eventData)
        {
            if (!this._mainButtonRect)
            {
                return false;
            }

            if (this._isButtonDragging)
            {
                ResetButtonDragVisual();
            }

            var overlay = this._owner.GetOrCreateDragOverlay();
            if (!overlay)
            {
                return false;
            }

            StoreButtonDragOriginalState();

            this._isButtonDragging = true;
            this._mainButtonRect.SetParent(overlay, true);
            this._mainButtonRect.SetAsLastSibling();

            this._buttonDragParentRect = overlay;
            // Offset example: if the button's anchored y on the overlay is 100 and the pointer
            // maps to y 120, the offset is 20, so a later pointer y of 150 places the button at
            // 130 and the grab point stays under the pointer.
            this._buttonDragStartPosition = this._mainButtonRect.anchoredPosition;
            this._buttonDragPointerOffsetY = 0f;

            if (TryGetButtonDragLocalPosition(eventData, out var localPosition))
            {
                this._buttonDragPointerOffsetY = localPosition.y - this._buttonDragStartPosition.y;
            }

            SetButtonBlocksRaycastsForDrag(false);
            // Applied at once so the first frame already uses the offset-based position.
            UpdateButtonDragVisual(eventData);
            
            return true;
        }

        /// <summary>
        /// Moves the button vertically only: x stays at the start value and y follows the pointer
        /// minus the grab offset; a pointer that cannot be mapped into the overlay leaves the
        /// button where it is.
        /// </summary>
        private void UpdateButtonDragVisual(PointerEventData eventData)
        {
            if (!this._mainButtonRect || !this._buttonDragParentRect)
            {
                return;
            }

            if (!TryGetButtonDragLocalPosition(eventData, out var localPosition))
            {
                return;
            }

            var position = this._mainButtonRect.anchoredPosition;
            position.x = this._buttonDragStartPosition.x;
            position.y = localPosition.y - this._buttonDragPointerOffsetY;
            this._mainButtonRect.anchoredPosition = position;
        }

        /// <summary>
        /// With no drag active it only clears drag bookkeeping, keeping the stored parent while an
        /// overlay move still needs it; with a drag it restores layout and raycast blocking before
        /// clearing.
        /// </summary>
        private void ResetButtonDragVisual()
        {
            if (!this._isButtonDragging)
            {
                this._buttonDragParentRect = null;
                if (!this._isButtonOverlayMoving)
                {
                    this._buttonDragOriginalParent = null;
                }
                this._buttonDragPointerOffsetY = 0f;
                return;
            }

            RestoreButtonDragOriginalState();
            SetButtonBlocksRaycastsForDrag(true);
            this._isButtonDragging = false;
            this._buttonDragParentRect = null;
            this._buttonDragOriginalParent = null;
            this._buttonDragPointerOffsetY = 0f;
        }

        /// <summary>
        /// Saves everything the reparent and movement can change, so a restore with
        /// worldPositionStays false can write the layout back exactly.
        /// </summary>
        private void StoreButtonDragOriginalState()
        {
            this._buttonDragOriginalParent = this._mainButtonRect.parent;
            this._buttonDragOriginalSiblingIndex = this._mainButtonRect.GetSiblingIndex();
            this._buttonDragOriginalAnchorMin = this._mainButtonRect.anchorMin;
            this._buttonDragOriginalAnchorMax = this._mainButtonRect.anchorMax;
            this._buttonDragOriginalPivot = this._mainButtonRect.pivot;
            this._buttonDragOriginalSizeDelta = this._mainButtonRect.sizeDelta;
            this._buttonDragOriginalAnchoredPosition = this._mainButtonRect.anchoredPosition3D;
            this._buttonDragOriginalLocalScale = this._mainButtonRect.localScale;
            this._buttonDragOriginalLocalRotation = this._mainButtonRect.localRotation;
        }

        private void RestoreButtonDragOriginalState()
        {
            if (!this._mainButtonRect)
            {
                return;
            }

            if (this._buttonDragOriginalParent)
            {
                this._mainButtonRect.SetParent(this._buttonDragOriginalParent, false);
                // Clamped because siblings may have changed while the button was away; for
                // example, a stored index of 5 under a parent that now has 4 children, the button
                // included, becomes 3.
                var siblingIndex = Mathf.Clamp(
                    this._buttonDragOriginalSiblingIndex,
                    0,
                    this._buttonDragOriginalParent.childCount - 1);
                this._mainButtonRect.SetSiblingIndex(siblingIndex);
            }

            this._mainButtonRect.anchorMin = this._buttonDragOriginalAnchorMin;
            this._mainButtonRect.anchorMax = this._buttonDragOriginalAnchorMax;
            this._mainButtonRect.pivot = this._buttonDragOriginalPivot;
            this._mainButtonRect.sizeDelta = this._buttonDragOriginalSizeDelta;
            this._mainButtonRect.anchoredPosition3D = this._buttonDragOriginalAnchoredPosition;
            this._mainButtonRect.localScale = this._buttonDragOriginalLocalScale;
            this._mainButtonRect.localRotation = this._buttonDragOriginalLocalRotation;
        }

        /// <summary>
        /// Converts the pointer's screen position into the overlay's local space with the press
        /// camera; false when no overlay is set or the point cannot be mapped.
        /// </summary>
        private bool TryGetButtonDragLocalPosition(PointerEventData eventData, out Vector2 localPosition)
        {
            localPosition = default;
            return this._buttonDragParentRect
                   && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                       this._buttonDragParentRect,
                       eventData.position,
                       eventData.pressEventCamera,
                       out localPosition);
        }

        /// <summary>
        /// Turning blocking off saves the current value first, and turning it on restores true only
        /// if it was true then. Two offs in a row would save false, so the callers that turn it off
        /// restore any earlier lift beforehand.
        /// </summary>
        private void SetButtonBlocksRaycastsForDrag(bool blocksRaycasts)
        {
            if (!this._mainButtonCanvasGroup)
            {
                return;
            }

            if (!blocksRaycasts)
            {
                this._buttonBlocksRaycastsBeforeDrag = this._mainButtonCanvasGroup.blocksRaycasts;
            }

            this._mainButtonCanvasGroup.blocksRaycasts = blocksRaycasts && this._buttonBlocksRaycastsBeforeDrag;
        }

        /// <summary>
        /// Runs once per component, so later calls keep the first captured defaults that Refresh
        /// uses to undo the expired tint.
        /// </summary>
        private void CaptureDefaultColors()
        {
            if (this._defaultColorsCaptured)
            {
                return;
            }

            if (this._mainButtonImage)
            {
                this._defaultMainButtonColor = this._mainButtonImage.color;
            }

            if (this._frameEffectiveImage)
            {
                this._defaultFrameEffectiveColor = this._frameEffectiveImage.color;
            }

            this._defaultColorsCaptured = true;
        }

        /// <summary>
        /// Each listener reads _slotIndex when clicked rather than when bound, so it always acts on
        /// the row's current index.
        /// </summary>
        private void BindButtons()
        {
            if (this._mainButton)
            {
                this._mainButton.onClick.RemoveAllListeners();
                this._mainButton.onClick.AddListener(() =>
                {
                    this._owner.SelectSlot(this._slotIndex);
                });
            }

            if (this._buttonArrowUp)
            {
                this._buttonArrowUp.onClick.RemoveAllListeners();
                this._buttonArrowUp.onClick.AddListener(() =>
                {
                    this._owner.TryMoveSlot(this._slotIndex, -1);
                });
            }

            if (this._buttonArrowDown)
            {
                this._buttonArrowDown.onClick.RemoveAllListeners();
                this._buttonArrowDown.onClick.AddListener(() =>
                {
                    this._owner.TryMoveSlot(this._slotIndex, 1);
                });
            }
        }

        /// <summary>
        /// Turns the row into a display-only entry: the main button can neither be clicked nor hit,
        /// the editing parts and status are hidden and the effective frame is shown, while the
        /// effect text is made a raycast target so it can receive pointer events.
        /// </summary>
        public void PrepareEncyclopediaTemplate()
        {
            if (this._mainButton)
            {
                this._mainButton.enabled = false;
            }

            if (this._mainButtonImage)
            {
                this._mainButtonImage.enabled = false;
            }

            if (this._mainButtonCanvasGroup)
            {
                this._mainButtonCanvasGroup.interactable = false;
                this._mainButtonCanvasGroup.blocksRaycasts = false;
            }

            if (this._category)
            {
                this._category.SetActive(false);
            }

            if (this._moveButtons)
            {
                this._moveButtons.SetActive(false);
            }

            if (this._frameEffective)
            {
                this._frameEffective.SetActive(true);
            }

            if (this._selectedEffect)
            {
                this._selectedEffect.SetActive(false);
            }

            if (this._tmpStatus)
            {
                this._tmpStatus.gameObject.SetActive(false);
            }

            if (this._tmpEffect)
            {
                this._tmpEffect.raycastTarget = true;
            }
        }

        /// <summary>
        /// Fills the entry from an effect ID with the encyclopedia description instead of
        /// slot-based text, then activates the object; this path does not touch _owner.
        /// </summary>
        public void BindEncyclopedia(string effectID, bool selected)
        {
            PrepareEncyclopediaTemplate();

            if (this._tmpName)
            {
                this._tmpName.text = TaxEffectRegistry.GetName(effectID);
            }

            if (this._tmpEffect)
            {
                this._tmpEffect.text = TaxTextFormatter.GetEncyclopediaEffectDescription(effectID);
            }

            SetEncyclopediaSelected(selected);
            this.gameObject.SetActive(true);
        }

        public void SetEncyclopediaSelected(bool selected)
        {
            if (this._selectedEffect)
            {
                this._selectedEffect.SetActive(selected);
            }
        }

        /// <summary>
        /// Clears the texts and selection and deactivates the object, so nothing from this effect
        /// remains when it is bound again.
        /// </summary>
        public void UnbindEncyclopedia()
        {
            if (this._selectedEffect)
            {
                this._selectedEffect.SetActive(false);
            }

            if (this._tmpName)
            {
                this._tmpName.text = string.Empty;
            }

            if (this._tmpEffect)
            {
                this._tmpEffect.text = string.Empty;
            }

            this.gameObject.SetActive(false);
        }
    }
}

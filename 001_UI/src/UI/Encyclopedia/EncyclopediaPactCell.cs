/*
 * Drives one reusable pact cell in the encyclopedia grid. Initialize wires the cell once to its
 * button, thumbnail, description text and the owner's callbacks. Bind and Unbind can then run many
 * times to attach or detach an entry. Pointer, submit, select and move events go to those
 * callbacks with the cell's LogicalIndex, and they are ignored while the cell is unbound. Pointer
 * positions are hit-tested against the description text, so hovering a reference reports it and
 * clicking one can open the referenced pact instead of activating the cell. Initialize must run
 * before any pointer enter, because the hover feedback is created there.
 */
using System;
using Pact;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaPactCell :
        MonoBehaviour,
        IUIOperationContextOwner,
        ISubmitHandler,
        ISelectHandler,
        IMoveHandler,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerMoveHandler
    {
        private Button _button;
        private PactThumbnailComponents _thumbnail;
        private PactTextComponents _pactText;

        private Action<int> _selected;
        private Action<int> _activate;
        private Action<int, MoveDirection> _move;
        private Action<PactInfoReference?, Vector2> _linkHover;
        private Action<string, string> _pactLinkActivated;
        private PactDisplaySnapshot _snapshot;
        private PactEncyclopediaHoverFeedback _hoverFeedback;

        /// <summary>
        /// Bind and Unbind each replace this with a new object, so the value differs for every
        /// binding and a reference comparison against an older value shows that the cell was
        /// rebound since.
        /// </summary>
        public object OperationContext { get; private set; } = new object();
        public string PactID { get; private set; }
        /// <summary>
        /// -1 marks the cell as unbound, and every event handler returns early while the index is
        /// negative.
        /// </summary>
        public int LogicalIndex { get; private set; } = -1;
        public Button Button => _button;
        public RectTransform RectTransform => (RectTransform)transform;

        public void Initialize(
            Button button,
            PactThumbnailComponents thumbnail,
            PactTextComponents pactText,
            Action<int> selected,
            Action<int> activate,
            Action<int, MoveDirection> move,
            Action<PactInfoReference?, Vector2> linkHover,
            Action<string, string> pactLinkActivated)
        {
            _button = button;
            // Clicks reach OnPointerClick only through a UIOperationButton, because the cell does
            // not implement IPointerClickHandler itself; a plain Button leaves it unwired.
            if (button is UIOperationButton operationButton)
                operationButton.ConfigurePointerCommand(OnPointerClick);
            _thumbnail = thumbnail;
            _pactText = pactText;
            _selected = selected;
            _activate = activate;
            _move = move;
            _linkHover = linkHover;
            _pactLinkActivated = pactLinkActivated;
            // The hover feedback records the thumbnail's scale at this moment as its resting
            // scale, so the thumbnail should not be scaled up when Initialize runs.
            _hoverFeedback = new PactEncyclopediaHoverFeedback((RectTransform)thumbnail.transform);
        }

        public void Bind(
            int logicalIndex,
            string pactID,
            PactDisplaySnapshot snapshot,
            bool selected)
        {
            // Ending the hover first stops the previous entry's enlarged thumbnail and link
            // tooltip from carrying over to the new entry.
            EndHover();
            OperationContext = new object();
            LogicalIndex = logicalIndex;
            PactID = pactID;
            _snapshot = snapshot;
            _thumbnail.ApplySnapshot(snapshot);
            // The thumbnail's own text stays hidden, and the description goes to _pactText
            // together with the snapshot's references, which TryGetPointerHit later hit-tests.
            _thumbnail.SetTextContentVisible(false);
            _pactText.Apply(
                snapshot.DescriptionPresentation,
                snapshot.InfoReferences);
            SetSelected(selected);
            gameObject.SetActive(true);
        }

        public void Unbind()
        {
            EndHover();
            OperationContext = new object();
            LogicalIndex = -1;
            PactID = null;
            _snapshot = null;
            // These checks use Unity's destroyed-object test, so Unbind still runs during teardown
            // after the components are gone.
            if (_pactText)
                _pactText.Clear();
            if (_thumbnail)
                _thumbnail.ApplySnapshot(null);
            gameObject.SetActive(false);
        }

        public void SetSelected(bool selected)
        {
            if (_thumbnail)
                _thumbnail.HandleSelectedEffect(selected);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (LogicalIndex < 0)
                return;
            // SetHovered returns true only on a real change, so the snap sound plays once per
            // entry and not again on a repeated enter without an exit.
            if (_hoverFeedback.SetHovered(true))
                Sounds.UISoundPlayer.Instance?.PlaySnapSE(true);
            // The hit test runs right away, so a pointer that enters directly over a reference
            // reports it without waiting for a move.
            RefreshLinkHover(
                eventData.position,
                eventData.enterEventCamera);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (LogicalIndex >= 0)
                RefreshLinkHover(
                    eventData.position,
                    eventData.enterEventCamera);
        }

        public void OnPointerExit(PointerEventData eventData) => EndHover();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (LogicalIndex < 0 ||
                eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // For a hit that consumes the click, NavigateReferencedPact passes (this cell's
            // PactID, the reference's StableID) to _pactLinkActivated, and any other consuming
            // action does nothing. Only clicks that miss, or hits that do not consume, reach
            // _activate.
            if (TryGetPointerHit(
                    eventData.position,
                    eventData.pressEventCamera,
                    out var hit) &&
                hit.ConsumePrimaryClick)
            {
                if (hit.PrimaryAction ==
                    PactDescriptionPrimaryAction.NavigateReferencedPact)
                {
                    var targetPactID = hit.Reference.StableID;
                    _pactLinkActivated?.Invoke(PactID, targetPactID);
                }

                return;
            }

            _activate?.Invoke(LogicalIndex);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (LogicalIndex >= 0)
                _activate?.Invoke(LogicalIndex);
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (LogicalIndex >= 0)
                _selected?.Invoke(LogicalIndex);
        }

        public void OnMove(AxisEventData eventData)
        {
            if (LogicalIndex >= 0)
                _move?.Invoke(LogicalIndex, eventData.moveDir);
        }

        private void RefreshLinkHover(Vector2 pointerPosition, Camera eventCamera)
        {
            // A null reference is sent whenever the pointer is not over a reference, so the owner
            // can hide its tooltip as the pointer moves off a link.
            if (TryGetPointerHit(pointerPosition, eventCamera, out var hit))
                _linkHover?.Invoke(hit.Reference, pointerPosition);
            else
                _linkHover?.Invoke(null, pointerPosition);
        }

        private bool TryGetPointerHit(
            Vector2 pointerPosition,
            Camera eventCamera,
            out PactDescriptionPointerHit hit)
        {
            hit = default;
            // There is no hit when the text component is destroyed or the cell is unbound, because
            // Unbind clears _snapshot.
            if (!_pactText || _snapshot == null)
                return false;

            return _pactText.TryHitTest(
                new PactDescriptionPointerQuery(
                    pointerPosition,
                    eventCamera,
                    RectTransform,
                    _pactText.SessionGeneration),
                out hit);
        }

        private void EndHover()
        {
            // A reset reports a null reference at Vector2.zero, so the owner sees no hovered link
            // after an exit, bind or unbind.
            _linkHover?.Invoke(null, Vector2.zero);
            _hoverFeedback?.Reset();
        }
    }
}

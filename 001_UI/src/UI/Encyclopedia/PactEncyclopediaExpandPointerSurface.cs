/*
 * Turns pointer events over the expanded pact view into two callbacks: the info reference under
 * the pointer, reported on enter and move, and pact link navigation on a left click. Hit testing
 * is left to the view's TryHitTest. Input is ignored until Initialize has stored the callbacks and
 * PublishSession has found a pact ID in the view. ClearSession, which also runs on disable, drops
 * that state and sends a null hover so listeners can hide what they show.
 */
namespace UI.Encyclopedia
{
    using System;
    using Pact;
    using Sounds;
    using UI.SelectableWindow.Cell;
    using UnityEngine;
    using UnityEngine.EventSystems;
    public sealed class PactEncyclopediaExpandPointerSurface : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler, IPointerClickHandler
    {
        [SerializeField] private PactEncyclopediaExpandView _expandView;
        private Action<PactInfoReference?, Vector2> _infoHoverChanged;
        private Action<string, string> _pactLinkActivated;
        private PactEncyclopediaHoverFeedback _hoverFeedback;
        private bool _isHovering;
        private bool _hasPublishedSession;

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed view also reads as not configured.
        /// </summary>
        public bool IsConfigured => this._expandView;

        public void Initialize(Action<PactInfoReference?, Vector2> infoHoverChanged, Action<string, string> pactLinkActivated)
        {
            if (!this._expandView)
            {
                throw new InvalidOperationException($"{nameof(PactEncyclopediaExpandPointerSurface)} requires an authored ExpandView reference.");
            }

            this._infoHoverChanged = infoHoverChanged;
            this._pactLinkActivated = pactLinkActivated;
            // ClearSession runs only after the feedback exists so that its Reset applies, and it
            // forces a null hover notification.
            this._hoverFeedback = new PactEncyclopediaHoverFeedback((RectTransform)this._expandView.transform, 1.025f);
            this.ClearSession();
        }

        public void PublishSession()
        {
            // A session exists only while the view shows a non-blank pact ID; CurrentPactID is
            // read at call time, so call this after the view has been filled.
            this._hasPublishedSession = this._expandView && !string.IsNullOrWhiteSpace(this._expandView.CurrentPactID);
        }

        public void ClearSession()
        {
            this._hasPublishedSession = false;
            this.EndHover(true);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!this._hasPublishedSession)
            {
                return;
            }

            this._isHovering = true;
            this.RefreshLinkHover(eventData.position, eventData.enterEventCamera);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            // Moves are handled only after an accepted enter, so a pointer that entered before the
            // session was published stays ignored until it leaves and re-enters.
            if (!this._isHovering)
            {
                return;
            }

            this.RefreshLinkHover(eventData.position, eventData.enterEventCamera);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit notifies listeners only when a hover was active.
            this.EndHover();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!this._hasPublishedSession || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Uses the press camera, while hover uses the enter camera.
            if (!_expandView.TryHitTest(
                    eventData.position,
                    eventData.pressEventCamera,
                    out var hit))
            {
                return;
            }

            // When the hit asks for it, Use marks the event as consumed for other handlers, even
            // if no navigation follows.
            if (hit.ConsumePrimaryClick)
            {
                eventData.Use();
            }

            if (hit.PrimaryAction == PactDescriptionPrimaryAction.NavigateReferencedPact
                && hit.Reference.Kind == PactInfoReferenceKind.Pact)
            {
                this._pactLinkActivated?.Invoke(this._expandView.CurrentPactID, hit.Reference.StableID);
            }
        }

        private void RefreshLinkHover(Vector2 pointerPosition, Camera eventCamera)
        {
            if (_expandView.TryHitTest(pointerPosition, eventCamera, out var hit))
            {
                this._infoHoverChanged?.Invoke(hit.Reference, pointerPosition);
                this.SetNavigableLinkHovered(
                    hit.PrimaryAction == PactDescriptionPrimaryAction.NavigateReferencedPact);
                return;
            }

            this._infoHoverChanged?.Invoke(null, pointerPosition);
            this.SetNavigableLinkHovered(false);
        }

        private void SetNavigableLinkHovered(bool isHovered)
        {
            // The snap sound plays only when SetHovered returns true and the link is hovered;
            // moving off a link never plays it.
            if (this._hoverFeedback.SetHovered(isHovered) && isHovered)
            {
                UISoundPlayer.Instance?.PlaySnapSE(true);
            }
        }

        private void EndHover(bool forceNotify = false)
        {
            if (forceNotify || this._isHovering)
            {
                this._infoHoverChanged?.Invoke(null, Vector2.zero);
            }

            this._isHovering = false;
            // The null check covers ClearSession running from OnDisable before Initialize has
            // created the feedback.
            this._hoverFeedback?.Reset();
        }

        private void OnDisable()
        {
            this.ClearSession();
        }
    }
}

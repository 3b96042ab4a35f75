/*
 * Shows one pact in an expanded detail view and lets the pointer query its description text.
 * Initialize must run first: it checks the three serialized parts, attaches the text to the
 * thumbnail, and passes the hover and link callbacks to the pointer surface. Each ApplySnapshot
 * resets the pointer session and text, fills the thumbnail and description, then publishes a new
 * session. TryHitTest answers only while a snapshot is held, building a query from this view's
 * rect and the text's current session generation.
 */
using System;
using UI.SelectableWindow.Cell;
using UnityEngine;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Keeps the upstream pact thumbnail/text adapter intact while making the
    /// encyclopedia-owned icon and all description text share one pointer surface.
    /// </summary>
    public sealed class PactEncyclopediaExpandView : MonoBehaviour
    {
        [SerializeField] private PactThumbnailComponents _thumbnail;
        [SerializeField] private PactTextComponents _pactText;
        [SerializeField] private PactEncyclopediaExpandPointerSurface _pointerSurface;

        /// <summary>
        /// Set only at the end of a successful ApplySnapshot; while null, TryHitTest returns false
        /// and CurrentPactID is null.
        /// </summary>
        private Pact.PactDisplaySnapshot _snapshot;

        public bool IsConfigured => _thumbnail && _pactText && _pointerSurface;
        public string CurrentPactID => _snapshot?.PactID;

        public void Initialize(
            Action<Pact.PactInfoReference?, Vector2> infoHoverChanged,
            Action<string, string> pactLinkActivated)
        {
            // Throws before any wiring, so a partly assigned view is never attached.
            if (!IsConfigured)
                throw new InvalidOperationException("PactEncyclopediaExpandView dependencies are not assigned.");

            _thumbnail.AttachPactText(_pactText);
            _pactText.ConfigureInteraction(PactDescriptionInteractionContext.ForExternalHost());
            _pointerSurface.Initialize(infoHoverChanged, pactLinkActivated);
            // Leaves the view blank until the first ApplySnapshot.
            Clear();
        }

        public void ApplySnapshot(Pact.PactDisplaySnapshot snapshot)
        {
            // Reset comes first, so a null snapshot still leaves no old description or hover
            // session behind.
            _pointerSurface.ClearSession();
            _pactText.Clear();
            _snapshot = null;

            if (snapshot == null)
            {
                _thumbnail.ApplySnapshot(null);
                return;
            }

            _thumbnail.ApplySnapshot(snapshot);
            // The thumbnail's own text content is switched off; the description is driven through
            // _pactText instead.
            _thumbnail.SetTextContentVisible(false);
            // Reapplied on every snapshot, after Clear, so the text keeps the external-host
            // interaction context.
            _pactText.ConfigureInteraction(PactDescriptionInteractionContext.ForExternalHost());
            _pactText.Apply(snapshot.DescriptionPresentation, snapshot.InfoReferences);
            // The snapshot is stored before PublishSession, so the published session already
            // matches CurrentPactID.
            _snapshot = snapshot;
            _pointerSurface.PublishSession();
        }

        public bool TryHitTest(Vector2 screenPosition, Camera eventCamera, out PactDescriptionPointerHit hit)
        {
            hit = default;
            if (_snapshot == null)
                return false;

            // The query carries the text's SessionGeneration, so a hit is tied to the session from
            // the latest ApplySnapshot.
            var query = new PactDescriptionPointerQuery(
                screenPosition,
                eventCamera,
                (RectTransform)transform,
                _pactText.SessionGeneration);
            return _pactText.TryHitTest(query, out hit);
        }

        public void Clear()
        {
            _pointerSurface?.ClearSession();
            _pactText?.Clear();
            _thumbnail?.ApplySnapshot(null);
            _snapshot = null;
        }

        /// <summary>
        /// A disabled view holds no snapshot or session.
        /// </summary>
        private void OnDisable() => Clear();
    }
}

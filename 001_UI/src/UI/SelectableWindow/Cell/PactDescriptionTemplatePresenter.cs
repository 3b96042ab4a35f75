/*
 * Serves as the base for presenters that each draw one template kind of pact description. The host
 * picks a presenter, which checks the presentation with Accepts. BeginSession then ends any
 * earlier session, configures interaction, applies the payload, and only after that allows hit
 * tests; EndSession or deselecting the presenter undoes all of this. The generic subclass ties the
 * payload type to a type argument and casts the payload before calling the typed Apply.
 */
using System;
using Pact;
using UnityEngine;

namespace UI.SelectableWindow.Cell
{
    public abstract class PactDescriptionTemplatePresenter : MonoBehaviour
    {
        private PactDescriptionDisplaySession _session;
        /// <summary>
        /// True only between a successful BeginSession and the next EndSession, so hit tests stay
        /// off while a payload is only partly applied.
        /// </summary>
        private bool _isHitTestReady;

        public abstract PactDescriptionTemplateKind TemplateKind { get; }
        public abstract Type PayloadType { get; }

        protected PactDescriptionDisplaySession Session => _session;

        public bool Accepts(PactDescriptionPresentation presentation)
        {
            // A null payload fails IsInstanceOfType, so it is never accepted.
            return presentation != null
                && presentation.TemplateKind == TemplateKind
                && PayloadType.IsInstanceOfType(presentation.Payload);
        }

        public void SetSelected(bool selected)
        {
            // The session ends before the object is deactivated, so a hidden presenter holds no
            // session or content.
            if (!selected)
            {
                EndSession();
            }

            gameObject.SetActive(selected);
        }

        public void BeginSession(PactDescriptionDisplaySession session)
        {
            // The old session ends before validation, so even a rejected call leaves the presenter
            // cleared.
            EndSession();
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (!Accepts(session.Presentation))
            {
                throw new ArgumentException(
                    "Payload mismatch. "
                    + $"Presenter={GetType().Name}, Kind={TemplateKind}, Payload={session.Presentation.Payload.GetType().Name}.",
                    nameof(session));
            }

            _session = session;
            // If configuring or applying throws, the presenter is cleared and the session dropped
            // before the exception reaches the caller.
            try
            {
                ConfigureInteraction(session.Interaction);
                ApplyPayload(session.Presentation.Payload);
                _isHitTestReady = true;
            }
            catch
            {
                EndSession();
                throw;
            }
        }

        public void EndSession()
        {
            // Cleared first so that no hit test runs against content Clear is removing; the
            // finally block drops the session even if Clear throws.
            _isHitTestReady = false;
            try
            {
                Clear();
            }
            finally
            {
                _session = null;
            }
        }

        public bool TryHitTest(PactDescriptionPointerQuery query, out PactDescriptionPointerHit hit)
        {
            hit = default;
            // Four gates must pass: the presenter is ready, a session exists, the query's
            // generation equals the session's, and the token is not cancelled. A query made for
            // generation 3 is refused once generation 4 is active.
            if (!_isHitTestReady
                || _session == null
                || query.SessionGeneration != _session.Generation
                || _session.CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return TryHitTestCurrent(query, out hit);
        }

        protected abstract void ApplyPayload(PactDescriptionPayload payload);
        public abstract void Clear();
        protected virtual void ConfigureInteraction(PactDescriptionInteractionContext context)
        {
        }

        protected virtual bool TryHitTestCurrent(PactDescriptionPointerQuery query, out PactDescriptionPointerHit hit)
        {
            hit = default;
            return false;
        }
    }

    public abstract class PactDescriptionTemplatePresenter<TPayload> : PactDescriptionTemplatePresenter
        where TPayload : PactDescriptionPayload
    {
        /// <summary>
        /// Sealed, so PayloadType and the cast in ApplyPayload always agree.
        /// </summary>
        public sealed override Type PayloadType => typeof(TPayload);

        protected sealed override void ApplyPayload(PactDescriptionPayload payload)
        {
            if (payload is not TPayload typed)
            {
                throw new ArgumentException($"Expected {typeof(TPayload).Name}, received {payload?.GetType().Name ?? "<null>"}.", nameof(payload));
            }

            Apply(typed);
        }

        protected abstract void Apply(TPayload payload);
    }
}

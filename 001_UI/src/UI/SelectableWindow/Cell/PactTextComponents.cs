/*
 * Hosts a set of template presenters and shows one pact description at a time through exactly one
 * of them, with a plain-text fallback. Apply first ends the running session. It then binds the
 * presentation to the single presenter registered for its template kind. If that presenter is
 * missing, duplicated, rejects the payload or throws, Apply rebuilds the description as text and
 * binds it to the DescOnlyText presenter, clearing everything if that also fails. Each bind
 * creates a new cancellation source and bumps a generation counter, and ending a session bumps it
 * again and cancels, so queries made for an older session are refused both here and in the
 * presenter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Pact;
using Pact.MasterData;
using TMPro;
using UI.Information;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    public sealed class PactTextComponents : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _flavourText;
        [SerializeField] private PactDescriptionTemplatePresenter[] _templatePresenters;
        private PactDescriptionPresentation _currentPresentation;
        private PactDescriptionTemplatePresenter _activePresenter;
        /// <summary>
        /// Defaults to external-host mode. A change reaches presenters only on the next bind,
        /// because each session takes the context when it is created.
        /// </summary>
        private PactDescriptionInteractionContext _interaction = PactDescriptionInteractionContext.ForExternalHost();
        private CancellationTokenSource _sessionCancellation;
        /// <summary>
        /// Incremented on every bind and on every session end. For example, starting at 4, Apply
        /// ends the old session (5) and binds a new one (6); a query tagged 4 or 5 then fails.
        /// </summary>
        private int _sessionGeneration;

        /// <summary>
        /// Returns a DeepCopy of the stored presentation, or null when no session is bound.
        /// </summary>
        public PactDescriptionPresentation CurrentPresentation => _currentPresentation?.DeepCopy();
        public int SessionGeneration => _sessionGeneration;

        public void ConfigureInteraction(Button clickForwardButton, GameObject raycastPassthroughRoot)
        {
            ConfigureInteraction(PactDescriptionInteractionContext.ForLocalPactCell(
                clickForwardButton,
                raycastPassthroughRoot));
        }

        public void ConfigureInteraction(PactDescriptionInteractionContext interaction)
        {
            _interaction = interaction;
        }

        public void Apply(PactDescriptionPresentation presentation, IReadOnlyList<PactInfoReference> infoReferences = null)
        {
            // The previous session ends before anything else, even when the new presentation is
            // null.
            EndCurrentSession();
            if (presentation == null)
            {
                ClearVisuals();
                return;
            }

            var bindingSource = presentation.DeepCopy();
            // References supplied by the caller are used as given; otherwise they are collected
            // from the copied presentation.
            var resolvedInfoReferences = infoReferences ?? CollectReferences(bindingSource);
            string bindingFailure = null;

            // Binds only when exactly one presenter has this kind and that presenter accepts the
            // payload.
            if (TryFindUniquePresenter(
                    bindingSource.TemplateKind,
                    out var templatePresenter,
                    out bindingFailure)
                && templatePresenter.Accepts(bindingSource))
            {
                if (TryBind(templatePresenter, bindingSource, resolvedInfoReferences, isFallback: false))
                {
                    return;
                }

                // A successful lookup leaves bindingFailure null, so reaching this line means the
                // bind itself failed.
                bindingFailure ??= "presenter Apply failed";
            }
            else if (string.IsNullOrEmpty(bindingFailure))
            {
                // A missing or duplicated presenter has already set the reason, so only a rejected
                // payload reaches this branch, and a unique presenter is available to name.
                bindingFailure = "payload mismatch; expected="
                    + (templatePresenter?.PayloadType.Name ?? "<missing>");
            }

            LogBindingFailure(bindingSource, bindingFailure);
            // The fallback keeps only the description text and flavour text, and is shown as
            // DescOnlyText.
            var fallback = PactDescriptionPresentation.CreateText(
                bindingSource.DescriptionText,
                bindingSource.FlavourText);
            // References passed by the caller are reused for the fallback; otherwise they are
            // collected again from the text-only presentation.
            var fallbackInfoReferences = infoReferences ?? CollectReferences(fallback);
            if (!TryFindUniquePresenter(
                    PactDescriptionTemplateKind.DescOnlyText,
                    out var fallbackPresenter,
                    out var fallbackFailure)
                || !fallbackPresenter.Accepts(fallback))
            {
                Debug.LogError(
                    $"[PactDescription] Fallback presenter unavailable. Host={name}, "
                    + $"Reason={fallbackFailure ?? "payload mismatch"}.",
                    this);
                // With no usable fallback presenter, the host is left empty instead of showing
                // stale content.
                Clear();
                return;
            }

            if (!TryBind(fallbackPresenter, fallback, fallbackInfoReferences, isFallback: true))
            {
                Clear();
            }
        }

        public bool TryHitTest(PactDescriptionPointerQuery query, out PactDescriptionPointerHit hit)
        {
            hit = default;
            // The host checks the generation here before the presenter checks it against its own
            // session.
            return _activePresenter
                && query.SessionGeneration == _sessionGeneration
                && _activePresenter.TryHitTest(query, out hit);
        }

        public void Clear()
        {
            EndCurrentSession();
            ClearVisuals();
        }

        private bool TryBind(
            PactDescriptionTemplatePresenter presenter,
            PactDescriptionPresentation presentation,
            IReadOnlyList<PactInfoReference> infoReferences,
            bool isFallback)
        {
            // Apply has already ended the previous session and disposed its source, so each bind
            // creates a fresh source.
            _sessionCancellation = new CancellationTokenSource();
            _sessionGeneration++;
            _currentPresentation = presentation.DeepCopy();
            if (_flavourText)
            {
                _flavourText.text = presentation.FlavourText;
            }

            // Deselecting every other presenter ends any session those presenters still hold.
            SetOnlyPresenterActive(presenter);
            var session = new PactDescriptionDisplaySession(
                presentation,
                infoReferences,
                _interaction,
                _sessionGeneration,
                _sessionCancellation.Token);
            try
            {
                // _activePresenter is set only after BeginSession returns, so a presenter that
                // throws is never treated as active.
                presenter.BeginSession(session);
                _activePresenter = presenter;
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    "[PactDescription] Presenter Apply failed. "
                    + $"Host={name}, Fallback={isFallback}, Kind={presentation.TemplateKind}, "
                    + $"Payload={presentation.Payload.GetType().Name}, "
                    + $"Presenter={presenter.GetType().Name}\n{exception}",
                    this);
                // BeginSession has already cleared the presenter. This call also advances the
                // generation, cancels and disposes the new source, and drops the stored
                // presentation.
                EndCurrentSession();
                return false;
            }
        }

        private void EndCurrentSession()
        {
            // The generation bump and the cancel come before the presenter's EndSession, so the
            // old session is already stale while its presenter clears; the source is disposed only
            // after that.
            _sessionGeneration++;
            _sessionCancellation?.Cancel();
            _activePresenter?.EndSession();
            _activePresenter = null;
            _sessionCancellation?.Dispose();
            _sessionCancellation = null;
            _currentPresentation = null;
        }

        private void ClearVisuals()
        {
            if (_flavourText)
            {
                _flavourText.text = string.Empty;
            }

            // Passing null deactivates every presenter.
            SetOnlyPresenterActive(null);
        }

        private void SetOnlyPresenterActive(PactDescriptionTemplatePresenter selected)
        {
            if (_templatePresenters == null)
            {
                return;
            }

            foreach (var presenter in _templatePresenters)
            {
                // Null entries in the array are skipped.
                if (presenter)
                {
                    presenter.SetSelected(presenter == selected);
                }
            }
        }

        private bool TryFindUniquePresenter(
            PactDescriptionTemplateKind kind,
            out PactDescriptionTemplatePresenter presenter,
            out string failure)
        {
            presenter = null;
            failure = null;
            int matches = 0;
            if (_templatePresenters != null)
            {
                foreach (var candidate in _templatePresenters)
                {
                    // Every entry is scanned and the last match is kept, but success requires a
                    // count of exactly one.
                    if (candidate && candidate.TemplateKind == kind)
                    {
                        presenter = candidate;
                        matches++;
                    }
                }
            }

            if (matches == 1)
            {
                return true;
            }

            // Zero matches give "presenter missing"; two or more give the count, for example
            // "presenter duplicated (2)". In both cases the out presenter is reset to null.
            failure = matches == 0 ? "presenter missing" : $"presenter duplicated ({matches})";
            presenter = null;
            return false;
        }

        private static IReadOnlyList<PactInfoReference> CollectReferences(PactDescriptionPresentation presentation)
        {
            // When PactMaster is not initialized, the collector receives a null repository.
            var repository = PactMaster.IsInitialized ? PactMaster.GetRepository() : null;
            return presentation.CollectInfoReferences(repository);
        }

        private void LogBindingFailure(PactDescriptionPresentation presentation, string failure)
        {
            Debug.LogError(
                "[PactDescription] Presenter binding failed. "
                + $"Host={name}, Kind={presentation.TemplateKind}, Payload={presentation.Payload.GetType().Name}, "
                + $"Reason={failure ?? "unknown"}. Rendering the text fallback.",
                this);
        }

        private void OnValidate()
        {
            // A null or empty array is not checked. Once any presenter is assigned, every template
            // kind must have exactly one.
            if (_templatePresenters == null || _templatePresenters.Length == 0)
            {
                return;
            }

            foreach (PactDescriptionTemplateKind kind in Enum.GetValues(typeof(PactDescriptionTemplateKind)))
            {
                if (!TryFindUniquePresenter(kind, out _, out var failure))
                {
                    Debug.LogError(
                        $"Pact description presenter configuration is invalid: {kind}, {failure}.",
                        this);
                }
            }
        }

        private void OnDisable()
        {
            // Disabling the host ends the session and blanks the view, just as destroying it does.
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }
    }
}

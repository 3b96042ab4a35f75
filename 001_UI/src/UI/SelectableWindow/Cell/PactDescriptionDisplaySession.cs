/*
 * Holds the fixed data of one display session: the presentation being shown, the info references
 * its links resolve to, the interaction context, a generation number and a cancellation token.
 * Presenters read the session through their Session property. Hit testing looks up link IDs here
 * to turn a text link into a reference.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Pact;
using UnityEngine;

namespace UI.SelectableWindow.Cell
{
    public sealed class PactDescriptionDisplaySession
    {
        private readonly IReadOnlyList<PactInfoReference> _infoReferences;

        public PactDescriptionDisplaySession(
            PactDescriptionPresentation presentation,
            IReadOnlyList<PactInfoReference> infoReferences,
            PactDescriptionInteractionContext interaction,
            int generation,
            CancellationToken cancellationToken)
        {
            Presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
            // A null list becomes an empty one, so both lookups then simply return false.
            _infoReferences = infoReferences ?? Array.Empty<PactInfoReference>();
            Interaction = interaction;
            Generation = generation;
            CancellationToken = cancellationToken;
        }

        public PactDescriptionPresentation Presentation { get; }
        public PactDescriptionInteractionContext Interaction { get; }
        public int Generation { get; }
        public CancellationToken CancellationToken { get; }

        public bool TryGetTextReference(string stableID, out PactInfoReference reference)
        {
            reference = default;
            // A blank or whitespace ID never matches, even if some reference carries such an ID.
            if (string.IsNullOrWhiteSpace(stableID))
            {
                return false;
            }

            foreach (var candidate in _infoReferences)
            {
                // Only TextLink references are considered, and IDs must match exactly, case
                // included. When several references share an ID, the first one in list order wins.
                if (candidate.Source == PactInfoReferenceSource.TextLink
                    && string.Equals(candidate.StableID, stableID, StringComparison.Ordinal))
                {
                    reference = candidate;
                    return true;
                }
            }

            return false;
        }

        public bool TryGetReference(PactInfoReference expected, out PactInfoReference reference)
        {
            reference = default;
            foreach (var candidate in _infoReferences)
            {
                // Uses the reference's own Equals and returns the stored instance, which is the
                // first equal one.
                if (candidate.Equals(expected))
                {
                    reference = candidate;
                    return true;
                }
            }

            return false;
        }
    }
}

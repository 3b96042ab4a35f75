/*
 * Remembers which pact is currently activated in each choice slot and in the always slot, so a
 * pact's OnOffered runs once per placement rather than on every activation request; invalidating a
 * slot lets the next activation call it again.
 */
using System;

namespace Pact
{
    internal sealed class PactOfferActivationState
    {
        private readonly PactBase[] _activatedChosenPacts;
        private PactBase _activatedAlwaysPact;

        public PactOfferActivationState(int choiceCount)
        {
            // A negative choice count gives an empty array, so every index-based call becomes a
            // no-op.
            _activatedChosenPacts = new PactBase[Math.Max(0, choiceCount)];
        }

        public void InvalidateChosenPact(int index)
        {
            if (index < 0 || index >= _activatedChosenPacts.Length)
            {
                return;
            }

            _activatedChosenPacts[index] = null;
        }

        public void InvalidateAlwaysPact()
        {
            _activatedAlwaysPact = null;
        }

        public void ActivateChosenPact(int index, PactBase pact)
        {
            if (index < 0 || index >= _activatedChosenPacts.Length)
            {
                return;
            }

            // A null pact clears the slot without calling anything, so the next real pact placed
            // there will be offered.
            if (pact is null)
            {
                _activatedChosenPacts[index] = null;
                return;
            }

            // A repeated request for the same instance is ignored, so OnOffered is not called
            // twice for one display.
            if (ReferenceEquals(_activatedChosenPacts[index], pact))
            {
                return;
            }

            // OnOffered runs before the slot is recorded; if it throws, the slot keeps its old
            // value and a later call tries again.
            pact.OnOffered();
            _activatedChosenPacts[index] = pact;
        }

        public void ActivateAlwaysPact(PactBase pact)
        {
            if (pact is null)
            {
                _activatedAlwaysPact = null;
                return;
            }

            if (ReferenceEquals(_activatedAlwaysPact, pact))
            {
                return;
            }

            pact.OnOffered();
            _activatedAlwaysPact = pact;
        }
    }
}

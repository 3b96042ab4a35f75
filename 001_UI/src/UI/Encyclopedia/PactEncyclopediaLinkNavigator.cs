/*
 * Resolves a link ID to one of a snapshot's info references by exact ordinal match on StableID.
 * TryGetPactTarget accepts only references whose Kind is Pact and returns that StableID as the
 * pact ID.
 */
using Pact;

namespace UI.Encyclopedia
{
    public static class PactEncyclopediaLinkNavigator
    {
        public static bool TryGetReference(
            PactDisplaySnapshot snapshot,
            string linkID,
            out PactInfoReference reference)
        {
            reference = default;
            // A null snapshot, or a null or blank linkID, finds nothing.
            if (snapshot == null ||
                string.IsNullOrWhiteSpace(linkID))
            {
                return false;
            }

            var references = snapshot.InfoReferences;
            // The scan returns the first reference whose StableID matches, and the comparison is
            // case-sensitive.
            for (var i = 0; i < references.Count; i++)
            {
                if (!string.Equals(
                        references[i].StableID,
                        linkID,
                        System.StringComparison.Ordinal))
                {
                    continue;
                }

                reference = references[i];
                return true;
            }

            return false;
        }

        public static bool TryGetPactTarget(
            PactDisplaySnapshot snapshot,
            string linkID,
            out string pactID)
        {
            pactID = null;
            if (!TryGetReference(snapshot, linkID, out var reference) ||
                reference.Kind != PactInfoReferenceKind.Pact)
            {
                return false;
            }

            pactID = reference.StableID;
            return true;
        }
    }
}

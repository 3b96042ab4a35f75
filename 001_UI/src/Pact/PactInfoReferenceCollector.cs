/*
 * Gathers the link targets found in pact description text and in recipe display values into one
 * ordered list without duplicates. Text goes through PactInfoReferenceResolver.Resolve and recipe
 * values through TryCreateRecipeValueReference. Both paths share one running source index and one
 * set of seen references, so entries keep the order in which they were added. Equality ignores the
 * source index, so a repeat of the same kind, ID and source keeps only its first position.
 */
using System;
using System.Collections.Generic;
using Items;
using Items.Craft;
using Map;
using Map.GridManagerHelpers;
using Pact.MasterData;
using UnityEngine;
using UnityEngine.UI;

namespace Pact
{
    public readonly struct PactInfoReference : IEquatable<PactInfoReference>
    {
        public PactInfoReference(PactInfoReferenceKind kind, string stableID, int sourceIndex)
            : this(kind, stableID, sourceIndex, PactInfoReferenceSource.TextLink)
        {
        }

        public PactInfoReference(PactInfoReferenceKind kind, string stableID, int sourceIndex, PactInfoReferenceSource source)
        {
            Kind = kind;
            StableID = stableID ?? string.Empty;
            SourceIndex = sourceIndex;
            Source = source;
        }

        public PactInfoReferenceKind Kind { get; }
        public string StableID { get; }
        public int SourceIndex { get; }
        public PactInfoReferenceSource Source { get; }

        /// <summary>
        /// SourceIndex is left out of equality and the hash. Two references to the same target from
        /// the same source are duplicates whatever their positions, while a text link and a recipe
        /// value for the same ID stay distinct because Source is compared.
        /// </summary>
        public bool Equals(PactInfoReference other)
        {
            return Kind == other.Kind &&
                   Source == other.Source &&
                   string.Equals(StableID, other.StableID, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is PactInfoReference other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (int)Kind;
                hashCode = (hashCode * 397) ^ StringComparer.Ordinal.GetHashCode(StableID);
                hashCode = (hashCode * 397) ^ (int)Source;
                return hashCode;
            }
        }
    }

    public sealed class PactInfoReferenceCollector
    {
        private readonly PactMasterRepository _repository;
        private readonly List<PactInfoReference> _references = new List<PactInfoReference>();
        private readonly HashSet<PactInfoReference> _unique = new HashSet<PactInfoReference>();
        private int _sourceIndex;

        public PactInfoReferenceCollector(PactMasterRepository repository)
        {
            _repository = repository;
        }

        public void AddText(string text)
        {
            // The resolver's match positions are dropped and the collector's own counter is used
            // instead, so indexes keep counting across several AddText and AddRecipeValue calls.
            foreach (var reference in PactInfoReferenceResolver.Resolve(text, _repository))
            {
                Add(reference.Kind, reference.StableID);
            }
        }

        public void AddRecipeValue(RecipeDisplayValuePresentation value)
        {
            if (!PactInfoReferenceResolver.TryCreateRecipeValueReference(value, _sourceIndex, out var reference))
            {
                return;
            }

            // The index advances only for values that produced a reference, and before the
            // duplicate check, so a rejected duplicate still uses up a number, as it does in Add.
            _sourceIndex++;
            if (_unique.Add(reference))
            {
                _references.Add(reference);
            }
        }

        public IReadOnlyList<PactInfoReference> ToArray()
        {
            // Returns a copy, so later Add calls don't change a list already handed out.
            return _references.ToArray();
        }

        private void Add(PactInfoReferenceKind kind, string stableID)
        {
            var reference = new PactInfoReference(kind, stableID, _sourceIndex++);
            if (_unique.Add(reference))
            {
                _references.Add(reference);
            }
        }
    }
}

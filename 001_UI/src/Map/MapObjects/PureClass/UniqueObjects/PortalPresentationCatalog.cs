/*
 * Keeps an asset-held list of portal presentation definitions and looks them up by PortalID. The
 * lookup goes through a dictionary that is built on first use and dropped whenever Unity enables
 * or validates the asset. Building the index validates every definition and rejects null entries
 * and duplicate IDs, so both GetRequired and Validate surface bad data as exceptions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    [CreateAssetMenu(
        menuName = "ZALRALIA/Portal Presentation Catalog",
        fileName = "PortalPresentationCatalog")]
    public sealed class PortalPresentationCatalog : ScriptableObject
    {
        [SerializeField] private List<PortalPresentationDefinition> _definitions = new();

        private Dictionary<string, PortalPresentationDefinition> _definitionByID;

        public IReadOnlyList<PortalPresentationDefinition> Definitions => _definitions;

        public PortalPresentationDefinition GetRequired(string portalID)
        {
            EnsureIndex();
            if (_definitionByID.TryGetValue(portalID, out var definition)) return definition;
            throw new InvalidOperationException($"Portal presentation was not found: {portalID}");
        }

        public void Validate()
        {
            _definitionByID = null;
            EnsureIndex();
        }

        private void OnEnable() => _definitionByID = null;

        private void OnValidate() => _definitionByID = null;

        private void EnsureIndex()
        {
            if (_definitionByID != null) return;
            // Ordinal comparison makes IDs case-sensitive. The index is stored only after every
            // entry passes, so a failed build leaves the cache null and the next call rebuilds it
            // and throws again.
            var index = new Dictionary<string, PortalPresentationDefinition>(StringComparer.Ordinal);
            foreach (var definition in _definitions)
            {
                if (definition == null)
                    throw new InvalidOperationException("Portal presentation catalog contains a null definition.");
                definition.Validate();
                if (!index.TryAdd(definition.PortalID, definition))
                    throw new InvalidOperationException(
                        $"Portal presentation ID is duplicated: {definition.PortalID}");
            }

            _definitionByID = index;
        }
    }
}

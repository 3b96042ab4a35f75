/*
 * Indexes spawn-type definitions by type for direct lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class UniqueObjectSpawnTypeTableRepository
    {
        private readonly Dictionary<UniqueObjectSpawnType, UniqueObjectSpawnTypeDefinition> _definitionsByType;

        public UniqueObjectSpawnTypeTableRepository(
            IEnumerable<UniqueObjectSpawnTypeDefinition> definitions)
        {
            // ToDictionary throws on duplicate types. The type-table loader rejects duplicates
            // before this point.
            _definitionsByType = definitions.ToDictionary(definition => definition.Type);
        }

        public IReadOnlyCollection<UniqueObjectSpawnTypeDefinition> Definitions =>
            _definitionsByType.Values;

        public bool TryGet(
            UniqueObjectSpawnType type,
            out UniqueObjectSpawnTypeDefinition definition)
        {
            return _definitionsByType.TryGetValue(type, out definition);
        }
    }
}

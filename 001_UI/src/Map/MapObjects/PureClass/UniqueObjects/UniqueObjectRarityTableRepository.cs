using System;
using System.Collections.Generic;
using System.Linq;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class UniqueObjectRarityTableRepository
    {
        /// <summary>
        /// Sorted by ManhattanDistance; each row starts a distance band that lasts until the next
        /// row's distance.
        /// </summary>
        private readonly UniqueObjectRarityDefinition[] _definitions;

        public UniqueObjectRarityTableRepository(IEnumerable<UniqueObjectRarityDefinition> definitions)
        {
            _definitions = definitions
                .OrderBy(definition => definition.ManhattanDistance)
                .ToArray();
            if (_definitions.Length == 0)
            {
                throw new ArgumentException("The rarity table has no rows.", nameof(definitions));
            }
        }

        /// <summary>
        /// The row of the band the distance falls in: with rows at 0, 3 and 6, distances 3 to 5
        /// read row 3 and anything from 6 reads row 6. Distances below the first row read the
        /// first row.
        /// </summary>
        public UniqueObjectRarityDefinition GetDefinition(int manhattanDistance)
        {
            var result = _definitions[0];
            foreach (var definition in _definitions)
            {
                if (definition.ManhattanDistance > manhattanDistance)
                {
                    break;
                }

                result = definition;
            }

            return result;
        }
    }
}

/*
 * Defines the immutable row type for one telephone and a repository that indexes rows by ObjectID
 * with ordinal comparison. A null sequence gives an empty repository, and duplicate IDs make
 * ToDictionary throw ArgumentException, which the loader's validation prevents. Properties exposes
 * the dictionary's values, which TelephoneMaster hands out as spawn candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TelephonePropertyDefinition
    {
        /// <summary>
        /// Values are stored as given; range and enum checks happen in the CSV loader.
        /// </summary>
        public TelephonePropertyDefinition(
            string objectID,
            string rewardKey,
            BaseSystem.Rarity rarity,
            BaseSystem.Patron patron,
            int rewardCount,
            int costInitial,
            int costMultiplier)
        {
            ObjectID = objectID;
            RewardKey = rewardKey;
            Rarity = rarity;
            Patron = patron;
            RewardCount = rewardCount;
            CostInitial = costInitial;
            CostMultiplier = costMultiplier;
        }

        public string ObjectID { get; }
        public string RewardKey { get; }
        public BaseSystem.Rarity Rarity { get; }
        public BaseSystem.Patron Patron { get; }
        public int RewardCount { get; }
        public int CostInitial { get; }
        public int CostMultiplier { get; }
    }

    public sealed class TelephoneMasterRepository
    {
        private readonly Dictionary<string, TelephonePropertyDefinition> _propertiesByID;

        public TelephoneMasterRepository(IEnumerable<TelephonePropertyDefinition> properties)
        {
            _propertiesByID = (properties ?? Enumerable.Empty<TelephonePropertyDefinition>())
                .ToDictionary(property => property.ObjectID, StringComparer.Ordinal);
        }

        /// <summary>
        /// A view over the dictionary's values, with no defined order.
        /// </summary>
        public IReadOnlyCollection<TelephonePropertyDefinition> Properties => _propertiesByID.Values;

        internal static TelephoneMasterRepository CreateEmpty()
        {
            return new TelephoneMasterRepository(Array.Empty<TelephonePropertyDefinition>());
        }

        /// <summary>
        /// A null objectID makes the dictionary throw ArgumentNullException rather than returning
        /// false.
        /// </summary>
        public bool TryGetProperty(string objectID, out TelephonePropertyDefinition property)
        {
            return _propertiesByID.TryGetValue(objectID, out property);
        }
    }
}

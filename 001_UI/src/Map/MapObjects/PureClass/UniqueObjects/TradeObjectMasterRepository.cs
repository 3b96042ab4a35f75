/*
 * Indexes the trade master tables by trade ID for lookups and spawn selection. The constructor
 * copies the property list and keys it and each of the four reward lists by trade ID. It also
 * groups the demand pairs into one list per trade, in input order. Lookups give false or an empty
 * list for a null or unknown ID rather than throwing. Spawn candidates come from the property
 * list, kept only where a reward table has the trade, and can be narrowed further by rarity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// 交易マスタの検索窓口。交易IDから要求・報酬・属性を引き、種別とレアリティで出現候補を返す。
    /// </summary>
    public sealed class TradeObjectMasterRepository
    {
        private readonly List<TradeObjectPropertyDefinition> _properties;
        private readonly Dictionary<string, TradeObjectPropertyDefinition> _propertiesByID;
        /// <summary>
        /// Demands of one trade keep the order they were resolved in, slot 0 before slot 1.
        /// </summary>
        private readonly Dictionary<string, List<TradeDemandDefinition>> _demandsByTradeID;
        private readonly Dictionary<string, TradePactRewardDefinition> _pactRewards;
        private readonly Dictionary<string, TradeRecipeRewardDefinition> _recipeRewards;
        private readonly Dictionary<string, TradeValueCountRewardDefinition> _famRewards;
        private readonly Dictionary<string, TradeValueCountRewardDefinition> _tagRewards;

        public TradeObjectMasterRepository(
            List<TradeObjectPropertyDefinition> properties,
            List<(string TradeID, TradeDemandDefinition Demand)> demands,
            List<TradePactRewardDefinition> pactRewards,
            List<TradeRecipeRewardDefinition> recipeRewards,
            List<TradeValueCountRewardDefinition> famRewards,
            List<TradeValueCountRewardDefinition> tagRewards)
        {
            // Trade IDs are unique once the loader has validated them; a duplicate throws here.
            _properties = new List<TradeObjectPropertyDefinition>(properties);
            // Ordinal comparison makes IDs case-sensitive, so "T01" and "t01" would be separate
            // trades.
            _propertiesByID = _properties.ToDictionary(property => property.TradeID, StringComparer.Ordinal);

            _demandsByTradeID = new Dictionary<string, List<TradeDemandDefinition>>(StringComparer.Ordinal);
            // The pairs need not be grouped in the input: (A,d1), (B,d2), (A,d3) give A → [d1, d3]
            // and B → [d2].
            foreach (var (tradeID, demand) in demands)
            {
                if (!_demandsByTradeID.TryGetValue(tradeID, out var list))
                {
                    list = new List<TradeDemandDefinition>();
                    _demandsByTradeID.Add(tradeID, list);
                }

                list.Add(demand);
            }

            // Each reward table allows one row per trade. A second row with the same ID makes
            // ToDictionary throw ArgumentException, and the repository is not built.
            _pactRewards = pactRewards.ToDictionary(reward => reward.TradeID, StringComparer.Ordinal);
            _recipeRewards = recipeRewards.ToDictionary(reward => reward.TradeID, StringComparer.Ordinal);
            _famRewards = famRewards.ToDictionary(reward => reward.TradeID, StringComparer.Ordinal);
            _tagRewards = tagRewards.ToDictionary(reward => reward.TradeID, StringComparer.Ordinal);
        }

        /// <summary>
        /// In CSV order: TradePact, TradeRecipe, TradeFam, then TradeTag rows.
        /// </summary>
        public IReadOnlyList<TradeObjectPropertyDefinition> Properties => _properties;

        public bool TryGetProperty(string tradeID, out TradeObjectPropertyDefinition property)
        {
            property = null;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key.
            return tradeID != null && _propertiesByID.TryGetValue(tradeID, out property);
        }

        /// <summary>
        /// An unknown trade, or one without demands, gives an empty list.
        /// </summary>
        public IReadOnlyList<TradeDemandDefinition> GetDemands(string tradeID)
        {
            // The stored list itself is handed out, typed read-only, so callers see the same order
            // the constructor appended in.
            return tradeID != null && _demandsByTradeID.TryGetValue(tradeID, out var demands)
                ? demands
                : Array.Empty<TradeDemandDefinition>();
        }

        public bool TryGetPactReward(string tradeID, out TradePactRewardDefinition reward)
            => TryGet(_pactRewards, tradeID, out reward);

        public bool TryGetRecipeReward(string tradeID, out TradeRecipeRewardDefinition reward)
            => TryGet(_recipeRewards, tradeID, out reward);

        public bool TryGetFamReward(string tradeID, out TradeValueCountRewardDefinition reward)
            => TryGet(_famRewards, tradeID, out reward);

        public bool TryGetTagReward(string tradeID, out TradeValueCountRewardDefinition reward)
            => TryGet(_tagRewards, tradeID, out reward);

        /// <summary>
        /// True when any of the four reward tables has an entry for the trade.
        /// </summary>
        public bool HasReward(string tradeID)
        {
            // The null guard keeps ContainsKey from throwing, so a null ID simply counts as having
            // no reward.
            return tradeID != null
                   && (_pactRewards.ContainsKey(tradeID)
                       || _recipeRewards.ContainsKey(tradeID)
                       || _famRewards.ContainsKey(tradeID)
                       || _tagRewards.ContainsKey(tradeID));
        }

        /// <summary>
        /// Trades of the type that carry a reward, in CSV order.
        /// </summary>
        public IEnumerable<TradeObjectPropertyDefinition> GetSpawnCandidates(TradeObjectType tradeType)
        {
            // The query is deferred, so the filter runs again on each enumeration and calls
            // HasReward once per property.
            return _properties.Where(property => property.TradeType == tradeType && HasReward(property.TradeID));
        }

        public IEnumerable<TradeObjectPropertyDefinition> GetSpawnCandidates(TradeObjectType tradeType, Rarity rarity)
        {
            // The rarity filter applies after the reward filter, so a trade of matching rarity
            // that has no reward still never appears.
            return GetSpawnCandidates(tradeType).Where(property => property.Rarity == rarity);
        }

        /// <summary>
        /// The class constraint lets the out value start as null, which is what a null or unknown
        /// ID leaves behind.
        /// </summary>
        private static bool TryGet<T>(Dictionary<string, T> rewards, string tradeID, out T reward) where T : class
        {
            reward = null;
            return tradeID != null && rewards.TryGetValue(tradeID, out reward);
        }
    }
}

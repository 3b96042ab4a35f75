/*
 * Bundles three name-to-count tables for the starting state (buffs, resource tags and items).
 * GameRuleExecutor sums these tables across all registered settings.
 */
using System.Collections.Generic;

namespace GameRule
{
    public class InitResourcesSettings
    {
        private readonly IReadOnlyDictionary<string, int> _initialBuffDict;
        public IReadOnlyDictionary<string, int> GetBuffDict() => _initialBuffDict;

        private readonly IReadOnlyDictionary<string, int> _initialResourcesTagDict;
        public IReadOnlyDictionary<string, int> GetResourcesTagDict() => _initialResourcesTagDict;

        private readonly IReadOnlyDictionary<string, int> _initialItemDict;
        public IReadOnlyDictionary<string, int> GetItemDict() => _initialItemDict;

        /// <summary>
        /// Null arguments become empty dictionaries, so the getters never return null. Non-null
        /// arguments are stored as given, not copied.
        /// </summary>
        public InitResourcesSettings(Dictionary<string, int> buff = null, Dictionary<string, int> resource = null,
            Dictionary<string, int> item = null)
        {
            _initialBuffDict = buff ?? new Dictionary<string, int>();
            _initialResourcesTagDict = resource ?? new Dictionary<string, int>();
            _initialItemDict = item ?? new Dictionary<string, int>();
        }
    }
}

/*
 * Builds localized biome names and per-biome lists of landowner candidates when Initialize runs,
 * and serves them by biome. Each list holds three names in order: the Gehenna corporation, the
 * corporation of the biome's patron from BiomeTypes.PATRON, and the company from
 * BiomeTypes.FACTORY_COMPANIES. The choice among them is left to CrowdfundingCompanyNameSelector.
 */
using System.Collections.Generic;
using System.Linq;

namespace Map.Biome
{
    public static class LandNames
    {
        /// <summary>
        /// 土地所有者名を選んで取得する
        /// </summary>
        public static string GetRandomOwnerName(BiomeType biomeType)
            => _ownerNames != null && _ownerNames.TryGetValue(biomeType, out var names) && names != null && names.Count > 0
                ? Crowdfunding.CrowdfundingCompanyNameSelector.SelectLandownerName(biomeType, names)
                : string.Empty;

        /// <summary>
        /// バイオーム名を取得する
        /// </summary>
        public static string GetBiomeName(BiomeType biomeType)
            => _biomeNames.TryGetValue(biomeType, out var name) ? name : string.Empty;

        /// <summary>
        /// 初期化する。
        /// </summary>
        public static void Initialize()
        {
            // 土地所有者名の辞書を初期化
            _ownerNames = new Dictionary<BiomeType, List<string>>();
            // Both dictionaries are replaced, so calling Initialize again rebuilds them from the
            // current localized text.
            _biomeNames = new Dictionary<BiomeType, string>();

            // Covers enum values 0 to 6, the same range BiomeTypes caches. Each value must have
            // entries in PATRON and FACTORY_COMPANIES, or the lookups below throw.
            var biomeTypes = Enumerable.Range(0, 7).Select(i => (BiomeType)i).ToArray();
            foreach (var biome in biomeTypes)
            {
                // 辞書に登録する
                // バイオーム名
                string biomeName = Utility.Localization.LocalizedTextGetter.GetMessageData(biome.ToString());
                // GetBiomeName reads this map, so it can only be called after Initialize. A biome
                // missing from the map then reads as an empty string.
                _biomeNames.TryAdd(biome, biomeName);

                // 土地所有者
                var companyNames = new List<string>();
                var patron = Map.Biome.BiomeTypes.PATRON[biome];
                string gehennaCorporation = Utility.Localization.LocalizedTextGetter.GetPatronCorp(BaseSystem.Patron.Gehenna);
                string corporation = Utility.Localization.LocalizedTextGetter.GetPatronCorp(patron);
                string factory = Utility.Localization.LocalizedTextGetter.GetCharacterData(BiomeTypes.FACTORY_COMPANIES[biome]);
                companyNames.Add(gehennaCorporation);
                companyNames.Add(corporation);
                companyNames.Add(factory);
                // Add cannot collide, because the dictionary is fresh and each biome appears only
                // once.
                _ownerNames.Add(biome, companyNames);
            }
        }

        /// <summary>
        /// Both dictionaries stay null until Initialize runs. GetRandomOwnerName returns an empty
        /// string in that state without calling the selector.
        /// </summary>
        private static Dictionary<BiomeType, List<string>> _ownerNames = null;
        private static Dictionary<BiomeType, string> _biomeNames = null;
    }
}

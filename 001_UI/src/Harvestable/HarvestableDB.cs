/*
 * Holds each harvestable's config, its big variant and its icon, keyed by HarvestableType, and
 * maps a type or category to the concrete types it covers. The constructor sets itself as the
 * static Instance and builds both config tables from HarvestableInstanceCreator. Icons are only
 * present once InitializeAsync has been awaited. The type ranges depend on enum order: category
 * markers and All bound the ranges, and are then filtered out as system types.
 */
using System.Collections.Generic;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Harvestable
{
    public class HarvestableDB
    {
        private Dictionary<HarvestableType, HarvestableConfig> _configs;
        private Dictionary<HarvestableType, HarvestableConfig> _configsBig;
        public static HarvestableDB Instance { get; private set; }
        public IReadOnlyDictionary<HarvestableType, HarvestableConfig> Configs => _configs;
        public IReadOnlyDictionary<HarvestableType, HarvestableConfig> ConfigsBig => _configsBig;
        /// <summary>
        /// Filled by LoadSprites, so InitializeAsync has to finish before GetIcon is used.
        /// </summary>
        private Dictionary<HarvestableType, Sprite> _icons;

        /// <summary>
        /// Markers rather than real harvestables. GetTargets and LoadSprites skip every value in
        /// this list.
        /// </summary>
        public static readonly List<HarvestableType> SYSTEM_TYPES = new List<HarvestableType>()
        {
            HarvestableType.Undefined, HarvestableType.CategoryPlant, HarvestableType.CategoryRock,
            HarvestableType.CategoryUnique, HarvestableType.All
        };

        public static bool IsTypeSafe(HarvestableType type)
        {
            // Depends on Safe1 to Safe8 being contiguous in the enum. LoadSprites gives all of
            // them one shared icon.
            return type is >= HarvestableType.Safe1 and <= HarvestableType.Safe8;
        }

        /// <summary>
        /// Each category marker heads its range: plants are the values between the CategoryPlant
        /// and CategoryRock markers, rocks those between CategoryRock and CategoryUnique.
        /// </summary>
        public static bool IsTypePlant(HarvestableType type)
        {
            return type > HarvestableType.CategoryPlant && type < HarvestableType.CategoryRock;
        }

        public static bool IsTypeRock(HarvestableType type)
        {
            return type > HarvestableType.CategoryRock && type < HarvestableType.CategoryUnique;
        }

        public Sprite GetIcon(HarvestableType harvestableType)
        {
            return _icons.GetValueOrDefault(harvestableType, null);
        }

        public HarvestableDB()
        {
            // Instance is set before the configs are built, and each new HarvestableDB replaces
            // it.
            Instance = this;
            InitializeConfigs();
        }

        public void InitializeConfigs()
        {
            _configs = new Dictionary<HarvestableType, HarvestableConfig>();
            _configsBig = new Dictionary<HarvestableType, HarvestableConfig>();
            List<HarvestableConfig> harvestableConfigs = HarvestableInstanceCreator.CreateInstance();
            foreach (HarvestableConfig harvestableConfig in harvestableConfigs)
            {
                HarvestableType harvestableType = harvestableConfig.Type;
                // Dictionary.Add throws on a repeated key, so the creator's list must contain each
                // type at most once.
                _configs.Add(harvestableType, harvestableConfig);
                _configsBig.Add(harvestableType, HarvestableConfig.CreateBigHarvestables(harvestableConfig));
            }
        }

        public async UniTask InitializeAsync(System.Threading.CancellationToken ct)
        {
            await LoadSprites(ct);
        }

        /// <summary>
        /// The end is exclusive: All covers everything below All, CategoryPlant and CategoryRock
        /// cover the plant and rock ranges, CategoryUnique runs from itself to All, and any other
        /// single type gives just itself.
        /// </summary>
        private static (int loopStart, int loopEnd) GetLoopRange(HarvestableType searchKey)
        {
            // All starts at 0 rather than at its own value. Every other key starts at itself, and
            // for a category marker GetTargets then filters that first value out.
            int loopStart = searchKey == HarvestableType.All ? 0 : (int)searchKey;
            int loopEnd = searchKey switch
            {
                HarvestableType.All => (int)HarvestableType.All,
                HarvestableType.CategoryPlant => (int)HarvestableType.CategoryRock,
                HarvestableType.CategoryRock => (int)HarvestableType.CategoryUnique,
                HarvestableType.CategoryUnique => (int)HarvestableType.All,
                _ => (int)searchKey + 1
            };
            return (loopStart, loopEnd);
        }

        public static List<HarvestableType> GetTargets(HarvestableType searchKey)
        {
            List<HarvestableType> targets = new List<HarvestableType>();
            var (loopStart, loopEnd) = GetLoopRange(searchKey);
            for (int i = loopStart; i < loopEnd; i++)
            {
                // Asking for a system type itself, such as Undefined, gives an empty list, because
                // its one-value range is filtered out.
                if (!SYSTEM_TYPES.Contains((HarvestableType)i))
                {
                    targets.Add((HarvestableType)i);
                }
            }
            return targets;
        }
        
        private async UniTask LoadSprites(System.Threading.CancellationToken ct)
        {
            // Cancellation is checked once here; the loads below are not given the token.
            ct.ThrowIfCancellationRequested();
            _icons = new Dictionary<HarvestableType, Sprite>();
            // Loads one sprite at a time, awaiting each non-system type below All in turn.
            for (int i = 0; i < (int)HarvestableType.All; i++)
            {
                if (!SYSTEM_TYPES.Contains((HarvestableType)i))
                {
                    HarvestableType harvestableType = (HarvestableType)i;
                    // Safe1 to Safe8 all resolve to the single address icon_harvestables_Safe.
                    string fileSuffix = IsTypeSafe(harvestableType) ? "Safe" : harvestableType.ToString();
                    Sprite icon = await AddressablesLoader.LoadAssetAsync<Sprite>($"icon_harvestables_{fileSuffix}");
                    // A missing sprite is logged and skipped, so GetIcon returns null for that
                    // type while the other icons still load.
                    if (!icon)
                    {
                        Debug.LogWarning($"Couldn't load sprite {fileSuffix}");
                        continue;
                    }

                    _icons.Add(harvestableType, icon);
                }
            }
        }
    }
}

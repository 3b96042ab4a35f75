/*
 * Holds per-biome lookup data: names and asset keys built from each biome's enum name, the tag,
 * patron and company tables, and icon and background sprites loaded from Addressables. The static
 * constructor fills the name and key caches for values 0 to 6, and the getters build the same
 * strings for values outside that range. Sprites are available only after InitializeAsync has
 * completed, because GetIconSprite and GetBgSprite read dictionaries that the loaders assign.
 */
using Cysharp.Threading.Tasks;
using Lease;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Map.Biome
{
    public static class BiomeTypes
    {
        private static readonly string[] NAMES;
        private static readonly string[] TILEMAP_PREFAB_NAMES;
        private static readonly string[] ICON_ADDRESS_KEYS;
        private static readonly string[] BG_ADDRESS_KEYS;

        /// <summary>
        /// Maps each biome to its primary factory tag, which GetPrimaryTag reads.
        /// </summary>
        private static readonly Dictionary<BiomeType, string> FACTORY_PRIMARY = new()
        {
            { BiomeType.Forest , "Construction" },  // 建築資材
            { BiomeType.Resort , "Grocery" },       // 食料
            { BiomeType.Cliff , "Luxury" },         // 嗜好品
            { BiomeType.Grassland , "Fertilizer" }, // 肥料
            { BiomeType.Swamp , "Chemical" },       // 化学製品
            { BiomeType.Taiga , "Magic" },          // 魔法資材
            { BiomeType.Volcano , "Fuel" },         // 燃料
        };
        private static readonly Dictionary<BiomeType, string> FACTORY_SECONDARY = new()
        {
            { BiomeType.Forest , "Fuel" },
            { BiomeType.Resort , "Chemical" },
            { BiomeType.Cliff , "Chemical" },
            { BiomeType.Grassland , "Grocery" },
            { BiomeType.Swamp , "Magic" },
            { BiomeType.Taiga , "Luxury" },
            { BiomeType.Volcano , "Construction" },
        };

        /// <summary>
        /// Public so LandNames can find the patron whose corporation name becomes a landowner
        /// candidate.
        /// </summary>
        public static readonly Dictionary<BiomeType, BaseSystem.Patron> PATRON = new()
        {
            { BiomeType.Forest, BaseSystem.Patron.Lucifer },
            { BiomeType.Resort, BaseSystem.Patron.Beelzebub },
            { BiomeType.Cliff, BaseSystem.Patron.Mammon },
            { BiomeType.Grassland, BaseSystem.Patron.Asmodeus },
            { BiomeType.Swamp, BaseSystem.Patron.Leviathan },
            { BiomeType.Taiga, BaseSystem.Patron.Belphegor },
            { BiomeType.Volcano, BaseSystem.Patron.Satan },
        };

        private static readonly Dictionary<string, string> FACTORY_TYPES = new()
        {
            { "Construction", "Factory2" },
            { "Grocery", "Factory3" },
            { "Luxury", "Factory4" },
            { "Fertilizer", "Factory5" },
            { "Chemical", "Factory6" },
            { "Magic", "Factory7" },
            { "Fuel", "Factory8" },
        };

        /// <summary>
        /// The values are character-data keys that LandNames resolves to localized company names.
        /// </summary>
        public static readonly Dictionary<BiomeType, string> FACTORY_COMPANIES = new()
        {
            { BiomeType.Forest, "P202Corp" },
            { BiomeType.Resort, "P203Corp" },
            { BiomeType.Cliff, "P204Corp" },
            { BiomeType.Grassland, "P205Corp" },
            { BiomeType.Swamp, "P206Corp" },
            { BiomeType.Taiga, "P207Corp" },
            { BiomeType.Volcano, "P208Corp" },
        };

        /// <summary>
        /// Field initializers run before this body, so the dictionaries are already filled when it
        /// runs.
        /// </summary>
        static BiomeTypes()
        {
            const int count = 7;
            NAMES = new string[count];
            TILEMAP_PREFAB_NAMES = new string[count];
            ICON_ADDRESS_KEYS = new string[count];
            BG_ADDRESS_KEYS = new string[count];

            // Each array is indexed by the enum's integer value, so index i holds the strings for
            // (BiomeType)i.
            for (int i = 0; i < count; i++)
            {
                string name = ((BiomeType)i).ToString();
                NAMES[i] = name;
                TILEMAP_PREFAB_NAMES[i] = "Tilemap" + name;
                ICON_ADDRESS_KEYS[i] = "icon_biome_" + name;
                // For a value named Forest this gives "Forest", "TilemapForest",
                // "icon_biome_Forest" and "forest_bg". Only the background key is lower-cased.
                BG_ADDRESS_KEYS[i] = (name + "_bg").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Both checks are needed. The range check limits the value to cached indices 0 to 6, and
        /// IsDefined rejects an in-range integer that has no enum member. Example: (BiomeType)7
        /// fails the range check.
        /// </summary>
        public static bool IsPlayable(BiomeType biomeType)
        {
            int index = (int)biomeType;
            return index >= 0
                && index < NAMES.Length
                && Enum.IsDefined(typeof(BiomeType), biomeType);
        }

        public static string GetName(BiomeType biomeType)
        {
            int index = (int)biomeType;

            if (index < 0 || index >= NAMES.Length)
            {
                // For an undefined value, ToString yields its number.
                return biomeType.ToString();
            }

            return NAMES[index];
        }

        public static string GetTilemapPrefabName(BiomeType biomeType)
        {
            int index = (int)biomeType;

            if (index < 0 || index >= TILEMAP_PREFAB_NAMES.Length)
            {
                // The fallback uses the same pattern as the cache, so callers get a key in the
                // same form either way.
                return "Tilemap" + biomeType.ToString();
            }

            return TILEMAP_PREFAB_NAMES[index];
        }

        public static string GetIconAddressKey(BiomeType biomeType)
        {
            int index = (int)biomeType;

            if (index < 0 || index >= ICON_ADDRESS_KEYS.Length)
            {
                return "icon_biome_" + biomeType.ToString();
            }

            return ICON_ADDRESS_KEYS[index];
        }

        public static string GetBgAddressKey(BiomeType biomeType)
        {
            int index = (int)biomeType;

            if (index < 0 || index >= BG_ADDRESS_KEYS.Length)
            {
                // The fallback lower-cases the name before appending "_bg", which matches the
                // cached form.
                return biomeType.ToString().ToLowerInvariant() + "_bg";
            }

            return BG_ADDRESS_KEYS[index];
        }

        /// <summary>
        /// Throws KeyNotFoundException for a biome that is not in FACTORY_PRIMARY.
        /// </summary>
        public static string GetPrimaryTag(BiomeType biomeType) => FACTORY_PRIMARY[biomeType];

        /// <summary>
        /// Null until LoadSpriteIcon finishes. A biome whose icon failed to load has no entry, so
        /// GetIconSprite throws for it.
        /// </summary>
        private static Dictionary<BiomeType, Sprite> _biomeIconSprites;
        public static Sprite GetIconSprite(BiomeType biomeType) => _biomeIconSprites[biomeType];
        /// <summary>
        /// Starts all seven loads at once and waits for every one before assigning the dictionary,
        /// so readers never see a partial map. Each call reloads the icons and replaces the
        /// dictionary.
        /// </summary>
        private static async UniTask LoadSpriteIcon(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            int count = 7;

            var tasks = new UniTask<(BiomeType bt, Sprite s)>[count];
            for (int i = 0; i < count; i++)
            {
                BiomeType item = (BiomeType)i;
                tasks[i] = LoadIconSpriteAsync(item, ct);
            }

            (BiomeType bt, Sprite s)[] spriteResults = await UniTask.WhenAll(tasks);

            _biomeIconSprites = new Dictionary<BiomeType, Sprite>(spriteResults.Length);
            foreach ((BiomeType bt, Sprite s) in spriteResults)
            {
                // Unity's boolean conversion treats a null or destroyed Sprite as false, so such
                // results are logged and skipped.
                if (!s)
                {
                    Debug.LogWarning("Couldn't load sprite " + GetName(bt));
                    continue;
                }
                _biomeIconSprites[bt] = s;
            }
        }
        /// <summary>
        /// Returns the biome together with its sprite, so each result can be matched to its biome
        /// after WhenAll.
        /// </summary>
        private static async UniTask<(BiomeType, Sprite)> LoadIconSpriteAsync(BiomeType biomeType, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            string addressKey = GetIconAddressKey(biomeType);
            Sprite sprite = await AddressableSystems.AddressablesLoader.LoadAssetAsync<Sprite>(addressKey);
            return (biomeType, sprite);
        }

        /// <summary>
        /// Unlike the icon map, this one stores every loaded result, including a null sprite.
        /// </summary>
        private static Dictionary<BiomeType, Sprite> _biomeBgSprites;
        public static Sprite GetBgSprite(BiomeType biomeType) => _biomeBgSprites[biomeType];
        private static async UniTask LoadSpriteBg(CancellationToken ct)
        {
            // Background loading runs once; a call after a completed load returns at once.
            if (_biomeBgSprites != null) return;
            // Filled locally and published only at the end. A cancelled or failed load therefore
            // leaves the field null, and a later call loads again.
            var bgSprites = new Dictionary<BiomeType, Sprite>(7);

            ct.ThrowIfCancellationRequested();
            int count = 7;

            var tasks = new UniTask<(BiomeType bt, Sprite s)>[count];
            for (int i = 0; i < count; i++)
            {
                BiomeType item = (BiomeType)i;
                tasks[i] = LoadBgSpriteAsync(item, ct);
            }

            var task = UniTask.WhenAll(tasks);
            var spriteResults = await task;
            foreach ((BiomeType bt, Sprite s) in spriteResults)
            {
                bgSprites[bt] = s;
            }
            _biomeBgSprites = bgSprites;
        }
        private static async UniTask<(BiomeType, Sprite)> LoadBgSpriteAsync(BiomeType biomeType, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            string addressKey = GetBgAddressKey(biomeType);
            Sprite sprite = await AddressableSystems.AddressablesLoader.LoadAssetAsync<Sprite>(addressKey);
            return (biomeType, sprite);
        }

        /// <summary>
        /// Runs icon and background loading concurrently with the same token. A cancellation or
        /// load exception surfaces from this await.
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            await UniTask.WhenAll(
                LoadSpriteIcon(ct),
                LoadSpriteBg(ct)
            );
        }


    }
}

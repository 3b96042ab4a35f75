/*
 * Loads every localized string table for the saved locale into in-memory dictionaries, one per
 * enum value, and passes the finished array to LocalizedTextGetter before initializing the biome
 * land names. InitializeAsync does its work once; ResetInitialization clears the flag,
 * uninitializes the getter and reapplies the saved locale so that the next call reloads
 * everything. Tables load one at a time in enum order through BootAssetOperation. A missing table,
 * a null entry or an empty key aborts the load with an exception and leaves the flag false.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace Utility.Localization
{
    public static class LocalizationInitializer
    {
        public enum StringTableType
        {
            /// <summary>
            /// At -1 this value lies outside the loop range 0 to Num-1, so no table is ever loaded
            /// for it.
            /// </summary>
            Undefined = -1,

            Message,
            Item,
            Pact,
            Character,
            Tutorial,
            Tag,
            TagDesc,
            MapObject,
            Perk,
            AdvTitle,
            SpecialMission,
            Tax,

            /// <summary>
            /// Num is a count, not a table: it sizes the cache array and bounds the loading loop,
            /// so a new table must be added above it.
            /// </summary>
            Num,
        }
        static bool _isInitialized;

        public static void ResetInitialization()
        {
            _isInitialized = false;
            LocalizedTextGetter.Uninitialize();

            LocalizationSettings.SelectedLocale = Utility.SaveData.ZalraliaSaveDataAccessor.GetLocale();
        }

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (_isInitialized)
            {
                return;
            }

            LocalizationSettings.SelectedLocale = Utility.SaveData.ZalraliaSaveDataAccessor.GetLocale();
            // Indexed by the enum's integer value, so LocalizedTextGetter can look up a table by
            // casting a StringTableType.
            var tableCache = new Dictionary<string, string>[(int)StringTableType.Num];
            int index = 0;

            while (index < (int)StringTableType.Num)
            {
                ct.ThrowIfCancellationRequested();
                var stringTableType = (StringTableType)index;

                var tableName = GetTableName(stringTableType);
                var handle = await BootAssetOperation.LoadAsync("Localization: " + tableName,
                    () => LocalizationSettings.StringDatabase.GetTableAsync(tableName), false, ct);
                var table = handle;

                if (table == null)
                {
                    throw new System.Exception($"[LocalizationInitializer] Table is null: {tableName}");
                }

                var entryDictionary = new Dictionary<string, string>();

                foreach (var entry in table.Values)
                {
                    if (entry == null)
                    {
                        throw new System.Exception($"[LocalizationInitializer] Null entry in {tableName}");
                    }

                    string key = entry.Key;
                    if (string.IsNullOrEmpty(key))
                    {
                        throw new System.Exception($"[LocalizationInitializer] Invalid key in {tableName}. EntryId={entry}." +
                        $"Please Check Table of each language");
                    }

                    // A null localized string is stored as empty text, and a key that repeats
                    // within one table keeps its last value.
                    string value = entry.GetLocalizedString() ?? string.Empty;
                    entryDictionary[key] = value;
                }

                tableCache[index] = entryDictionary;
                index++;
            }

            LocalizedTextGetter.Initialize(tableCache);
            Map.Biome.LandNames.Initialize();

            // Set only after all tables and both initializers finish, so a cancellation or
            // exception partway through lets the next call start again from the first table.
            _isInitialized = true;
        }

        static string GetTableName(StringTableType stringTableType)
        {
            switch (stringTableType)
            {
                case StringTableType.AdvTitle:
                    return "AdvTitle";

                default:
                    // Every table except AdvTitle is named after the enum with a "Table" suffix,
                    // for example Item gives "ItemTable".
                    return stringTableType.ToString() + "Table";
            }
        }
    }
}

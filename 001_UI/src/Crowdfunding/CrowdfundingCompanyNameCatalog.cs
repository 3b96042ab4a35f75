/*
 * Loads two Addressables JSON text assets into a static store of crowdfunding company names and
 * pick percentages, then picks a name for a landowner or an orderer on request. InitializeAsync
 * parses both files through the catalog and settings TryParse methods and publishes them together
 * on the database properties. Until it succeeds, the selector reads the empty catalog and the
 * default percentages. Each selection first rolls the percentage for a user-created name, then
 * falls back to system names, and returns an empty string when nothing is available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Localization;
using Utility.SaveData;

namespace Crowdfunding
{
    // クラウドファンディング機能が、社名のデータを持つためのクラス
    public static class CrowdfundingCompanyNameDatabase
    {
        const string CreditsAddress = "CrowdfundingCredits";
        const string SettingsAddress = "CrowdfundingCompanyNameSettings";

        /// <summary>
        /// Starts as the empty catalog so selection works before or without initialization, and is
        /// replaced only as a whole by InitializeAsync.
        /// </summary>
        public static CrowdfundingCreditsCatalog Catalog { get; private set; } =
            CrowdfundingCreditsCatalog.Empty;

        /// <summary>
        /// Starts at 20 and 50 percent from the default constants until a settings file is loaded.
        /// </summary>
        public static CrowdfundingCompanyNameSettings Settings { get; private set; } =
            CrowdfundingCompanyNameSettings.Default;

        /// <summary>
        /// Both assets are loaded before either is parsed, and both properties are assigned only
        /// after both parse. If a load or a parse fails, the exception propagates and the Catalog
        /// and Settings published before stay in place.
        /// </summary>
        public static async UniTask InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // アドレッサブルからデータを読む
            var creditsAsset =
                await AddressablesLoader.LoadAssetAsync<TextAsset>(CreditsAddress);
            // Checked after each await, so a cancel during a load stops before the next load or
            // any parse.
            cancellationToken.ThrowIfCancellationRequested();

            var settingsAsset =
                await AddressablesLoader.LoadAssetAsync<TextAsset>(SettingsAddress);
            cancellationToken.ThrowIfCancellationRequested();

            // 受け取ったデータが、こちらの想定する形式とあっているか確かめる
            if (!CrowdfundingCreditsCatalog.TryParse(
                    creditsAsset,
                    out var loadedCatalog,
                    out var creditsError))
            {
                // 中身が駄目な場合は、例外を投げる
                throw new InvalidDataException(creditsError);
            }

            // A credits success followed by a settings failure still throws here, so the new
            // catalog is dropped rather than paired with the old settings.
            if (!CrowdfundingCompanyNameSettings.TryParse(
                    settingsAsset,
                    out var loadedSettings,
                    out var settingsError))
            {
                throw new InvalidDataException(settingsError);
            }

            Catalog = loadedCatalog;
            Settings = loadedSettings;
        }
    }

    public static class CrowdfundingCompanyNameSelector
    {
        /// <summary>
        /// Uses the catalog's landowner feature names as the user-created pool, drawn at the
        /// landowner percent, and the supplied list as the system names.
        /// </summary>
        public static string SelectLandownerName(
            Map.Biome.BiomeType biomeType,
            IReadOnlyList<string> systemNames)
        {
            return SelectName(
                systemNames,
                CrowdfundingCompanyNameDatabase.Catalog.LandownerFeatureNames,
                CrowdfundingCompanyNameDatabase.Settings.LandownerUserCreatedPercent);
        }

        /// <summary>
        /// System candidates come from the patron and its biome; the user-created pool is the
        /// catalog's order feature names, drawn at the orderer percent.
        /// </summary>
        public static string SelectOrdererName(BaseSystem.Patron patron)
        {
            return SelectName(
                GetSystemOrdererNames(patron),
                CrowdfundingCompanyNameDatabase.Catalog.OrderFeatureNames,
                CrowdfundingCompanyNameDatabase.Settings.OrdererUserCreatedPercent);
        }

        /// <summary>
        /// Three steps in order. First, a roll decides, but only with the save option on and a
        /// non-empty user list. Second, a system name. Last, a user name. Example at 20 percent:
        /// Random.Range(0, 100) returns 0 to 99, so rolls 0 to 19 (20 of 100) take a user name. At
        /// 0 percent the roll never wins, and at 100 it always does.
        /// </summary>
        static string SelectName(
            IReadOnlyList<string> systemNames,
            IReadOnlyList<string> userCreatedNames,
            int userCreatedPercent)
        {
            // Read on every call, so a change to the save option applies to the next pick without
            // reinitializing.
            var allowUserCreatedNames =
                ZalraliaSaveDataAccessor.GetAllowUserCreatedCompanyNames();

            if (allowUserCreatedNames &&
                userCreatedNames is { Count: > 0 } &&
                UnityEngine.Random.Range(0, 100) < userCreatedPercent)
            {
                return Pick(userCreatedNames);
            }

            if (systemNames is { Count: > 0 })
            {
                return Pick(systemNames);
            }

            // Reached only when there are no system names; the user pool is then used without a
            // roll, still only if the save option allows it.
            if (allowUserCreatedNames &&
                userCreatedNames is { Count: > 0 })
            {
                return Pick(userCreatedNames);
            }

            // Empty when user names are disallowed or absent and no system names exist.
            return string.Empty;
        }

        /// <summary>
        /// A patron missing from the biome map gets one candidate, the Gehenna corporation name.
        /// Otherwise it gets two candidates, the patron's corporation and its biome's factory
        /// company, each picked with equal chance.
        /// </summary>
        static IReadOnlyList<string> GetSystemOrdererNames(BaseSystem.Patron patron)
        {
            if (!BaseSystem.Patrons.BIOME.TryGetValue(patron, out var biomeType))
            {
                return new[]
                {
                    LocalizedTextGetter.GetPatronCorp(BaseSystem.Patron.Gehenna)
                };
            }

            return new[]
            {
                LocalizedTextGetter.GetPatronCorp(patron),
                LocalizedTextGetter.GetCharacterData(
                    Map.Biome.BiomeTypes.FACTORY_COMPANIES[biomeType])
            };
        }

        /// <summary>
        /// The integer Random.Range excludes its upper bound, so the index stays in 0 to Count - 1.
        /// Null or empty input returns an empty string instead of indexing.
        /// </summary>
        static string Pick(IReadOnlyList<string> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return string.Empty;
            }

            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }
    }

    // クラウドファンディングの社名データを読み込むためのクラス。
    // CrowdfundingCredits.json の形式:
    // {
    //   "schemaVersion":1,
    //   "entries":[
    //     {"order":1,"orderFeatureName":"発注形態A","ordererCreditName":"発注者名A","landownerFeatureName":"地主形態A","landownerCreditName":"地主名A"},
    //     {"order":2,"orderFeatureName":"発注形態B","ordererCreditName":"発注者名B","landownerFeatureName":"地主形態B","landownerCreditName":"地主名B"}
    //   ]
    // }
    public sealed class CrowdfundingCreditsCatalog
    {
        public const int SupportedSchemaVersion = 1;

        /// <summary>
        /// The four lists are deduplicated independently, so their lengths can differ and equal
        /// indexes need not come from the same entry.
        /// </summary>
        public IReadOnlyList<string> OrderFeatureNames { get; }
        public IReadOnlyList<string> OrdererCreditNames { get; }
        public IReadOnlyList<string> LandownerFeatureNames { get; }
        public IReadOnlyList<string> LandownerCreditNames { get; }

        /// <summary>
        /// Shared instance holding four empty arrays, and the out value on every parse failure.
        /// </summary>
        public static CrowdfundingCreditsCatalog Empty { get; } =
            new CrowdfundingCreditsCatalog(
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>());

        CrowdfundingCreditsCatalog(
            IReadOnlyList<string> orderFeatureNames,
            IReadOnlyList<string> ordererCreditNames,
            IReadOnlyList<string> landownerFeatureNames,
            IReadOnlyList<string> landownerCreditNames)
        {
            OrderFeatureNames = orderFeatureNames;
            OrdererCreditNames = ordererCreditNames;
            LandownerFeatureNames = landownerFeatureNames;
            LandownerCreditNames = landownerCreditNames;
        }

        // アドレッサブルから読み込んだデータ
        public static bool TryParse(
            TextAsset source,
            out CrowdfundingCreditsCatalog catalog,
            out string error)
        {
            // Unity's overloaded bool test treats both a null reference and a destroyed asset as
            // missing.
            if (!source)
            {
                catalog = Empty;
                error = "Crowdfunding credits data is not assigned.";
                return false;
            }

            return TryParse(source.text, out catalog, out error);
        }

        // jsonデータを受け取り、こちらの扱う形にして返す
        public static bool TryParse(
            string json,
            out CrowdfundingCreditsCatalog catalog,
            out string error)
        {
            // Set first so every failure path returns the empty catalog rather than a partial one.
            catalog = Empty;

            // 受け取ったデータが中身がない場合
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Crowdfunding credits data is empty.";
                return false;
            }

            CrowdfundingCreditsFile file;

            try
            {
                // 受け取ったデータを、CrowdfundingCreditsFile型にする
                file = JsonUtility.FromJson<CrowdfundingCreditsFile>(json);
            }
            catch (Exception exception)
            {
                // 受け取ったデータがjson形式でない場合
                error = "Crowdfunding credits data could not be parsed: " + exception.Message;
                return false;
            }

            // schemaVersion1でない場合
            // 別バージョンのCrowdfundingCredits.jsonである可能性があるため、読み込まない
            if (file == null || file.schemaVersion != SupportedSchemaVersion)
            {
                error = $"Crowdfunding credits schemaVersion must be {SupportedSchemaVersion}.";
                return false;
            }

            var orderFeatures = new OrderedNameSet();
            var ordererCredits = new OrderedNameSet();
            var landownerFeatures = new OrderedNameSet();
            var landownerCredits = new OrderedNameSet();
            // A missing entries array is treated as empty, which parses successfully into four
            // empty lists.
            var entries = file.entries ?? Array.Empty<CrowdfundingCreditEntry>();

            for (var index = 0; index < entries.Length; index++)
            {
                var entry = entries[index];
                var expectedOrder = index + 1;

                // 並び順　1から順に並んでいることを期待
                if (entry == null || entry.order != expectedOrder)
                {
                    error =
                        "Crowdfunding credits order must be consecutive. " +
                        $"Expected: {expectedOrder}.";
                    return false;
                }

                // Each column goes into its own set, so a blank value in one column drops only
                // that column's name for this entry.
                orderFeatures.Add(entry.orderFeatureName);
                ordererCredits.Add(entry.ordererCreditName);
                landownerFeatures.Add(entry.landownerFeatureName);
                landownerCredits.Add(entry.landownerCreditName);
            }

            // 完成したデータを用意。
            catalog = new CrowdfundingCreditsCatalog(
                orderFeatures.Names,
                ordererCredits.Names,
                landownerFeatures.Names,
                landownerCredits.Names);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Collects names in first-seen order while skipping blanks and duplicates.
        /// </summary>
        sealed class OrderedNameSet
        {
            readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
            readonly List<string> _names = new List<string>();
            
            // 重複を排除する
            internal void Add(string value)
            {
                // Null, empty and whitespace-only values are skipped, not stored.
                if (string.IsNullOrWhiteSpace(value)) return;

                // 重複すると名前が変に強調されるかもしれないので、整える
                var name = value.Trim();

                // Comparison is ordinal after trimming: " A", "A" and "a" yield ["A", "a"].
                // HashSet.Add returns false for the repeat, so the list keeps only the first.
                if (_seen.Add(name))
                {
                    _names.Add(name);
                }
            }

            /// <summary>
            /// Exposes the live list itself; the catalog built in TryParse holds this same list.
            /// </summary>
            internal IReadOnlyList<string> Names => _names;
        }

        // CrowdfundingCredits.jsonの構造をとるだけのクラス
        [Serializable]
        sealed class CrowdfundingCreditsFile
        {
            public int schemaVersion;
            public CrowdfundingCreditEntry[] entries;
        }

        [Serializable]
        sealed class CrowdfundingCreditEntry
        {
            /// <summary>
            /// Only checked against the array position in TryParse; the value is not kept in the
            /// catalog.
            /// </summary>
            public int order;
            public string orderFeatureName;
            public string ordererCreditName;
            public string landownerFeatureName;
            public string landownerCreditName;
        }
    }

    // クラウドファンディングのスポンサー名確率データを読み込むためのクラス。
    // CrowdfundingCompanyNameSettings.jsonを読み込む。
    // {
    //   "schemaVersion":1,
    //   "landownerUserCreatedPercent":20,
    //   "ordererUserCreatedPercent":50
    // }
    public sealed class CrowdfundingCompanyNameSettings
    {
        public const int SupportedSchemaVersion = 1;
        public const int DefaultLandownerUserCreatedPercent = 20;
        public const int DefaultOrdererUserCreatedPercent = 50;

        public int LandownerUserCreatedPercent { get; }
        public int OrdererUserCreatedPercent { get; }

        /// <summary>
        /// Used before settings load, and as the out value whenever parsing fails.
        /// </summary>
        public static CrowdfundingCompanyNameSettings Default { get; } =
            new CrowdfundingCompanyNameSettings(
                DefaultLandownerUserCreatedPercent,
                DefaultOrdererUserCreatedPercent);

        CrowdfundingCompanyNameSettings(
            int landownerUserCreatedPercent,
            int ordererUserCreatedPercent)
        {
            LandownerUserCreatedPercent = landownerUserCreatedPercent;
            OrdererUserCreatedPercent = ordererUserCreatedPercent;
        }

        // jsonデータを受け取り、こちらの扱う形にして返す
        public static bool TryParse(
            TextAsset source,
            out CrowdfundingCompanyNameSettings settings,
            out string error)
        {
            // Assigned first so every failure leaves the defaults in the out parameter.
            settings = Default;

            if (!source)
            {
                error = "Crowdfunding company name settings are not assigned.";
                return false;
            }

            CrowdfundingCompanyNameSettingsFile file;

            try
            {
                file = JsonUtility.FromJson<CrowdfundingCompanyNameSettingsFile>(source.text);
            }
            catch (Exception exception)
            {
                error = "Crowdfunding company name settings could not be parsed: " +
                        exception.Message;
                return false;
            }

            if (file == null || file.schemaVersion != SupportedSchemaVersion)
            {
                error = $"Crowdfunding company name settings schemaVersion must be " +
                        $"{SupportedSchemaVersion}.";
                return false;
            }

            // Both percentages must pass. A missing field reads as 0, which is valid and means
            // that kind of name never wins the first roll.
            if (!IsPercent(file.landownerUserCreatedPercent) ||
                !IsPercent(file.ordererUserCreatedPercent))
            {
                error = "Crowdfunding company name percentages " +
                        "must be between 0 and 100.";
                return false;
            }

            settings = new CrowdfundingCompanyNameSettings(
                file.landownerUserCreatedPercent,
                file.ordererUserCreatedPercent);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Inclusive on both ends: 0 and 100 pass, -1 and 101 fail.
        /// </summary>
        static bool IsPercent(int value)
        {
            return value >= 0 && value <= 100;
        }

        // CrowdfundingCompanyNameSettings.jsonの構造をとるだけのクラス
        [Serializable]
        sealed class CrowdfundingCompanyNameSettingsFile
        {
            public int schemaVersion;
            public int landownerUserCreatedPercent;
            public int ordererUserCreatedPercent;
        }
    }
}

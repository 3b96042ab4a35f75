/*
 * Loads pact master data from three addressable CSV tables (pact properties, pool settings and
 * pool contents) and parses each into immutable definition objects. It then checks the tables
 * against each other and packs them into a lookup repository. LoadAsync runs the steps in order:
 * fetch the text, parse each table through PactMasterCsvTable, run Validate, then build
 * PactMasterRepository. A missing asset or any parse or validation exception gives null instead of
 * a repository. PactPoolConfigFactory turns one repository pool into a PactPoolConfig and applies
 * extra rules to the pool named Main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Pact.PactPoolHelpers;
using Unlocks.Perks;
using UnityEngine;

namespace Pact.MasterData
{
    public static class PactMasterCsvLoader
    {
        const string DefaultPropertyAddress = "PactProperty";
        const string DefaultPoolContentsAddress = "PactPoolContents";
        const string DefaultPoolSettingAddress = "PactPoolSetting";

        public static async UniTask<PactMasterRepository> LoadAsync(
            string propertyAddress = DefaultPropertyAddress,
            string poolContentsAddress = DefaultPoolContentsAddress,
            string poolSettingAddress = DefaultPoolSettingAddress)
        {
            // The three assets are awaited one after another, and LoadCsvAsync has already logged
            // any that failed.
            TextAsset propertyCsv = await LoadCsvAsync(propertyAddress);
            TextAsset poolContentsCsv = await LoadCsvAsync(poolContentsAddress);
            TextAsset poolSettingCsv = await LoadCsvAsync(poolSettingAddress);

            if (propertyCsv == null || poolContentsCsv == null || poolSettingCsv == null)
            {
                return null;
            }

            try
            {
                // The Parse methods are lazy iterators, so their exceptions only surface during
                // enumeration; ToList inside the try makes them throw here, where they are caught
                // and logged.
                var properties = ParseProperties(propertyCsv.text).ToList();
                var settings = ParsePoolSettings(poolSettingCsv.text).ToList();
                var contents = ParsePoolContents(poolContentsCsv.text).ToList();

                // Validate must run before the repository is built: the repository's ToDictionary
                // calls would throw on the duplicate IDs that Validate reports more clearly.
                Validate(properties, settings, contents);
                return new PactMasterRepository(properties, settings, contents);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[PactMasterCsvLoader] parse failed: {ex.Message}");
                return null;
            }
        }

        static async UniTask<TextAsset> LoadCsvAsync(string address)
        {
            try
            {
                // Both a null result and a thrown exception become null, so the caller only needs
                // a null check.
                var csv = await AddressablesLoader.LoadAssetAsync<TextAsset>(address);
                if (csv == null)
                {
                    Debug.LogError($"[PactMasterCsvLoader] CSV not found: {address}");
                }

                return csv;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[PactMasterCsvLoader] CSV load failed: {address}, {ex.Message}");
                return null;
            }
        }

        static IEnumerable<PactPropertyDefinition> ParseProperties(string csvText)
        {
            // The address constant is passed only as the table's name for error messages.
            var table = PactMasterCsvTable.Parse(csvText, DefaultPropertyAddress);
            table.RequireHeaders("PactID", "nameKey", "flavourKey", "reusable", "patron", "spriteAddress", "rarity");

            foreach (var row in table.Rows)
            {
                // Rows whose Skip column holds "x" are left out of the data entirely.
                if (table.IsSkipped(row))
                {
                    continue;
                }

                yield return new PactPropertyDefinition(
                    pactID: ReadRequired(table, row, "PactID"),
                    nameKey: ReadRequired(table, row, "nameKey"),
                    flavourKey: ReadRequired(table, row, "flavourKey"),
                    reusable: ParseBool(ReadRequired(table, row, "reusable"), "PactProperty.reusable"),
                    patron: ParseEnum<Patron>(ReadRequired(table, row, "patron"), "PactProperty.patron"),
                    spriteAddress: ReadRequired(table, row, "spriteAddress"),
                    rarity: ParseEnum<Rarity>(ReadRequired(table, row, "rarity"), "PactProperty.rarity"));
            }
        }

        static IEnumerable<PactPoolSettingDefinition> ParsePoolSettings(string csvText)
        {
            var table = PactMasterCsvTable.Parse(csvText, "PoolSetting");
            table.RequireHeaders("ID", "EnableRoll", "ChoiceCount", "IsRefillAfterPick", "ExecuteType", "ExecuteArg");

            foreach (var row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                var executeType = ParseEnum<PactPoolExecuteType>(ReadRequired(table, row, "ExecuteType"), "PoolSetting.ExecuteType");
                var executeArgText = table.Get(row, "ExecuteArg");
                // An argument given for an ExecuteType that does not use it is treated as an
                // authoring error rather than silently ignored.
                if (!UsesExecuteArg(executeType) && !string.IsNullOrWhiteSpace(executeArgText))
                {
                    throw new InvalidOperationException($"PoolSetting.ExecuteArg must be empty when ExecuteType is {executeType}.");
                }

                yield return new PactPoolSettingDefinition(
                    poolID: ReadRequired(table, row, "ID"),
                    displayName: table.Get(row, "Pool名（確認用）"),
                    enableRoll: ParseBool(ReadRequired(table, row, "EnableRoll"), "PoolSetting.EnableRoll"),
                    choiceCount: ParsePositiveInt(ReadRequired(table, row, "ChoiceCount"), "PoolSetting.ChoiceCount"),
                    isRefillAfterPick: ParseBool(ReadRequired(table, row, "IsRefillAfterPick"), "PoolSetting.IsRefillAfterPick"),
                    executeType: executeType,
                    executeArg: ParseExecuteArg(executeType, executeArgText));
            }
        }

        static IEnumerable<PactPoolContentDefinition> ParsePoolContents(string csvText)
        {
            var table = PactMasterCsvTable.Parse(csvText, "PoolContents");
            table.RequireHeaders("PoolID", "PactID", "RequiredPerkID");

            // Order counts only rows that are not skipped, so it records each row's position in
            // the file; the repository later sorts every pool's contents by it.
            var order = 0;
            foreach (var row in table.Rows)
            {
                if (table.IsSkipped(row))
                {
                    continue;
                }

                yield return new PactPoolContentDefinition(
                    poolID: ReadRequired(table, row, "PoolID"),
                    pactID: ReadRequired(table, row, "PactID"),
                    requiredPerkID: table.Get(row, "RequiredPerkID"),
                    order: order++);
            }
        }

        static void Validate(
            IReadOnlyCollection<PactPropertyDefinition> properties,
            IReadOnlyCollection<PactPoolSettingDefinition> settings,
            IReadOnlyCollection<PactPoolContentDefinition> contents)
        {
            // Both ID sets must be unique before the HashSets and ToDictionary below are built
            // from them.
            ValidateUnique(properties.Select(property => property.PactID), "PactProperty.PactID");
            ValidateUnique(settings.Select(setting => setting.PoolID), "PoolSetting.ID");

            var propertyIDs = new HashSet<string>(properties.Select(property => property.PactID));
            var poolIDs = new HashSet<string>(settings.Select(setting => setting.PoolID));

            foreach (var content in contents)
            {
                if (!poolIDs.Contains(content.PoolID))
                {
                    throw new InvalidOperationException($"PoolContents references undefined PoolID: {content.PoolID}");
                }

                if (!propertyIDs.Contains(content.PactID))
                {
                    throw new InvalidOperationException($"PoolContents references undefined PactID: {content.PactID}");
                }

                // A perk requirement is accepted only in the Main pool and must name a perk that
                // PerkEffectService can resolve.
                if (!string.IsNullOrWhiteSpace(content.RequiredPerkID))
                {
                    if (content.PoolID != "Main")
                    {
                        throw new InvalidOperationException($"PoolContents.RequiredPerkID is supported only for Main: {content.PoolID}/{content.PactID}");
                    }

                    if (!PerkEffectService.TryGetPerk(content.RequiredPerkID, out _))
                    {
                        throw new InvalidOperationException($"PoolContents references undefined RequiredPerkID: {content.RequiredPerkID}");
                    }
                }
            }

            var propertyByID = properties.ToDictionary(property => property.PactID);
            foreach (var setting in settings)
            {
                var poolContents = contents.Where(content => content.PoolID == setting.PoolID).ToArray();
                // An empty pool only logs a warning and skips the feasibility checks, so loading
                // still succeeds.
                if (poolContents.Length == 0)
                {
                    Debug.LogWarning($"[PactMasterCsvLoader] Pool has no contents: {setting.PoolID}");
                    continue;
                }

                // The required count is the content count for TakeAll, otherwise ExecuteArg; types
                // that take no argument have ExecuteArg 0, so both checks below pass for them.
                var requiredExecuteCount = GetRequiredExecuteCount(setting, poolContents.Length);
                var hasReusableContent = poolContents.Any(content => propertyByID[content.PactID].Reusable);
                // Without reusable pacts each pact can be used once. For example, TakeN with
                // ExecuteArg 3 over 2 non-reusable pacts needs 3 > 2 and throws.
                if (!hasReusableContent && setting.ExecuteType != PactPoolExecuteType.TakeAll && requiredExecuteCount > poolContents.Length)
                {
                    throw new InvalidOperationException(
                        $"PoolSetting can become impossible: {setting.PoolID}, Required={requiredExecuteCount}, Contents={poolContents.Length}");
                }

                // Only min(ChoiceCount, contents) pacts are shown at first. For example,
                // ChoiceCount 2, 5 contents, ExecuteArg 3 and no refill gives 3 > 2 and throws;
                // this check applies even when reusable pacts exist.
                var firstStageCount = Math.Min(setting.ChoiceCount, poolContents.Length);
                if (!setting.IsRefillAfterPick && setting.ExecuteType != PactPoolExecuteType.TakeAll && requiredExecuteCount > firstStageCount)
                {
                    throw new InvalidOperationException(
                        $"PoolSetting can become impossible without refill: {setting.PoolID}, Required={requiredExecuteCount}, Displayed={firstStageCount}");
                }
            }
        }

        static void ValidateUnique(IEnumerable<string> values, string label)
        {
            // Grouping collects every repeated value, so one exception lists all duplicates at
            // once.
            var duplicates = values
                .GroupBy(value => value)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();

            if (duplicates.Length > 0)
            {
                throw new InvalidOperationException($"{label} duplicated: {string.Join(", ", duplicates)}");
            }
        }

        static string ReadRequired(PactMasterCsvTable table, string[] row, string header)
        {
            var value = table.Get(row, header);
            // Whitespace-only cells count as empty, as do cells past the row's end or in absent
            // columns, since Get returns an empty string for those.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"Required cell is empty: {header}");
            }

            return value;
        }

        static bool ParseBool(string value, string label)
        {
            // bool.TryParse accepts "true" or "false" in any letter case; values such as "1" or
            // "yes" fail.
            if (bool.TryParse(value, out var parsed))
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} bool parse failed: {value}");
        }

        static T ParseEnum<T>(string value, string label) where T : struct
        {
            // Enum.TryParse is case-sensitive here, and numeric text also parses even when it is
            // not a defined member.
            if (Enum.TryParse<T>(value, out var parsed))
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} enum parse failed: {value}");
        }

        static int ParsePositiveInt(string value, string label)
        {
            // Zero and negative numbers are rejected along with non-numeric text.
            if (int.TryParse(value, out var parsed) && parsed > 0)
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} positive int parse failed: {value}");
        }

        static int ParseExecuteArg(PactPoolExecuteType executeType, string value)
        {
            if (!UsesExecuteArg(executeType))
            {
                return 0;
            }

            // A blank argument for a type that uses one defaults to 1; a given argument must be a
            // positive integer.
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            return ParsePositiveInt(value, "PoolSetting.ExecuteArg");
        }

        static bool UsesExecuteArg(PactPoolExecuteType executeType)
        {
            // These three types are the only ones that read ExecuteArg, and this list drives both
            // the empty-argument check and ParseExecuteArg.
            return executeType == PactPoolExecuteType.TakeN
                || executeType == PactPoolExecuteType.IfTrueN
                || executeType == PactPoolExecuteType.IfTrueNOnExecuteEvent;
        }

        static int GetRequiredExecuteCount(PactPoolSettingDefinition setting, int contentCount)
        {
            return setting.ExecuteType == PactPoolExecuteType.TakeAll ? contentCount : setting.ExecuteArg;
        }
    }

    /// <summary>
    /// Minimal CSV table: the first line gives the column names and each later non-blank line is a
    /// row of raw cells looked up by header name.
    /// </summary>
    internal sealed class PactMasterCsvTable
    {
        readonly string _tableName;
        readonly Dictionary<string, int> _headerIndexes;
        readonly List<string[]> _rows;

        PactMasterCsvTable(string tableName, Dictionary<string, int> headerIndexes, List<string[]> rows)
        {
            _tableName = tableName;
            _headerIndexes = headerIndexes;
            _rows = rows;
        }

        public IReadOnlyList<string[]> Rows => _rows;

        public static PactMasterCsvTable Parse(string csvText, string tableName)
        {
            var lines = csvText.Split('\n');
            if (lines.Length == 0)
            {
                throw new InvalidOperationException($"{tableName}: CSV is empty.");
            }

            // Trailing '\r' is removed so files with CRLF line endings parse the same as LF files.
            var headers = SplitCsvLine(lines[0].TrimEnd('\r'));
            var headerIndexes = new Dictionary<string, int>();
            for (var i = 0; i < headers.Count; i++)
            {
                var header = headers[i].Trim();
                if (!string.IsNullOrEmpty(header))
                {
                    // Header names are trimmed and blank ones dropped; if a name repeats, the
                    // later column's index replaces the earlier one.
                    headerIndexes[header] = i;
                }
            }

            var rows = new List<string[]>();
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i].TrimEnd('\r');
                // Blank lines are dropped, so they neither become rows nor shift the content Order
                // counter.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    rows.Add(SplitCsvLine(line).ToArray());
                }
            }

            return new PactMasterCsvTable(tableName, headerIndexes, rows);
        }

        public void RequireHeaders(params string[] headers)
        {
            foreach (var header in headers)
            {
                if (!_headerIndexes.ContainsKey(header))
                {
                    throw new InvalidOperationException($"{_tableName}: required header is missing: {header}");
                }
            }
        }

        public string Get(string[] row, string header)
        {
            // An unknown header or a row shorter than the header line returns an empty string
            // rather than throwing; found values are trimmed.
            if (!_headerIndexes.TryGetValue(header, out var index))
            {
                return string.Empty;
            }

            if (index < 0 || index >= row.Length)
            {
                return string.Empty;
            }

            return row[index].Trim();
        }

        public bool IsSkipped(string[] row)
        {
            // Tables without a Skip column never skip a row, because Get returns an empty string.
            return string.Equals(Get(row, "Skip"), "x", StringComparison.OrdinalIgnoreCase);
        }

        static List<string> SplitCsvLine(string line)
        {
            var cells = new List<string>();
            var current = new StringBuilder();
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (ch == '"')
                {
                    // Inside quotes a doubled quote stands for one literal quote, and the second
                    // quote is consumed.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // Quote characters that open or close a quoted section are not copied into
                        // the cell.
                        inQuotes = !inQuotes;
                    }
                }
                else if (ch == ',' && !inQuotes)
                {
                    cells.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The last cell is always added, so "a,b," yields three cells with the last one empty.
            // For example, "x,""y""",z (the first cell quoted, with doubled quotes around y)
            // yields x,"y" and z.
            cells.Add(current.ToString());
            return cells;
        }
    }

    public sealed class PactPropertyDefinition
    {
        public PactPropertyDefinition(string pactID, string nameKey, string flavourKey, bool reusable, Patron patron, string spriteAddress, Rarity rarity)
        {
            PactID = pactID;
            NameKey = nameKey;
            FlavourKey = flavourKey;
            Reusable = reusable;
            Patron = patron;
            SpriteAddress = spriteAddress;
            Rarity = rarity;
        }

        public string PactID { get; }
        public string NameKey { get; }
        public string FlavourKey { get; }
        public bool Reusable { get; }
        public Patron Patron { get; }
        public string SpriteAddress { get; }
        public Rarity Rarity { get; }
    }

    public sealed class PactPoolContentDefinition
    {
        public PactPoolContentDefinition(string poolID, string pactID, string requiredPerkID, int order)
        {
            PoolID = poolID;
            PactID = pactID;
            RequiredPerkID = requiredPerkID;
            Order = order;
        }

        public string PoolID { get; }
        public string PactID { get; }
        public string RequiredPerkID { get; }
        /// <summary>
        /// Position among the non-skipped content rows, used to restore file order within a pool.
        /// </summary>
        public int Order { get; }
    }

    public sealed class PactPoolSettingDefinition
    {
        public PactPoolSettingDefinition(string poolID, string displayName, bool enableRoll, int choiceCount, bool isRefillAfterPick, PactPoolExecuteType executeType, int executeArg)
        {
            PoolID = poolID;
            DisplayName = displayName;
            EnableRoll = enableRoll;
            ChoiceCount = choiceCount;
            IsRefillAfterPick = isRefillAfterPick;
            ExecuteType = executeType;
            ExecuteArg = executeArg;
        }

        public string PoolID { get; }
        public string DisplayName { get; }
        public bool EnableRoll { get; }
        public int ChoiceCount { get; }
        public bool IsRefillAfterPick { get; }
        public PactPoolExecuteType ExecuteType { get; }
        public int ExecuteArg { get; }
    }

    public sealed class PactMasterRepository
    {
        readonly Dictionary<string, PactPropertyDefinition> _propertiesByPactID;
        readonly Dictionary<string, PactPropertyDefinition> _propertiesByNameKey;
        readonly Dictionary<string, PactPoolSettingDefinition> _settingsByPoolID;
        readonly Dictionary<string, List<PactPoolContentDefinition>> _contentsByPoolID;

        public PactMasterRepository(
            IEnumerable<PactPropertyDefinition> properties,
            IEnumerable<PactPoolSettingDefinition> settings,
            IEnumerable<PactPoolContentDefinition> contents)
        {
            // ToDictionary throws on a repeated PactID; data from LoadAsync has already passed the
            // uniqueness check.
            _propertiesByPactID = properties.ToDictionary(property => property.PactID);
            // Only name keys used by exactly one property are indexed; a name key shared by
            // several properties is dropped, so lookup by it fails.
            _propertiesByNameKey = properties
                .GroupBy(property => property.NameKey)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => group.First());
            _settingsByPoolID = settings.ToDictionary(setting => setting.PoolID);
            _contentsByPoolID = contents
                .GroupBy(content => content.PoolID)
                .ToDictionary(group => group.Key, group => group.OrderBy(content => content.Order).ToList());
        }

        public bool TryGetProperty(string pactID, out PactPropertyDefinition property)
        {
            return _propertiesByPactID.TryGetValue(pactID, out property);
        }

        public bool TryGetPropertyByNameKey(string nameKey, out PactPropertyDefinition property)
        {
            return _propertiesByNameKey.TryGetValue(nameKey, out property);
        }

        public bool TryApplyTo(PactBase pact)
        {
            if (pact == null)
            {
                return false;
            }

            // The lookup tries the pact ID first and falls back to the name key only when the ID
            // is not found.
            if (!TryGetProperty(pact.GetPactID(), out var property)
                && !TryGetPropertyByNameKey(pact.GetNameKey(), out property))
            {
                Debug.LogWarning($"[PactMasterRepository] PactProperty is not found: {pact.GetPactID()} / {pact.GetNameKey()}");
                return false;
            }

            pact.ApplyMasterProperty(property);
            return true;
        }

        public bool TryGetPoolSetting(string poolID, out PactPoolSettingDefinition setting)
        {
            return _settingsByPoolID.TryGetValue(poolID, out setting);
        }

        public IReadOnlyList<PactPoolContentDefinition> GetPoolContents(string poolID)
        {
            // A fresh array is returned so callers cannot change the stored list; an unknown pool
            // gives an empty array.
            return _contentsByPoolID.TryGetValue(poolID, out var contents)
                ? contents.ToArray()
                : Array.Empty<PactPoolContentDefinition>();
        }

        public IReadOnlyCollection<PactPropertyDefinition> Properties => _propertiesByPactID.Values;
        public IReadOnlyCollection<PactPoolSettingDefinition> PoolSettings => _settingsByPoolID.Values;
    }

    public static class PactPoolConfigFactory
    {
        public static PactPoolConfig CreateMain(
            PactMasterRepository repository,
            GameState.GameMode gameMode,
            IReadOnlyList<BaseSystem.Patron> patrons = null)
        {
            // In tutorial mode the settings and contents come from the Tutorial pool, but the
            // runtime ID stays Main, so every Main-only rule below still applies.
            var sourcePoolID = gameMode == GameState.GameMode.TutorialGame ? "Tutorial" : "Main";
            return Create(repository, sourcePoolID, "Main", patrons);
        }

        public static PactPoolConfig Create(PactMasterRepository repository, string poolID, IReadOnlyList<BaseSystem.Patron> patrons = null)
        {
            return Create(repository, poolID, poolID, patrons);
        }

        static PactPoolConfig Create(
            PactMasterRepository repository,
            string sourcePoolID,
            string runtimePoolID,
            IReadOnlyList<BaseSystem.Patron> patrons)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            if (!repository.TryGetPoolSetting(sourcePoolID, out var setting))
            {
                throw new ArgumentException($"PoolSetting is not found: {sourcePoolID}", nameof(sourcePoolID));
            }

            var isMainPool = runtimePoolID == "Main";
            // The caller's patron list is copied, so adding Gehenna never changes the list passed
            // in.
            var executablePatrons = new List<BaseSystem.Patron>();
            if (patrons != null)
            {
                executablePatrons.AddRange(patrons);
            }

            // The Main pool always includes Gehenna, added only once even if the caller already
            // listed it.
            if (isMainPool && !executablePatrons.Contains(BaseSystem.Patron.Gehenna))
            {
                executablePatrons.Add(BaseSystem.Patron.Gehenna);
            }

            // In Main, contents with a required perk are kept only when that perk is active for
            // the current run; other pools keep all their contents, in repository order.
            var pactIDs = repository.GetPoolContents(setting.PoolID)
                .Where(content => !isMainPool
                    || string.IsNullOrWhiteSpace(content.RequiredPerkID)
                    || PerkEffectService.IsPerkActiveForCurrentRun(content.RequiredPerkID))
                .Select(content => content.PactID)
                .ToArray();

            // Only Main treats an empty candidate list as an error; other pools may produce a
            // config with no pact IDs.
            if (isMainPool && pactIDs.Length == 0)
            {
                throw new InvalidOperationException($"Main PactPool has no candidates in PoolContents: {sourcePoolID}");
            }

            // The cost is fixed at one Stamp tag, and the patron filter is turned on only for
            // Main.
            return new PactPoolConfig(
                patrons: executablePatrons,
                cost: new Items.ValueCountSettings.TagCount("Stamp", 1),
                choiceCount: setting.ChoiceCount,
                isRefillAfterPick: setting.IsRefillAfterPick,
                enableRoll: setting.EnableRoll,
                poolID: runtimePoolID,
                executeType: setting.ExecuteType,
                executeArg: setting.ExecuteArg,
                pactIDs: pactIDs,
                masterRepository: repository,
                usePatronFilter: isMainPool,
                usePactIDOrder: false);
        }
    }
}

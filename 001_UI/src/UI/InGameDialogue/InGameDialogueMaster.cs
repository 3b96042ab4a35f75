/*
 * Loads the in-game dialogue master table from an Addressables CSV and answers lookups by dialogue
 * ID or by usage ID plus patron. InGameDialogueMasterCsvLoader reads the text asset, checks
 * headers, validates each row into an InGameDialogueDefinition and builds an
 * InGameDialogueMasterRepository, which indexes every definition in two dictionaries.
 * InGameDialogueMaster holds that repository in static state; InitializeAsync must complete before
 * any lookup, or the lookup throws. A definition resolves its icon name and localized text only
 * when asked, so the text follows the locale current at call time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using AddressableSystems;
using BaseSystem;
using GameRule.SpecialMission;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI.InGameDialogue
{
    /// <summary>
    /// CSVから読み込んだ1件のゲーム中会話定義。
    ///
    /// CSV 1行 = 1会話の正本を保持する。
    /// 会話の用途は<see cref="UsageID"/>を、本文のローカライズキーは
    /// <see cref="LocalizationTable"/>と<see cref="LocalizedKey"/>を正本とする。
    /// スプライトは<see cref="FaceIconName.Create"/>で組み立てた
    /// 招待主名プレフィックス付きの表情名を使用する。
    /// </summary>
    public sealed class InGameDialogueDefinition
    {
        /// <summary>
        /// Stores values without checking them; rows built by the CSV loader have already passed
        /// its required-cell, enum and positive-number checks.
        /// </summary>
        public InGameDialogueDefinition(
            string dialogueID,
            string usageID,
            Patron patron,
            string iconExpression,
            LocalizationInitializer.StringTableType localizationTable,
            string localizedKey,
            float displaySeconds)
        {
            DialogueID = dialogueID;
            UsageID = usageID;
            Patron = patron;
            IconExpression = iconExpression;
            LocalizationTable = localizationTable;
            LocalizedKey = localizedKey;
            DisplaySeconds = displaySeconds;
        }

        public string DialogueID { get; }

        /// <summary>
        /// 会話をどのゲーム処理から使用するかを表す安定キー。
        /// 本文を変更しても呼び出し元の検索キーは変わらない。
        /// </summary>
        public string UsageID { get; }

        public Patron Patron { get; }

        /// <summary>
        /// Resourcesに置いた全人物共通の表情アトラスから解決する表情名。
        /// Addressables名ではなく、<see cref="FaceIconCatalog"/>に登録された名前を指す。
        /// </summary>
        public string IconExpression { get; }

        public LocalizationInitializer.StringTableType LocalizationTable { get; }
        public string LocalizedKey { get; }
        public float DisplaySeconds { get; }

        /// <summary>
        /// この会話がUtage変数へ渡す招待主名プレフィックス付きスプライト名。
        /// </summary>
        public string UtageIconName
        {
            // Rebuilt on every read from Patron and IconExpression rather than cached.
            get { return FaceIconName.Create(Patron, IconExpression); }
        }

        /// <summary>
        /// 会話の本文を現在のロケールで取得し、リンクを展開する。
        /// </summary>
        public string GetLocalizedText()
        {
            // The text is read from the localization table on each call, then table links in it
            // are expanded.
            string raw = LocalizedTextGetter.GetLocalizedText(LocalizationTable, LocalizedKey);
            return TableLinkReplacer.ReplaceAllLinks(raw);
        }
    }

    /// <summary>
    /// InGameDialogueMaster.csvを保持する。
    /// Dialogue IDとUsage IDの双方で検索する。
    /// </summary>
    public sealed class InGameDialogueMasterRepository
    {
        /// <summary>
        /// Keyed by DialogueID with ordinal comparison, so IDs differing only in case are distinct.
        /// </summary>
        private readonly Dictionary<string, InGameDialogueDefinition> _definitionsByDialogueID;
        private readonly Dictionary<UsagePatronKey, InGameDialogueDefinition> _definitionsByUsageAndPatron;

        public InGameDialogueMasterRepository(IEnumerable<InGameDialogueDefinition> definitions)
        {
            _definitionsByDialogueID = new Dictionary<string, InGameDialogueDefinition>(StringComparer.Ordinal);
            _definitionsByUsageAndPatron = new Dictionary<UsagePatronKey, InGameDialogueDefinition>();
            // A null sequence gives an empty repository. Dictionary.Add throws on a repeated
            // DialogueID or a repeated UsageID and Patron pair, so either duplicate in the CSV
            // fails the whole load.
            foreach (var definition in definitions ?? Array.Empty<InGameDialogueDefinition>())
            {
                _definitionsByDialogueID.Add(definition.DialogueID, definition);
                _definitionsByUsageAndPatron.Add(
                    new UsagePatronKey(definition.UsageID, definition.Patron),
                    definition);
            }
        }

        public bool TryGetByDialogueID(string dialogueID, out InGameDialogueDefinition definition)
        {
            // A null dialogueID makes the dictionary throw ArgumentNullException rather than
            // return false.
            return _definitionsByDialogueID.TryGetValue(dialogueID, out definition);
        }

        public bool TryGetByUsage(string usageID, Patron patron, out InGameDialogueDefinition definition)
        {
            return _definitionsByUsageAndPatron.TryGetValue(new UsagePatronKey(usageID, patron), out definition);
        }

        internal static InGameDialogueMasterRepository CreateEmpty()
        {
            return new InGameDialogueMasterRepository(Array.Empty<InGameDialogueDefinition>());
        }

        /// <summary>
        /// Composite key for the usage index; equality uses ordinal comparison of the usage ID plus
        /// the patron value, and the hash combines the same two fields, so equal keys hash alike.
        /// </summary>
        private readonly struct UsagePatronKey : IEquatable<UsagePatronKey>
        {
            private readonly string _usageID;
            private readonly Patron _patron;

            public UsagePatronKey(string usageID, Patron patron)
            {
                _usageID = usageID;
                _patron = patron;
            }

            public bool Equals(UsagePatronKey other)
            {
                return _patron == other._patron
                    && string.Equals(_usageID, other._usageID, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is UsagePatronKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(_usageID, (int)_patron);
            }
        }
    }

    public static class InGameDialogueMaster
    {
        private static InGameDialogueMasterRepository _repository;
        private static bool _isInitialized;

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Later calls return at once; the token is only checked before loading and is not
            // passed to the loader. If loading throws, the flag stays false and the call can be
            // retried.
            if (_isInitialized)
            {
                return;
            }

            _repository = await InGameDialogueMasterCsvLoader.LoadAsync();
            _isInitialized = true;
        }

        public static bool TryGetByDialogueID(string dialogueID, out InGameDialogueDefinition definition)
        {
            return Repository.TryGetByDialogueID(dialogueID, out definition);
        }

        public static bool TryGetByUsage(string usageID, Patron patron, out InGameDialogueDefinition definition)
        {
            return Repository.TryGetByUsage(usageID, patron, out definition);
        }

        private static InGameDialogueMasterRepository Repository
        {
            get
            {
                // Checked on every lookup, so a call before InitializeAsync completes throws
                // instead of returning false.
                if (!_isInitialized || _repository == null)
                {
                    throw new InvalidOperationException("InGameDialogueMaster is not initialized.");
                }

                return _repository;
            }
        }
    }

    public static class InGameDialogueMasterCsvLoader
    {
        private const string DefaultAddress = "InGameDialogueMaster";

        public static async UniTask<InGameDialogueMasterRepository> LoadAsync(string address = DefaultAddress)
        {
            // The asset is released in the finally block whether parsing succeeds or throws;
            // definitions hold only parsed strings and numbers, not the asset.
            TextAsset asset = await AddressablesLoader.LoadAssetAsync<TextAsset>(address);
            try
            {
                if (asset is null)
                {
                    throw new InvalidOperationException($"[{nameof(InGameDialogueMasterCsvLoader)}] CSV not found: {address}");
                }

                SpecialMissionMasterCsvTable table = SpecialMissionMasterCsvTable.Parse(asset.text, DefaultAddress);
                table.RequireHeaders(new[]
                {
                    "DialogueID",
                    "UsageID",
                    "Patron",
                    "IconExpression",
                    "LocalizationTable",
                    "LocalizedKey",
                    "DisplaySeconds"
                });

                var definitions = new List<InGameDialogueDefinition>();
                foreach (string[] row in table.Rows)
                {
                    // Rows the table marks as skipped produce no definition.
                    if (table.IsSkipped(row))
                    {
                        continue;
                    }

                    // Every cell goes through ReadRequired, so an empty cell in any column aborts
                    // the load with that column's name.
                    definitions.Add(new InGameDialogueDefinition(
                        dialogueID: ReadRequired(table, row, "DialogueID"),
                        usageID: ReadRequired(table, row, "UsageID"),
                        patron: ParseEnum<Patron>(ReadRequired(table, row, "Patron"), "Patron"),
                        iconExpression: ReadRequired(table, row, "IconExpression"),
                        localizationTable: ParseEnum<LocalizationInitializer.StringTableType>(
                            ReadRequired(table, row, "LocalizationTable"), "LocalizationTable"),
                        localizedKey: ReadRequired(table, row, "LocalizedKey"),
                        displaySeconds: ParsePositiveFloat(ReadRequired(table, row, "DisplaySeconds"), "DisplaySeconds")));
                }

                return new InGameDialogueMasterRepository(definitions);
            }
            finally
            {
                AddressablesLoader.Release(address);
            }
        }

        private static string ReadRequired(SpecialMissionMasterCsvTable table, string[] row, string header)
        {
            string value = table.Get(row, header);
            // Whitespace-only cells count as empty, and a valid value is returned untrimmed.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            throw new InvalidOperationException($"InGameDialogueMaster required cell is empty: {header}");
        }

        private static T ParseEnum<T>(string value, string header) where T : struct
        {
            // Enum.TryParse would accept digits such as "3" and map them to a value, so numeric
            // text is refused to keep the CSV tied to member names.
            if (int.TryParse(value, out _))
            {
                throw new InvalidOperationException($"InGameDialogueMaster.{header} must be an enum name, not a numeric value: {value}");
            }

            // Parsing is case sensitive, and IsDefined rejects a parsed result that is not a
            // declared member value, such as one built from several comma-joined names.
            if (Enum.TryParse<T>(value, false, out T result) && Enum.IsDefined(typeof(T), result))
            {
                return result;
            }

            throw new InvalidOperationException($"InGameDialogueMaster.{header} parse failed: {value}");
        }

        private static float ParsePositiveFloat(string value, string header)
        {
            // Invariant culture means "7.5" reads as 7.5 on any locale; "7,5", "0" and negative
            // values are rejected, because NumberStyles.Float allows no group separator and the
            // result must exceed zero.
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                && result > 0f)
            {
                return result;
            }

            throw new InvalidOperationException($"InGameDialogueMaster.{header} must be a positive number: {value}");
        }
    }
}

// Stand-in for Unity Localization (UnityEngine.Localization.Settings): locales and string tables from content/Localization.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    // content/Localization/<TableName>/<localeCode>.json holds one table in one locale (a flat JSON object key -> string);
    // content/Localization/locales.txt (one code a line) lists the available locales, else the codes found in the table folders.
    public class LocalizationSettings
    {
        private static LocalizationSettings s_instance;
        private static LocalesProvider s_locales;
        private static Locale s_selected;
        private static Locale s_project;
        private static LocalizedStringDatabase s_database;
        private static bool s_hooked;

        private LocalizationSettings() { }

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.Resetting += () =>
            {
                s_locales = null;
                s_selected = null;
                s_project = null;
                s_database = null;
                SelectedLocaleChanged = null;
            };
        }

        internal static string Root => ContentStore.FindDirectory("Localization");

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                // The operation is completed before it is returned and always reports Succeeded.
                // In Unity Localization it can stay pending while locales and tables load.
                var op = new AddressablesOperation("LocalizationSettings.InitializationOperation");
                _ = AvailableLocales;
                _ = SelectedLocale;
                op.Complete(s_instance ??= new LocalizationSettings(), AsyncOperationStatus.Succeeded, null);
                return new AsyncOperationHandle<LocalizationSettings>(op);
            }
        }

        public static LocalesProvider AvailableLocales
        {
            get
            {
                Hook();
                return s_locales ??= LocalesProvider.FromContent(Root);
            }
        }

        public static Locale ProjectLocale
        {
            get
            {
                var locales = AvailableLocales.Locales;
                if (s_project == null || !locales.Contains(s_project)) s_project = locales.Count > 0 ? locales[0] : null;
                return s_project;
            }
            set => s_project = value;
        }

        public static Locale SelectedLocale
        {
            get
            {
                // With nothing selected, this stub takes the first available locale and never
                // consults CommandLineLocaleSelector or SystemLocaleSelector. Unity asks its
                // startup locale selectors in turn and falls back to the project locale.
                if (s_selected == null)
                {
                    var locales = AvailableLocales.Locales;
                    s_selected = locales.Count > 0 ? locales[0] : null;
                }
                return s_selected;
            }
            set
            {
                Hook();
                var previous = s_selected;
                s_selected = value;
                if (!ReferenceEquals(previous, value) && !(previous != null && value != null && previous.Identifier == value.Identifier))
                    SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase
        {
            get
            {
                Hook();
                return s_database ??= new LocalizedStringDatabase();
            }
        }
    }

    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        internal static LocalesProvider FromContent(string root)
        {
            var provider = new LocalesProvider();
            if (root == null) return provider;
            IEnumerable<string> codes;
            var list = Path.Combine(root, "locales.txt");
            if (File.Exists(list))
                codes = File.ReadAllLines(list).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"));
            else
                codes = Directory.EnumerateDirectories(root)
                    .SelectMany(d => Directory.EnumerateFiles(d, "*.json"))
                    .Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(c => c, StringComparer.Ordinal);
            foreach (var code in codes.Distinct(StringComparer.Ordinal)) provider.Locales.Add(Locale.Create(code));
            return provider;
        }

        internal Locale GetLocale(LocaleIdentifier id) => Locales.FirstOrDefault(l => l != null && l.Identifier == id);
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string table, string code), StringTable> _tables = new();

        internal StringTable FindTable(string tableName, Locale locale)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            if (string.IsNullOrEmpty(tableName) || locale == null) return null;
            var code = locale.Identifier.Code;
            if (_tables.TryGetValue((tableName, code), out var table)) return table;
            var root = LocalizationSettings.Root;
            var file = root == null ? null : Path.Combine(root, tableName, code + ".json");
            if (file == null || !File.Exists(file)) return null;
            table = ScriptableObject.CreateInstance<StringTable>();
            table.name = $"{tableName}_{code}";
            table.TableCollectionName = tableName;
            table.LocaleIdentifier = locale.Identifier;
            foreach (var property in JObject.Parse(File.ReadAllText(file)).Properties())
                table.Add(property.Name, property.Value.Type == JTokenType.Null ? null : property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString());
            _tables[(tableName, code)] = table;
            return table;
        }

        public AsyncOperationHandle<StringTable> GetTableAsync(string tableReference, Locale locale = null)
        {
            var op = new AddressablesOperation($"GetTableAsync({tableReference})");
            try
            {
                var table = FindTable(tableReference, locale);
                if (table == null)
                    op.Complete(null, AsyncOperationStatus.Failed, new Exception($"Could not find a StringTable named '{tableReference}' for locale '{(locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code}'."));
                else
                    op.Complete(table, AsyncOperationStatus.Succeeded, null);
            }
            catch (Exception e)
            {
                op.Complete(null, AsyncOperationStatus.Failed, e);
            }
            return new AsyncOperationHandle<StringTable>(op);
        }

        public string GetLocalizedString(string tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            var entry = FindTable(tableReference, locale)?.GetEntry(tableEntryReference);
            return entry != null ? entry.GetLocalizedString() : $"No translation found for '{tableEntryReference.Describe()}' in {tableReference}";
        }
    }

    public class CommandLineLocaleSelector
    {
        private const string CommandLineArgument = "-language=";

        public Locale GetStartupLocale(LocalesProvider availableLocales)
        {
            if (availableLocales == null) return null;
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (!arg.StartsWith(CommandLineArgument, StringComparison.OrdinalIgnoreCase)) continue;
                var code = arg.Substring(CommandLineArgument.Length).Trim();
                return availableLocales.GetLocale(code);
            }
            return null;
        }
    }

    public class SystemLocaleSelector
    {
        public Locale GetStartupLocale(LocalesProvider availableLocales)
        {
            if (availableLocales == null) return null;
            for (var culture = CultureInfo.CurrentUICulture; culture != null && !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                var found = availableLocales.GetLocale(culture.Name);
                if (found != null) return found;
            }
            return null;
        }
    }
}

// Stand-in for Utage (visual-novel engine): scenario data, commands and character settings, read from tab-separated scenario books in content/Utage; a label no book names is not found.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Utage
{
    /// <summary>
    /// Books load once, on the first SettingDataManager or FindScenarioData call, and are never
    /// reloaded. A book whose name starts with Character fills the character rows, and the first
    /// row for a key wins in ordinal file order. Every other book becomes one scenario keyed by its
    /// file name, so a .txt book replaces a .tsv book of the same name. Labels are searched across
    /// scenarios, and the first scenario that holds the label wins.
    /// </summary>
    public enum AdvColumnName
    {
        Command, DisplayName,
    }

    public interface IAdvCommandTexts
    {
        string[] GetTextStrings();
    }

    public abstract class AdvCommand
    {
        internal Dictionary<string, string> Cells { get; }

        protected AdvCommand(Dictionary<string, string> cells)
        {
            Cells = cells ?? new Dictionary<string, string>();
        }

        public T ParseCellOptional<T>(AdvColumnName columnName, T defaultVal)
        {
            string cell = Cell(columnName.ToString());
            if (string.IsNullOrEmpty(cell)) return defaultVal;
            try
            {
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type == typeof(string)) return (T)(object)cell;
                if (type.IsEnum) return (T)Enum.Parse(type, cell, true);
                return (T)Convert.ChangeType(cell, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            {
                return defaultVal;
            }
        }

        internal string Cell(string column) => Cells.TryGetValue(column, out var value) ? value : string.Empty;

        // The text in the current language's column (named after the language, or Text_<language>), else the Text column.
        internal string LocalizedCell(string column)
        {
            string language = LanguageManagerBase.Instance ? LanguageManagerBase.Instance.CurrentLanguage : null;
            if (!string.IsNullOrEmpty(language))
            {
                string localized = column == "Text" ? Cell(language) : string.Empty;
                if (string.IsNullOrEmpty(localized)) localized = Cell(column + "_" + language);
                if (!string.IsNullOrEmpty(localized)) return localized;
            }
            return Cell(column);
        }
    }

    public class AdvCommandText : AdvCommand, IAdvCommandTexts
    {
        public AdvCommandText(Dictionary<string, string> cells) : base(cells) { }

        public string ParseCellLocalizedText() => LocalizedCell("Text");

        public string[] GetTextStrings()
        {
            string text = ParseCellLocalizedText();
            return string.IsNullOrEmpty(text) ? Array.Empty<string>() : new[] { text };
        }
    }

    public class AdvCommandCharacter : AdvCommand
    {
        public AdvCommandCharacter(Dictionary<string, string> cells) : base(cells) { }
    }

    public class AdvCommandBgm : AdvCommand
    {
        public AdvCommandBgm(Dictionary<string, string> cells) : base(cells) { }
    }

    internal sealed class AdvCommandOther : AdvCommand
    {
        public AdvCommandOther(Dictionary<string, string> cells) : base(cells) { }
    }

    public class AdvScenarioPageData
    {
        public List<AdvCommand> CommandList { get; } = new List<AdvCommand>();
    }

    public class AdvScenarioLabelData
    {
        public string ScenarioLabel { get; }
        public List<AdvScenarioPageData> PageDataList { get; } = new List<AdvScenarioPageData>();

        internal AdvScenarioLabelData(string label)
        {
            ScenarioLabel = label;
        }
    }

    public class AdvScenarioData
    {
        public string Name { get; }
        internal Dictionary<string, AdvScenarioLabelData> Labels { get; } = new Dictionary<string, AdvScenarioLabelData>();

        internal AdvScenarioData(string name)
        {
            Name = name;
        }
    }

    public class AdvCharacterSetting
    {
        internal Dictionary<string, Dictionary<string, string>> Rows { get; } = new Dictionary<string, Dictionary<string, string>>();

        public bool Contains(string key) => key != null && Rows.ContainsKey(key);
    }

    public class AdvSettingDataManager
    {
        public AdvCharacterSetting CharacterSetting { get; } = new AdvCharacterSetting();
    }

    public class AdvCharacterInfo
    {
        public string Label { get; private set; }
        public string NameText { get; private set; }
        public string LocalizeNameText { get; private set; }

        // The character is the command's display name (or its Arg1); its name comes from the character setting, localized.
        public static AdvCharacterInfo Create(AdvCommand command, AdvSettingDataManager dataManager)
        {
            if (command == null) return null;
            string label = command.Cell("DisplayName");
            if (string.IsNullOrEmpty(label)) label = command.Cell("Arg1");
            if (string.IsNullOrEmpty(label)) return null;
            var info = new AdvCharacterInfo { Label = label, NameText = label, LocalizeNameText = label };
            if (dataManager?.CharacterSetting != null && dataManager.CharacterSetting.Rows.TryGetValue(label, out var row))
            {
                row.TryGetValue("NameText", out var nameText);
                if (!string.IsNullOrEmpty(nameText)) info.NameText = nameText;
                string language = LanguageManagerBase.Instance ? LanguageManagerBase.Instance.CurrentLanguage : null;
                string localized = null;
                if (!string.IsNullOrEmpty(language) && !row.TryGetValue("NameText_" + language, out localized))
                    row.TryGetValue(language, out localized);
                info.LocalizeNameText = !string.IsNullOrEmpty(localized) ? localized : info.NameText;
            }
            return info;
        }
    }

    public class AdvDataManager : MonoBehaviour
    {
        private Dictionary<string, AdvScenarioData> scenarios;
        private AdvSettingDataManager settingDataManager;

        public AdvSettingDataManager SettingDataManager
        {
            get
            {
                EnsureLoaded();
                return settingDataManager;
            }
        }

        public AdvScenarioData FindScenarioData(string label)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(label)) return null;
            if (label[0] == '*') label = label.Substring(1);
            foreach (var scenario in scenarios.Values)
                if (scenario.Labels.ContainsKey(label)) return scenario;
            return null;
        }

        public AdvScenarioLabelData FindScenarioLabelData(string label)
        {
            var scenario = FindScenarioData(label);
            if (scenario == null) return null;
            if (label[0] == '*') label = label.Substring(1);
            return scenario.Labels[label];
        }

        // Scenario books: content/Utage/*.tsv (or .txt), a header row of column names, then rows; a Command cell
        // "*Label" opens a label, a row with Text ends a page. A book named Character*.tsv is the character setting.
        private void EnsureLoaded()
        {
            if (scenarios != null) return;
            scenarios = new Dictionary<string, AdvScenarioData>();
            settingDataManager = new AdvSettingDataManager();
            string dir = ContentStore.FindDirectory("Utage");
            if (dir == null) return;
            var files = new List<string>(Directory.GetFiles(dir, "*.tsv", SearchOption.AllDirectories));
            files.AddRange(Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories));
            files.Sort(StringComparer.Ordinal);
            foreach (string file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                var rows = ReadRows(file);
                if (name.StartsWith("Character", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var row in rows)
                        if (row.TryGetValue("Character", out var key) && !string.IsNullOrEmpty(key) && !settingDataManager.CharacterSetting.Rows.ContainsKey(key))
                            settingDataManager.CharacterSetting.Rows[key] = row;
                    continue;
                }
                scenarios[name] = ParseScenario(name, rows);
            }
        }

        /// <summary>
        /// Rows before the first label, and rows whose Command starts with //, are skipped. An
        /// empty or Character command adds a character command when Arg1 is set, and a text command
        /// that closes the page when Text is set. A row with neither still opens an empty page.
        /// </summary>
        private static AdvScenarioData ParseScenario(string name, List<Dictionary<string, string>> rows)
        {
            var scenario = new AdvScenarioData(name);
            AdvScenarioLabelData label = null;
            AdvScenarioPageData page = null;
            foreach (var row in rows)
            {
                row.TryGetValue("Command", out var command);
                command = command?.Trim() ?? string.Empty;
                if (command.StartsWith("*", StringComparison.Ordinal))
                {
                    label = new AdvScenarioLabelData(command.Substring(1));
                    scenario.Labels[label.ScenarioLabel] = label;
                    page = null;
                    continue;
                }
                if (label == null || command.StartsWith("//", StringComparison.Ordinal)) continue;
                if (page == null)
                {
                    page = new AdvScenarioPageData();
                    label.PageDataList.Add(page);
                }
                row.TryGetValue("Arg1", out var arg1);
                row.TryGetValue("Text", out var text);
                if (command.Length == 0 || command.Equals("Character", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(arg1)) page.CommandList.Add(new AdvCommandCharacter(row));
                    if (!string.IsNullOrEmpty(text))
                    {
                        page.CommandList.Add(new AdvCommandText(row));
                        page = null;
                    }
                }
                else if (command.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    page.CommandList.Add(new AdvCommandText(row));
                    page = null;
                }
                else if (command.Equals("Bgm", StringComparison.OrdinalIgnoreCase))
                    page.CommandList.Add(new AdvCommandBgm(row));
                else
                    page.CommandList.Add(new AdvCommandOther(row));
            }
            return scenario;
        }

        private static List<Dictionary<string, string>> ReadRows(string file)
        {
            var rows = new List<Dictionary<string, string>>();
            string[] header = null;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0) continue;
                string[] cells = line.Split('\t');
                if (header == null)
                {
                    header = cells;
                    continue;
                }
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < header.Length; i++)
                    row[header[i].Trim()] = i < cells.Length ? cells[i].Replace("\\n", "\n") : string.Empty;
                rows.Add(row);
            }
            return rows;
        }
    }
}

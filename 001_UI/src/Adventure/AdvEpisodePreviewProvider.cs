/*
 * Builds a short speaker-and-line preview for an episode by scanning its scenario in the loaded
 * ADV engine data. GetPreview resolves the episode's scenario label and walks its pages and
 * commands in order. Along the way it tracks the latest speaker named by character commands. It
 * returns the first text command with non-blank dialogue and caches that result per episode and
 * language. The static helpers normalize the label, build the cache key, and pull names and text
 * out of commands.
 */
using Adventure.EpisodeManagement;
using Adventure.Engine;
using System.Collections.Generic;
using System.Linq;
using Utage;

namespace Adventure
{
    public sealed class AdvEpisodePreviewProvider
    {
        private readonly ZalraliaAdvEngineController _advEngineController;

        /// <summary>
        /// Holds only successful previews, keyed by MakeCacheKey. Failed lookups return default
        /// without adding an entry, so they are recomputed on every call.
        /// </summary>
        private readonly Dictionary<string, AdvEpisodePreview> _cache = new();

        public AdvEpisodePreviewProvider(ZalraliaAdvEngineController advEngineController)
        {
            _advEngineController = advEngineController;
        }

        public AdvEpisodePreview GetPreview(EpisodeDefinition definition)
        {
            // A missing definition, or a destroyed controller or engine (Unity's object null
            // check), yields default instead of throwing.
            if (definition == null || !_advEngineController || !_advEngineController.AdvEngine)
            {
                return default;
            }

            var cacheKey = MakeCacheKey(definition.episodeId);
            if (_cache.TryGetValue(cacheKey, out var cachedPreview))
            {
                return cachedPreview;
            }

            var dataManager = _advEngineController.AdvEngine.DataManager;
            var settingDataManager = dataManager.SettingDataManager;
            // Labels are looked up without leading asterisks, so "*ep01" is searched as "ep01" and
            // "**ep01" also becomes "ep01".
            var label = dataManager.FindScenarioLabelData(NormalizeScenarioLabel(definition.ScenarioLabel));
            if (label == null)
            {
                return default;
            }

            // Carries the speaker from the last character command forward, so a text line with no
            // display name of its own still gets a speaker.
            var lastSpeakerName = string.Empty;
            foreach (var page in label.PageDataList)
            {
                foreach (var command in page.CommandList)
                {
                    if (command is AdvCommandCharacter character)
                    {
                        lastSpeakerName = ExtractSpeakerName(character, lastSpeakerName, settingDataManager);
                        continue;
                    }

                    if (command is AdvCommandText textCommand)
                    {
                        var dialogue = ExtractDialogue(textCommand);
                        if (string.IsNullOrWhiteSpace(dialogue))
                        {
                            continue;
                        }

                        // The text command's own display name takes priority, and lastSpeakerName
                        // is only the fallback.
                        var preview = new AdvEpisodePreview(
                            ExtractSpeakerName(textCommand, lastSpeakerName, settingDataManager),
                            dialogue
                        );

                        _cache[cacheKey] = preview;
                        return preview;
                    }
                }
            }

            // When the whole label has no non-blank text, default is returned and nothing is
            // cached.
            return default;
        }

        private static string NormalizeScenarioLabel(string scenarioLabel)
        {
            if (string.IsNullOrWhiteSpace(scenarioLabel))
            {
                return string.Empty;
            }

            return scenarioLabel.TrimStart('*');
        }

        private static string MakeCacheKey(EpisodeId episodeId)
        {
            // Because the key includes the current language, a language switch misses the cache
            // and builds a freshly localized preview. A missing LanguageManagerBase instance gives
            // a key ending in ":".
            return episodeId.Value + ":" + (LanguageManagerBase.Instance?.CurrentLanguage ?? string.Empty);
        }

        private static string ExtractSpeakerName(AdvCommand command, string fallback, AdvSettingDataManager settingDataManager)
        {
            // Order of choice: for text commands, the DisplayName cell (localized) or else the
            // fallback. For other commands, the first non-blank string from IAdvCommandTexts, then
            // the raw DisplayName, then the fallback.
            var rawName = command.ParseCellOptional<string>(AdvColumnName.DisplayName, string.Empty);
            if (command is AdvCommandText)
            {
                return string.IsNullOrWhiteSpace(rawName)
                    ? fallback
                    : LocalizeSpeakerName(command, rawName, settingDataManager);
            }

            if (command is IAdvCommandTexts texts)
            {
                var firstText = texts.GetTextStrings().FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
                if (!string.IsNullOrWhiteSpace(firstText))
                {
                    return firstText;
                }
            }

            if (!string.IsNullOrWhiteSpace(rawName))
            {
                return rawName;
            }

            return fallback;
        }

        private static string LocalizeSpeakerName(AdvCommand command, string rawName, AdvSettingDataManager settingDataManager)
        {
            if (string.IsNullOrWhiteSpace(rawName))
            {
                return string.Empty;
            }

            var setting = settingDataManager?.CharacterSetting;
            // Names not registered in the character setting are shown exactly as written in the
            // scenario.
            if (setting == null || !setting.Contains(rawName))
            {
                return rawName;
            }

            // Falls back to the raw name when the created info, or its localized name, is null or
            // blank.
            var characterInfo = AdvCharacterInfo.Create(command, settingDataManager);
            return !string.IsNullOrWhiteSpace(characterInfo?.LocalizeNameText)
                ? characterInfo.LocalizeNameText
                : rawName;
        }

        private static string ExtractDialogue(AdvCommandText textCommand)
        {
            // Uses the first non-blank text string, and only parses the localized text cell when
            // there is none.
            var firstText = textCommand.GetTextStrings().FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
            return !string.IsNullOrWhiteSpace(firstText)
                ? firstText
                : textCommand.ParseCellLocalizedText();
        }
    }
}

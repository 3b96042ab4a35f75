/*
 * Keeps the save record's difficulty unlocks, patron lists and per-device key bindings consistent
 * by repairing stored values before they are read or written. Difficulties are handled as indices
 * into DifficultyOrder: a cleared difficulty unlocks the one after it up to Hell3, and Inferno
 * tiers come from a separately stored set. The older index fields are rebuilt from the newer
 * fields, and the older fields are converted back when only they are present. Key configs live in
 * one dictionary per KeyConfigMode, which EnsureKeyConfigs migrates, prunes, fills and validates
 * against that mode's definitions. ApplyKeyConfig runs this repair for both modes before
 * projecting bindings onto input actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Input;
using Input.PlayerAction;
using Input.PermanentAction;
using BaseSystem;
using GameRule;

namespace Utility.SaveData
{
    public partial record GameData
    {
        /// <summary>
        /// Sanitizes the requested difficulty, then clamps its index between Hell1 and the highest
        /// index unlocked for this mission. A difficulty missing from DifficultyOrder yields Hell1.
        /// For example, with Hell1 at index i and a mission whose best clear is also at i, the
        /// maximum is i+1, so a request for any later entry comes back as DifficultyOrder[i+1].
        /// </summary>
        private GameState.Difficulty ClampSpecialMissionSelectableDifficulty(
            SpecialMission.MissionType missionType,
            GameState.Difficulty difficulty)
        {
            difficulty = SanitizeSpecialMissionDifficulty(difficulty);

            if (!TryGetDifficultyIndex(difficulty, out var selectedIndex))
            {
                return GameState.Difficulty.Hell1;
            }

            var minIndex = GetDifficultyIndex(GameState.Difficulty.Hell1);
            var maxIndex = CalculateMaxUnlockedSpecialMissionDifficultyIndex(missionType);
            return DifficultyOrder[Mathf.Clamp(selectedIndex, minIndex, maxIndex)];
        }

        /// <summary>
        /// Reckoning can only be played at Inferno1 or higher. The maximum is raised to at least
        /// Inferno1's index, so Inferno1 stays selectable even when the unlock calculation reports
        /// something lower, such as before any Inferno tier is unlocked.
        /// </summary>
        private GameState.Difficulty ClampReckoningSelectableDifficulty(GameState.Difficulty difficulty)
        {
            difficulty = SanitizeDifficulty(difficulty);

            if (!TryGetDifficultyIndex(difficulty, out var selectedIndex))
            {
                return GameState.Difficulty.Inferno1;
            }

            var minIndex = GetDifficultyIndex(GameState.Difficulty.Inferno1);
            var maxIndex = Math.Max(minIndex, CalculateMaxUnlockedDifficultyIndex());
            return DifficultyOrder[Mathf.Clamp(selectedIndex, minIndex, maxIndex)];
        }

        /// <summary>
        /// Keeps a stored index within 0 through Inferno3's index, so reading DifficultyOrder with
        /// it cannot go past the highest included tier.
        /// </summary>
        private static int ClampDifficultyIndex(int index)
        {
            return Mathf.Clamp(index, 0, GetMaxIncludedDifficultyIndex());
        }

        private static int GetMaxIncludedDifficultyIndex()
        {
            return GetDifficultyIndex(GameState.Difficulty.Inferno3);
        }

        /// <summary>
        /// Array.IndexOf returns -1 for a value not in DifficultyOrder, and the method reports
        /// false in that case.
        /// </summary>
        private static bool TryGetDifficultyIndex(
            GameState.Difficulty difficulty,
            out int index)
        {
            index = Array.IndexOf(DifficultyOrder, difficulty);
            return index >= 0;
        }

        /// <summary>
        /// Falls back to 0, the first entry, when the difficulty is not in DifficultyOrder. Callers
        /// that need to tell a missing value apart from index 0 use TryGetDifficultyIndex.
        /// </summary>
        private static int GetDifficultyIndex(GameState.Difficulty difficulty)
        {
            return TryGetDifficultyIndex(difficulty, out var index)
                ? index
                : 0;
        }

        /// <summary>
        /// Normal-mode unlocks come from two sources: the entry after the best cleared difficulty,
        /// capped at Hell3, and the highest unlocked Inferno tier. The result is the larger of the
        /// two, capped at Inferno3. For example, if the best clear is at index 2, Hell3 is at 5 and
        /// no Inferno tier is unlocked (-1), the result is 3.
        /// </summary>
        private int CalculateMaxUnlockedDifficultyIndex(
            GameState.Difficulty? additionalInfernoUnlock = null)
        {
            // With nothing cleared yet, only the first entry of DifficultyOrder is unlocked.
            var clearedUnlockIndex = 0;

            if (_hasClearedDifficulty && TryGetDifficultyIndex(_maxClearedDifficulty, out var clearedIndex))
            {
                var maxHellIndex = GetDifficultyIndex(GameState.Difficulty.Hell3);
                clearedUnlockIndex = Math.Min(clearedIndex + 1, maxHellIndex);
            }

            var unlockedInfernoIndex = GetMaxUnlockedInfernoDifficultyIndex(additionalInfernoUnlock);
            return Math.Min(Math.Max(clearedUnlockIndex, unlockedInfernoIndex), GetMaxIncludedDifficultyIndex());
        }

        /// <summary>
        /// Special missions start at Hell1 instead of index 0. The -1 sentinel means Inferno
        /// unlocks are ignored until this mission has been cleared at Hell3 or beyond.
        /// additionalInfernoUnlock lets a caller include an Inferno unlock that has not yet been
        /// stored.
        /// </summary>
        private int CalculateMaxUnlockedSpecialMissionDifficultyIndex(
            SpecialMission.MissionType missionType,
            GameState.Difficulty? additionalInfernoUnlock = null)
        {
            var maxHellIndex = GetDifficultyIndex(GameState.Difficulty.Hell3);
            var firstSpecialMissionIndex = GetDifficultyIndex(GameState.Difficulty.Hell1);
            var clearedUnlockIndex = firstSpecialMissionIndex;
            int unlockedInfernoIndex = -1;

            // The raw stored value is sanitized before its index lookup, so a value that fails
            // sanitization cannot select an index outside the special-mission range.
            if (TryGetSpecialMissionMaxClearedDifficultyRaw(missionType, out var maxClearedDifficulty) &&
                TryGetDifficultyIndex(SanitizeSpecialMissionDifficulty(maxClearedDifficulty), out var clearedIndex))
            {
                // Math.Max keeps the unlock at Hell1 or above even if the stored clear sits below
                // Hell1, and Math.Min stops plain clears from reaching past Hell3.
                clearedUnlockIndex = Math.Min(Math.Max(clearedIndex + 1, firstSpecialMissionIndex), maxHellIndex);
                if (clearedIndex >= maxHellIndex)
                {
                    unlockedInfernoIndex = GetMaxUnlockedInfernoDifficultyIndex(additionalInfernoUnlock);
                }
            }

            return Math.Min(Math.Max(clearedUnlockIndex, unlockedInfernoIndex), GetMaxIncludedDifficultyIndex());
        }

        /// <summary>
        /// Returns the highest DifficultyOrder index among the stored Inferno unlocks and the
        /// optional extra one, or -1 when there are none. The extra difficulty counts only if it is
        /// an Inferno tier and the build includes it.
        /// </summary>
        private int GetMaxUnlockedInfernoDifficultyIndex(
            GameState.Difficulty? additionalInfernoUnlock = null)
        {
            // Runs before _unlockedInfernoDifficulties is enumerated below.
            EnsureUnlockedInfernoDifficulties();

            var maxIndex = additionalInfernoUnlock is { } extraInferno &&
                           GameState.DifficultyRules.IsInferno(extraInferno) &&
                           BuildContentPolicy.IsDifficultyIncluded(extraInferno)
                ? GetDifficultyIndex(extraInferno)
                : -1;

            foreach (var difficulty in _unlockedInfernoDifficulties)
            {
                // Stored entries that are not in DifficultyOrder are skipped instead of counting
                // as index 0.
                if (TryGetDifficultyIndex(difficulty, out var difficultyIndex))
                {
                    maxIndex = Math.Max(maxIndex, difficultyIndex);
                }
            }

            return maxIndex;
        }

        /// <summary>
        /// Adds every Inferno tier from Inferno1's index through maxIndex to the stored set and
        /// keeps the existing entries. The HashSet removes duplicates, and the loop stops at the
        /// end of DifficultyOrder when maxIndex points past it.
        /// </summary>
        private void UnlockInfernoDifficultiesUpToIndex(int maxIndex)
        {
            EnsureUnlockedInfernoDifficulties();

            var firstInfernoIndex = GetDifficultyIndex(GameState.Difficulty.Inferno1);
            // An index below Inferno1 covers no Inferno tier, so the stored array is left as it
            // is.
            if (maxIndex < firstInfernoIndex)
            {
                return;
            }

            var unlockedDifficulties = new HashSet<GameState.Difficulty>(_unlockedInfernoDifficulties);
            for (var i = firstInfernoIndex; i <= maxIndex && i < DifficultyOrder.Length; i++)
            {
                var difficulty = DifficultyOrder[i];
                if (GameState.DifficultyRules.IsInferno(difficulty))
                {
                    unlockedDifficulties.Add(difficulty);
                }
            }

            // The array is sorted by the enum's numeric value, not by DifficultyOrder position, so
            // the same set always produces the same order.
            _unlockedInfernoDifficulties = unlockedDifficulties
                .OrderBy(difficulty => (int)difficulty)
                .ToArray();
        }

        /// <summary>
        /// Rebuilds the older fields from the current state. The pending notice is stored as
        /// index+1 so that 0 can mean no pending notice. For example, a pending difficulty at index
        /// 3 is written as 4.
        /// </summary>
        private void SyncLegacyDifficultyFields()
        {
            _maxUnlockedDifficultyIndex = CalculateMaxUnlockedDifficultyIndex();
            _pendingDifficultyUnlockNoticeValue = _hasPendingDifficultyUnlockNotice
                ? GetDifficultyIndex(_pendingDifficultyUnlockNotice) + 1
                : 0;
        }

        /// <summary>
        /// Converts the older fields only when the matching newer flag is unset, so a save that
        /// already has the newer fields is left unchanged. The older max-unlocked index counts as
        /// one past the best clear. For example, a stored 4 unlocks any Inferno tiers up to index 4
        /// and records index 3 as cleared, unless Hell3's index is lower.
        /// </summary>
        private void MigrateLegacyDifficultyFieldsIfNeeded()
        {
            if (!_hasClearedDifficulty && _maxUnlockedDifficultyIndex > 0)
            {
                var maxLegacyDifficultyIndex = ClampDifficultyIndex(_maxUnlockedDifficultyIndex);
                UnlockInfernoDifficultiesUpToIndex(maxLegacyDifficultyIndex);
                _hasClearedDifficulty = true;
                var maxHellDifficultyIndex = GetDifficultyIndex(GameState.Difficulty.Hell3);
                _maxClearedDifficulty =
                    DifficultyOrder[Math.Min(maxLegacyDifficultyIndex - 1, maxHellDifficultyIndex)];
            }

            // Reverses the +1 encoding written by SyncLegacyDifficultyFields, then clamps the
            // result into the included range.
            if (!_hasPendingDifficultyUnlockNotice && _pendingDifficultyUnlockNoticeValue > 0)
            {
                var pendingIndex = ClampDifficultyIndex(_pendingDifficultyUnlockNoticeValue - 1);
                _hasPendingDifficultyUnlockNotice = true;
                _pendingDifficultyUnlockNotice = DifficultyOrder[pendingIndex];
            }
        }

        /// <summary>
        /// Returns an empty array for null input. Otherwise it drops null and empty IDs, removes
        /// duplicates and sorts with the default string comparer, which depends on the current
        /// culture.
        /// </summary>
        private static string[] SanitizePerkIDs(IEnumerable<string> perkIDs)
        {
            return perkIDs == null
                ? Array.Empty<string>()
                : perkIDs
                    .Where(perkID => !string.IsNullOrEmpty(perkID))
                    .Distinct()
                    .OrderBy(perkID => perkID)
                    .ToArray();
        }

        /// <summary>
        /// Works like SanitizePerkIDs, but deduplicates and sorts with ordinal comparison, so the
        /// resulting order does not depend on the current culture.
        /// </summary>
        private static string[] CanonicalizeStableIDs(IEnumerable<string> ids)
        {
            return ids == null
                ? Array.Empty<string>()
                : ids
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Distinct(System.StringComparer.Ordinal)
                    .OrderBy(id => id, System.StringComparer.Ordinal)
                    .ToArray();
        }

        /// <summary>
        /// A missing or empty list is replaced by a copy of INITIAL_CONTACT_PATRONS. Clone gives
        /// this record its own array, so later writes to it do not change the static default.
        /// </summary>
        private void EnsureUnlockedPatrons()
        {
            if (_unlockedPatrons == null || _unlockedPatrons.Length == 0)
            {
                _unlockedPatrons = (Patron[])Patrons.INITIAL_CONTACT_PATRONS.Clone();
                return;
            }

            _unlockedPatrons = SanitizeUnlockedPatrons(_unlockedPatrons);
        }

        /// <summary>
        /// A selection must have exactly three patrons, each included in the build, already
        /// unlocked and not repeated. If any check fails, the whole selection is replaced by the
        /// default trio. The unlocked list is repaired first because the membership check reads it.
        /// </summary>
        private void EnsureSelectedPatrons()
        {
            EnsureUnlockedPatrons();

            if (_selectedPatrons == null || _selectedPatrons.Length != 3)
            {
                _selectedPatrons = new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan };
                return;
            }

            var selectedUnique = new HashSet<Patron>();
            foreach (var patron in _selectedPatrons)
            {
                if (!BuildContentPolicy.IsPatronIncluded(patron) ||
                    Array.IndexOf(_unlockedPatrons, patron) < 0 ||
                    !selectedUnique.Add(patron))
                {
                    _selectedPatrons = new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan };
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a list with the initial contact patrons first, then the saved ones, keeping only
        /// the first occurrence of each. A patron is kept only if the build includes it and it is
        /// an implemented contact patron. Null input yields just the valid initial patrons.
        /// </summary>
        private static Patron[] SanitizeUnlockedPatrons(Patron[] patrons)
        {
            var result = new List<Patron>();
            void AddIfValid(Patron patron)
            {
                if (!BuildContentPolicy.IsPatronIncluded(patron))
                {
                    return;
                }

                if (!Patrons.IsImplementedContactPatron(patron))
                {
                    return;
                }

                if (!result.Contains(patron))
                {
                    result.Add(patron);
                }
            }

            foreach (var patron in Patrons.INITIAL_CONTACT_PATRONS)
            {
                AddIfValid(patron);
            }

            if (patrons != null)
            {
                foreach (var patron in patrons)
                {
                    AddIfValid(patron);
                }
            }

            return result.ToArray();
        }
        /// <summary>
        /// Both modes are repaired before the projection, so it reads fully validated dictionaries
        /// whichever mode changed.
        /// </summary>
        public void ApplyKeyConfig()
        {
            EnsureKeyConfigs(KeyConfigMode.Keyboard);
            EnsureKeyConfigs(KeyConfigMode.Gamepad);
            ApplyConfiguredBindingProjection();
        }

        /// <summary>
        /// Each Erase removes the binding at index 0 and shifts the rest down, so erasing index 0
        /// repeatedly empties the action.
        /// </summary>
        private static void ClearAllBindings(InputAction action)
        {
            while (action.bindings.Count > 0)
            {
                action.ChangeBinding(0).Erase();
            }
        }

        /// <summary>
        /// Collects the primary key of every keyboard config that has modifiers, meaning more than
        /// one comma-separated part, when that key can use an exact modifier composite. The set
        /// ignores case, so paths that differ only in letter case count as one.
        /// </summary>
        private HashSet<string> GetExactRequiredKeyboardPaths()
        {
            var exactRequiredKeyboardPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var config in _keyboardKeyConfigs.Values)
            {
                var paths = ParseKeyboardKeyPath(config.keyPath);
                if (paths.Length <= 1)
                {
                    continue;
                }

                var primaryPath = paths[0];
                if (KeyConfigBindingUtility.CanUseExactKeyboardModifierComposite(primaryPath))
                {
                    exactRequiredKeyboardPaths.Add(primaryPath);
                }
            }

            return exactRequiredKeyboardPaths;
        }

        /// <summary>
        /// Splits a stored keyboard path on commas, normalizes each trimmed part and drops empty
        /// parts. The first element is the primary key, and the rest are the modifiers that
        /// IsValidKeyConfigData requires after it.
        /// </summary>
        private static string[] ParseKeyboardKeyPath(string keyPath)
        {
            return keyPath.Split(',')
                .Select(part => NormalizeKeyboardKeyConfigPathPart(part.Trim()))
                .Where(part => !string.IsNullOrEmpty(part))
                .ToArray();
        }

        private static string NormalizeKeyboardKeyConfigPathPart(string path)
        {
            return KeyConfigBindingUtility.NormalizeKeyboardModifierPath(
                KeyConfigBindingUtility.NormalizeInputPath(path));
        }

        /// <summary>
        /// True for any keyboard path, and also for any path found in the set built by
        /// GetExactRequiredKeyboardPaths.
        /// </summary>
        private static bool ShouldUseExactKeyboardModifierComposite(
            string path,
            HashSet<string> exactRequiredKeyboardPaths)
        {
            return KeyConfigBindingUtility.IsKeyboardPath(path) || exactRequiredKeyboardPaths.Contains(path);
        }

        /// <summary>
        /// Actions without a definition for this mode are ignored. The new path is normalized
        /// before it is checked, and an invalid binding resets the action to its default instead of
        /// keeping the previous value. This method does not call ApplyKeyConfig.
        /// </summary>
        public void SetKeyConfig(GameActions inGameAction, string newKeyName, string newKcPath, KeyConfigMode mode)
        {
            EnsureKeyConfigs(mode);
            if (!TryGetDefinition(mode, inGameAction, out var definition))
            {
                return;
            }

            var config = new KeyConfigData(NormalizeKeyConfigPath(mode, newKcPath), newKeyName);
            GetKeyConfigDict(mode)[inGameAction] = IsValidKeyConfigData(mode, config, definition)
                ? config
                : new KeyConfigData(definition.defaultKeyPath, definition.defaultKeyName);
        }

        /// <summary>
        /// "---" is the placeholder both when the action has no entry and when its stored name is
        /// null.
        /// </summary>
        public string GetKeyConfigName(GameActions inGameAction, KeyConfigMode mode)
        {
            EnsureKeyConfigs(mode);
            return GetKeyConfigDict(mode).TryGetValue(inGameAction, out var config)
                ? config.keyName ?? "---"
                : "---";
        }

        public string GetKeyConfigPath(GameActions gameAction, KeyConfigMode mode)
        {
            EnsureKeyConfigs(mode);
            return GetKeyConfigDict(mode).TryGetValue(gameAction, out var config)
                ? config.keyPath
                : string.Empty;
        }

        /// <summary>
        /// When the action has no entry, returns an empty path with the same "---" placeholder name
        /// used by GetKeyConfigName.
        /// </summary>
        public KeyConfigData GetKeyConfigData(GameActions gameAction, KeyConfigMode mode)
        {
            EnsureKeyConfigs(mode);
            return GetKeyConfigDict(mode).TryGetValue(gameAction, out var config)
                ? config
                : new KeyConfigData(string.Empty, "---");
        }

        /// <summary>
        /// Only the given mode is reset, but ApplyKeyConfig then repairs and projects both modes.
        /// </summary>
        public void ResetKeyConfig(KeyConfigMode mode)
        {
            ResetKeyConfigDefaults(mode);
            ApplyKeyConfig();
        }

        /// <summary>
        /// Clearing first removes entries for actions that no longer have a definition, then each
        /// defined action gets its default binding.
        /// </summary>
        private void ResetKeyConfigDefaults(KeyConfigMode mode)
        {
            var config = GetKeyConfigDict(mode);
            var definitions = GetDefinitions(mode);
            config.Clear();
            foreach (var definition in definitions)
            {
                config[definition.gameAction] = new KeyConfigData(definition.defaultKeyPath, definition.defaultKeyName);
            }
        }

        /// <summary>
        /// Creates the dictionary on first use. Any mode other than Keyboard uses the gamepad
        /// dictionary.
        /// </summary>
        private Dictionary<GameActions, KeyConfigData> GetKeyConfigDict(KeyConfigMode mode)
        {
            if (mode == KeyConfigMode.Keyboard)
            {
                return _keyboardKeyConfigs ??= new Dictionary<GameActions, KeyConfigData>();
            }
            return _gamepadKeyConfigs ??= new Dictionary<GameActions, KeyConfigData>();
        }

        private static KeyConfigDefinition[] GetDefinitions(KeyConfigMode mode)
        {
            return mode == KeyConfigMode.Keyboard
                ? KEYBOARD_KEY_CONFIG_DEFINITIONS
                : GAMEPAD_KEY_CONFIG_DEFINITIONS;
        }

        /// <summary>
        /// Linear search that returns the first definition for the action, or default with false
        /// when the mode has none.
        /// </summary>
        private static bool TryGetDefinition(KeyConfigMode mode, GameActions gameAction, out KeyConfigDefinition definition)
        {
            foreach (var candidate in GetDefinitions(mode))
            {
                if (candidate.gameAction == gameAction)
                {
                    definition = candidate;
                    return true;
                }
            }

            definition = default;
            return false;
        }

        /// <summary>
        /// True only for the four directional move actions.
        /// </summary>
        private static bool IsMoveAction(GameActions gameAction)
        {
            return gameAction == GameActions.UpMoveAction
                || gameAction == GameActions.DownMoveAction
                || gameAction == GameActions.LeftMoveAction
                || gameAction == GameActions.RightMoveAction;
        }

        /// <summary>
        /// Maps a configurable action to the live InputAction on its singleton action map.
        /// SwitchScreenModeAction comes from the permanent map, while the four tab toggles share
        /// one getter that receives the action itself. Any action not listed returns null, so
        /// callers must handle null.
        /// </summary>
        internal static InputAction GetInputAction(GameActions gameAction)
        {
            return gameAction switch
            {
                GameActions.MainAction => PlayerActionMap.Instance.GetMainAction(),
                GameActions.MeetingAdvanceAction => PlayerActionMap.Instance.GetMeetingAdvanceAction(),
                GameActions.MeetingSkipAction => PlayerActionMap.Instance.GetMeetingSkipAction(),
                GameActions.MeetingBacklogAction => PlayerActionMap.Instance.GetMeetingBacklogAction(),
                GameActions.SubAction => PlayerActionMap.Instance.GetSubAction(),
                GameActions.PauseAction => PlayerActionMap.Instance.GetPauseAction(),
                GameActions.SleepAction => PlayerActionMap.Instance.GetSleepAction(),
                GameActions.SelectBackAction => PlayerActionMap.Instance.GetSelectLeftAction(),
                GameActions.SelectNextAction => PlayerActionMap.Instance.GetSelectRightAction(),
                GameActions.RotateClockwiseAction => PlayerActionMap.Instance.GetRotateClockwiseAction(),
                GameActions.AntiRotateClockwiseAction => PlayerActionMap.Instance.GetRotateAntiClockWiseAction(),
                GameActions.RollAction => PlayerActionMap.Instance.GetRollAction(),
                GameActions.SuppressSnapAction => PlayerActionMap.Instance.GetSuppressSnapAction(),
                GameActions.SuppressConveyorDragAction => PlayerActionMap.Instance.GetSuppressConveyorDragAction(),
                GameActions.StraightPlacementAction => PlayerActionMap.Instance.GetStraightPlacementAction(),
                GameActions.SwitchOverwriteAction => PlayerActionMap.Instance.GetSwitchOverwriteAction(),
                GameActions.ConnectToLastTransporterExitAction => PlayerActionMap.Instance.GetConnectToLastTransporterExitAction(),
                GameActions.SwitchModeAction => PlayerActionMap.Instance.GetSwitchModeAction(),
                GameActions.DropMomokoAction => PlayerActionMap.Instance.GetDropMomokoAction(),
                GameActions.SwitchScreenModeAction => PermanentActionMap.Instance.GetSwitchScreenModeAction(),
                GameActions.ShowConveyorFlowAction => PlayerActionMap.Instance.GetShowConveyorFlowAction(),
                GameActions.CancelAction => PlayerActionMap.Instance.GetCancelAction(),
                GameActions.CancelSubAction => PlayerActionMap.Instance.GetCancelSubAction(),
                GameActions.ConfirmAction => PlayerActionMap.Instance.GetConfirmAction(),
                GameActions.OpenPactHistoryAction => PlayerActionMap.Instance.GetOpenPactHistoryAction(),
                GameActions.OpenMapAction => PlayerActionMap.Instance.GetOpenMapAction(),
                GameActions.EncyclopediaAction => PlayerActionMap.Instance.GetEncyclopediaAction(),
                GameActions.OpenStatsAction => PlayerActionMap.Instance.GetOpenStatsAction(),
                GameActions.ToggleMapTabAction => PlayerActionMap.Instance.GetUpperLeftTabAction(gameAction),
                GameActions.ToggleAssetsTabAction => PlayerActionMap.Instance.GetUpperLeftTabAction(gameAction),
                GameActions.ToggleReservedTabAction => PlayerActionMap.Instance.GetUpperLeftTabAction(gameAction),
                GameActions.ToggleHintsTabAction => PlayerActionMap.Instance.GetUpperLeftTabAction(gameAction),
                GameActions.CopyAction => PlayerActionMap.Instance.GetCopyAction(),
                GameActions.PasteAction => PlayerActionMap.Instance.GetPasteAction(),
                GameActions.DigitOneAction => PlayerActionMap.Instance.GetDigitAction1(),
                GameActions.DigitTwoAction => PlayerActionMap.Instance.GetDigitAction2(),
                GameActions.DigitThreeAction => PlayerActionMap.Instance.GetDigitAction3(),
                GameActions.DigitFourAction => PlayerActionMap.Instance.GetDigitAction4(),
                GameActions.DigitFiveAction => PlayerActionMap.Instance.GetDigitAction5(),
                GameActions.DigitSixAction => PlayerActionMap.Instance.GetDigitAction6(),
                GameActions.DigitSevenAction => PlayerActionMap.Instance.GetDigitAction7(),
                GameActions.DigitEightAction => PlayerActionMap.Instance.GetDigitAction8(),
                GameActions.DigitNineAction => PlayerActionMap.Instance.GetDigitAction9(),
                GameActions.DigitZeroAction => PlayerActionMap.Instance.GetDigitAction0(),
                GameActions.DigitEx1Action => PlayerActionMap.Instance.GetDigitActionEx1(),
                _ => null
            };
        }

        /// <summary>
        /// Keyboard modifier migration runs first, and this method reads and writes the same
        /// dictionary afterwards.
        /// </summary>
        private void EnsureKeyConfigs(KeyConfigMode mode)
        {
            if (mode == KeyConfigMode.Keyboard)
            {
                MigratePlacementModifierKeyConfig();
            }

            var config = GetKeyConfigDict(mode);
            var definitions = GetDefinitions(mode);
            // The older OpenPactAction binding is copied to OpenPactHistoryAction before pruning,
            // because pruning drops OpenPactAction whenever this mode's definitions do not list
            // it.
            if (!config.ContainsKey(GameActions.OpenPactHistoryAction) &&
                config.TryGetValue(GameActions.OpenPactAction, out var legacyOpenPactHistoryConfig))
            {
                config[GameActions.OpenPactHistoryAction] = legacyOpenPactHistoryConfig;
            }

            var desiredActions = new HashSet<GameActions>(definitions.Select(definition => definition.gameAction));
            // Iterates over a snapshot of the keys, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var action in config.Keys.ToArray())
            {
                if (!desiredActions.Contains(action))
                {
                    config.Remove(action);
                }
            }

            foreach (var definition in definitions)
            {
                if (!config.TryGetValue(definition.gameAction, out var currentConfig))
                {
                    // A missing MeetingAdvanceAction takes over the MainAction binding, but only
                    // when MainAction is already present, either from the save or because its
                    // definition came earlier in the array. Otherwise it gets its default.
                    config[definition.gameAction] = definition.gameAction == GameActions.MeetingAdvanceAction &&
                                                    config.TryGetValue(GameActions.MainAction, out var mainConfig)
                        ? mainConfig
                        : new KeyConfigData(definition.defaultKeyPath, definition.defaultKeyName);
                    continue;
                }

                // Existing entries are normalized and then validated. A valid entry is stored in
                // normalized form, and an invalid one is replaced by the definition's default.
                var normalizedConfig = NormalizeKeyConfigData(mode, currentConfig);
                if (IsValidKeyConfigData(mode, normalizedConfig, definition))
                {
                    config[definition.gameAction] = normalizedConfig;
                    continue;
                }

                config[definition.gameAction] = new KeyConfigData(definition.defaultKeyPath, definition.defaultKeyName);
            }
        }

        /// <summary>
        /// Runs only when either of the two newer placement actions is missing from the save. In
        /// that case the two suppress actions are moved from the older Shift default to Alt.
        /// </summary>
        private void MigratePlacementModifierKeyConfig()
        {
            // Creates the dictionary here because this runs before GetKeyConfigDict in
            // EnsureKeyConfigs.
            _keyboardKeyConfigs ??= new Dictionary<GameActions, KeyConfigData>();
            if (_keyboardKeyConfigs.ContainsKey(GameActions.StraightPlacementAction) &&
                _keyboardKeyConfigs.ContainsKey(GameActions.SwitchOverwriteAction))
            {
                return;
            }

            MigrateLegacyDefaultModifierBinding(GameActions.SuppressSnapAction);
            MigrateLegacyDefaultModifierBinding(GameActions.SuppressConveyorDragAction);
        }

        /// <summary>
        /// Rebinds the action to Alt only when its normalized path equals the Shift path, ignoring
        /// case. Any other binding the player chose is left untouched.
        /// </summary>
        private void MigrateLegacyDefaultModifierBinding(GameActions gameAction)
        {
            if (!_keyboardKeyConfigs.TryGetValue(gameAction, out var config))
            {
                return;
            }

            if (!string.Equals(
                    NormalizeKeyConfigPath(KeyConfigMode.Keyboard, config.keyPath),
                    "<Keyboard>/shift",
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _keyboardKeyConfigs[gameAction] = new KeyConfigData("<Keyboard>/alt", "Alt");
        }

        /// <summary>
        /// The key name is kept as it is, and only the path is normalized.
        /// </summary>
        private static KeyConfigData NormalizeKeyConfigData(KeyConfigMode mode, KeyConfigData config)
        {
            return new KeyConfigData(NormalizeKeyConfigPath(mode, config.keyPath), config.keyName);
        }

        /// <summary>
        /// A null path is returned unchanged so that IsValidKeyConfigData rejects it later.
        /// Keyboard parts also go through modifier normalization, while gamepad parts get only the
        /// general input-path normalization.
        /// </summary>
        private static string NormalizeKeyConfigPath(KeyConfigMode mode, string keyPath)
        {
            if (keyPath == null)
            {
                return null;
            }

            return mode == KeyConfigMode.Keyboard
                ? NormalizeDelimitedInputPath(keyPath, NormalizeKeyboardKeyConfigPathPart)
                : NormalizeDelimitedInputPath(keyPath, KeyConfigBindingUtility.NormalizeInputPath);
        }

        /// <summary>
        /// Splits on commas, trims and normalizes each part, drops empty parts and joins the rest
        /// with commas. For example, with a part function that returns its input unchanged, "a ,
        /// ,b" becomes "a,b".
        /// </summary>
        private static string NormalizeDelimitedInputPath(string keyPath, Func<string, string> normalizePart)
        {
            return string.Join(
                ",",
                keyPath.Split(',')
                    .Select(part => normalizePart(part.Trim()))
                    .Where(part => !string.IsNullOrEmpty(part)));
        }

        /// <summary>
        /// Rules: the name and path must be non-null. An empty path is valid only when the action's
        /// default path is also empty. A keyboard path may have at most four parts, every part
        /// after the first must be a modifier, and the first must be assignable to the action. A
        /// gamepad path may have at most two parts. Every part must then pass IsValidInputPath.
        /// </summary>
        private static bool IsValidKeyConfigData(KeyConfigMode mode, KeyConfigData config, KeyConfigDefinition definition)
        {
            if (config.keyName == null || config.keyPath == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(config.keyPath))
            {
                return string.IsNullOrEmpty(definition.defaultKeyPath);
            }

            var paths = config.keyPath.Split(',');
            if (paths.Length < 1)
            {
                return false;
            }

            if (mode == KeyConfigMode.Keyboard)
            {
                if (paths.Length > 4)
                {
                    return false;
                }

                if (paths.Skip(1).Any(part => !KeyConfigBindingUtility.IsKeyboardModifierPath(part)))
                {
                    return false;
                }

                if (!KeyConfigBindingUtility.CanAssignKeyboardInput(definition.gameAction, paths[0]))
                {
                    return false;
                }
            }
            else if (paths.Length > 2)
            {
                return false;
            }

            return paths.All(IsValidInputPath);
        }

        /// <summary>
        /// After leading whitespace is trimmed, a path must start with "&lt;" or "/". For example,
        /// "&lt;Gamepad&gt;/buttonSouth" passes and "Gamepad/buttonSouth" fails.
        /// </summary>
        private static bool IsValidInputPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var normalized = path.TrimStart();
            return normalized.StartsWith("<", StringComparison.Ordinal) ||
                   normalized.StartsWith("/", StringComparison.Ordinal);
        }
    }
}

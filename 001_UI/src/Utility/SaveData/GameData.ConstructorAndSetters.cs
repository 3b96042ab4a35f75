/*
 * Holds the default construction and setters of the save-data record, plus the projection of saved
 * key configs onto live input bindings. Most setters pass values through a sanitize or clamp
 * helper before storing, so stored fields stay in their allowed ranges. Progress setters only
 * raise a cleared-difficulty record, never lower it. Per-patron and per-mission data live in pairs
 * of arrays matched by index, and `Ensure*` helpers run before those arrays are read or written.
 * Difficulty changes end with `SyncLegacyDifficultyFields`. `ApplyConfiguredBindingProjection`
 * reads `_keyboardKeyConfigs` and `_gamepadKeyConfigs`, writes each action's slots into one
 * projection per action map, and applies every map once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using GameRule.SpecialMission;
using GameState;
using Input;
using Map.Biome;
using Sounds;
using UI;
using Unlocks;
using Unlocks.Perks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Utility.SaveData
{
    public partial record GameData
    {
        /// <summary>
        /// Copies the saved keyboard and gamepad key configs into binding slots, first for the
        /// player action map and then for the UI action map. Slot paths are collected per map and
        /// only written to the maps after every action has been projected.
        /// </summary>
        private void ApplyConfiguredBindingProjection()
        {
            // One projection per action map, filled by every `Project` call that touches that map
            // and applied in the final loop.
            var projections = new Dictionary<InputActionMap, MapProjection>();
            var exactPaths = GetExactRequiredKeyboardPaths();
            // Records which actions have been handled. If an action is reached twice, only its
            // first `Project` call counts, so the call order below decides which ids bind it.
            var projectedActions = new HashSet<InputAction>();

            // An empty `ids` array marks a movement action. Otherwise each element of `ids` gets
            // its own slot group, `layout.Inputs[i]`.
            void Project(InputAction action, GameActions[] ids)
            {
                // A null action is skipped. `HashSet.Add` returns false for an action already in
                // the set, which blocks a second projection.
                if (action == null || !projectedActions.Add(action)) return;
                bool movement = ids.Length == 0;
                // The layout is cached per action and built from the id count and the movement
                // flag.
                var layout = BINDING_LAYOUTS.GetValue(action, key => new ConfiguredBindingLayout(key, ids.Length, movement));
                // If `Refresh` reports false, the cached layout is dropped and rebuilt with the
                // same factory before any slot is written.
                if (!layout.Refresh(action))
                {
                    BINDING_LAYOUTS.Remove(action);
                    layout = BINDING_LAYOUTS.GetValue(action, key => new ConfiguredBindingLayout(key, ids.Length, movement));
                }
                // Creates the map's projection the first time one of its actions is seen.
                if (!projections.TryGetValue(action.actionMap, out var map))
                    projections.Add(action.actionMap, map = new MapProjection());
                if (movement)
                {
                    // The order is up, down, left, right. Direction `index` goes to keyboard slot
                    // `index + 1` and gamepad slot `index + 6`, so up uses `Movement[1]` and
                    // `Movement[6]`, and right uses `Movement[4]` and `Movement[9]`. `Movement[0]`
                    // and `Movement[5]` are not written here.
                    var ids4 = new[] { GameActions.UpMoveAction, GameActions.DownMoveAction, GameActions.LeftMoveAction, GameActions.RightMoveAction };
                    for (int index = 0; index < ids4.Length; index++)
                    {
                        // The dictionary indexer requires all four move ids to be present in both
                        // key-config dictionaries; a missing id throws `KeyNotFoundException`.
                        map.Set(action, layout.Movement[index + 1], _keyboardKeyConfigs[ids4[index]].keyPath);
                        map.Set(action, layout.Movement[index + 6], _gamepadKeyConfigs[ids4[index]].keyPath);
                    }
                    // Movement actions stop here and never reach the per-id slot loop below.
                    return;
                }
                for (int direction = 0; direction < ids.Length; direction++)
                {
                    var slots = layout.Inputs[direction];
                    // A missing or empty keyboard config gives no entries, and every keyboard slot
                    // below is then cleared to an empty string.
                    var entries = _keyboardKeyConfigs.TryGetValue(ids[direction], out var keyboard)
                        && !string.IsNullOrEmpty(keyboard.keyPath)
                        ? ParseKeyboardKeyPath(keyboard.keyPath) : Array.Empty<string>();
                    // The first parsed entry is the main key. Entries after it are only read as
                    // modifiers, in the mask loop below and in slot 8.
                    string normal = entries.Length > 0 ? entries[0] : "";
                    // A composite is used only when the main key exists and is not itself a
                    // modifier. With extra entries, `CanUseExactKeyboardModifierComposite`
                    // decides. With a lone key, `ShouldUseExactKeyboardModifierComposite` decides,
                    // checking it against `exactPaths`.
                    bool composite = normal.Length > 0
                        && !KeyConfigBindingUtility.IsKeyboardModifierPath(normal)
                        && (entries.Length > 1
                            ? KeyConfigBindingUtility.CanUseExactKeyboardModifierComposite(normal)
                            : ShouldUseExactKeyboardModifierComposite(normal, exactPaths));
                    var candidatePressModifiers = KeyboardModifierMask.None;
                    // Every entry after the first that maps to a modifier is ORed into the mask.
                    // Entries that don't map to a modifier are left out of it.
                    foreach (string entry in entries.Skip(1))
                        if (KeyConfigBindingUtility.TryGetModifierMask(entry, out var mask))
                            candidatePressModifiers |= mask;
                    // Slot 0 holds a plain single key and is only filled when there is exactly one
                    // entry and no composite.
                    map.Set(action, slots[0], entries.Length == 1 && !composite ? normal : "");
                    // Slot 1 is written on every pass, even with no modifiers, where the mask
                    // stays `None`. The paste action passes true here to get its own composite
                    // name.
                    map.Set(action, slots[1], KeyConfigBindingUtility.GetExactKeyboardModifierCompositeName(
                        candidatePressModifiers, ids[direction] == GameActions.PasteAction));
                    // For a composite, slot 2 takes the main key and slots 3 to 5 are reset to
                    // their layout defaults. Otherwise all four are cleared.
                    map.Set(action, slots[2], composite ? normal : "");
                    for (int component = 3; component <= 5; component++)
                        map.Set(action, slots[component], composite ? slots[component].DefaultPath : "");
                    // Slots 7 and 8 hold a two-entry binding without a composite. For entries [K,
                    // M] they become K and M; if the same input uses a composite instead, they are
                    // cleared and K goes to slot 2. A third or later entry only adds to the mask.
                    map.Set(action, slots[7], entries.Length > 1 && !composite ? normal : "");
                    map.Set(action, slots[8], entries.Length > 1 && !composite ? entries[1] : "");
                    // Gamepad configs are comma-separated. One entry goes to slot 9, and two or
                    // more fill slots 11 and 12 from the first two. Slots 6 and 10 are never
                    // written in this loop.
                    var gamepad = _gamepadKeyConfigs.TryGetValue(ids[direction], out var pad)
                        && !string.IsNullOrEmpty(pad.keyPath)
                        ? pad.keyPath.Split(',') : Array.Empty<string>();
                    map.Set(action, slots[9], gamepad.Length == 1 ? gamepad[0] : "");
                    map.Set(action, slots[11], gamepad.Length > 1 ? gamepad[0] : "");
                    map.Set(action, slots[12], gamepad.Length > 1 ? gamepad[1] : "");
                }
            }

            // Player actions come first: movement, then every keyboard config that is not a move
            // id, found through `GetInputAction`.
            var low = PlayerAction.PlayerActionMap.Instance;
            Project(low.GetMoveAction(), Array.Empty<GameActions>());
            foreach (var binding in _keyboardKeyConfigs)
                if (!IsMoveAction(binding.Key))
                    Project(GetInputAction(binding.Key), new[] { binding.Key });
            var ui = UIAction.UIActionMap.Instance;
            Project(ui.GetMoveAction(), Array.Empty<GameActions>());
            // The close action takes two ids, so `CancelAction` fills `Inputs[0]` and
            // `CancelSubAction` fills `Inputs[1]` of the same layout.
            Project(ui.GetCloseAction(), new[] { GameActions.CancelAction, GameActions.CancelSubAction });
            Project(ui.GetRotateAction(), new[] { GameActions.AntiRotateClockwiseAction });
            foreach (var binding in ui.ConfiguredActions)
                Project(binding.Value, new[] { binding.Key });
            // Every slot value has already been collected, and each map is now applied in one
            // step.
            foreach (var projection in projections)
                projection.Value.Apply(projection.Key);
        }

        [SerializeField]
        private bool _exitPauseBySummonActions = true;
        [SerializeField]
        private bool _allowOverwriteOnDefault = true;
        [SerializeField]
        private FullScreenMode _screenMode = ScreenModeSettings.DefaultMode;
        [SerializeField]
        private int _usingDisplayIndex = ScreenDisplaySettings.DefaultDisplayIndex;
        [SerializeField]
        private bool _useNativeResolution = true;
        /// <summary>
        /// 1920×1080 is also the fallback that `SetScreenResolution` stores when the sanitized
        /// resolution is not fixed.
        /// </summary>
        [SerializeField]
        private int _screenResolutionWidth = 1920;
        [SerializeField]
        private int _screenResolutionHeight = 1080;
        [SerializeField]
        private ScreenAspectRatioMode _screenAspectRatio = ScreenAspectRatioSettings.DefaultMode;
        [SerializeField]
        private int _vSyncCount = 1;
        [SerializeField]
        private int _targetFrameRate = 60;
        /// <summary>
        /// `SetInfernoDifficultyUnlocked` adds entries by unlocking everything up to an index, and
        /// removes one difficulty together with every higher one.
        /// </summary>
        [SerializeField]
        private Difficulty[] _unlockedInfernoDifficulties = Array.Empty<Difficulty>();
        /// <summary>
        /// Clamped to the range 1 to 50 by `SetFamTimeScaleLimit`.
        /// </summary>
        [SerializeField]
        private float _famTimeScaleLimit = 20f;
        [SerializeField]
        private int[] _currencyBalances = CurrencyRecord.CreateEmptyBalances();
        [SerializeField]
        private Dictionary<string, PerkState> _perkStates = new Dictionary<string, PerkState>();
        [SerializeField]
        private string[] _shownOfficeEntryPerkNoticeIDs = Array.Empty<string>();
        [SerializeField]
        private string[] _shownOfficeEntryPerkNextNoticeIDs = Array.Empty<string>();
        [SerializeField]
        private BiomeType[] _clearedInitialBiomes = Array.Empty<BiomeType>();
        [SerializeField]
        private string[] _shownInGameTipIDs = Array.Empty<string>();
        [SerializeField]
        private string[] _shownCurrentVersionEndContentNoticeIDs = Array.Empty<string>();
        [SerializeField]
        private string[] _shownOfficeEntryModeUnlockNoticeIDs = Array.Empty<string>();
        [SerializeField]
        private BiomeType[] _officeInitialBiomes = Array.Empty<BiomeType>();
        [SerializeField]
        private string[] _officeTaxEffectIDs = Array.Empty<string>();
        [SerializeField]
        private bool[] _officeTaxEnabledFlags = Array.Empty<bool>();
        [SerializeField]
        private string[] _readAdvEpisodeIDs = Array.Empty<string>();
        [SerializeField]
        private int[] _advMostUsedPatronDefeatCounts = CurrencyRecord.CreateEmptyBalances();
        /// <summary>
        /// Paired by index with `_advClearedDifficulties`: the patron at index i cleared the
        /// difficulty at index i.
        /// </summary>
        [SerializeField]
        private Patron[] _advClearedDifficultyPatrons = Array.Empty<Patron>();
        [SerializeField]
        private Difficulty[] _advClearedDifficulties = Array.Empty<Difficulty>();
        [SerializeField]
        private MissionType[] _unlockedSpecialMissions = Array.Empty<MissionType>();
        [SerializeField]
        private MissionType[] _clearedSpecialMissions = Array.Empty<MissionType>();
        /// <summary>
        /// Paired by index with `_specialMissionSelectedDifficulties`, written through
        /// `SetSpecialMissionSelectedDifficultyRaw`.
        /// </summary>
        [SerializeField]
        private MissionType[] _specialMissionSelectedDifficultyMissions = Array.Empty<MissionType>();
        [SerializeField]
        private Difficulty[] _specialMissionSelectedDifficulties = Array.Empty<Difficulty>();
        /// <summary>
        /// Paired by index with `_specialMissionMaxClearedDifficulties`, and raised only through
        /// `AddClearedSpecialMissionDifficulty` or set directly by
        /// `SetMaxUnlockedSpecialMissionDifficultyIndex`.
        /// </summary>
        [SerializeField]
        private MissionType[] _specialMissionMaxClearedDifficultyMissions = Array.Empty<MissionType>();
        [SerializeField]
        private Difficulty[] _specialMissionMaxClearedDifficulties = Array.Empty<Difficulty>();
        /// <summary>
        /// `AddPendingSpecialMissionUnlockNotice` keeps this array free of duplicates and sorted by
        /// the missions' integer values.
        /// </summary>
        [SerializeField]
        private MissionType[] _pendingSpecialMissionUnlockNoticeMissions = Array.Empty<MissionType>();
        /// <summary>
        /// Paired by index with `_pendingSpecialMissionDifficultyUnlockNoticeDifficulties`.
        /// </summary>
        [SerializeField]
        private MissionType[] _pendingSpecialMissionDifficultyUnlockNoticeMissions = Array.Empty<MissionType>();
        [SerializeField]
        private Difficulty[] _pendingSpecialMissionDifficultyUnlockNoticeDifficulties = Array.Empty<Difficulty>();

        [SerializeField]
        private RunHistoryGenerationSaveDataV2 _runHistoryGeneration
            = RunHistoryGenerationSaveDataV2.CreateInitial();

        [SerializeField]
        private RunStatisticSaveDataV2[] _runStatistics = Array.Empty<RunStatisticSaveDataV2>();
        [SerializeField]
        private string[] _appliedRunIds = Array.Empty<string>();
        [SerializeField]
        private EncyclopediaSaveDataV1 _encyclopedia = new EncyclopediaSaveDataV1();

        // キーコンフィグデータ
        [SerializeField]
        private Dictionary<GameActions, KeyConfigData> _keyboardKeyConfigs = new Dictionary<GameActions, KeyConfigData>();
        /// <summary>
        /// Gamepad key paths here are comma-separated, and at most the first two entries are
        /// projected.
        /// </summary>
        [SerializeField]
        private Dictionary<GameActions, KeyConfigData> _gamepadKeyConfigs = new Dictionary<GameActions, KeyConfigData>();

        /// <summary>
        /// コンストラクター
        /// 各パラメーターの初期化を行う
        /// </summary>
        public GameData()
        {
            // The constructor assigns every default again here, including those that already have
            // field initializers, so a fresh instance starts from these values.
            _saveDataVersion = "1.0.3";

            _isTutorialEnd = false;

            _masterVolume = VolumeParams.DEFAULT_VOLUMES["MasterVolume"];
            _seVolume     = VolumeParams.DEFAULT_VOLUMES["SEVolume"];
            _uiVolume     = VolumeParams.DEFAULT_VOLUMES["UIVolume"];
            _mapObjectsVolume = VolumeParams.DEFAULT_VOLUMES["MapObjectsVolume"];
            _playerVolume = VolumeParams.DEFAULT_VOLUMES["PlayerVolume"];
            _bgmVolume    = VolumeParams.DEFAULT_VOLUMES["BGMVolume"];
            _voiceVolume  = VolumeParams.DEFAULT_VOLUMES["VoiceVolume"];
            _exitPauseBySummonActions = true;
            _exitPauseByMovement = false;
            _allowOverwriteOnDefault = true;
            _userCreatedCompanyNamePreference = UserCreatedCompanyNamePreference.FollowLocaleDefault;
            _pactHistoryDisplayMode = PactHistoryDisplayMode.Normal;
            _screenMode = ScreenModeSettings.DefaultMode;
            _usingDisplayIndex = ScreenDisplaySettings.DefaultDisplayIndex;
            _useNativeResolution = true;
            _screenResolutionWidth = 1920;
            _screenResolutionHeight = 1080;
            _screenAspectRatio = ScreenAspectRatioSettings.DefaultMode;
            _vSyncCount = 1;
            _targetFrameRate = 60;
            _difficultyNormalGame = Difficulty.NewCustomer;
            _difficultySpecialMission = Difficulty.NewCustomer;
            _difficultyReckoning = Difficulty.Inferno1;
            _unlockedInfernoDifficulties = Array.Empty<Difficulty>();
            _isReckoningUnlocked = false;
            _hasClearedReckoning = false;
            _maxClearedReckoningDifficulty = Difficulty.NewCustomer;
            _advClearedDifficultyPatrons = Array.Empty<Patron>();
            _advClearedDifficulties = Array.Empty<Difficulty>();
            _specialMissionSelectedDifficultyMissions = Array.Empty<MissionType>();
            _specialMissionSelectedDifficulties = Array.Empty<Difficulty>();
            _specialMissionMaxClearedDifficultyMissions = Array.Empty<MissionType>();
            _specialMissionMaxClearedDifficulties = Array.Empty<Difficulty>();
            _pendingSpecialMissionUnlockNoticeMissions = Array.Empty<MissionType>();
            _pendingSpecialMissionDifficultyUnlockNoticeMissions = Array.Empty<MissionType>();
            _pendingSpecialMissionDifficultyUnlockNoticeDifficulties = Array.Empty<Difficulty>();

            _maxUnlockedDifficultyIndex = 0;
            _pendingDifficultyUnlockNoticeValue = 0;
            _hasClearedDifficulty = false;
            _maxClearedDifficulty = Difficulty.NewCustomer;
            _hasPendingDifficultyUnlockNotice = false;
            _pendingDifficultyUnlockNotice = Difficulty.NewCustomer;
            // A new game starts with these three patrons selected.
            _selectedPatrons = new[]
            {
                Patron.Lucifer,
                Patron.Leviathan,
                Patron.Satan
            };
            // The static initial list is cloned so that later edits to `_unlockedPatrons` don't
            // change the shared array.
            _unlockedPatrons = (Patron[])Patrons.INITIAL_CONTACT_PATRONS.Clone();

            _buildType = BuildDefinition.CurrentBuild;

            _currencyBalances = CurrencyRecord.CreateEmptyBalances();

            // Fills both key-config dictionaries with defaults. These must be populated before
            // `ApplyConfiguredBindingProjection` runs, because its movement path reads the move
            // ids with the dictionary indexer.
            ResetKeyConfigDefaults(KeyConfigMode.Keyboard);
            ResetKeyConfigDefaults(KeyConfigMode.Gamepad);
        }


        /// <summary>
        /// セーブデータのバージョンを更新し
        /// </summary>
        public void SetVersion(string inVersion)
        {
            this._saveDataVersion = inVersion;
        }

        /// <summary>
        /// チュートリアルが終わったのかのフラグを設定
        /// </summary>
        /// <param name="bIsTutorialEnd"></param>
        public void SetIsTutorialEnd(bool bIsTutorialEnd)
        {
            this._isTutorialEnd = bIsTutorialEnd;
        }

        internal void MarkModApplied()
        {
            // A one-way flag: no method in this file sets it back to false.
            _modApplied = true;
        }

        // ----------------------------------------------------------------
        // Audio.
        // ----------------------------------------------------------------

        /// <summary>
        /// マスターボリュームの値を設定
        /// </summary>
        public void SetMasterVolume(float inVol)
        {
            this._masterVolume = inVol;
        }

        /// <summary>
        /// SEボリュームの値を設定
        /// </summary>
        public void SetSEVolume(float inVol)
        {
            this._seVolume = inVol;
        }

        /// <summary>
        /// UIボリュームの値を設定
        /// </summary>
        public void SetUIVolume(float inVol)
        {
            this._uiVolume = inVol;
        }

        /// <summary>
        /// マップオブジェの値を設定
        /// </summary>
        public void SetMapObjectsVolume(float inVol)
        {
            this._mapObjectsVolume = inVol;
        }

        /// <summary>
        /// プレイヤー音量の値を設定
        /// </summary>
        public void SetPlayerVolume(float inVol)
        {
            this._playerVolume = inVol;
        }

        /// <summary>
        /// BGMボリュームの値を設定
        /// </summary>
        public void SetBGMVolume(float inVol)
        {
            this._bgmVolume = inVol;
        }

        /// <summary>
        /// 音声ボリュームの値を設定
        /// </summary>
        public void SetVoiceVolume(float inVol)
        {
            this._voiceVolume = inVol;
        }

        /// <summary>
        /// ポーズ解除キー（Summon）押下時のポーズ解除を有効化するか（グローバル設定）
        /// </summary>
        public void SetExitPauseBySummonActions(bool value)
        {
            _exitPauseBySummonActions = value;
        }

        /// <summary>
        /// 移動キー押下時のポーズ解除（移動キー解除）を有効化するか（グローバル設定）
        /// </summary>
        public void SetExitPauseByMovement(bool value)
        {
            _exitPauseByMovement = value;
        }

        public void SetAllowOverwriteOnDefault(bool value)
        {
            _allowOverwriteOnDefault = value;
        }

        public void SetUserCreatedCompanyNamePreference(
            UserCreatedCompanyNamePreference value)
        {
            // Any value outside the three known options, such as an out-of-range cast, is stored
            // as `FollowLocaleDefault`.
            _userCreatedCompanyNamePreference =
                SanitizeUserCreatedCompanyNamePreference(value);
        }

        // Returns whether the stored mode transitioned.
        public bool SetPactHistoryDisplayMode(PactHistoryDisplayMode value)
        {
            // The comparison uses the sanitized value. If the stored mode is `Normal` and an
            // unknown value arrives, it sanitizes to `Normal` and the method returns false.
            PactHistoryDisplayMode sanitized = SanitizePactHistoryDisplayMode(value);
            if (_pactHistoryDisplayMode == sanitized)
            {
                return false;
            }
            _pactHistoryDisplayMode = sanitized;
            return true;
        }

        private static UserCreatedCompanyNamePreference
            SanitizeUserCreatedCompanyNamePreference(
            UserCreatedCompanyNamePreference value)
        {
            return value is UserCreatedCompanyNamePreference.FollowLocaleDefault
                or UserCreatedCompanyNamePreference.Prohibit
                or UserCreatedCompanyNamePreference.Allow
                ? value
                : UserCreatedCompanyNamePreference.FollowLocaleDefault;
        }

        private static PactHistoryDisplayMode SanitizePactHistoryDisplayMode(
            PactHistoryDisplayMode value)
        {
            return value == PactHistoryDisplayMode.Normal
                || value == PactHistoryDisplayMode.Overview
                ? value : PactHistoryDisplayMode.Normal;
        }

        public void SetScreenMode(FullScreenMode value)
        {
            _screenMode = ScreenModeSettings.Sanitize(value);
        }

        public void SetUsingDisplayIndex(int value)
        {
            _usingDisplayIndex = ScreenDisplaySettings.SanitizeIndex(value);
        }

        public void SetScreenResolution(ScreenResolutionValue value)
        {
            // The native flag is stored as given. Width and height keep the sanitized size only
            // for a fixed resolution and otherwise go back to 1920×1080.
            var sanitized = ScreenResolutionSettings.Sanitize(value);
            _useNativeResolution = sanitized.IsNative;
            _screenResolutionWidth =
                sanitized.IsFixed ? sanitized.Width : 1920;
            _screenResolutionHeight =
                sanitized.IsFixed ? sanitized.Height : 1080;
        }

        public void SetScreenAspectRatio(ScreenAspectRatioMode value)
        {
            _screenAspectRatio = ScreenAspectRatioSettings.Sanitize(value);
        }

        public void SetVSyncCount(int value)
        {
            _vSyncCount = FrameRateSettings.SanitizeVSyncCount(value);
        }

        public void SetTargetFrameRate(int value)
        {
            _targetFrameRate = FrameRateSettings.SanitizeTargetFrameRate(value);
        }

        // ----------------------------------------------------------------
        // Difficulty.
        // ----------------------------------------------------------------

        /// <summary>
        /// 難易度を設定(NormalGame)
        /// </summary>
        public void SetDifficultyNormalGame(Difficulty inDifficulty)
        {
            _difficultyNormalGame = SanitizeDifficulty(inDifficulty);
        }

        /// <summary>
        /// 難易度を設定(SpecialMission モードの前回選択値)
        /// </summary>
        public void SetDifficultySpecialMission(Difficulty inDifficulty)
        {
            _difficultySpecialMission = SanitizeDifficulty(inDifficulty);
        }

        /// <summary>
        /// 難易度を設定(終末裁定 モードの前回選択値)
        /// </summary>
        public void SetDifficultyReckoning(Difficulty inDifficulty)
        {
            // Unlike the other two difficulty setters, this one clamps to the selectable reckoning
            // range instead of only sanitizing.
            _difficultyReckoning = ClampReckoningSelectableDifficulty(inDifficulty);
        }

        /// <summary>
        /// Stores the last selected difficulty of one mission. Invalid missions are ignored, and
        /// the value is clamped to what that mission allows.
        /// </summary>
        public void SetDifficultySpecialMission(MissionType missionType, Difficulty difficulty)
        {
            if (!IsValidSpecialMission(missionType))
            {
                return;
            }
            EnsureSpecialMissionDifficultyProgress();
            SetSpecialMissionSelectedDifficultyRaw(missionType, ClampSpecialMissionSelectableDifficulty(missionType, difficulty));
        }

        /// <summary>
        /// Returns false when the difficulty is excluded by the build policy or is not an inferno
        /// tier. Unlocking a tier also unlocks every tier up to its index in `DifficultyOrder`.
        /// Locking a tier keeps only the entries whose enum value is below it, so higher tiers are
        /// removed as well.
        /// </summary>
        public bool SetInfernoDifficultyUnlocked(Difficulty difficulty, bool unlocked)
        {
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }
            difficulty = SanitizeDifficulty(difficulty);
            if (!GameState.DifficultyRules.IsInferno(difficulty))
            {
                return false;
            }

            EnsureUnlockedInfernoDifficulties();
            var current = _unlockedInfernoDifficulties.Contains(difficulty);
            if (unlocked)
            {
                if (current)
                {
                    // An already unlocked tier changes nothing and reports false.
                    return false;
                }
                UnlockInfernoDifficultiesUpToIndex(GetDifficultyIndex(difficulty));
                SyncLegacyDifficultyFields();
                return true;
            }

            if (!current)
            {
                return false;
            }
            _unlockedInfernoDifficulties = _unlockedInfernoDifficulties
                .Where(unlockedDifficulty => unlockedDifficulty < difficulty)
                .ToArray();
            SyncLegacyDifficultyFields();
            return true;
        }

        /// <summary>
        /// 終末裁定セクションが解放済みかを設定。
        /// </summary>
        public bool SetReckoningUnlocked(bool unlocked)
        {
            if (_isReckoningUnlocked == unlocked)
            {
                return false;
            }

            _isReckoningUnlocked = unlocked;
            return true;
        }

        /// <summary>
        /// 終末裁定の最大クリア難易度を記録する。
        /// この記録だけでは新規難易度を解放しない。
        /// </summary>
        public bool AddClearedReckoningDifficulty(Difficulty difficulty)
        {
            // Raise-only record. With `Inferno2` stored, adding `Inferno1` returns false. The
            // record is overwritten if nothing has been cleared yet or either index lookup fails.
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }
            difficulty = SanitizeDifficulty(difficulty);
            if (_hasClearedReckoning
                && TryGetDifficultyIndex(_maxClearedReckoningDifficulty, out int clearedIndex)
                && TryGetDifficultyIndex(difficulty, out int newIndex)
                && clearedIndex >= newIndex)
            {
                return false;
            }
            _hasClearedReckoning = true;
            _maxClearedReckoningDifficulty = difficulty;
            return true;
        }

        /// <summary>
        /// ADV専用プログレッションにパトロン別クリア難易度を追加設定。
        /// </summary>
        public bool AddClearedAdvPatronDifficulty(Patron patron, Difficulty difficulty)
        {
            // Rejects invalid patrons and difficulties excluded by the build policy. For a known
            // patron it only raises the stored difficulty. A new patron is appended to both paired
            // arrays, which are then normalized again.
            if (!IsValidAdvProgressPatron(patron))
            {
                return false;
            }
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }
            difficulty = SanitizeDifficulty(difficulty);

            EnsureAdvClearedPatronDifficulties();
            int index = Array.IndexOf(_advClearedDifficultyPatrons, patron);
            if (index >= 0)
            {
                if (TryGetDifficultyIndex(_advClearedDifficulties[index], out int currentIndex)
                    && TryGetDifficultyIndex(difficulty, out int newIndex)
                    && currentIndex >= newIndex)
                {
                    return false;
                }
                _advClearedDifficulties[index] = difficulty;
                return true;
            }

            // Both arrays are grown together so that they stay index-aligned.
            var patrons = _advClearedDifficultyPatrons.ToList();
            var difficulties = _advClearedDifficulties.ToList();
            patrons.Add(patron);
            difficulties.Add(difficulty);
            _advClearedDifficultyPatrons = patrons.ToArray();
            _advClearedDifficulties = difficulties.ToArray();
            EnsureAdvClearedPatronDifficulties();
            return true;
        }

        /// <summary>
        /// `index` means one past the highest cleared difficulty. Index 0 clears the record. Index
        /// 3 stores `DifficultyOrder[2]` as the max cleared difficulty. Indexes past `Hell3` cap
        /// the cleared value at `Hell3` and also unlock inferno tiers up to the index.
        /// </summary>
        public void SetMaxUnlockedDifficultyIndex(int index)
        {
            int clampedIndex = ClampDifficultyIndex(index);
            // Below the first inferno index, every inferno unlock is removed.
            if (clampedIndex < GetDifficultyIndex(Difficulty.Inferno1))
            {
                _unlockedInfernoDifficulties = Array.Empty<Difficulty>();
            }
            else
            {
                UnlockInfernoDifficultiesUpToIndex(clampedIndex);
            }

            if (clampedIndex <= 0)
            {
                _hasClearedDifficulty = false;
                _maxClearedDifficulty = Difficulty.NewCustomer;
            }
            else
            {
                _hasClearedDifficulty = true;
                int finalNormalIndex = GetDifficultyIndex(Difficulty.Hell3);
                _maxClearedDifficulty = DifficultyOrder[Math.Min(clampedIndex - 1, finalNormalIndex)];
            }

            SyncLegacyDifficultyFields();
        }

        /// <summary>
        /// 通常ゲームの最大クリア難易度を更新。終末裁定は別の到達記録に保存する。
        /// </summary>
        public bool AddClearedNormalGameDifficulty(Difficulty difficulty)
        {
            // Raise-only like the reckoning record. Unlike that method, it rejects a difficulty
            // with no index in `DifficultyOrder` instead of storing it.
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }
            difficulty = SanitizeDifficulty(difficulty);

            if (!TryGetDifficultyIndex(difficulty, out var newIndex))
            {
                return false;
            }
            if (_hasClearedDifficulty
                && TryGetDifficultyIndex(_maxClearedDifficulty, out var clearedIndex)
                && clearedIndex >= newIndex)
            {
                return false;
            }

            _hasClearedDifficulty = true;
            _maxClearedDifficulty = difficulty;
            SyncLegacyDifficultyFields();
            return true;
        }

        /// <summary>
        /// 難易度解放の未読通知を設定(ゲーム終了後のリザルト画面から戻る用)
        /// </summary>
        public void SetPendingDifficultyUnlockNoticeIndex(int index)
        {
            // The index is clamped before it is used as an index into `DifficultyOrder`, so any
            // integer resolves to a valid difficulty.
            SetPendingDifficultyUnlockNotice(DifficultyOrder[ClampDifficultyIndex(index)]);
        }

        /// <summary>
        /// 難易度解放の未読通知を設定(ゲーム終了後のリザルト画面から戻る用)
        /// </summary>
        public void SetPendingDifficultyUnlockNotice(Difficulty difficulty)
        {
            _pendingDifficultyUnlockNotice = SanitizeDifficulty(difficulty);
            _hasPendingDifficultyUnlockNotice = true;
            SyncLegacyDifficultyFields();
        }

        /// <summary>
        /// 難易度解放の未読通知を解除(通知を実際に見たタイミング用)
        /// </summary>
        public void ClearPendingDifficultyUnlockNotice()
        {
            // Clearing also resets the stored difficulty to `NewCustomer`, matching the
            // constructor's state.
            _hasPendingDifficultyUnlockNotice = false;
            _pendingDifficultyUnlockNotice = Difficulty.NewCustomer;
            SyncLegacyDifficultyFields();
        }

        /// <summary>
        /// ミニゲーム別到達難易度を設定
        /// </summary>
        public bool AddClearedSpecialMissionDifficulty(MissionType missionType, Difficulty difficulty)
        {
            // Invalid missions and difficulties excluded by the build policy return false. The
            // paired arrays are normalized before they are read, and the new difficulty must have
            // a higher index than the mission's current record.
            if (!IsValidSpecialMission(missionType))
            {
                return false;
            }
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }

            EnsureSpecialMissionDifficultyProgress();
            difficulty = SanitizeSpecialMissionDifficulty(difficulty);
            if (!TryGetDifficultyIndex(difficulty, out var newIndex))
            {
                return false;
            }
            if (TryGetMaxClearedSpecialMissionDifficulty(missionType, out var clearedDifficulty)
                && TryGetDifficultyIndex(clearedDifficulty, out var clearedIndex)
                && clearedIndex >= newIndex)
            {
                return false;
            }

            SetSpecialMissionMaxClearedDifficultyRaw(missionType, difficulty);
            return true;
        }

        /// <summary>
        /// The index is clamped between the mission's minimum and the highest included index. At
        /// the minimum, the cleared record and pending notice are removed and the minimum is
        /// selected. For a clamped 4, `DifficultyOrder[3]` is stored as cleared and
        /// `DifficultyOrder[4]` as selected.
        /// </summary>
        public void SetMaxUnlockedSpecialMissionDifficultyIndex(MissionType missionType, int index)
        {
            if (!IsValidSpecialMission(missionType))
            {
                return;
            }
            EnsureSpecialMissionDifficultyProgress();
            int minIndex = GetSpecialMissionMinDifficultyIndex();
            int clampedIndex = Mathf.Clamp(index, minIndex, GetMaxIncludedDifficultyIndex());
            if (clampedIndex <= minIndex)
            {
                RemoveSpecialMissionMaxClearedDifficultyRaw(missionType);
                SetSpecialMissionSelectedDifficultyRaw(
                    missionType,
                    GetSpecialMissionMinDifficulty());
                ClearPendingSpecialMissionDifficultyUnlockNotice(missionType);
            }
            else
            {
                SetSpecialMissionMaxClearedDifficultyRaw(
                    missionType,
                    DifficultyOrder[clampedIndex - 1]);
                SetSpecialMissionSelectedDifficultyRaw(
                    missionType,
                    DifficultyOrder[clampedIndex]);
            }
        }

        public void SetPendingSpecialMissionDifficultyUnlockNotice(
            MissionType missionType,
            Difficulty difficulty)
        {
            if (!IsValidSpecialMission(missionType))
            {
                return;
            }

            EnsureSpecialMissionDifficultyProgress();
            difficulty = SanitizeSpecialMissionDifficulty(difficulty);
            SetPendingSpecialMissionDifficultyUnlockNoticeRaw(missionType, difficulty);
        }

        public void ClearPendingSpecialMissionDifficultyUnlockNotice(MissionType missionType)
        {
            // Unlike the setter above, this does not check mission validity before removing.
            EnsureSpecialMissionDifficultyProgress();
            RemovePendingSpecialMissionDifficultyUnlockNoticeRaw(missionType);
        }

        public MissionType[] GetPendingSpecialMissionUnlockNoticeMissions()
        {
            EnsurePendingSpecialMissionUnlockNotices();
            // A copy is returned, so callers cannot edit the stored array.
            return (MissionType[])_pendingSpecialMissionUnlockNoticeMissions.Clone();
        }

        public bool AddPendingSpecialMissionUnlockNotice(MissionType missionType)
        {
            EnsurePendingSpecialMissionUnlockNotices();
            // Invalid missions and missions already pending return false.
            if (!IsValidSpecialMission(missionType) ||
                _pendingSpecialMissionUnlockNoticeMissions.Contains(missionType))
            {
                return false;
            }

            // Re-sorting after `Append` keeps the array ordered by mission value whatever order
            // the notices arrive in.
            _pendingSpecialMissionUnlockNoticeMissions = _pendingSpecialMissionUnlockNoticeMissions
                .Append(missionType)
                .OrderBy(type => (int)type)
                .ToArray();
            return true;
        }

        public bool ClearPendingSpecialMissionUnlockNotice(MissionType missionType)
        {
            EnsurePendingSpecialMissionUnlockNotices();
            if (!_pendingSpecialMissionUnlockNoticeMissions.Contains(missionType))
            {
                return false;
            }

            _pendingSpecialMissionUnlockNoticeMissions = _pendingSpecialMissionUnlockNoticeMissions
                .Where(type => type != missionType)
                .ToArray();
            return true;
        }

        /// <summary>
        /// 契約可能者の設定
        /// </summary>
        public void SetSelectedPatrons(Patron[] inSelectedPatrons)
        {
            // The caller's array is cloned so later edits to it do not reach saved data. A null is
            // passed on for `EnsureSelectedPatrons` to handle.
            _selectedPatrons = inSelectedPatrons == null ? null : (Patron[])inSelectedPatrons.Clone();
            EnsureSelectedPatrons();
        }

        /// <summary>
        /// 新規連絡可能パトロンを保存用フィールドへ反映し、実行時配列を同期。
        /// </summary>
        public void SetUnlockedPatrons(Patron[] patrons)
        {
            _unlockedPatrons = SanitizeUnlockedPatrons(patrons);
            // Pushes the sanitized list to the runtime contact list so the two match after every
            // change.
            Patrons.SetCanContactPatrons(_unlockedPatrons);
        }

        /// <summary>
        /// 新規連絡可能パトロンを1件追加する。
        /// </summary>
        public bool AddUnlockedPatron(Patron patron)
        {
            // Normalizes the saved array first. It then returns false for a patron excluded by the
            // build policy, one that is not a contact patron, or one already present; otherwise it
            // appends the patron and stores through `SetUnlockedPatrons`.
            EnsureUnlockedPatrons();
            if (!BuildContentPolicy.IsPatronIncluded(patron))
            {
                return false;
            }
            if (!Patrons.IsImplementedContactPatron(patron))
            {
                return false;
            }
            if (Array.IndexOf(_unlockedPatrons, patron) >= 0)
            {
                return false;
            }

            var next = new Patron[_unlockedPatrons.Length + 1];
            Array.Copy(_unlockedPatrons, next, _unlockedPatrons.Length);
            next[next.Length - 1] = patron;
            SetUnlockedPatrons(next);
            return true;
        }

        public void SetBuildType(BuildDefinition.BuildType inBuildType)
        {
            this._buildType = inBuildType;
        }

        // ----------------------------------------------------------------
        // Gameplay control.
        // ----------------------------------------------------------------

        /// <summary>
        /// ファストフォワードの倍率上限を設定（1.0～50.0にクランプ）
        /// </summary>
        public void SetFamTimeScaleLimit(float v)
        {
            // For example, 0.5 is stored as 1 and 80 as 50.
            _famTimeScaleLimit = Mathf.Clamp(v, 1f, 50f);
        }

        public void SetEntryInGameVoicePlayCount(int count)
        {
            // Negative counts are stored as 0.
            _entryInGameVoicePlayCount = Mathf.Max(0, count);
        }

        public void SetCurrencyBalance(int currencyID, int amount)
        {
            // The balance array is normalized before the ID check, so even a rejected ID leaves
            // the array in its normalized shape. A valid amount is clamped before it is stored.
            EnsureCurrencyBalances();
            if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
            {
                return;
            }
            _currencyBalances[currencyID] = CurrencyRecord.ClampBalance(amount);
        }
    }
}

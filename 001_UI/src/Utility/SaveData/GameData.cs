/*
 * Converts this record's private state to and from versioned save objects in three separate
 * groups: progress, user settings, and device settings. Each Export method builds a new save
 * object from the fields. Each Apply method returns early on null input, and otherwise overwrites
 * only the fields of its own group. Later versions are built on earlier ones: progress V4 to V7
 * export by wrapping the previous version's export and adding new fields, and user settings V3
 * wraps V2. Their Apply methods first apply the older part and then set the added fields. Arrays
 * and dictionaries are copied at the top level on the way in and out, and null collections become
 * empty ones, except run statistics and run history, which keep null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using GameState;
using static BaseSystem.BuildDefinition;

namespace Utility.SaveData
{
/// <summary>
/// ユーザーが変更する可能性のあるゲーム内データを保持するクラス
/// </summary>
[Serializable]
public partial record GameData
{
	#region 定数定義
    
	/// <summary>
	/// スペシャルミッションの基準難易度
	/// </summary>
	private const Difficulty SpecialMissionMinDifficulty = Difficulty.Hell1;

    #endregion

    #region フィールド定義
    /// <summary>
    /// プレイデータのバージョン
    /// </summary>
    private string _saveDataVersion;
    /// <summary>
    /// チュートリアルを終了しているか
    /// </summary>
    private bool _isTutorialEnd;
    #region User settings state
    /// <summary>
    /// マスター音量(0 ～ 100)
    /// </summary>
    private float _masterVolume;
    /// <summary>
    /// 効果音音量(0 ～ 100)
    /// </summary>
    private float _seVolume;
    /// <summary>
    /// UI音量(0 ～ 100)
    /// </summary>
    private float _uiVolume;
    /// <summary>
    /// マップオブジェクト音量(0 ～ 100)
    /// </summary>
    private float _mapObjectsVolume;
    /// <summary>
    /// プレイヤー音量(0 ～ 100)
    /// </summary>
    private float _playerVolume;
    /// <summary>
    /// BGM音量(0 ～ 100)
    /// </summary>
    private float _bgmVolume;
    /// <summary>
    /// 音声ボイス音量(0 ～ 100)
    /// </summary>
    private float _voiceVolume;
    /// <summary>
    /// 移動入力中のポーズ終了を有効にしているか
    /// </summary>
    private bool _exitPauseByMovement;
    /// <summary>
    /// 会社名の入力設定
    /// </summary>
    private UserCreatedCompanyNamePreference _userCreatedCompanyNamePreference;
    /// <summary>
    /// 契約履歴の表示設定
    /// </summary>
    private PactHistoryDisplayMode _pactHistoryDisplayMode;
    #endregion
    #region ゲーム難易度のフィールド
    /// <summary>
    /// ノーマルゲームの難易度状態
    /// </summary>
    private Difficulty _difficultyNormalGame;
    /// <summary>
    /// スペシャルミッションの難易度状態
    /// </summary>
    private Difficulty _difficultySpecialMission;
    /// <summary>
    /// 審判の地獄選択状態
    /// </summary>
    private Difficulty _difficultyReckoning;
    /// <summary>
    /// 審判が解禁済みかどうか
    /// </summary>
    private bool _isReckoningUnlocked;
    /// <summary>
    /// 審判を一度でもクリアしたかどうか
    /// </summary>
    private bool _hasClearedReckoning;
    /// <summary>
    /// 審判で到達した最大難易度
    /// </summary>
    private Difficulty _maxClearedReckoningDifficulty;
    /// <summary>
    /// 一度でも何らかの難易度をクリアしたかどうか
    /// </summary>
    private bool _hasClearedDifficulty;
    /// <summary>
    /// 一度でも何らかの難易度をクリアした最大難易度
    /// </summary>
    private Difficulty _maxClearedDifficulty;
    /// <summary>
    /// 未確認の解禁通知があるかどうか
    /// </summary>
    private bool _hasPendingDifficultyUnlockNotice;
    /// <summary>
    /// 未確認の解禁通知対象難易度
    /// </summary>
    private Difficulty _pendingDifficultyUnlockNotice;
    /// <summary>
    /// 解禁済みの最大難易度インデックス
    /// </summary>
    private int _maxUnlockedDifficultyIndex;
    /// <summary>
    /// 未確認の解禁通知の値
    /// </summary>
    private int _pendingDifficultyUnlockNoticeValue;
    /// <summary>
    /// 選択済みの神性
    /// </summary>
    private Patron[] _selectedPatrons;
    /// <summary>
    /// 解禁済みの神性
    /// </summary>
    private Patron[] _unlockedPatrons;
    /// <summary>
    /// ビルド種類
    /// </summary>
    private BuildType _buildType;
    /// <summary>
    /// 全ての税を有効にしてインフェルノを踏破済みかどうか
    /// </summary>
    private bool _hasClearedInfernoWithAllTaxes;
    /// <summary>
    /// 全ての税を有効にして踏破した最大難易度
    /// </summary>
    private Difficulty _maxClearedInfernoWithAllTaxes;
    /// <summary>
    /// Gehennaの最大ステーク
    /// </summary>
    private int _maxOutGehennaStake;
    /// <summary>
    /// リース周回機能を確認済みか
    /// </summary>
	private bool _hasAcknowledgedLeaseFeature;
    /// <summary>
    /// オフィス画面でのスタート初期地点の選択状態インデックス
    /// </summary>
    private int _officeSelectedInitialPointIndex;
    #endregion
    #region ADVシーン関連
    /// <summary>
    /// ADVシーンで挑んで敗北した回数
    /// </summary>
    private int _advDefeatCount;
    #endregion
    /// <summary>
    /// MODが適用されているかどうか
    /// </summary>
    private bool _modApplied;
    /// <summary>
    /// ゲーム開始時ボイスの再生回数
    /// </summary>
    private int _entryInGameVoicePlayCount;

    #endregion

	/// <summary>
	/// 次世代settings生成の入力にするprogress本体だけをV1前提でexportする。<br />
	/// user settings/device settingsの値は混ぜない。
	/// </summary>
	internal ProgressSaveDataV1 ExportProgressV1()
	{
		// Copies only the V1 progress field set, so run history, statistics, applied run IDs, the
		// mod flag and every notice list added in later versions are left out. Any null array or
		// dictionary field is written as an empty collection. A null read back through
		// ApplyProgressV1 therefore comes back as an empty array, not null.
		return new ProgressSaveDataV1
		{
			isTutorialEnd = _isTutorialEnd,
			difficultyNormalGame = _difficultyNormalGame,
			difficultySpecialMission = _difficultySpecialMission,
			difficultyReckoning = _difficultyReckoning,
			unlockedInfernoDifficulties = CloneSaveArray(_unlockedInfernoDifficulties),
			isReckoningUnlocked = _isReckoningUnlocked,
			hasClearedReckoning = _hasClearedReckoning,
			maxClearedReckoningDifficulty = _maxClearedReckoningDifficulty,
			hasClearedDifficulty = _hasClearedDifficulty,
			maxClearedDifficulty = _maxClearedDifficulty,
			hasPendingDifficultyUnlockNotice = _hasPendingDifficultyUnlockNotice,
			pendingDifficultyUnlockNotice = _pendingDifficultyUnlockNotice,
			selectedPatrons = CloneSaveArray(_selectedPatrons),
			unlockedPatrons = CloneSaveArray(_unlockedPatrons),
			entryInGameVoicePlayCount = _entryInGameVoicePlayCount,
			currencyBalances = CloneSaveArray(_currencyBalances),
			perkStates = CloneSaveDictionary(_perkStates),
			shownOfficeEntryPerkNoticeIDs = CloneSaveArray(_shownOfficeEntryPerkNoticeIDs),
			shownOfficeEntryPerkNextNoticeIDs = CloneSaveArray(_shownOfficeEntryPerkNextNoticeIDs),
			clearedInitialBiomes = CloneSaveArray(_clearedInitialBiomes),
			hasClearedInfernoWithAllTaxes = _hasClearedInfernoWithAllTaxes,
			maxClearedInfernoWithAllTaxes = _maxClearedInfernoWithAllTaxes,
			maxOutGehennaStake = _maxOutGehennaStake,
			shownInGameTipIDs = CloneSaveArray(_shownInGameTipIDs),
			officeInitialBiomes = CloneSaveArray(_officeInitialBiomes),
			officeSelectedInitialPointIndex = _officeSelectedInitialPointIndex,
			officeTaxEffectIDs = CloneSaveArray(_officeTaxEffectIDs),
			officeTaxEnabledFlags = CloneSaveArray(_officeTaxEnabledFlags),
			readAdvEpisodeIDs = CloneSaveArray(_readAdvEpisodeIDs),
			advDefeatCount = _advDefeatCount,
			advMostUsedPatronDefeatCounts = CloneSaveArray(_advMostUsedPatronDefeatCounts),
			advClearedDifficultyPatrons = CloneSaveArray(_advClearedDifficultyPatrons),
			advClearedDifficulties = CloneSaveArray(_advClearedDifficulties),
			unlockedSpecialMissions = CloneSaveArray(_unlockedSpecialMissions),
			clearedSpecialMissions = CloneSaveArray(_clearedSpecialMissions),
			specialMissionSelectedDifficultyMissions = CloneSaveArray(_specialMissionSelectedDifficultyMissions),
			specialMissionSelectedDifficulties = CloneSaveArray(_specialMissionSelectedDifficulties),
			specialMissionMaxClearedDifficultyMissions = CloneSaveArray(_specialMissionMaxClearedDifficultyMissions),
			specialMissionMaxClearedDifficulties = CloneSaveArray(_specialMissionMaxClearedDifficulties),
			pendingSpecialMissionUnlockNoticeMissions = CloneSaveArray(_pendingSpecialMissionUnlockNoticeMissions),
			pendingSpecialMissionDifficultyUnlockNoticeMissions = CloneSaveArray(_pendingSpecialMissionDifficultyUnlockNoticeMissions),
			pendingSpecialMissionDifficultyUnlockNoticeDifficulties = CloneSaveArray(_pendingSpecialMissionDifficultyUnlockNoticeDifficulties)
		};
	}

	/// <summary>
	/// 次世代settings側から読んだprogress本体をV1互換形へ戻す。</br>
	/// progress以外のfieldには触れない。
	/// </summary>
	internal void ApplyProgressV1(ProgressSaveDataV1 data)
	{
		// A null input changes nothing, so existing progress is kept rather than reset to
		// defaults.
		if (data == null) { return; }

		// Each value replaces the current one outright, with no merging. For example, if
		// _maxClearedDifficulty currently holds a higher value than data.maxClearedDifficulty, it
		// still drops to the lower one. Volumes, key configs and device settings are not touched.
		_isTutorialEnd = data.isTutorialEnd;
		_difficultyNormalGame = data.difficultyNormalGame;
		_difficultySpecialMission = data.difficultySpecialMission;
		_difficultyReckoning = data.difficultyReckoning;
		// The array is copied, so later changes to the save object's array do not reach this
		// record. A null array in data becomes an empty array here. The copy is shallow, so array
		// elements are shared.
		_unlockedInfernoDifficulties = CloneSaveArray(data.unlockedInfernoDifficulties);
		_isReckoningUnlocked = data.isReckoningUnlocked;
		_hasClearedReckoning = data.hasClearedReckoning;
		_maxClearedReckoningDifficulty = data.maxClearedReckoningDifficulty;
		_hasClearedDifficulty = data.hasClearedDifficulty;
		_maxClearedDifficulty = data.maxClearedDifficulty;
		_hasPendingDifficultyUnlockNotice = data.hasPendingDifficultyUnlockNotice;
		_pendingDifficultyUnlockNotice = data.pendingDifficultyUnlockNotice;
		// The selected and unlocked patron arrays are copied separately. Nothing here checks that
		// every selected patron also appears in the unlocked list.
		_selectedPatrons = CloneSaveArray(data.selectedPatrons);
		_unlockedPatrons = CloneSaveArray(data.unlockedPatrons);
		_entryInGameVoicePlayCount = data.entryInGameVoicePlayCount;
		_currencyBalances = CloneSaveArray(data.currencyBalances);
		// Makes a new dictionary holding the same key/value pairs. If the values are reference
		// types, they stay shared with data.perkStates.
		_perkStates = CloneSaveDictionary(data.perkStates);
		_shownOfficeEntryPerkNoticeIDs = CloneSaveArray(data.shownOfficeEntryPerkNoticeIDs);
		_shownOfficeEntryPerkNextNoticeIDs = CloneSaveArray(data.shownOfficeEntryPerkNextNoticeIDs);
		_clearedInitialBiomes = CloneSaveArray(data.clearedInitialBiomes);
		_hasClearedInfernoWithAllTaxes = data.hasClearedInfernoWithAllTaxes;
		_maxClearedInfernoWithAllTaxes = data.maxClearedInfernoWithAllTaxes;
		_maxOutGehennaStake = data.maxOutGehennaStake;
		_shownInGameTipIDs = CloneSaveArray(data.shownInGameTipIDs);
		_officeInitialBiomes = CloneSaveArray(data.officeInitialBiomes);
		// The index is stored as given. Nothing here checks it against the length of
		// _officeInitialBiomes.
		_officeSelectedInitialPointIndex = data.officeSelectedInitialPointIndex;
		_officeTaxEffectIDs = CloneSaveArray(data.officeTaxEffectIDs);
		_officeTaxEnabledFlags = CloneSaveArray(data.officeTaxEnabledFlags);
		_readAdvEpisodeIDs = CloneSaveArray(data.readAdvEpisodeIDs);
		_advDefeatCount = data.advDefeatCount;
		_advMostUsedPatronDefeatCounts = CloneSaveArray(data.advMostUsedPatronDefeatCounts);
		_advClearedDifficultyPatrons = CloneSaveArray(data.advClearedDifficultyPatrons);
		_advClearedDifficulties = CloneSaveArray(data.advClearedDifficulties);
		_unlockedSpecialMissions = CloneSaveArray(data.unlockedSpecialMissions);
		_clearedSpecialMissions = CloneSaveArray(data.clearedSpecialMissions);
		// The paired ...Missions and ...Difficulties arrays are each copied on their own. Nothing
		// in this method checks that their lengths match.
		_specialMissionSelectedDifficultyMissions = CloneSaveArray(data.specialMissionSelectedDifficultyMissions);
		_specialMissionSelectedDifficulties = CloneSaveArray(data.specialMissionSelectedDifficulties);
		_specialMissionMaxClearedDifficultyMissions = CloneSaveArray(data.specialMissionMaxClearedDifficultyMissions);
		_specialMissionMaxClearedDifficulties = CloneSaveArray(data.specialMissionMaxClearedDifficulties);
		_pendingSpecialMissionUnlockNoticeMissions = CloneSaveArray(data.pendingSpecialMissionUnlockNoticeMissions);
		_pendingSpecialMissionDifficultyUnlockNoticeMissions = CloneSaveArray(data.pendingSpecialMissionDifficultyUnlockNoticeMissions);
		_pendingSpecialMissionDifficultyUnlockNoticeDifficulties = CloneSaveArray(data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties);
	}

	/// <summary>
	/// V3導入時点のprogress本体をexportする。</br>
	/// V1相当のfieldにラン履歴と統計を加える。
	/// </summary>
	internal ProgressSaveDataV3 ExportProgressV3()
	{
		// Contains the same field list as ExportProgressV1 plus three run-history fields at the
		// end. A field added to the shared list has to be added to both methods, and to both Apply
		// methods as well. This export is also the base that V4 through V7 wrap.
		return new ProgressSaveDataV3
		{
			isTutorialEnd = _isTutorialEnd,
			difficultyNormalGame = _difficultyNormalGame,
			difficultySpecialMission = _difficultySpecialMission,
			difficultyReckoning = _difficultyReckoning,
			unlockedInfernoDifficulties = CloneSaveArray(_unlockedInfernoDifficulties),
			isReckoningUnlocked = _isReckoningUnlocked,
			hasClearedReckoning = _hasClearedReckoning,
			maxClearedReckoningDifficulty = _maxClearedReckoningDifficulty,
			hasClearedDifficulty = _hasClearedDifficulty,
			maxClearedDifficulty = _maxClearedDifficulty,
			hasPendingDifficultyUnlockNotice = _hasPendingDifficultyUnlockNotice,
			pendingDifficultyUnlockNotice = _pendingDifficultyUnlockNotice,
			selectedPatrons = CloneSaveArray(_selectedPatrons),
			unlockedPatrons = CloneSaveArray(_unlockedPatrons),
			entryInGameVoicePlayCount = _entryInGameVoicePlayCount,
			currencyBalances = CloneSaveArray(_currencyBalances),
			perkStates = CloneSaveDictionary(_perkStates),
			shownOfficeEntryPerkNoticeIDs = CloneSaveArray(_shownOfficeEntryPerkNoticeIDs),
			shownOfficeEntryPerkNextNoticeIDs = CloneSaveArray(_shownOfficeEntryPerkNextNoticeIDs),
			clearedInitialBiomes = CloneSaveArray(_clearedInitialBiomes),
			hasClearedInfernoWithAllTaxes = _hasClearedInfernoWithAllTaxes,
			maxClearedInfernoWithAllTaxes = _maxClearedInfernoWithAllTaxes,
			maxOutGehennaStake = _maxOutGehennaStake,
			shownInGameTipIDs = CloneSaveArray(_shownInGameTipIDs),
			officeInitialBiomes = CloneSaveArray(_officeInitialBiomes),
			officeSelectedInitialPointIndex = _officeSelectedInitialPointIndex,
			officeTaxEffectIDs = CloneSaveArray(_officeTaxEffectIDs),
			officeTaxEnabledFlags = CloneSaveArray(_officeTaxEnabledFlags),
			readAdvEpisodeIDs = CloneSaveArray(_readAdvEpisodeIDs),
			advDefeatCount = _advDefeatCount,
			advMostUsedPatronDefeatCounts = CloneSaveArray(_advMostUsedPatronDefeatCounts),
			advClearedDifficultyPatrons = CloneSaveArray(_advClearedDifficultyPatrons),
			advClearedDifficulties = CloneSaveArray(_advClearedDifficulties),
			unlockedSpecialMissions = CloneSaveArray(_unlockedSpecialMissions),
			clearedSpecialMissions = CloneSaveArray(_clearedSpecialMissions),
			specialMissionSelectedDifficultyMissions = CloneSaveArray(_specialMissionSelectedDifficultyMissions),
			specialMissionSelectedDifficulties = CloneSaveArray(_specialMissionSelectedDifficulties),
			specialMissionMaxClearedDifficultyMissions = CloneSaveArray(_specialMissionMaxClearedDifficultyMissions),
			specialMissionMaxClearedDifficulties = CloneSaveArray(_specialMissionMaxClearedDifficulties),
			pendingSpecialMissionUnlockNoticeMissions = CloneSaveArray(_pendingSpecialMissionUnlockNoticeMissions),
			pendingSpecialMissionDifficultyUnlockNoticeMissions = CloneSaveArray(_pendingSpecialMissionDifficultyUnlockNoticeMissions),
			pendingSpecialMissionDifficultyUnlockNoticeDifficulties = CloneSaveArray(_pendingSpecialMissionDifficultyUnlockNoticeDifficulties),
			runHistoryGeneration = _runHistoryGeneration?.Clone(),
			runStatistics = CloneRunStatistics(_runStatistics),
			appliedRunIds = CloneSaveArray(_appliedRunIds)
		};
	}

	/// <summary>
	/// V3 sidecar読み込み結果をprogress本体へ戻す。</br>
	/// user settings/device settingsには触れない。
	/// </summary>
	internal void ApplyProgressV3(ProgressSaveDataV3 data)
	{
		// Null input leaves all progress fields unchanged, including run history and statistics.
		if (data == null) { return; }

		// Repeats the V1 assignments instead of calling ApplyProgressV1. ApplyProgressV4 and
		// ApplyProgressV5 reach this method directly, so it must stay a complete copy of the V3
		// progress set.
		_isTutorialEnd = data.isTutorialEnd;
		_difficultyNormalGame = data.difficultyNormalGame;
		_difficultySpecialMission = data.difficultySpecialMission;
		_difficultyReckoning = data.difficultyReckoning;
		_unlockedInfernoDifficulties = CloneSaveArray(data.unlockedInfernoDifficulties);
		_isReckoningUnlocked = data.isReckoningUnlocked;
		_hasClearedReckoning = data.hasClearedReckoning;
		_maxClearedReckoningDifficulty = data.maxClearedReckoningDifficulty;
		_hasClearedDifficulty = data.hasClearedDifficulty;
		_maxClearedDifficulty = data.maxClearedDifficulty;
		_hasPendingDifficultyUnlockNotice = data.hasPendingDifficultyUnlockNotice;
		_pendingDifficultyUnlockNotice = data.pendingDifficultyUnlockNotice;
		_selectedPatrons = CloneSaveArray(data.selectedPatrons);
		_unlockedPatrons = CloneSaveArray(data.unlockedPatrons);
		_entryInGameVoicePlayCount = data.entryInGameVoicePlayCount;
		_currencyBalances = CloneSaveArray(data.currencyBalances);
		_perkStates = CloneSaveDictionary(data.perkStates);
		_shownOfficeEntryPerkNoticeIDs = CloneSaveArray(data.shownOfficeEntryPerkNoticeIDs);
		_shownOfficeEntryPerkNextNoticeIDs = CloneSaveArray(data.shownOfficeEntryPerkNextNoticeIDs);
		_clearedInitialBiomes = CloneSaveArray(data.clearedInitialBiomes);
		_hasClearedInfernoWithAllTaxes = data.hasClearedInfernoWithAllTaxes;
		_maxClearedInfernoWithAllTaxes = data.maxClearedInfernoWithAllTaxes;
		_maxOutGehennaStake = data.maxOutGehennaStake;
		_shownInGameTipIDs = CloneSaveArray(data.shownInGameTipIDs);
		_officeInitialBiomes = CloneSaveArray(data.officeInitialBiomes);
		_officeSelectedInitialPointIndex = data.officeSelectedInitialPointIndex;
		_officeTaxEffectIDs = CloneSaveArray(data.officeTaxEffectIDs);
		_officeTaxEnabledFlags = CloneSaveArray(data.officeTaxEnabledFlags);
		_readAdvEpisodeIDs = CloneSaveArray(data.readAdvEpisodeIDs);
		_advDefeatCount = data.advDefeatCount;
		_advMostUsedPatronDefeatCounts = CloneSaveArray(data.advMostUsedPatronDefeatCounts);
		_advClearedDifficultyPatrons = CloneSaveArray(data.advClearedDifficultyPatrons);
		_advClearedDifficulties = CloneSaveArray(data.advClearedDifficulties);
		_unlockedSpecialMissions = CloneSaveArray(data.unlockedSpecialMissions);
		_clearedSpecialMissions = CloneSaveArray(data.clearedSpecialMissions);
		_specialMissionSelectedDifficultyMissions = CloneSaveArray(data.specialMissionSelectedDifficultyMissions);
		_specialMissionSelectedDifficulties = CloneSaveArray(data.specialMissionSelectedDifficulties);
		_specialMissionMaxClearedDifficultyMissions = CloneSaveArray(data.specialMissionMaxClearedDifficultyMissions);
		_specialMissionMaxClearedDifficulties = CloneSaveArray(data.specialMissionMaxClearedDifficulties);
		_pendingSpecialMissionUnlockNoticeMissions = CloneSaveArray(data.pendingSpecialMissionUnlockNoticeMissions);
		_pendingSpecialMissionDifficultyUnlockNoticeMissions = CloneSaveArray(data.pendingSpecialMissionDifficultyUnlockNoticeMissions);
		_pendingSpecialMissionDifficultyUnlockNoticeDifficulties = CloneSaveArray(data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties);
		// Uses the null-conditional operator, so a missing run history generation stays null here
		// instead of becoming an empty object.
		_runHistoryGeneration = data.runHistoryGeneration?.Clone();
		// Keeps null as null, unlike the arrays around it, which become empty; see
		// CloneRunStatistics.
		_runStatistics = CloneRunStatistics(data.runStatistics);
		// A null list of applied run IDs becomes an empty array.
		_appliedRunIds = CloneSaveArray(data.appliedRunIds);
	}

	/// <summary>
	/// User settings V1互換の値をexportする。</br>
	/// device settingsには触れない。
	/// </summary>
	internal UserSettingsSaveDataV1 ExportUserSettingsV1(string localeCode)
	{
		// Carries only the V1 user-setting fields. The company-name preference and the pact
		// history display mode are left out. A null localeCode is written as an empty string, so
		// the save object never holds null for it.
		return new UserSettingsSaveDataV1
		{
			masterVolume = _masterVolume,
			seVolume = _seVolume,
			uiVolume = _uiVolume,
			mapObjectsVolume = _mapObjectsVolume,
			playerVolume = _playerVolume,
			bgmVolume = _bgmVolume,
			voiceVolume = _voiceVolume,
			exitPauseBySummonActions = _exitPauseBySummonActions,
			exitPauseByMovement = _exitPauseByMovement,
			allowOverwriteOnDefault = _allowOverwriteOnDefault,
			keyboardKeyConfigs = ExportKeyConfigs(_keyboardKeyConfigs),
			gamepadKeyConfigs = ExportKeyConfigs(_gamepadKeyConfigs),
			localeCode = localeCode ?? string.Empty
		};
	}

	/// <summary>
	/// V3 sidecarから読み込んだuser settings V1互換値だけを現在のGameDataへ反映する。</br>
	/// localeCodeの適用はUserSettingsSaveDataMigrator側で行う。
	/// </summary>
	internal void ApplyUserSettingsV1(UserSettingsSaveDataV1 data)
	{
		// A null input keeps all current user settings.
		if (data == null) { return; }

		// Only volume, pause and overwrite settings and key bindings are set. Locale is not read
		// from data, and _userCreatedCompanyNamePreference and _pactHistoryDisplayMode keep their
		// current values.
		_masterVolume = data.masterVolume;
		_seVolume = data.seVolume;
		_uiVolume = data.uiVolume;
		_mapObjectsVolume = data.mapObjectsVolume;
		_playerVolume = data.playerVolume;
		_bgmVolume = data.bgmVolume;
		_voiceVolume = data.voiceVolume;
		_exitPauseBySummonActions = data.exitPauseBySummonActions;
		_exitPauseByMovement = data.exitPauseByMovement;
		_allowOverwriteOnDefault = data.allowOverwriteOnDefault;
		// Replaces the whole binding dictionary. A null source gives an empty dictionary, so any
		// bindings held before are dropped rather than merged.
		_keyboardKeyConfigs = ImportKeyConfigs(data.keyboardKeyConfigs);
		_gamepadKeyConfigs = ImportKeyConfigs(data.gamepadKeyConfigs);
	}

	/// <summary>
	/// Breaking change後のuser settings V2 sidecarをexportする。</br>
	/// localeCodeを受け取るのはMigratorが選んだ移行済み値をそのまま保持するため。
	/// </summary>
	internal UserSettingsSaveDataV2 ExportUserSettingsV2(string localeCode)
	{
		// Holds the V1 field set plus _userCreatedCompanyNamePreference. The locale is taken from
		// the caller, not from a field, and null is turned into an empty string.
		return new UserSettingsSaveDataV2
		{
			masterVolume = _masterVolume,
			seVolume = _seVolume,
			uiVolume = _uiVolume,
			mapObjectsVolume = _mapObjectsVolume,
			playerVolume = _playerVolume,
			bgmVolume = _bgmVolume,
			voiceVolume = _voiceVolume,
			exitPauseBySummonActions = _exitPauseBySummonActions,
			exitPauseByMovement = _exitPauseByMovement,
			allowOverwriteOnDefault = _allowOverwriteOnDefault,
			keyboardKeyConfigs = ExportKeyConfigs(_keyboardKeyConfigs),
			gamepadKeyConfigs = ExportKeyConfigs(_gamepadKeyConfigs),
			localeCode = localeCode ?? string.Empty,
			userCreatedCompanyNamePreference = _userCreatedCompanyNamePreference
		};
	}

	/// <summary>
	/// V2 sidecarから読み込んだuser settings値だけをGameDataへ反映する。</br>
	/// device settingsやprogressには触れない。
	/// </summary>
	internal void ApplyUserSettingsV2(UserSettingsSaveDataV2 data)
	{
		// A null input keeps all current user settings, including the company-name preference.
		if (data == null) { return; }

		// Sets the same fields as ApplyUserSettingsV1, plus the company-name preference at the
		// end. _pactHistoryDisplayMode stays as it is; only ApplyUserSettingsV3 sets it.
		_masterVolume = data.masterVolume;
		_seVolume = data.seVolume;
		_uiVolume = data.uiVolume;
		_mapObjectsVolume = data.mapObjectsVolume;
		_playerVolume = data.playerVolume;
		_bgmVolume = data.bgmVolume;
		_voiceVolume = data.voiceVolume;
		_exitPauseBySummonActions = data.exitPauseBySummonActions;
		_exitPauseByMovement = data.exitPauseByMovement;
		_allowOverwriteOnDefault = data.allowOverwriteOnDefault;
		// Each apply builds new key-binding dictionaries through ImportKeyConfigs, so the save
		// object's dictionaries are never stored in this record.
		_keyboardKeyConfigs = ImportKeyConfigs(data.keyboardKeyConfigs);
		_gamepadKeyConfigs = ImportKeyConfigs(data.gamepadKeyConfigs);
		_userCreatedCompanyNamePreference = data.userCreatedCompanyNamePreference;
	}

	/// <summary>
	/// 履歴表示設定を持つuser settings V3 sidecarをexportする。</br>
	/// V2本体の読み書きには触れない。
	/// </summary>
	internal UserSettingsSaveDataV3 ExportUserSettingsV3(string localeCode)
	{
		// Builds the V2 export first and wraps it with the pact history display mode. Any change
		// to the V2 field set therefore reaches V3 with no edit here.
		return UserSettingsSaveDataV3.FromV2(ExportUserSettingsV2(localeCode), _pactHistoryDisplayMode);
	}

	/// <summary>
	/// V3 user settings sidecarから読み込んだ値をGameDataへ反映する。
	/// </summary>
	internal void ApplyUserSettingsV3(UserSettingsSaveDataV3 data)
	{
		// A null V3 input skips both the V2 settings and the display mode.
		if (data == null) { return; }

		// If data.userSettingsV2 is null, ApplyUserSettingsV2 returns at once. In that case only
		// the pact history display mode below is changed.
		ApplyUserSettingsV2(data.userSettingsV2);
		_pactHistoryDisplayMode = data.pactHistoryDisplayMode;
	}

	/// <summary>
	/// MOD適用フラグを持つprogress V4をexportする。</br>
	/// 現在のprogress状態からV4 envelopeを作る。
	/// </summary>
	internal ProgressSaveDataV4 ExportProgressV4()
	{
		// Wraps the full V3 progress export with the mod flag. Run history and statistics are
		// included through ExportProgressV3.
		return ProgressSaveDataV4.FromV3(ExportProgressV3(), _modApplied);
	}

	/// <summary>
	/// MOD適用フラグを持つprogress V4を現在のGameDataへ反映する。
	/// </summary>
	internal void ApplyProgressV4(ProgressSaveDataV4 data)
	{
		// A null input leaves both the progress fields and the mod flag unchanged.
		if (data == null) { return; }

		// The V4 object is passed directly where a V3 is expected, so every V3 progress field is
		// applied from it before the mod flag is set.
		ApplyProgressV3(data);
		_modApplied = data.modApplied;
	}

	/// <summary>
	/// 終了コンテンツ通知IDを持つprogress V5をexportする。</br>
	/// V4までのmodAppliedと新規通知IDを同じprogress envelopeへ残す。
	/// </summary>
	internal ProgressSaveDataV5 ExportProgressV5()
	{
		// Chains V4, then V3, so V5 carries every earlier progress field. The end-content notice
		// IDs are copied here, and a null list is written as an empty array.
		return ProgressSaveDataV5.FromV4(
			ExportProgressV4(),
			CloneSaveArray(_shownCurrentVersionEndContentNoticeIDs));
	}

	/// <summary>
	/// 終了コンテンツ通知IDを持つprogress V5を現在のGameDataへ反映する。
	/// </summary>
	internal void ApplyProgressV5(ProgressSaveDataV5 data)
	{
		// A null input leaves every progress field unchanged.
		if (data == null) { return; }

		// Calls ApplyProgressV3 directly instead of ApplyProgressV4, so the mod flag is set again
		// on the next line. Anything that ApplyProgressV4 adds later would not reach this method.
		ApplyProgressV3(data);
		_modApplied = data.modApplied;
		// Replaces the shown end-content notice list. A null list in data becomes an empty array,
		// which clears the record of notices already shown.
		_shownCurrentVersionEndContentNoticeIDs = CloneSaveArray(data.shownCurrentVersionEndContentNoticeIDs);
	}

	/// <summary>
	/// オフィス開始モード解禁通知を持つprogress V6をexportする。</br>
	/// V5までの終了コンテンツ通知IDはそのまま保持する。
	/// </summary>
	internal ProgressSaveDataV6 ExportProgressV6()
	{
		// Built on the V5 export, so the mod flag and end-content notice IDs are kept. It adds a
		// copy of the office entry mode unlock notice IDs and the lease acknowledgement flag.
		return ProgressSaveDataV6.FromV5(
			ExportProgressV5(),
			CloneSaveArray(_shownOfficeEntryModeUnlockNoticeIDs),
			_hasAcknowledgedLeaseFeature);
	}

	/// <summary>
	/// オフィス開始モード解禁通知を持つprogress V6を現在のGameDataへ反映する。
	/// </summary>
	internal void ApplyProgressV6(ProgressSaveDataV6 data)
	{
		// A null input leaves every progress field unchanged.
		if (data == null) { return; }

		// Converts to V5 first, so every V3 field, the mod flag and the end-content notice IDs are
		// applied before the two V6-only fields.
		ApplyProgressV5(data.ToV5());
		_shownOfficeEntryModeUnlockNoticeIDs = CloneSaveArray(data.shownOfficeEntryModeUnlockNoticeIDs);
		// The flag is copied as stored, so a save from a time before it was acknowledged resets it
		// to false.
		_hasAcknowledgedLeaseFeature = data.hasAcknowledgedLeaseFeature;
	}

	/// <summary>
	/// Exports the newest progress shape: the whole V6 chain plus the snapshot returned by
	/// GetEncyclopediaSnapshot.
	/// </summary>
	internal ProgressSaveDataV7 ExportProgressV7()
	{
		return ProgressSaveDataV7.FromV6(ExportProgressV6(), GetEncyclopediaSnapshot());
	}

	/// <summary>
	/// Applies the V6 part first and then replaces the encyclopedia state.
	/// </summary>
	internal void ApplyProgressV7(ProgressSaveDataV7 data)
	{
		// A null input leaves both the progress fields and the encyclopedia unchanged.
		if (data == null) { return; }

		ApplyProgressV6(data.ToV6());
		// Called after the V6 part, so the encyclopedia is replaced last.
		ReplaceEncyclopedia(data.encyclopedia);
	}

	/// <summary>
	/// 画面モードや解像度などを持つdevice settings V2をexportする。
	/// </summary>
	internal DeviceSettingsSaveDataV2 ExportDeviceSettingsV2()
	{
		// Only display and frame-rate values are copied, all as plain values. No progress or
		// user-setting field is included.
		return new DeviceSettingsSaveDataV2
		{
			screenMode = _screenMode,
			usingDisplayIndex = _usingDisplayIndex,
			useNativeResolution = _useNativeResolution,
			screenResolutionWidth = _screenResolutionWidth,
			screenResolutionHeight = _screenResolutionHeight,
			screenAspectRatio = _screenAspectRatio,
			vSyncCount = _vSyncCount,
			targetFrameRate = _targetFrameRate,
			famTimeScaleLimit = _famTimeScaleLimit
		};
	}

	/// <summary>
	/// device settings V2から読み込んだ値をGameDataへ反映する。</br>
	/// progressやuser settingsには触れない。
	/// </summary>
	internal void ApplyDeviceSettingsV2(DeviceSettingsSaveDataV2 data)
	{
		// A null input keeps the current display settings.
		if (data == null) { return; }

		// Values are stored as read, with no check on resolution, display index or frame rate
		// here.
		_screenMode = data.screenMode;
		_usingDisplayIndex = data.usingDisplayIndex;
		_useNativeResolution = data.useNativeResolution;
		_screenResolutionWidth = data.screenResolutionWidth;
		_screenResolutionHeight = data.screenResolutionHeight;
		_screenAspectRatio = data.screenAspectRatio;
		_vSyncCount = data.vSyncCount;
		_targetFrameRate = data.targetFrameRate;
		_famTimeScaleLimit = data.famTimeScaleLimit;
	}

	/// <summary>
	/// null配列を空配列にしてsettings材料の読み書きを簡単にする。
	/// </summary>
	private static T[] CloneSaveArray<T>(T[] source)
	{
		// Makes a shallow copy of the array, so element objects are shared while the array itself
		// is not. Null becomes a zero-length array, so callers can loop over the result without
		// checking for null.
		return source != null ? (T[])source.Clone() : Array.Empty<T>();
	}

	/// <summary>
	/// null辞書を空Dictionaryにしてsettings材料の読み書きを簡単にする。
	/// </summary>
	private static Dictionary<TKey, TValue> CloneSaveDictionary<TKey, TValue>(Dictionary<TKey, TValue> source)
		where TKey : notnull
	{
		// Null becomes a new empty dictionary. The copy constructor uses the default key comparer,
		// not any custom comparer the source dictionary may have.
		return source != null ? new Dictionary<TKey, TValue>(source) : new Dictionary<TKey, TValue>();
	}

	/// <summary>
	/// nullの統計配列を保ちつつ、要素nullの可能性がある統計配列を複製する。
	/// </summary>
	private static RunStatisticSaveDataV2[] CloneRunStatistics(RunStatisticSaveDataV2[] source)
	{
		// Unlike the other helpers, a null array stays null. Each element is cloned and null
		// elements stay null; for example, [a, null] becomes [a', null], where a' is a.Clone().
		return source?.Select(statistic => statistic?.Clone()).ToArray();
	}

	/// <summary>
	/// キー操作設定をV1互換DTO dictionaryへ変換する。
	/// </summary>
	private static Dictionary<Input.GameActions, KeyConfigSaveDataV1> ExportKeyConfigs(Dictionary<Input.GameActions, KeyConfigData> source)
	{
		// The result dictionary is always new, so the save object never shares a dictionary with
		// this record.
		var exportedConfigs = new Dictionary<Input.GameActions, KeyConfigSaveDataV1>();
		// A null source gives an empty dictionary, so the save object is never written with null
		// bindings.
		if (source == null) { return exportedConfigs; }

		foreach ((Input.GameActions action, KeyConfigData data) in source)
		{
			// Only keyPath and keyName are carried into the save format, one entry per action key.
			exportedConfigs[action] = new KeyConfigSaveDataV1(data.keyPath, data.keyName);
		}
		return exportedConfigs;
	}

	/// <summary>
	/// キー操作設定のV1互換DTO dictionaryから現在のGameData内部表現へ復元する。
	/// </summary>
	private static Dictionary<Input.GameActions, KeyConfigData> ImportKeyConfigs(Dictionary<Input.GameActions, KeyConfigSaveDataV1> source)
	{
		// Always returns a new dictionary; a null source gives an empty one.
		var importedConfigs = new Dictionary<Input.GameActions, KeyConfigData>();
		if (source == null) { return importedConfigs; }

		foreach ((Input.GameActions action, KeyConfigSaveDataV1 data) in source)
		{
			// Rebuilds each binding from keyPath and keyName, mirroring ExportKeyConfigs. A round
			// trip therefore keeps exactly these two values for each action.
			importedConfigs[action] = new KeyConfigData(data.keyPath, data.keyName);
		}
		return importedConfigs;
	}
}
}

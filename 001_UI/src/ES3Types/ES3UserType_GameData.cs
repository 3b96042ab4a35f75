/*
 * Lets Easy Save 3 save and load a Utility.SaveData.GameData by reaching its private fields by
 * name. WriteObject stores 61 fields, each under its own field name. ReadObject walks the names
 * found in the stored data, reads each value as the type its case names, and sets that value back
 * onto the object. For this to work, the field name, the attribute entry, the write call and the
 * read case must all agree. Names with no case are skipped, and a few names that are read but
 * never written still load when they are present. ES3UserType_GameDataArray reuses this
 * converter's static Instance to handle GameData[].
 */
namespace ES3Types
{
    // Preserve keeps Unity's code stripping from removing this class, because nothing in the shown
    // code constructs it directly. The property list in the attribute names the same 61 fields
    // that WriteObject writes, in the same order, so a field added or removed in one place must be
    // changed in the other.
    [UnityEngine.Scripting.Preserve]
    [ES3PropertiesAttribute(new string[]{"_saveDataVersion", "_isTutorialEnd", "_masterVolume", "_seVolume", "_uiVolume", "_mapObjectsVolume", "_playerVolume", "_bgmVolume", "_voiceVolume", "_exitPauseBySummonActions", "_exitPauseByMovement", "_allowOverwriteOnDefault", "_screenMode", "_usingDisplayIndex", "_useNativeResolution", "_screenResolutionWidth", "_screenResolutionHeight", "_screenAspectRatio", "_difficultyNormalGame", "_difficultySpecialMission", "_difficultyReckoning", "_unlockedInfernoDifficulties", "_isReckoningUnlocked", "_hasClearedDifficulty", "_maxClearedDifficulty", "_hasPendingDifficultyUnlockNotice", "_pendingDifficultyUnlockNotice", "_selectedPatrons", "_unlockedPatrons", "_buildType", "_famTimeScaleLimit", "_entryInGameVoicePlayCount", "_currencyBalances", "_keyboardKeyConfigs", "_gamepadKeyConfigs", "_perkStates", "_shownOfficeEntryPerkNoticeIDs", "_shownOfficeEntryPerkNextNoticeIDs", "_clearedInitialBiomes", "_hasClearedInfernoWithAllTaxes", "_maxClearedInfernoWithAllTaxes", "_maxOutGehennaStake", "_shownInGameTipIDs", "_officeInitialBiomes", "_officeSelectedInitialPointIndex", "_readAdvEpisodeIDs", "_advDefeatCount", "_advMostUsedPatronDefeatCounts", "_hasClearedReckoning", "_maxClearedReckoningDifficulty", "_advClearedDifficultyPatrons", "_advClearedDifficulties", "_unlockedSpecialMissions", "_specialMissionSelectedDifficultyMissions", "_specialMissionSelectedDifficulties", "_specialMissionMaxClearedDifficultyMissions", "_specialMissionMaxClearedDifficulties", "_pendingSpecialMissionUnlockNoticeMissions", "_pendingSpecialMissionDifficultyUnlockNoticeMissions", "_pendingSpecialMissionDifficultyUnlockNoticeDifficulties", "_clearedSpecialMissions"})]
	public class ES3UserType_GameData : ES3ObjectType
	{
		// The constructor sets this, so other types such as ES3UserType_GameDataArray below can
		// reach the converter without creating one. It stays null until an ES3UserType_GameData
		// has been constructed, and each later construction replaces it.
		public static ES3Type Instance;

		// Binds this converter to GameData through the base constructor and publishes it through
		// Instance before anything else can ask for it.
		public ES3UserType_GameData() : base(typeof(Utility.SaveData.GameData)){Instance = this; priority = 1;}


		// Writes one property per field, named after the field, whose value is that private field
		// of instance. The order here sets the order in the stored data but not how it is read
		// back, because ReadObject matches by name. To add a field, add it to the attribute list,
		// add a write here, and add a case in ReadObject that reads the same value type. A field
		// that is written but has no case is skipped on load and keeps its default.
		protected override void WriteObject(object obj, ES3Writer writer)
		{
			// The cast throws InvalidCastException if obj is not a GameData.
			var instance = (Utility.SaveData.GameData)obj;

			writer.WritePrivateField("_saveDataVersion", instance);
			writer.WritePrivateField("_isTutorialEnd", instance);
			writer.WritePrivateField("_masterVolume", instance);
			writer.WritePrivateField("_seVolume", instance);
			writer.WritePrivateField("_uiVolume", instance);
			writer.WritePrivateField("_mapObjectsVolume", instance);
			writer.WritePrivateField("_playerVolume", instance);
			writer.WritePrivateField("_bgmVolume", instance);
			writer.WritePrivateField("_voiceVolume", instance);
			writer.WritePrivateField("_exitPauseBySummonActions", instance);
			writer.WritePrivateField("_exitPauseByMovement", instance);
			writer.WritePrivateField("_allowOverwriteOnDefault", instance);
			// _screenMode is stored as a UnityEngine.FullScreenMode and the display index and
			// resolution fields as ints. The read cases use those same types, so a change to a
			// field's type must be made in both places.
			writer.WritePrivateField("_screenMode", instance);
			writer.WritePrivateField("_usingDisplayIndex", instance);
			writer.WritePrivateField("_useNativeResolution", instance);
			writer.WritePrivateField("_screenResolutionWidth", instance);
			writer.WritePrivateField("_screenResolutionHeight", instance);
			writer.WritePrivateField("_screenAspectRatio", instance);
			writer.WritePrivateField("_difficultyNormalGame", instance);
			writer.WritePrivateField("_difficultySpecialMission", instance);
			writer.WritePrivateField("_difficultyReckoning", instance);
			writer.WritePrivateField("_unlockedInfernoDifficulties", instance);
			writer.WritePrivateField("_isReckoningUnlocked", instance);
			writer.WritePrivateField("_hasClearedDifficulty", instance);
			writer.WritePrivateField("_maxClearedDifficulty", instance);
			writer.WritePrivateField("_hasPendingDifficultyUnlockNotice", instance);
			writer.WritePrivateField("_pendingDifficultyUnlockNotice", instance);
			writer.WritePrivateField("_selectedPatrons", instance);
			writer.WritePrivateField("_unlockedPatrons", instance);
			writer.WritePrivateField("_buildType", instance);
			writer.WritePrivateField("_famTimeScaleLimit", instance);
			writer.WritePrivateField("_entryInGameVoicePlayCount", instance);
			writer.WritePrivateField("_currencyBalances", instance);
			// The two key configuration dictionaries, keyed by Input.GameActions, are stored
			// whole. On load, each one replaces whatever dictionary the object held, rather than
			// being merged into it.
			writer.WritePrivateField("_keyboardKeyConfigs", instance);
			writer.WritePrivateField("_gamepadKeyConfigs", instance);
			writer.WritePrivateField("_perkStates", instance);
			writer.WritePrivateField("_shownOfficeEntryPerkNoticeIDs", instance);
			writer.WritePrivateField("_shownOfficeEntryPerkNextNoticeIDs", instance);
			writer.WritePrivateField("_clearedInitialBiomes", instance);
			writer.WritePrivateField("_hasClearedInfernoWithAllTaxes", instance);
			writer.WritePrivateField("_maxClearedInfernoWithAllTaxes", instance);
			writer.WritePrivateField("_maxOutGehennaStake", instance);
			writer.WritePrivateField("_shownInGameTipIDs", instance);
			writer.WritePrivateField("_officeInitialBiomes", instance);
			writer.WritePrivateField("_officeSelectedInitialPointIndex", instance);
			writer.WritePrivateField("_readAdvEpisodeIDs", instance);
			writer.WritePrivateField("_advDefeatCount", instance);
			writer.WritePrivateField("_advMostUsedPatronDefeatCounts", instance);
			writer.WritePrivateField("_hasClearedReckoning", instance);
			writer.WritePrivateField("_maxClearedReckoningDifficulty", instance);
			writer.WritePrivateField("_advClearedDifficultyPatrons", instance);
			writer.WritePrivateField("_advClearedDifficulties", instance);
			writer.WritePrivateField("_unlockedSpecialMissions", instance);
			writer.WritePrivateField("_specialMissionSelectedDifficultyMissions", instance);
			writer.WritePrivateField("_specialMissionSelectedDifficulties", instance);
			writer.WritePrivateField("_specialMissionMaxClearedDifficultyMissions", instance);
			writer.WritePrivateField("_specialMissionMaxClearedDifficulties", instance);
			writer.WritePrivateField("_pendingSpecialMissionUnlockNoticeMissions", instance);
			writer.WritePrivateField("_pendingSpecialMissionDifficultyUnlockNoticeMissions", instance);
			writer.WritePrivateField("_pendingSpecialMissionDifficultyUnlockNoticeDifficulties", instance);
			writer.WritePrivateField("_clearedSpecialMissions", instance);
		}

		// Fills an existing GameData from the properties present in the stored data. Each case
		// reads the value with the type it was written as and sets the private field of the same
		// name through the reader. Fields whose names are absent from the data are not touched, so
		// they keep the values obj already had.
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.GameData)obj;
			// The loop runs once per stored property name, in stored order. Each case has to
			// consume exactly one value so that the next name lines up with the next stored
			// property.
			foreach(var propertyName in reader.Properties)
			{
				switch(propertyName)
				{
					
					case "_saveDataVersion":
						// SetPrivateField returns an object, and assigning that back keeps
						// instance pointing at it for the next case. The save data version is set
						// like any other string, and nothing in this method looks at it to change
						// how later properties are read.
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_saveDataVersion", reader.Read<string>(), instance);
						break;
					case "_isTutorialEnd":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_isTutorialEnd", reader.Read<System.Boolean>(), instance);
						break;
					case "_masterVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_masterVolume", reader.Read<System.Single>(), instance);
						break;
					case "_seVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_seVolume", reader.Read<System.Single>(), instance);
						break;
					case "_uiVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_uiVolume", reader.Read<System.Single>(), instance);
						break;
					case "_mapObjectsVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_mapObjectsVolume", reader.Read<System.Single>(), instance);
						break;
					case "_playerVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_playerVolume", reader.Read<System.Single>(), instance);
						break;
					case "_bgmVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_bgmVolume", reader.Read<System.Single>(), instance);
						break;
					case "_voiceVolume":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_voiceVolume", reader.Read<System.Single>(), instance);
						break;
					case "_exitPauseBySummonActions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_exitPauseBySummonActions", reader.Read<System.Boolean>(), instance);
						break;
					case "_exitPauseByMovement":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_exitPauseByMovement", reader.Read<System.Boolean>(), instance);
						break;
					case "_allowOverwriteOnDefault":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_allowOverwriteOnDefault", reader.Read<System.Boolean>(), instance);
						break;
					case "_screenMode":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_screenMode", reader.Read<UnityEngine.FullScreenMode>(), instance);
						break;
					case "_usingDisplayIndex":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_usingDisplayIndex", reader.Read<System.Int32>(), instance);
						break;
					case "_useNativeResolution":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_useNativeResolution", reader.Read<System.Boolean>(), instance);
						break;
					case "_screenResolutionWidth":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_screenResolutionWidth", reader.Read<System.Int32>(), instance);
						break;
					case "_screenResolutionHeight":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_screenResolutionHeight", reader.Read<System.Int32>(), instance);
						break;
					case "_screenAspectRatio":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_screenAspectRatio", reader.Read<Utility.ScreenAspectRatioMode>(), instance);
						break;
					case "_difficultyNormalGame":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_difficultyNormalGame", reader.Read<GameState.Difficulty>(), instance);
						break;
					case "_difficultySpecialMission":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_difficultySpecialMission", reader.Read<GameState.Difficulty>(), instance);
						break;
					case "_difficultyReckoning":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_difficultyReckoning", reader.Read<GameState.Difficulty>(), instance);
						break;
					case "_unlockedInfernoDifficulties":
						// Array fields are set to the array that was read, replacing the old array
						// rather than adding to it.
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_unlockedInfernoDifficulties", reader.Read<GameState.Difficulty[]>(), instance);
						break;
					case "_isReckoningUnlocked":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_isReckoningUnlocked", reader.Read<System.Boolean>(), instance);
						break;
					case "_hasClearedDifficulty":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_hasClearedDifficulty", reader.Read<System.Boolean>(), instance);
						break;
					case "_maxClearedDifficulty":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_maxClearedDifficulty", reader.Read<GameState.Difficulty>(), instance);
						break;
					case "_hasPendingDifficultyUnlockNotice":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_hasPendingDifficultyUnlockNotice", reader.Read<System.Boolean>(), instance);
						break;
					case "_pendingDifficultyUnlockNotice":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_pendingDifficultyUnlockNotice", reader.Read<GameState.Difficulty>(), instance);
						break;
					// The value is still read, not just left in place, so that the reader has
					// moved past it when the next property name is taken. It is then dropped.
					case "_hasShownPleaseFeedbackWindow":
						// Legacy field removed.
						reader.Read<System.Boolean>();
						break;
					// _maxUnlockedDifficultyIndex and _pendingDifficultyUnlockNoticeValue have
					// read cases but no write in WriteObject and no entry in the attribute list.
					// They are only set when the stored data already holds them, and then they are
					// set by name onto GameData like the other fields.
					case "_maxUnlockedDifficultyIndex":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_maxUnlockedDifficultyIndex", reader.Read<System.Int32>(), instance);
						break;
					case "_pendingDifficultyUnlockNoticeValue":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_pendingDifficultyUnlockNoticeValue", reader.Read<System.Int32>(), instance);
						break;
					case "_selectedPatrons":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_selectedPatrons", reader.Read<BaseSystem.Patron[]>(), instance);
						break;
					case "_unlockedPatrons":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_unlockedPatrons", reader.Read<BaseSystem.Patron[]>(), instance);
						break;
					case "_buildType":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_buildType", reader.Read<BaseSystem.BuildDefinition.BuildType>(), instance);
						break;
					case "_famTimeScaleLimit":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_famTimeScaleLimit", reader.Read<System.Single>(), instance);
						break;
					case "_entryInGameVoicePlayCount":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_entryInGameVoicePlayCount", reader.Read<System.Int32>(), instance);
						break;
					case "_currencyBalances":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_currencyBalances", reader.Read<System.Int32[]>(), instance);
						break;
					case "_keyboardKeyConfigs":
						// The value is read as a complete Dictionary whose values are
						// GameData.KeyConfigData, so that nested type has to be one the reader can
						// also read.
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_keyboardKeyConfigs", reader.Read<System.Collections.Generic.Dictionary<Input.GameActions, Utility.SaveData.GameData.KeyConfigData>>(), instance);
						break;
					case "_gamepadKeyConfigs":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_gamepadKeyConfigs", reader.Read<System.Collections.Generic.Dictionary<Input.GameActions, Utility.SaveData.GameData.KeyConfigData>>(), instance);
						break;
					case "_perkStates":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_perkStates", reader.Read<System.Collections.Generic.Dictionary<string, Unlocks.Perks.PerkState>>(), instance);
						break;
					case "_shownOfficeEntryPerkNoticeIDs":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_shownOfficeEntryPerkNoticeIDs", reader.Read<System.String[]>(), instance);
						break;
					case "_shownOfficeEntryPerkNextNoticeIDs":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_shownOfficeEntryPerkNextNoticeIDs", reader.Read<System.String[]>(), instance);
						break;
					case "_clearedInitialBiomes":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_clearedInitialBiomes", reader.Read<Map.Biome.BiomeType[]>(), instance);
						break;
					case "_hasClearedInfernoWithAllTaxes":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_hasClearedInfernoWithAllTaxes", reader.Read<System.Boolean>(), instance);
						break;
					case "_maxClearedInfernoWithAllTaxes":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_maxClearedInfernoWithAllTaxes", reader.Read<GameState.Difficulty>(), instance);
						break;
					case "_maxOutGehennaStake":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_maxOutGehennaStake", reader.Read<System.Int32>(), instance);
						break;
					case "_shownInGameTipIDs":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_shownInGameTipIDs", reader.Read<System.String[]>(), instance);
						break;
					case "_officeInitialBiomes":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_officeInitialBiomes", reader.Read<Map.Biome.BiomeType[]>(), instance);
						break;
					case "_officeSelectedInitialPointIndex":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_officeSelectedInitialPointIndex", reader.Read<System.Int32>(), instance);
						break;
					case "_readAdvEpisodeIDs":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_readAdvEpisodeIDs", reader.Read<System.String[]>(), instance);
						break;
					case "_advDefeatCount":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_advDefeatCount", reader.Read<System.Int32>(), instance);
						break;
					case "_advMostUsedPatronDefeatCounts":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_advMostUsedPatronDefeatCounts", reader.Read<System.Int32[]>(), instance);
						break;
					case "_hasClearedReckoning":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_hasClearedReckoning", reader.Read<System.Boolean>(), instance);
						break;
					case "_maxClearedReckoningDifficulty":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_maxClearedReckoningDifficulty", reader.Read<GameState.Difficulty>(), instance);
						break;
					case "_advClearedDifficultyPatrons":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_advClearedDifficultyPatrons", reader.Read<BaseSystem.Patron[]>(), instance);
						break;
					case "_advClearedDifficulties":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_advClearedDifficulties", reader.Read<GameState.Difficulty[]>(), instance);
						break;
					case "_unlockedSpecialMissions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_unlockedSpecialMissions", reader.Read<GameRule.SpecialMission.MissionType[]>(), instance);
						break;
					// Paired arrays, such as selected-difficulty missions and their difficulties,
					// are stored and read as separate properties. This code does not compare their
					// lengths with each other.
					case "_specialMissionSelectedDifficultyMissions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_specialMissionSelectedDifficultyMissions", reader.Read<GameRule.SpecialMission.MissionType[]>(), instance);
						break;
					case "_specialMissionSelectedDifficulties":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_specialMissionSelectedDifficulties", reader.Read<GameState.Difficulty[]>(), instance);
						break;
					case "_specialMissionMaxClearedDifficultyMissions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_specialMissionMaxClearedDifficultyMissions", reader.Read<GameRule.SpecialMission.MissionType[]>(), instance);
						break;
					case "_specialMissionMaxClearedDifficulties":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_specialMissionMaxClearedDifficulties", reader.Read<GameState.Difficulty[]>(), instance);
						break;
					case "_pendingSpecialMissionUnlockNoticeMissions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_pendingSpecialMissionUnlockNoticeMissions", reader.Read<GameRule.SpecialMission.MissionType[]>(), instance);
						break;
					case "_pendingSpecialMissionDifficultyUnlockNoticeMissions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_pendingSpecialMissionDifficultyUnlockNoticeMissions", reader.Read<GameRule.SpecialMission.MissionType[]>(), instance);
						break;
					case "_pendingSpecialMissionDifficultyUnlockNoticeDifficulties":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_pendingSpecialMissionDifficultyUnlockNoticeDifficulties", reader.Read<GameState.Difficulty[]>(), instance);
						break;
					case "_clearedSpecialMissions":
						instance = (Utility.SaveData.GameData)reader.SetPrivateField("_clearedSpecialMissions", reader.Read<GameRule.SpecialMission.MissionType[]>(), instance);
						break;
					// Any other name, such as one for a field no longer written, is skipped so
					// that loading moves on to the next property instead of stopping there.
					default:
						reader.Skip();
						break;
				}
			}
		}

		// Used when no object is supplied. A new GameData with its constructor defaults is filled
		// by the method above, so any field missing from the data keeps that default. For example,
		// data holding only _masterVolume yields a GameData whose other 60 written fields are
		// still at their defaults.
		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.GameData();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}


	/// <summary>
	/// Handles GameData[] values by passing each element to the GameData converter.
	/// </summary>
	public class ES3UserType_GameDataArray : ES3ArrayType
	{
		public static ES3Type Instance;

		/// <summary>
		/// ES3UserType_GameData.Instance is read once, here. An ES3UserType_GameData must therefore
		/// already have been constructed, or the element type handed to the base constructor is
		/// null.
		/// </summary>
		public ES3UserType_GameDataArray() : base(typeof(Utility.SaveData.GameData[]), ES3UserType_GameData.Instance)
		{
			Instance = this;
		}
	}
}

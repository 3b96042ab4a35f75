/*
 * Reads and writes the game's save-data classes through the ES3 reader and writer, with one
 * ES3ObjectType subclass per data class. Writing stores each field as a property named after it.
 * Reading walks whatever names the stream holds, assigns the matching field, and skips any unknown
 * name, so a field absent from the stream keeps the value the target object already had. Each
 * serializer has two read paths: one fills an existing object, and one creates a fresh object,
 * optionally seeds fields, then calls the first. Only the progress reader enforces required
 * fields, throwing InvalidDataException on duplicates or on missing or null values.
 */
#region Generated

namespace ES3Types
{
	/// <summary>
	/// Preserve keeps Unity's managed code stripping from removing this class and its members. The
	/// attribute below lists the same property names, in the same order, that WriteObject writes.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("isTutorialEnd", "difficultyNormalGame", "difficultySpecialMission", "difficultyReckoning", "unlockedInfernoDifficulties", "isReckoningUnlocked", "hasClearedReckoning", "maxClearedReckoningDifficulty", "hasClearedDifficulty", "maxClearedDifficulty", "hasPendingDifficultyUnlockNotice", "pendingDifficultyUnlockNotice", "selectedPatrons", "unlockedPatrons", "entryInGameVoicePlayCount", "currencyBalances", "perkStates", "shownOfficeEntryPerkNoticeIDs", "shownOfficeEntryPerkNextNoticeIDs", "clearedInitialBiomes", "hasClearedInfernoWithAllTaxes", "maxClearedInfernoWithAllTaxes", "maxOutGehennaStake", "shownInGameTipIDs", "officeInitialBiomes", "officeSelectedInitialPointIndex", "officeTaxEffectIDs", "officeTaxEnabledFlags", "readAdvEpisodeIDs", "advDefeatCount", "advMostUsedPatronDefeatCounts", "advClearedDifficultyPatrons", "advClearedDifficulties", "unlockedSpecialMissions", "clearedSpecialMissions", "specialMissionSelectedDifficultyMissions", "specialMissionSelectedDifficulties", "specialMissionMaxClearedDifficultyMissions", "specialMissionMaxClearedDifficulties", "pendingSpecialMissionUnlockNoticeMissions", "pendingSpecialMissionDifficultyUnlockNoticeMissions", "pendingSpecialMissionDifficultyUnlockNoticeDifficulties", "runHistoryGeneration", "runStatistics", "appliedRunIds")]
	public class ES3UserType_ProgressSaveDataV3 : ES3ObjectType
	{
		/// <summary>
		/// Holds the most recently constructed serializer for ProgressSaveDataV3. It stays null
		/// until the constructor runs and is replaced if another instance is constructed.
		/// </summary>
		public static ES3Type Instance = null;

		/// <summary>
		/// Binds this serializer to ProgressSaveDataV3 through the base constructor, publishes
		/// itself in Instance and sets priority to 1. Every other serializer in the file follows
		/// the same pattern.
		/// </summary>
		public ES3UserType_ProgressSaveDataV3() : base(typeof(Utility.SaveData.ProgressSaveDataV3)){Instance = this; priority = 1;}


		/// <summary>
		/// The property keys written here are the names ReadObject switches on. If a key here is
		/// renamed without renaming its case, that field falls into the default branch on load and
		/// is silently skipped.
		/// </summary>
		protected override void WriteObject(object obj, ES3Writer writer)
		{
			// The cast throws InvalidCastException if this writer is handed an object of any other
			// type.
			var instance = (Utility.SaveData.ProgressSaveDataV3)obj;
			
			writer.WriteProperty("isTutorialEnd", instance.isTutorialEnd);
			writer.WriteProperty("difficultyNormalGame", instance.difficultyNormalGame);
			writer.WriteProperty("difficultySpecialMission", instance.difficultySpecialMission);
			writer.WriteProperty("difficultyReckoning", instance.difficultyReckoning);
			writer.WriteProperty("unlockedInfernoDifficulties", instance.unlockedInfernoDifficulties);
			writer.WriteProperty("isReckoningUnlocked", instance.isReckoningUnlocked);
			writer.WriteProperty("hasClearedReckoning", instance.hasClearedReckoning);
			writer.WriteProperty("maxClearedReckoningDifficulty", instance.maxClearedReckoningDifficulty);
			writer.WriteProperty("hasClearedDifficulty", instance.hasClearedDifficulty);
			writer.WriteProperty("maxClearedDifficulty", instance.maxClearedDifficulty);
			writer.WriteProperty("hasPendingDifficultyUnlockNotice", instance.hasPendingDifficultyUnlockNotice);
			writer.WriteProperty("pendingDifficultyUnlockNotice", instance.pendingDifficultyUnlockNotice);
			writer.WriteProperty("selectedPatrons", instance.selectedPatrons);
			writer.WriteProperty("unlockedPatrons", instance.unlockedPatrons);
			writer.WriteProperty("entryInGameVoicePlayCount", instance.entryInGameVoicePlayCount);
			writer.WriteProperty("currencyBalances", instance.currencyBalances);
			writer.WriteProperty("perkStates", instance.perkStates);
			writer.WriteProperty("shownOfficeEntryPerkNoticeIDs", instance.shownOfficeEntryPerkNoticeIDs);
			writer.WriteProperty("shownOfficeEntryPerkNextNoticeIDs", instance.shownOfficeEntryPerkNextNoticeIDs);
			writer.WriteProperty("clearedInitialBiomes", instance.clearedInitialBiomes);
			writer.WriteProperty("hasClearedInfernoWithAllTaxes", instance.hasClearedInfernoWithAllTaxes);
			writer.WriteProperty("maxClearedInfernoWithAllTaxes", instance.maxClearedInfernoWithAllTaxes);
			writer.WriteProperty("maxOutGehennaStake", instance.maxOutGehennaStake);
			writer.WriteProperty("shownInGameTipIDs", instance.shownInGameTipIDs);
			writer.WriteProperty("officeInitialBiomes", instance.officeInitialBiomes);
			writer.WriteProperty("officeSelectedInitialPointIndex", instance.officeSelectedInitialPointIndex);
			writer.WriteProperty("officeTaxEffectIDs", instance.officeTaxEffectIDs);
			writer.WriteProperty("officeTaxEnabledFlags", instance.officeTaxEnabledFlags);
			writer.WriteProperty("readAdvEpisodeIDs", instance.readAdvEpisodeIDs);
			writer.WriteProperty("advDefeatCount", instance.advDefeatCount);
			writer.WriteProperty("advMostUsedPatronDefeatCounts", instance.advMostUsedPatronDefeatCounts);
			writer.WriteProperty("advClearedDifficultyPatrons", instance.advClearedDifficultyPatrons);
			writer.WriteProperty("advClearedDifficulties", instance.advClearedDifficulties);
			writer.WriteProperty("unlockedSpecialMissions", instance.unlockedSpecialMissions);
			writer.WriteProperty("clearedSpecialMissions", instance.clearedSpecialMissions);
			writer.WriteProperty("specialMissionSelectedDifficultyMissions", instance.specialMissionSelectedDifficultyMissions);
			writer.WriteProperty("specialMissionSelectedDifficulties", instance.specialMissionSelectedDifficulties);
			writer.WriteProperty("specialMissionMaxClearedDifficultyMissions", instance.specialMissionMaxClearedDifficultyMissions);
			writer.WriteProperty("specialMissionMaxClearedDifficulties", instance.specialMissionMaxClearedDifficulties);
			writer.WriteProperty("pendingSpecialMissionUnlockNoticeMissions", instance.pendingSpecialMissionUnlockNoticeMissions);
			writer.WriteProperty("pendingSpecialMissionDifficultyUnlockNoticeMissions", instance.pendingSpecialMissionDifficultyUnlockNoticeMissions);
			writer.WriteProperty("pendingSpecialMissionDifficultyUnlockNoticeDifficulties", instance.pendingSpecialMissionDifficultyUnlockNoticeDifficulties);
			writer.WriteProperty("runHistoryGeneration", instance.runHistoryGeneration);
			writer.WriteProperty("runStatistics", instance.runStatistics);
			writer.WriteProperty("appliedRunIds", instance.appliedRunIds);
		}

		/// <summary>
		/// Fills an existing ProgressSaveDataV3 from the stream. Fields not present are left
		/// untouched, so the result depends on what obj already held. The exception is the three
		/// run-history fields, which must each appear exactly once with a non-null value, or the
		/// method throws.
		/// </summary>
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.ProgressSaveDataV3)obj;
			// These flags are local to one call. The presence and duplicate rules therefore apply
			// to each read, even when obj already held run-history values.
			bool hasRunHistoryGeneration = false;
			bool hasRunStatistics = false;
			bool hasAppliedRunIds = false;
			// Iterates property names in stream order. Each branch consumes its value through Read
			// or Skip before the next name is taken, which keeps the reader aligned with the
			// stream.
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					// Ordinary fields have no duplicate check: if a name appears twice, the later
					// value overwrites the earlier one.
					case "isTutorialEnd":
						instance.isTutorialEnd = reader.Read<System.Boolean>();
						break;
					case "difficultyNormalGame":
						instance.difficultyNormalGame = reader.Read<GameState.Difficulty>();
						break;
					case "difficultySpecialMission":
						instance.difficultySpecialMission = reader.Read<GameState.Difficulty>();
						break;
					case "difficultyReckoning":
						instance.difficultyReckoning = reader.Read<GameState.Difficulty>();
						break;
					case "unlockedInfernoDifficulties":
						instance.unlockedInfernoDifficulties = reader.Read<GameState.Difficulty[]>();
						break;
					case "isReckoningUnlocked":
						instance.isReckoningUnlocked = reader.Read<System.Boolean>();
						break;
					case "hasClearedReckoning":
						instance.hasClearedReckoning = reader.Read<System.Boolean>();
						break;
					case "maxClearedReckoningDifficulty":
						instance.maxClearedReckoningDifficulty = reader.Read<GameState.Difficulty>();
						break;
					case "hasClearedDifficulty":
						instance.hasClearedDifficulty = reader.Read<System.Boolean>();
						break;
					case "maxClearedDifficulty":
						instance.maxClearedDifficulty = reader.Read<GameState.Difficulty>();
						break;
					case "hasPendingDifficultyUnlockNotice":
						instance.hasPendingDifficultyUnlockNotice = reader.Read<System.Boolean>();
						break;
					case "pendingDifficultyUnlockNotice":
						instance.pendingDifficultyUnlockNotice = reader.Read<GameState.Difficulty>();
						break;
					case "selectedPatrons":
						instance.selectedPatrons = reader.Read<BaseSystem.Patron[]>();
						break;
					case "unlockedPatrons":
						instance.unlockedPatrons = reader.Read<BaseSystem.Patron[]>();
						break;
					case "entryInGameVoicePlayCount":
						instance.entryInGameVoicePlayCount = reader.Read<System.Int32>();
						break;
					case "currencyBalances":
						instance.currencyBalances = reader.Read<System.Int32[]>();
						break;
					case "perkStates":
						// Assignment replaces the whole dictionary with the one read; entries that
						// obj held before are not merged in.
						instance.perkStates = reader.Read<System.Collections.Generic.Dictionary<System.String, Unlocks.Perks.PerkState>>();
						break;
					case "shownOfficeEntryPerkNoticeIDs":
						instance.shownOfficeEntryPerkNoticeIDs = reader.Read<System.String[]>();
						break;
					case "shownOfficeEntryPerkNextNoticeIDs":
						instance.shownOfficeEntryPerkNextNoticeIDs = reader.Read<System.String[]>();
						break;
					case "clearedInitialBiomes":
						instance.clearedInitialBiomes = reader.Read<Map.Biome.BiomeType[]>();
						break;
					case "hasClearedInfernoWithAllTaxes":
						instance.hasClearedInfernoWithAllTaxes = reader.Read<System.Boolean>();
						break;
					case "maxClearedInfernoWithAllTaxes":
						instance.maxClearedInfernoWithAllTaxes = reader.Read<GameState.Difficulty>();
						break;
					case "maxOutGehennaStake":
						instance.maxOutGehennaStake = reader.Read<System.Int32>();
						break;
					case "shownInGameTipIDs":
						instance.shownInGameTipIDs = reader.Read<System.String[]>();
						break;
					case "officeInitialBiomes":
						instance.officeInitialBiomes = reader.Read<Map.Biome.BiomeType[]>();
						break;
					case "officeSelectedInitialPointIndex":
						instance.officeSelectedInitialPointIndex = reader.Read<System.Int32>();
						break;
					case "officeTaxEffectIDs":
						instance.officeTaxEffectIDs = reader.Read<System.String[]>();
						break;
					case "officeTaxEnabledFlags":
						instance.officeTaxEnabledFlags = reader.Read<System.Boolean[]>();
						break;
					case "readAdvEpisodeIDs":
						instance.readAdvEpisodeIDs = reader.Read<System.String[]>();
						break;
					case "advDefeatCount":
						instance.advDefeatCount = reader.Read<System.Int32>();
						break;
					case "advMostUsedPatronDefeatCounts":
						instance.advMostUsedPatronDefeatCounts = reader.Read<System.Int32[]>();
						break;
					case "advClearedDifficultyPatrons":
						instance.advClearedDifficultyPatrons = reader.Read<BaseSystem.Patron[]>();
						break;
					case "advClearedDifficulties":
						instance.advClearedDifficulties = reader.Read<GameState.Difficulty[]>();
						break;
					case "unlockedSpecialMissions":
						instance.unlockedSpecialMissions = reader.Read<GameRule.SpecialMission.MissionType[]>();
						break;
					case "clearedSpecialMissions":
						instance.clearedSpecialMissions = reader.Read<GameRule.SpecialMission.MissionType[]>();
						break;
					case "specialMissionSelectedDifficultyMissions":
						instance.specialMissionSelectedDifficultyMissions = reader.Read<GameRule.SpecialMission.MissionType[]>();
						break;
					case "specialMissionSelectedDifficulties":
						instance.specialMissionSelectedDifficulties = reader.Read<GameState.Difficulty[]>();
						break;
					case "specialMissionMaxClearedDifficultyMissions":
						instance.specialMissionMaxClearedDifficultyMissions = reader.Read<GameRule.SpecialMission.MissionType[]>();
						break;
					case "specialMissionMaxClearedDifficulties":
						instance.specialMissionMaxClearedDifficulties = reader.Read<GameState.Difficulty[]>();
						break;
					case "pendingSpecialMissionUnlockNoticeMissions":
						instance.pendingSpecialMissionUnlockNoticeMissions = reader.Read<GameRule.SpecialMission.MissionType[]>();
						break;
					case "pendingSpecialMissionDifficultyUnlockNoticeMissions":
						instance.pendingSpecialMissionDifficultyUnlockNoticeMissions = reader.Read<GameRule.SpecialMission.MissionType[]>();
						break;
					case "pendingSpecialMissionDifficultyUnlockNoticeDifficulties":
						instance.pendingSpecialMissionDifficultyUnlockNoticeDifficulties = reader.Read<GameState.Difficulty[]>();
						break;
					case "runHistoryGeneration":
						// A second runHistoryGeneration entry throws before its value is read, so
						// the first value is never overwritten. A stream holding this name twice
						// fails on the second occurrence even if both values are identical.
						if(hasRunHistoryGeneration)
							throw new System.IO.InvalidDataException("Progress V3 payload contains duplicate runHistoryGeneration fields.");
						instance.runHistoryGeneration = reader.Read<Utility.SaveData.RunHistoryGenerationSaveDataV2>();
						// Presence is recorded even if the value read is null; the check after the
						// loop rejects that case.
						hasRunHistoryGeneration = true;
						break;
					case "runStatistics":
						if(hasRunStatistics)
							throw new System.IO.InvalidDataException("Progress V3 payload contains duplicate runStatistics fields.");
						// Statistics are read as an array, and each element passes through the
						// RunStatisticSaveDataV2 serializer below. An empty array passes the later
						// null check; only null fails it.
						instance.runStatistics = reader.Read<Utility.SaveData.RunStatisticSaveDataV2[]>();
						hasRunStatistics = true;
						break;
					case "appliedRunIds":
						if(hasAppliedRunIds)
							throw new System.IO.InvalidDataException("Progress V3 payload contains duplicate appliedRunIds fields.");
						// appliedRunIds follows the same once-only rule, and an empty array is
						// accepted.
						instance.appliedRunIds = reader.Read<System.String[]>();
						hasAppliedRunIds = true;
						break;
					default:
						// Names not matched by any case are consumed with Skip, so reading
						// continues instead of failing.
						reader.Skip();
						break;
				}
			}
			// These checks run only after every property has been processed. Each treats "never
			// present" and "present but null" alike. Example: a stream with runStatistics and
			// appliedRunIds but no runHistoryGeneration throws here with the runHistoryGeneration
			// message, before the other two are checked.
			if(!hasRunHistoryGeneration || instance.runHistoryGeneration == null)
				throw new System.IO.InvalidDataException("Progress V3 runHistoryGeneration is missing or null.");
			if(!hasRunStatistics || instance.runStatistics == null)
				throw new System.IO.InvalidDataException("Progress V3 runStatistics is missing or null.");
			if(!hasAppliedRunIds || instance.appliedRunIds == null)
				throw new System.IO.InvalidDataException("Progress V3 appliedRunIds is missing or null.");
		}

		/// <summary>
		/// Creates the object used on a fresh load, then delegates to the fill overload. If that
		/// throws, no partially filled instance is returned.
		/// </summary>
		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.ProgressSaveDataV3();
			// Clears the three required fields, so any non-null value they hold after the fill
			// came from the stream rather than from the constructor.
			instance.runHistoryGeneration = null;
			instance.runStatistics = null;
			instance.appliedRunIds = null;
			ReadObject<T>(reader, instance);
			return instance;
		}
	}

	/// <summary>
	/// Serializer for the run-history generation record: a number read as Int64 and an id read as
	/// String. The progress reader's runHistoryGeneration case reaches it through reader.Read.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("number", "id")]
	public class ES3UserType_RunHistoryGenerationSaveDataV2 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_RunHistoryGenerationSaveDataV2() : base(typeof(Utility.SaveData.RunHistoryGenerationSaveDataV2)){Instance = this; priority = 1;}


		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.RunHistoryGenerationSaveDataV2)obj;
			
			writer.WriteProperty("number", instance.number);
			writer.WriteProperty("id", instance.id);
		}

		/// <summary>
		/// No presence check here: a missing name leaves that field at whatever obj already held.
		/// </summary>
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.RunHistoryGenerationSaveDataV2)obj;
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					case "number":
						instance.number = reader.Read<System.Int64>();
						break;
					case "id":
						instance.id = reader.Read<System.String>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.RunHistoryGenerationSaveDataV2();
			// Seeds -1 and null so fields the stream did not supply are visible afterwards. A
			// record lacking number reads back as -1 rather than 0; nothing in this serializer
			// rejects those values.
			instance.number = -1;
			instance.id = null;
			ReadObject<T>(reader, instance);
			return instance;
		}
	}

	/// <summary>
	/// Serializer for the three string parts of a run-statistic key; the statistic reader's key
	/// case reads it as a nested object.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("difficultyId", "gameModeId", "specialMissionId")]
	public class ES3UserType_RunStatisticKeySaveDataV2 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_RunStatisticKeySaveDataV2() : base(typeof(Utility.SaveData.RunStatisticKeySaveDataV2)){Instance = this; priority = 1;}


		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.RunStatisticKeySaveDataV2)obj;
			
			writer.WriteProperty("difficultyId", instance.difficultyId);
			writer.WriteProperty("gameModeId", instance.gameModeId);
			writer.WriteProperty("specialMissionId", instance.specialMissionId);
		}

		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.RunStatisticKeySaveDataV2)obj;
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					case "difficultyId":
						instance.difficultyId = reader.Read<System.String>();
						break;
					case "gameModeId":
						instance.gameModeId = reader.Read<System.String>();
						break;
					case "specialMissionId":
						instance.specialMissionId = reader.Read<System.String>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Unlike the other record types with sentinels, no field is seeded before filling. Absent
		/// properties keep whatever the RunStatisticKeySaveDataV2 constructor leaves.
		/// </summary>
		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.RunStatisticKeySaveDataV2();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}

	/// <summary>
	/// Serializer for one run-statistic entry: a nested key plus attempt and win counts as Int64.
	/// The progress reader reads an array of these.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("key", "attemptCount", "winCount")]
	public class ES3UserType_RunStatisticSaveDataV2 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_RunStatisticSaveDataV2() : base(typeof(Utility.SaveData.RunStatisticSaveDataV2)){Instance = this; priority = 1;}


		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.RunStatisticSaveDataV2)obj;
			
			// The key is written as a nested object, so its own serializer above writes its three
			// strings.
			writer.WriteProperty("key", instance.key);
			writer.WriteProperty("attemptCount", instance.attemptCount);
			writer.WriteProperty("winCount", instance.winCount);
		}

		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.RunStatisticSaveDataV2)obj;
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					case "key":
						// Reads the nested key through the RunStatisticKeySaveDataV2 serializer.
						// When the entry is created through the overload below, a key absent from
						// the stream stays null.
						instance.key = reader.Read<Utility.SaveData.RunStatisticKeySaveDataV2>();
						break;
					case "attemptCount":
						instance.attemptCount = reader.Read<System.Int64>();
						break;
					case "winCount":
						instance.winCount = reader.Read<System.Int64>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.RunStatisticSaveDataV2();
			// Seeds null and -1 so absent properties show after reading. For example, an entry
			// holding only key and attemptCount 5 comes back with winCount -1. Nothing here
			// compares winCount with attemptCount.
			instance.key = null;
			instance.attemptCount = -1;
			instance.winCount = -1;
			ReadObject<T>(reader, instance);
			return instance;
		}
	}

	/// <summary>
	/// Serializer for the envelope around saved data. It carries domain, schema version, build
	/// variant, revision, writer app version, save time in UTC ticks, a SHA-256 string and the
	/// payload bytes.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("domain", "schemaVersion", "buildVariant", "revision", "writerAppVersion", "savedAtUtcTicks", "payloadSha256", "payload")]
	public class ES3UserType_SaveDataEnvelope : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_SaveDataEnvelope() : base(typeof(Utility.SaveData.SaveDataEnvelope)){Instance = this; priority = 1;}


		/// <summary>
		/// Writes the header fields before payloadSha256 and payload. Reading does not depend on
		/// this order, because ReadObject matches properties by name.
		/// </summary>
		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.SaveDataEnvelope)obj;
			
			writer.WriteProperty("domain", instance.domain);
			writer.WriteProperty("schemaVersion", instance.schemaVersion);
			writer.WriteProperty("buildVariant", instance.buildVariant);
			writer.WriteProperty("revision", instance.revision);
			writer.WriteProperty("writerAppVersion", instance.writerAppVersion);
			writer.WriteProperty("savedAtUtcTicks", instance.savedAtUtcTicks);
			writer.WriteProperty("payloadSha256", instance.payloadSha256);
			writer.WriteProperty("payload", instance.payload);
		}

		/// <summary>
		/// Copies the hash string and the payload bytes exactly as read. This method neither
		/// computes nor compares a SHA-256, and it requires no field, so a stream missing payload
		/// yields an envelope whose payload is whatever obj held.
		/// </summary>
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.SaveDataEnvelope)obj;
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					case "domain":
						instance.domain = reader.Read<System.String>();
						break;
					case "schemaVersion":
						instance.schemaVersion = reader.Read<System.Int32>();
						break;
					case "buildVariant":
						instance.buildVariant = reader.Read<System.Int32>();
						break;
					case "revision":
						instance.revision = reader.Read<System.Int64>();
						break;
					case "writerAppVersion":
						instance.writerAppVersion = reader.Read<System.String>();
						break;
					case "savedAtUtcTicks":
						instance.savedAtUtcTicks = reader.Read<System.Int64>();
						break;
					case "payloadSha256":
						instance.payloadSha256 = reader.Read<System.String>();
						break;
					case "payload":
						// The payload is read as a plain Byte[]; this serializer does not
						// interpret what it encodes.
						instance.payload = reader.Read<System.Byte[]>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Creates a fresh envelope with no seeded values and fills it.
		/// </summary>
		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.SaveDataEnvelope();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}

	/// <summary>
	/// Serializer for version 1 of the user settings. It holds seven Single volumes, three Boolean
	/// flags, keyboard and gamepad bindings keyed by Input.GameActions, and a locale code.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("masterVolume", "seVolume", "uiVolume", "mapObjectsVolume", "playerVolume", "bgmVolume", "voiceVolume", "exitPauseBySummonActions", "exitPauseByMovement", "allowOverwriteOnDefault", "keyboardKeyConfigs", "gamepadKeyConfigs", "localeCode")]
	public class ES3UserType_UserSettingsSaveDataV1 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_UserSettingsSaveDataV1() : base(typeof(Utility.SaveData.UserSettingsSaveDataV1)){Instance = this; priority = 1;}


		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.UserSettingsSaveDataV1)obj;
			
			writer.WriteProperty("masterVolume", instance.masterVolume);
			writer.WriteProperty("seVolume", instance.seVolume);
			writer.WriteProperty("uiVolume", instance.uiVolume);
			writer.WriteProperty("mapObjectsVolume", instance.mapObjectsVolume);
			writer.WriteProperty("playerVolume", instance.playerVolume);
			writer.WriteProperty("bgmVolume", instance.bgmVolume);
			writer.WriteProperty("voiceVolume", instance.voiceVolume);
			writer.WriteProperty("exitPauseBySummonActions", instance.exitPauseBySummonActions);
			writer.WriteProperty("exitPauseByMovement", instance.exitPauseByMovement);
			writer.WriteProperty("allowOverwriteOnDefault", instance.allowOverwriteOnDefault);
			writer.WriteProperty("keyboardKeyConfigs", instance.keyboardKeyConfigs);
			writer.WriteProperty("gamepadKeyConfigs", instance.gamepadKeyConfigs);
			writer.WriteProperty("localeCode", instance.localeCode);
		}

		/// <summary>
		/// Reads by name and skips everything else. A version 2 settings stream read through this
		/// type therefore loses userCreatedCompanyNamePreference without error.
		/// </summary>
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.UserSettingsSaveDataV1)obj;
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					case "masterVolume":
						instance.masterVolume = reader.Read<System.Single>();
						break;
					case "seVolume":
						instance.seVolume = reader.Read<System.Single>();
						break;
					case "uiVolume":
						instance.uiVolume = reader.Read<System.Single>();
						break;
					case "mapObjectsVolume":
						instance.mapObjectsVolume = reader.Read<System.Single>();
						break;
					case "playerVolume":
						instance.playerVolume = reader.Read<System.Single>();
						break;
					case "bgmVolume":
						instance.bgmVolume = reader.Read<System.Single>();
						break;
					case "voiceVolume":
						instance.voiceVolume = reader.Read<System.Single>();
						break;
					case "exitPauseBySummonActions":
						instance.exitPauseBySummonActions = reader.Read<System.Boolean>();
						break;
					case "exitPauseByMovement":
						instance.exitPauseByMovement = reader.Read<System.Boolean>();
						break;
					case "allowOverwriteOnDefault":
						instance.allowOverwriteOnDefault = reader.Read<System.Boolean>();
						break;
					// Each binding table is replaced as a whole by the dictionary read. Bindings
					// for actions missing from the stream are not carried over from obj's previous
					// table.
					case "keyboardKeyConfigs":
						instance.keyboardKeyConfigs = reader.Read<System.Collections.Generic.Dictionary<Input.GameActions, Utility.SaveData.KeyConfigSaveDataV1>>();
						break;
					case "gamepadKeyConfigs":
						instance.gamepadKeyConfigs = reader.Read<System.Collections.Generic.Dictionary<Input.GameActions, Utility.SaveData.KeyConfigSaveDataV1>>();
						break;
					case "localeCode":
						instance.localeCode = reader.Read<System.String>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// No defaults are seeded, so settings absent from the stream keep the values the
		/// UserSettingsSaveDataV1 constructor gives them.
		/// </summary>
		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.UserSettingsSaveDataV1();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}

	/// <summary>
	/// Version 2 of the settings serializer: the same thirteen properties as version 1, plus
	/// userCreatedCompanyNamePreference.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("masterVolume", "seVolume", "uiVolume", "mapObjectsVolume", "playerVolume", "bgmVolume", "voiceVolume", "exitPauseBySummonActions", "exitPauseByMovement", "allowOverwriteOnDefault", "keyboardKeyConfigs", "gamepadKeyConfigs", "localeCode", "userCreatedCompanyNamePreference")]
	public class ES3UserType_UserSettingsSaveDataV2 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_UserSettingsSaveDataV2() : base(typeof(Utility.SaveData.UserSettingsSaveDataV2)){Instance = this; priority = 1;}


		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.UserSettingsSaveDataV2)obj;
			
			writer.WriteProperty("masterVolume", instance.masterVolume);
			writer.WriteProperty("seVolume", instance.seVolume);
			writer.WriteProperty("uiVolume", instance.uiVolume);
			writer.WriteProperty("mapObjectsVolume", instance.mapObjectsVolume);
			writer.WriteProperty("playerVolume", instance.playerVolume);
			writer.WriteProperty("bgmVolume", instance.bgmVolume);
			writer.WriteProperty("voiceVolume", instance.voiceVolume);
			writer.WriteProperty("exitPauseBySummonActions", instance.exitPauseBySummonActions);
			writer.WriteProperty("exitPauseByMovement", instance.exitPauseByMovement);
			writer.WriteProperty("allowOverwriteOnDefault", instance.allowOverwriteOnDefault);
			writer.WriteProperty("keyboardKeyConfigs", instance.keyboardKeyConfigs);
			writer.WriteProperty("gamepadKeyConfigs", instance.gamepadKeyConfigs);
			writer.WriteProperty("localeCode", instance.localeCode);
			// The only property not in version 1, written last, after localeCode.
			writer.WriteProperty("userCreatedCompanyNamePreference", instance.userCreatedCompanyNamePreference);
		}

		/// <summary>
		/// A version 1 stream read here lacks the new name, so userCreatedCompanyNamePreference
		/// keeps what obj held, while every shared property is read as in version 1.
		/// </summary>
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.UserSettingsSaveDataV2)obj;
			foreach(var item in reader.Properties)
			{
				switch(item)
				{
					
					case "masterVolume":
						instance.masterVolume = reader.Read<System.Single>();
						break;
					case "seVolume":
						instance.seVolume = reader.Read<System.Single>();
						break;
					case "uiVolume":
						instance.uiVolume = reader.Read<System.Single>();
						break;
					case "mapObjectsVolume":
						instance.mapObjectsVolume = reader.Read<System.Single>();
						break;
					case "playerVolume":
						instance.playerVolume = reader.Read<System.Single>();
						break;
					case "bgmVolume":
						instance.bgmVolume = reader.Read<System.Single>();
						break;
					case "voiceVolume":
						instance.voiceVolume = reader.Read<System.Single>();
						break;
					case "exitPauseBySummonActions":
						instance.exitPauseBySummonActions = reader.Read<System.Boolean>();
						break;
					case "exitPauseByMovement":
						instance.exitPauseByMovement = reader.Read<System.Boolean>();
						break;
					case "allowOverwriteOnDefault":
						instance.allowOverwriteOnDefault = reader.Read<System.Boolean>();
						break;
					case "keyboardKeyConfigs":
						instance.keyboardKeyConfigs = reader.Read<System.Collections.Generic.Dictionary<Input.GameActions, Utility.SaveData.KeyConfigSaveDataV1>>();
						break;
					case "gamepadKeyConfigs":
						instance.gamepadKeyConfigs = reader.Read<System.Collections.Generic.Dictionary<Input.GameActions, Utility.SaveData.KeyConfigSaveDataV1>>();
						break;
					case "localeCode":
						instance.localeCode = reader.Read<System.String>();
						break;
					case "userCreatedCompanyNamePreference":
						instance.userCreatedCompanyNamePreference = reader.Read<Utility.SaveData.UserCreatedCompanyNamePreference>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Creates a fresh V2 settings object with no seeded fields and fills it, so absent
		/// properties keep their constructor values.
		/// </summary>
		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.UserSettingsSaveDataV2();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}
}

#endregion

/*
 * Converts a ProgressSaveDataV2 object to and from Easy Save 3 data, one named property per field.
 * It uses the same 42 keys and read types as the V1 converter, plus runHistoryGeneration,
 * runStatistics and recentAppliedRunIds. WriteObject emits all 45 fields by member name.
 * ReadObject(reader, obj) matches stored names to fields and skips unknown ones.
 * ReadObject(reader) first creates the object with the three newer fields cleared to null and then
 * fills it. Data that lacks any of those three keys therefore loads with that field null, whatever
 * the class's own initial values are.
 */
using System.Collections.Generic;
using BaseSystem;
using GameRule;
using GameState;
using Map.Biome;
using Unlocks.Perks;
using Utility.SaveData;

namespace ES3Types
{
  // V2 の全キーに ES3 プロパティ順序を固定する。
  [UnityEngine.Scripting.Preserve]
  [ES3PropertiesAttribute(
    nameof(ProgressSaveDataV2.isTutorialEnd),
    nameof(ProgressSaveDataV2.difficultyNormalGame),
    nameof(ProgressSaveDataV2.difficultySpecialMission),
    nameof(ProgressSaveDataV2.difficultyReckoning),
    nameof(ProgressSaveDataV2.unlockedInfernoDifficulties),
    nameof(ProgressSaveDataV2.isReckoningUnlocked),
    nameof(ProgressSaveDataV2.hasClearedReckoning),
    nameof(ProgressSaveDataV2.maxClearedReckoningDifficulty),
    nameof(ProgressSaveDataV2.hasClearedDifficulty),
    nameof(ProgressSaveDataV2.maxClearedDifficulty),
    nameof(ProgressSaveDataV2.hasPendingDifficultyUnlockNotice),
    nameof(ProgressSaveDataV2.pendingDifficultyUnlockNotice),
    nameof(ProgressSaveDataV2.selectedPatrons),
    nameof(ProgressSaveDataV2.unlockedPatrons),
    nameof(ProgressSaveDataV2.entryInGameVoicePlayCount),
    nameof(ProgressSaveDataV2.currencyBalances),
    nameof(ProgressSaveDataV2.perkStates),
    nameof(ProgressSaveDataV2.shownOfficeEntryPerkNoticeIDs),
    nameof(ProgressSaveDataV2.shownOfficeEntryPerkNextNoticeIDs),
    nameof(ProgressSaveDataV2.clearedInitialBiomes),
    nameof(ProgressSaveDataV2.hasClearedInfernoWithAllTaxes),
    nameof(ProgressSaveDataV2.maxClearedInfernoWithAllTaxes),
    nameof(ProgressSaveDataV2.maxOutGehennaStake),
    nameof(ProgressSaveDataV2.shownInGameTipIDs),
    nameof(ProgressSaveDataV2.officeInitialBiomes),
    nameof(ProgressSaveDataV2.officeSelectedInitialPointIndex),
    nameof(ProgressSaveDataV2.officeTaxEffectIDs),
    nameof(ProgressSaveDataV2.officeTaxEnabledFlags),
    nameof(ProgressSaveDataV2.readAdvEpisodeIDs),
    nameof(ProgressSaveDataV2.advDefeatCount),
    nameof(ProgressSaveDataV2.advMostUsedPatronDefeatCounts),
    nameof(ProgressSaveDataV2.advClearedDifficultyPatrons),
    nameof(ProgressSaveDataV2.advClearedDifficulties),
    nameof(ProgressSaveDataV2.unlockedSpecialMissions),
    nameof(ProgressSaveDataV2.clearedSpecialMissions),
    nameof(ProgressSaveDataV2.specialMissionSelectedDifficultyMissions),
    nameof(ProgressSaveDataV2.specialMissionSelectedDifficulties),
    nameof(ProgressSaveDataV2.specialMissionMaxClearedDifficultyMissions),
    nameof(ProgressSaveDataV2.specialMissionMaxClearedDifficulties),
    nameof(ProgressSaveDataV2.pendingSpecialMissionUnlockNoticeMissions),
    nameof(ProgressSaveDataV2.pendingSpecialMissionDifficultyUnlockNoticeMissions),
    nameof(ProgressSaveDataV2.pendingSpecialMissionDifficultyUnlockNoticeDifficulties),
    nameof(ProgressSaveDataV2.runHistoryGeneration),
    nameof(ProgressSaveDataV2.runStatistics),
    nameof(ProgressSaveDataV2.recentAppliedRunIds))]
  public class ES3UserType_ProgressSaveDataV2 : ES3ObjectType
  {
    // Static handle to a converter of this type; each constructor call overwrites it, so only the
    // most recently built instance is kept here.
    public static ES3Type Instance;

    /// <summary>
    /// Initializes a new instance of this ES3Type derived class.
    /// This data type is always serialized as ProgressSaveDataV2.
    /// </summary>
    public ES3UserType_ProgressSaveDataV2()
      : base(typeof(global::Utility.SaveData.ProgressSaveDataV2))
    {
      // Stores this object in the static field at construction; priority is the inherited ES3Type
      // field, set to 1 for this converter.
      Instance = this;
      priority = 1;
    }

    // Writes all 45 fields, one WriteProperty call per field, keyed by member name. The value is
    // serialized by its declared type, and the matching read case must request that same type.
    protected override void WriteObject(object obj, ES3Writer writer)
    {
      // The cast is unchecked: another type throws InvalidCastException, while null passes the
      // cast and fails at the first field access with NullReferenceException.
      var data = (global::Utility.SaveData.ProgressSaveDataV2)obj;
      // Keys come from nameof, so renaming a field renames its key. Older saves holding the old
      // name then fall into the default branch on read and are skipped, and the field keeps its
      // prior value.
      writer.WriteProperty(nameof(data.isTutorialEnd), data.isTutorialEnd);
      writer.WriteProperty(nameof(data.difficultyNormalGame), data.difficultyNormalGame);
      writer.WriteProperty(nameof(data.difficultySpecialMission), data.difficultySpecialMission);
      writer.WriteProperty(nameof(data.difficultyReckoning), data.difficultyReckoning);
      writer.WriteProperty(nameof(data.unlockedInfernoDifficulties), data.unlockedInfernoDifficulties);
      writer.WriteProperty(nameof(data.isReckoningUnlocked), data.isReckoningUnlocked);
      writer.WriteProperty(nameof(data.hasClearedReckoning), data.hasClearedReckoning);
      writer.WriteProperty(nameof(data.maxClearedReckoningDifficulty), data.maxClearedReckoningDifficulty);
      writer.WriteProperty(nameof(data.hasClearedDifficulty), data.hasClearedDifficulty);
      writer.WriteProperty(nameof(data.maxClearedDifficulty), data.maxClearedDifficulty);
      writer.WriteProperty(nameof(data.hasPendingDifficultyUnlockNotice), data.hasPendingDifficultyUnlockNotice);
      writer.WriteProperty(nameof(data.pendingDifficultyUnlockNotice), data.pendingDifficultyUnlockNotice);
      // Patron, Difficulty and MissionType arrays are each written under their own key, with no
      // check tying one array's length to another's.
      writer.WriteProperty(nameof(data.selectedPatrons), data.selectedPatrons);
      writer.WriteProperty(nameof(data.unlockedPatrons), data.unlockedPatrons);
      writer.WriteProperty(nameof(data.entryInGameVoicePlayCount), data.entryInGameVoicePlayCount);
      writer.WriteProperty(nameof(data.currencyBalances), data.currencyBalances);
      // The perk dictionary is written as one property and must be read back as Dictionary<string,
      // PerkState>.
      writer.WriteProperty(nameof(data.perkStates), data.perkStates);
      writer.WriteProperty(nameof(data.shownOfficeEntryPerkNoticeIDs), data.shownOfficeEntryPerkNoticeIDs);
      writer.WriteProperty(nameof(data.shownOfficeEntryPerkNextNoticeIDs), data.shownOfficeEntryPerkNextNoticeIDs);
      writer.WriteProperty(nameof(data.clearedInitialBiomes), data.clearedInitialBiomes);
      writer.WriteProperty(nameof(data.hasClearedInfernoWithAllTaxes), data.hasClearedInfernoWithAllTaxes);
      writer.WriteProperty(nameof(data.maxClearedInfernoWithAllTaxes), data.maxClearedInfernoWithAllTaxes);
      writer.WriteProperty(nameof(data.maxOutGehennaStake), data.maxOutGehennaStake);
      writer.WriteProperty(nameof(data.shownInGameTipIDs), data.shownInGameTipIDs);
      writer.WriteProperty(nameof(data.officeInitialBiomes), data.officeInitialBiomes);
      writer.WriteProperty(nameof(data.officeSelectedInitialPointIndex), data.officeSelectedInitialPointIndex);
      writer.WriteProperty(nameof(data.officeTaxEffectIDs), data.officeTaxEffectIDs);
      writer.WriteProperty(nameof(data.officeTaxEnabledFlags), data.officeTaxEnabledFlags);
      writer.WriteProperty(nameof(data.readAdvEpisodeIDs), data.readAdvEpisodeIDs);
      writer.WriteProperty(nameof(data.advDefeatCount), data.advDefeatCount);
      writer.WriteProperty(nameof(data.advMostUsedPatronDefeatCounts), data.advMostUsedPatronDefeatCounts);
      writer.WriteProperty(nameof(data.advClearedDifficultyPatrons), data.advClearedDifficultyPatrons);
      writer.WriteProperty(nameof(data.advClearedDifficulties), data.advClearedDifficulties);
      writer.WriteProperty(nameof(data.unlockedSpecialMissions), data.unlockedSpecialMissions);
      writer.WriteProperty(nameof(data.clearedSpecialMissions), data.clearedSpecialMissions);
      writer.WriteProperty(nameof(data.specialMissionSelectedDifficultyMissions), data.specialMissionSelectedDifficultyMissions);
      writer.WriteProperty(nameof(data.specialMissionSelectedDifficulties), data.specialMissionSelectedDifficulties);
      writer.WriteProperty(nameof(data.specialMissionMaxClearedDifficultyMissions), data.specialMissionMaxClearedDifficultyMissions);
      writer.WriteProperty(nameof(data.specialMissionMaxClearedDifficulties), data.specialMissionMaxClearedDifficulties);
      writer.WriteProperty(nameof(data.pendingSpecialMissionUnlockNoticeMissions), data.pendingSpecialMissionUnlockNoticeMissions);
      writer.WriteProperty(nameof(data.pendingSpecialMissionDifficultyUnlockNoticeMissions), data.pendingSpecialMissionDifficultyUnlockNoticeMissions);
      writer.WriteProperty(nameof(data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties), data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties);
      // The three V2-only keys come last. runHistoryGeneration is a single
      // RunHistoryGenerationSaveDataV2 object and runStatistics an array of
      // RunStatisticSaveDataV2, each serialized by whatever Easy Save type handles those classes.
      writer.WriteProperty(nameof(data.runHistoryGeneration), data.runHistoryGeneration);
      writer.WriteProperty(nameof(data.runStatistics), data.runStatistics);
      // recentAppliedRunIds is stored as a string array and read back as one.
      writer.WriteProperty(nameof(data.recentAppliedRunIds), data.recentAppliedRunIds);
    }

    // Fills an existing object in place. Unlike ReadObject(reader), this overload does not clear
    // the three newer fields, so keys absent from the stored data leave obj's existing values
    // untouched.
    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
      var data = (global::Utility.SaveData.ProgressSaveDataV2)obj;
      // Iterates stored names in saved order. Matching is by name, so the order of writes above
      // can change freely, but a renamed member no longer finds its old data.
      foreach (string propertyName in reader.Properties)
      {
        // Every case must consume exactly one value, of the type WriteObject wrote. A mismatched
        // or missing read would misplace the reader for all later keys.
        switch (propertyName)
        {
          case nameof(data.isTutorialEnd):
            data.isTutorialEnd = reader.Read<System.Boolean>();
            break;
          case nameof(data.difficultyNormalGame):
            data.difficultyNormalGame = reader.Read<Difficulty>();
            break;
          case nameof(data.difficultySpecialMission):
            data.difficultySpecialMission = reader.Read<Difficulty>();
            break;
          case nameof(data.difficultyReckoning):
            data.difficultyReckoning = reader.Read<Difficulty>();
            break;
          case nameof(data.unlockedInfernoDifficulties):
            // Array and dictionary cases replace the field with the decoded value rather than
            // merging into what obj held.
            data.unlockedInfernoDifficulties = reader.Read<Difficulty[]>();
            break;
          case nameof(data.isReckoningUnlocked):
            data.isReckoningUnlocked = reader.Read<System.Boolean>();
            break;
          case nameof(data.hasClearedReckoning):
            data.hasClearedReckoning = reader.Read<System.Boolean>();
            break;
          case nameof(data.maxClearedReckoningDifficulty):
            data.maxClearedReckoningDifficulty = reader.Read<Difficulty>();
            break;
          case nameof(data.hasClearedDifficulty):
            data.hasClearedDifficulty = reader.Read<System.Boolean>();
            break;
          case nameof(data.maxClearedDifficulty):
            data.maxClearedDifficulty = reader.Read<Difficulty>();
            break;
          case nameof(data.hasPendingDifficultyUnlockNotice):
            data.hasPendingDifficultyUnlockNotice = reader.Read<System.Boolean>();
            break;
          case nameof(data.pendingDifficultyUnlockNotice):
            data.pendingDifficultyUnlockNotice = reader.Read<Difficulty>();
            break;
          case nameof(data.selectedPatrons):
            data.selectedPatrons = reader.Read<Patron[]>();
            break;
          case nameof(data.unlockedPatrons):
            data.unlockedPatrons = reader.Read<Patron[]>();
            break;
          case nameof(data.entryInGameVoicePlayCount):
            data.entryInGameVoicePlayCount = reader.Read<System.Int32>();
            break;
          case nameof(data.currencyBalances):
            data.currencyBalances = reader.Read<System.Int32[]>();
            break;
          case nameof(data.perkStates):
            // Decoded as a dictionary of string keys to PerkState values, matching the single
            // property WriteObject emits.
            data.perkStates = reader.Read<Dictionary<System.String, PerkState>>();
            break;
          case nameof(data.shownOfficeEntryPerkNoticeIDs):
            data.shownOfficeEntryPerkNoticeIDs = reader.Read<System.String[]>();
            break;
          case nameof(data.shownOfficeEntryPerkNextNoticeIDs):
            data.shownOfficeEntryPerkNextNoticeIDs = reader.Read<System.String[]>();
            break;
          case nameof(data.clearedInitialBiomes):
            data.clearedInitialBiomes = reader.Read<BiomeType[]>();
            break;
          case nameof(data.hasClearedInfernoWithAllTaxes):
            data.hasClearedInfernoWithAllTaxes = reader.Read<System.Boolean>();
            break;
          case nameof(data.maxClearedInfernoWithAllTaxes):
            data.maxClearedInfernoWithAllTaxes = reader.Read<Difficulty>();
            break;
          case nameof(data.maxOutGehennaStake):
            data.maxOutGehennaStake = reader.Read<System.Int32>();
            break;
          case nameof(data.shownInGameTipIDs):
            data.shownInGameTipIDs = reader.Read<System.String[]>();
            break;
          case nameof(data.officeInitialBiomes):
            data.officeInitialBiomes = reader.Read<BiomeType[]>();
            break;
          case nameof(data.officeSelectedInitialPointIndex):
            data.officeSelectedInitialPointIndex = reader.Read<System.Int32>();
            break;
          case nameof(data.officeTaxEffectIDs):
            data.officeTaxEffectIDs = reader.Read<System.String[]>();
            break;
          case nameof(data.officeTaxEnabledFlags):
            data.officeTaxEnabledFlags = reader.Read<System.Boolean[]>();
            break;
          case nameof(data.readAdvEpisodeIDs):
            data.readAdvEpisodeIDs = reader.Read<System.String[]>();
            break;
          case nameof(data.advDefeatCount):
            data.advDefeatCount = reader.Read<System.Int32>();
            break;
          case nameof(data.advMostUsedPatronDefeatCounts):
            data.advMostUsedPatronDefeatCounts = reader.Read<System.Int32[]>();
            break;
          case nameof(data.advClearedDifficultyPatrons):
            data.advClearedDifficultyPatrons = reader.Read<Patron[]>();
            break;
          case nameof(data.advClearedDifficulties):
            data.advClearedDifficulties = reader.Read<Difficulty[]>();
            break;
          case nameof(data.unlockedSpecialMissions):
            data.unlockedSpecialMissions = reader.Read<SpecialMission.MissionType[]>();
            break;
          case nameof(data.clearedSpecialMissions):
            data.clearedSpecialMissions = reader.Read<SpecialMission.MissionType[]>();
            break;
          case nameof(data.specialMissionSelectedDifficultyMissions):
            data.specialMissionSelectedDifficultyMissions = reader.Read<SpecialMission.MissionType[]>();
            break;
          case nameof(data.specialMissionSelectedDifficulties):
            data.specialMissionSelectedDifficulties = reader.Read<Difficulty[]>();
            break;
          case nameof(data.specialMissionMaxClearedDifficultyMissions):
            data.specialMissionMaxClearedDifficultyMissions = reader.Read<SpecialMission.MissionType[]>();
            break;
          case nameof(data.specialMissionMaxClearedDifficulties):
            data.specialMissionMaxClearedDifficulties = reader.Read<Difficulty[]>();
            break;
          case nameof(data.pendingSpecialMissionUnlockNoticeMissions):
            data.pendingSpecialMissionUnlockNoticeMissions = reader.Read<SpecialMission.MissionType[]>();
            break;
          case nameof(data.pendingSpecialMissionDifficultyUnlockNoticeMissions):
            data.pendingSpecialMissionDifficultyUnlockNoticeMissions = reader.Read<SpecialMission.MissionType[]>();
            break;
          case nameof(data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties):
            data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties = reader.Read<Difficulty[]>();
            break;
          // The newer keys are matched like the older ones. The read types must stay a single
          // RunHistoryGenerationSaveDataV2 here and an array of RunStatisticSaveDataV2 below, as
          // written.
          case nameof(data.runHistoryGeneration):
            data.runHistoryGeneration = reader.Read<global::Utility.SaveData.RunHistoryGenerationSaveDataV2>();
            break;
          case nameof(data.runStatistics):
            data.runStatistics = reader.Read<global::Utility.SaveData.RunStatisticSaveDataV2[]>();
            break;
          case nameof(data.recentAppliedRunIds):
            data.recentAppliedRunIds = reader.Read<System.String[]>();
            break;
          // Unknown keys are stepped over with Skip so the next name lines up. For example, a
          // stored sequence advDefeatCount, oldKey, runStatistics sets the count, discards
          // oldKey's value, then reads the statistics array.
          default:
            reader.Skip();
            break;
        }
      }
    }

    // Creates the object this converter returns on a fresh load; the type argument T is only
    // forwarded and does not affect the type built.
    protected override object ReadObject<T>(ES3Reader reader)
    {
      // The object initializer runs after the constructor, so these three null assignments replace
      // any values the constructor or field initializers set.
      var data = new global::Utility.SaveData.ProgressSaveDataV2()
      {
        // Worked case: stored data holding only the 42 shared keys fills those fields and leaves
        // runHistoryGeneration, runStatistics and recentAppliedRunIds null, so a missing key can
        // be told apart from a stored value.
        runHistoryGeneration = null,
        runStatistics = null,
        recentAppliedRunIds = null
      };
      // Populates the new object through the in-place overload; any other field whose key is
      // missing keeps its constructed value.
      ReadObject<T>(reader, data);
      return data;
    }
  }
}

/*
 * Converts a ProgressSaveDataV1 object to and from Easy Save 3 data, storing each of its 42
 * progress fields as one named property. WriteObject emits every field under its member name.
 * ReadObject(reader) creates a fresh object and hands it to ReadObject(reader, obj), which fills
 * it in place by matching each stored name to a field. Because the link between a save and a field
 * is the key name, not its position, renaming a field matters more than reordering the writes. The
 * Preserve attribute keeps Unity's code stripping from removing the class from a build.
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
  // V1 が保存していたキーに ES3 プロパティ順序を固定する。
  [UnityEngine.Scripting.Preserve]
  [ES3PropertiesAttribute(
    nameof(ProgressSaveDataV1.isTutorialEnd),
    nameof(ProgressSaveDataV1.difficultyNormalGame),
    nameof(ProgressSaveDataV1.difficultySpecialMission),
    nameof(ProgressSaveDataV1.difficultyReckoning),
    nameof(ProgressSaveDataV1.unlockedInfernoDifficulties),
    nameof(ProgressSaveDataV1.isReckoningUnlocked),
    nameof(ProgressSaveDataV1.hasClearedReckoning),
    nameof(ProgressSaveDataV1.maxClearedReckoningDifficulty),
    nameof(ProgressSaveDataV1.hasClearedDifficulty),
    nameof(ProgressSaveDataV1.maxClearedDifficulty),
    nameof(ProgressSaveDataV1.hasPendingDifficultyUnlockNotice),
    nameof(ProgressSaveDataV1.pendingDifficultyUnlockNotice),
    nameof(ProgressSaveDataV1.selectedPatrons),
    nameof(ProgressSaveDataV1.unlockedPatrons),
    nameof(ProgressSaveDataV1.entryInGameVoicePlayCount),
    nameof(ProgressSaveDataV1.currencyBalances),
    nameof(ProgressSaveDataV1.perkStates),
    nameof(ProgressSaveDataV1.shownOfficeEntryPerkNoticeIDs),
    nameof(ProgressSaveDataV1.shownOfficeEntryPerkNextNoticeIDs),
    nameof(ProgressSaveDataV1.clearedInitialBiomes),
    nameof(ProgressSaveDataV1.hasClearedInfernoWithAllTaxes),
    nameof(ProgressSaveDataV1.maxClearedInfernoWithAllTaxes),
    nameof(ProgressSaveDataV1.maxOutGehennaStake),
    nameof(ProgressSaveDataV1.shownInGameTipIDs),
    nameof(ProgressSaveDataV1.officeInitialBiomes),
    nameof(ProgressSaveDataV1.officeSelectedInitialPointIndex),
    nameof(ProgressSaveDataV1.officeTaxEffectIDs),
    nameof(ProgressSaveDataV1.officeTaxEnabledFlags),
    nameof(ProgressSaveDataV1.readAdvEpisodeIDs),
    nameof(ProgressSaveDataV1.advDefeatCount),
    nameof(ProgressSaveDataV1.advMostUsedPatronDefeatCounts),
    nameof(ProgressSaveDataV1.advClearedDifficultyPatrons),
    nameof(ProgressSaveDataV1.advClearedDifficulties),
    nameof(ProgressSaveDataV1.unlockedSpecialMissions),
    nameof(ProgressSaveDataV1.clearedSpecialMissions),
    nameof(ProgressSaveDataV1.specialMissionSelectedDifficultyMissions),
    nameof(ProgressSaveDataV1.specialMissionSelectedDifficulties),
    nameof(ProgressSaveDataV1.specialMissionMaxClearedDifficultyMissions),
    nameof(ProgressSaveDataV1.specialMissionMaxClearedDifficulties),
    nameof(ProgressSaveDataV1.pendingSpecialMissionUnlockNoticeMissions),
    nameof(ProgressSaveDataV1.pendingSpecialMissionDifficultyUnlockNoticeMissions),
    nameof(ProgressSaveDataV1.pendingSpecialMissionDifficultyUnlockNoticeDifficulties))]
  public class ES3UserType_ProgressSaveDataV1 : ES3ObjectType
  {
    // Static handle to a converter of this type; every constructor call overwrites it, so after
    // several constructions it refers to the most recent one.
    public static ES3Type Instance;

    /// <summary>
    /// Initializes a new instance of this ES3Type derived class.
    /// This data type is always serialized as ProgressSaveDataV1.
    /// </summary>
    public ES3UserType_ProgressSaveDataV1()
      : base(typeof(global::Utility.SaveData.ProgressSaveDataV1))
    {
      // Publishes this object through the static field as soon as it is built; priority is the
      // inherited ES3Type field, set to 1 for this converter.
      Instance = this;
      priority = 1;
    }

    // Writes all 42 fields, one WriteProperty call each, keyed by member name. Easy Save
    // serializes each value by the field's declared type, so ReadObject must read that key back
    // with the same type.
    protected override void WriteObject(object obj, ES3Writer writer)
    {
      // The cast has no type check, so an object of another type throws InvalidCastException. A
      // null obj passes the cast and then fails with NullReferenceException at the first field
      // access.
      var data = (global::Utility.SaveData.ProgressSaveDataV1)obj;
      // The key comes from nameof, so renaming a field also renames its stored key. Saves made
      // under the old name then reach the default branch in ReadObject and are skipped, leaving
      // that field unset.
      writer.WriteProperty(nameof(data.isTutorialEnd), data.isTutorialEnd);
      writer.WriteProperty(nameof(data.difficultyNormalGame), data.difficultyNormalGame);
      writer.WriteProperty(nameof(data.difficultySpecialMission), data.difficultySpecialMission);
      writer.WriteProperty(nameof(data.difficultyReckoning), data.difficultyReckoning);
      // Each array is written whole under its own key; nothing here compares its length or
      // contents with any other array.
      writer.WriteProperty(nameof(data.unlockedInfernoDifficulties), data.unlockedInfernoDifficulties);
      writer.WriteProperty(nameof(data.isReckoningUnlocked), data.isReckoningUnlocked);
      writer.WriteProperty(nameof(data.hasClearedReckoning), data.hasClearedReckoning);
      writer.WriteProperty(nameof(data.maxClearedReckoningDifficulty), data.maxClearedReckoningDifficulty);
      writer.WriteProperty(nameof(data.hasClearedDifficulty), data.hasClearedDifficulty);
      writer.WriteProperty(nameof(data.maxClearedDifficulty), data.maxClearedDifficulty);
      writer.WriteProperty(nameof(data.hasPendingDifficultyUnlockNotice), data.hasPendingDifficultyUnlockNotice);
      writer.WriteProperty(nameof(data.pendingDifficultyUnlockNotice), data.pendingDifficultyUnlockNotice);
      writer.WriteProperty(nameof(data.selectedPatrons), data.selectedPatrons);
      writer.WriteProperty(nameof(data.unlockedPatrons), data.unlockedPatrons);
      writer.WriteProperty(nameof(data.entryInGameVoicePlayCount), data.entryInGameVoicePlayCount);
      writer.WriteProperty(nameof(data.currencyBalances), data.currencyBalances);
      // The perk dictionary goes out under a single key. Changing its key or value type has to be
      // matched in the read case, which expects Dictionary<string, PerkState>.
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
      // Special-mission progress is spread over several separate MissionType and Difficulty
      // arrays. Each is read back on its own, so nothing in this converter keeps their lengths in
      // step.
      writer.WriteProperty(nameof(data.unlockedSpecialMissions), data.unlockedSpecialMissions);
      writer.WriteProperty(nameof(data.clearedSpecialMissions), data.clearedSpecialMissions);
      writer.WriteProperty(nameof(data.specialMissionSelectedDifficultyMissions), data.specialMissionSelectedDifficultyMissions);
      writer.WriteProperty(nameof(data.specialMissionSelectedDifficulties), data.specialMissionSelectedDifficulties);
      writer.WriteProperty(nameof(data.specialMissionMaxClearedDifficultyMissions), data.specialMissionMaxClearedDifficultyMissions);
      writer.WriteProperty(nameof(data.specialMissionMaxClearedDifficulties), data.specialMissionMaxClearedDifficulties);
      writer.WriteProperty(nameof(data.pendingSpecialMissionUnlockNoticeMissions), data.pendingSpecialMissionUnlockNoticeMissions);
      writer.WriteProperty(nameof(data.pendingSpecialMissionDifficultyUnlockNoticeMissions), data.pendingSpecialMissionDifficultyUnlockNoticeMissions);
      writer.WriteProperty(nameof(data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties), data.pendingSpecialMissionDifficultyUnlockNoticeDifficulties);
    }

    // Fills an existing object in place. Any field whose key is absent from the stored data keeps
    // whatever value obj already held, so the object passed in supplies the defaults.
    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
      var data = (global::Utility.SaveData.ProgressSaveDataV1)obj;
      // Walks the stored property names in the order they were saved. Because fields are matched
      // by name, the order of WriteObject's calls can change without breaking older saves, as long
      // as the names stay the same.
      foreach (string propertyName in reader.Properties)
      {
        // Each case must consume exactly one value, with a Read of the type WriteObject wrote.
        // Reading the wrong type, or reading nothing, leaves the reader out of step for every
        // later key.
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
            // An array key replaces the field with the decoded array; it does not merge with the
            // array obj held before.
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
            // Read with string keys and PerkState values; like the arrays, the decoded dictionary
            // replaces the field outright.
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
          // Unrecognised keys, such as those left by renamed or removed fields, are stepped over
          // with Skip so the next name is read from the right place. For example, a stored
          // sequence isTutorialEnd, oldKey, advDefeatCount sets the bool, skips oldKey's value,
          // then sets the count.
          default:
            reader.Skip();
            break;
        }
      }
    }

    // Builds a new ProgressSaveDataV1, fills it through the overload above and returns it. The
    // type argument T is only passed along and does not change the type created.
    protected override object ReadObject<T>(ES3Reader reader)
    {
      var data = new global::Utility.SaveData.ProgressSaveDataV1();
      // Any key missing from the stored data leaves that field at the value the parameterless
      // constructor gave it.
      ReadObject<T>(reader, data);
      return data;
    }
  }
}

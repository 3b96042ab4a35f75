/*
 * Defines custom Easy Save 3 serializers for versioned save data: an encyclopedia record of eight
 * string-ID arrays, a chain of progress records, and a user settings record that wraps its older
 * version. In the progress chain, each version stores the previous version as one nested property
 * and adds its own new fields, so a V7 payload nests V6, V5, V4 and V3 in turn. Each WriteObject
 * writes named properties. Each two-argument ReadObject walks the stored properties once, reads
 * the names it knows, skips any other, and throws InvalidDataException on a duplicated known
 * field, a null array or object, or a missing required field. The one-argument ReadObject
 * overloads create a fresh instance and fill it through the two-argument overload, so both entry
 * points apply the same checks.
 */
using UnityEngine.Scripting;
using ES3Types;
using System.IO;
using System.Collections.Generic;
using Utility.SaveData;

#pragma warning disable
/// <summary>
/// Serializer for EncyclopediaSaveDataV1 and the strictest reader here: it throws on a non-string
/// property name as well as on any duplicate, null or missing array. Preserve stops Unity's managed
/// code stripping from removing the class.
/// </summary>
[Preserve]
[ES3PropertiesAttribute(new string[] { "pactIDs", "famCatalystItemIDs", "itemIDs", "buffTagIDs", "biomeIDs", "uniqueObjectIDs", "harvestableTypeIDs", "taxEffectIDs" })]
public sealed class ES3UserType_EncyclopediaSaveDataV1 : ES3ObjectType
{
    public static ES3Type Instance;
    // Every name here must appear in a payload, and the list is checked against observedProperties
    // after the read loop. It must stay in step with the switch cases and the WriteProperty calls,
    // or saves written by this class will fail to load.
    private static readonly string[] RequiredProperties = {
        "pactIDs", "famCatalystItemIDs", "itemIDs", "buffTagIDs",
        "biomeIDs", "uniqueObjectIDs", "harvestableTypeIDs", "taxEffectIDs"
    };

    // The base constructor binds this serializer to EncyclopediaSaveDataV1, and the static
    // Instance field holds the most recently constructed serializer.
    public ES3UserType_EncyclopediaSaveDataV1() : base(typeof(EncyclopediaSaveDataV1)) { Instance = this; }

    // Writes all eight arrays under the names that ReadObject requires. Reading matches fields by
    // name, so the order of these calls does not matter on load.
    protected override void WriteObject(object obj, ES3Writer writer)
    {
        var data = (EncyclopediaSaveDataV1)obj;
        writer.WriteProperty("pactIDs", data.pactIDs);
        writer.WriteProperty("famCatalystItemIDs", data.famCatalystItemIDs);
        writer.WriteProperty("itemIDs", data.itemIDs);
        writer.WriteProperty("buffTagIDs", data.buffTagIDs);
        writer.WriteProperty("biomeIDs", data.biomeIDs);
        writer.WriteProperty("uniqueObjectIDs", data.uniqueObjectIDs);
        writer.WriteProperty("harvestableTypeIDs", data.harvestableTypeIDs);
        writer.WriteProperty("taxEffectIDs", data.taxEffectIDs);
    }

    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
        var data = (EncyclopediaSaveDataV1)obj;
        // Ordinal set of the names read so far. It catches a repeated field during the loop, and
        // after the loop it proves that each required field arrived.
        var observedProperties = new HashSet<string>(System.StringComparer.Ordinal);

        foreach (var propertyName in reader.Properties)
        {
            // A non-string key aborts the load here rather than being skipped, unlike in the
            // progress serializers below.
            if (!(propertyName is string property))
                throw new InvalidDataException("Encyclopedia V1 property name is not a string.");
            // HashSet.Add returns false for a name already seen, so a second pactIDs throws here
            // before its value is read.
            if (!observedProperties.Add(property))
                throw new InvalidDataException(
                    "Encyclopedia V1 payload contains a duplicate " + property + " field.");

            switch (property)
            {
                // Each case stores the value into the target before EnsureNotNull checks it, so
                // when the exception is thrown the target already holds that null.
                case "pactIDs":
                    data.pactIDs = reader.Read<string[]>();
                    EnsureNotNull(data.pactIDs, property);
                    break;
                case "famCatalystItemIDs":
                    data.famCatalystItemIDs = reader.Read<string[]>();
                    EnsureNotNull(data.famCatalystItemIDs, property);
                    break;
                case "itemIDs":
                    data.itemIDs = reader.Read<string[]>();
                    EnsureNotNull(data.itemIDs, property);
                    break;
                case "buffTagIDs":
                    data.buffTagIDs = reader.Read<string[]>();
                    EnsureNotNull(data.buffTagIDs, property);
                    break;
                case "biomeIDs":
                    data.biomeIDs = reader.Read<string[]>();
                    EnsureNotNull(data.biomeIDs, property);
                    break;
                case "uniqueObjectIDs":
                    data.uniqueObjectIDs = reader.Read<string[]>();
                    EnsureNotNull(data.uniqueObjectIDs, property);
                    break;
                case "harvestableTypeIDs":
                    data.harvestableTypeIDs = reader.Read<string[]>();
                    EnsureNotNull(data.harvestableTypeIDs, property);
                    break;
                case "taxEffectIDs":
                    data.taxEffectIDs = reader.Read<string[]>();
                    EnsureNotNull(data.taxEffectIDs, property);
                    break;
                // The value of an unknown name is skipped to keep the reader positioned on the
                // next property. The name is then removed from the set again, so a repeated
                // unknown name never trips the duplicate check.
                default:
                    reader.Skip();
                    observedProperties.Remove(property);
                    break;
            }
        }

        // Runs only after every stored property has been consumed. For example, a payload with
        // seven arrays but no taxEffectIDs fills those seven into obj and then throws that
        // taxEffectIDs is missing.
        foreach (var propertyName in RequiredProperties)
        {
            if (!observedProperties.Contains(propertyName))
                throw new InvalidDataException(
                    "Encyclopedia V1 " + propertyName + " is missing.");
        }
    }

    // Creates an empty EncyclopediaSaveDataV1 and fills it through the overload above.
    protected override object ReadObject<T>(ES3Reader reader)
    {
        var data = new EncyclopediaSaveDataV1();
        ReadObject<T>(reader, data);
        return data;
    }

    // Rejects only null, so a loaded encyclopedia never holds null for one of its lists; an empty
    // array passes.
    private static void EnsureNotNull(string[] value, string propertyName)
    {
        if (value == null)
            throw new InvalidDataException(
                "Encyclopedia V1 " + propertyName + " is null.");
    }
}

/// <summary>
/// Progress V4 is stored as two properties: the whole V3 record nested under progressV3, and the
/// modApplied flag that only V4 has.
/// </summary>
[Preserve]
[ES3PropertiesAttribute(new string[] { "progressV3", "modApplied" })]
public sealed class ES3UserType_ProgressSaveDataV4 : ES3ObjectType
{
    public static ES3Type Instance;

    public ES3UserType_ProgressSaveDataV4() : base(typeof(ProgressSaveDataV4)) { Instance = this; }

    protected override void WriteObject(object obj, ES3Writer writer)
    {
        var data = (ProgressSaveDataV4)obj;
        // ToV3 produces the V3 view of this object, so the older fields are written as one nested
        // V3 record rather than flattened into this level.
        writer.WriteProperty("progressV3", data.ToV3());
        writer.WriteProperty("modApplied", data.modApplied);
    }

    // Unlike the encyclopedia reader, this one tracks duplicates with one flag per known field and
    // skips non-string keys instead of throwing.
    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
        var data = (ProgressSaveDataV4)obj;
        var hasProgressV3 = false;
        var hasModApplied = false;

        foreach (var propertyName in reader.Properties)
        {
            if (!(propertyName is string property))
            {
                reader.Skip();
                continue;
            }

            switch (property)
            {
                case "progressV3":
                    if (hasProgressV3)
                        throw new InvalidDataException(
                            "Progress V4 payload contains duplicate progressV3 fields.");
                    // The nested V3 record must be non-null. RunProgressStatistics.Validate runs
                    // before CopyFromV3, so if it throws, nothing from this layer has been copied
                    // into data.
                    var legacyProgress = reader.Read<ProgressSaveDataV3>();
                    if (legacyProgress == null)
                        throw new InvalidDataException(
                            "Progress V4 progressV3 is null.");
                    RunProgressStatistics.Validate(legacyProgress);
                    data.CopyFromV3(legacyProgress);
                    hasProgressV3 = true;
                    break;
                case "modApplied":
                    if (hasModApplied)
                        throw new InvalidDataException(
                            "Progress V4 payload contains duplicate modApplied fields.");
                    data.modApplied = reader.Read<bool>();
                    hasModApplied = true;
                    break;
                // Unknown properties are skipped so that their values do not throw the reader out
                // of position; repeats of unknown names are not checked.
                default:
                    reader.Skip();
                    break;
            }
        }

        // Presence is checked only after the loop, so a payload without modApplied may already
        // have copied the V3 data into obj before this throws.
        if (!hasProgressV3)
            throw new InvalidDataException(
                "Progress V4 progressV3 is missing.");
        if (!hasModApplied)
            throw new InvalidDataException(
                "Progress V4 modApplied is missing.");
    }

    protected override object ReadObject<T>(ES3Reader reader)
    {
        var data = new ProgressSaveDataV4();
        ReadObject<T>(reader, data);
        return data;
    }
}

/// <summary>
/// Progress V5 nests the full V4 record under progressV4 and adds the array of shown end-content
/// notice IDs; both properties are required.
/// </summary>
[Preserve]
[ES3PropertiesAttribute(new string[] { "progressV4", "shownCurrentVersionEndContentNoticeIDs" })]
public sealed class ES3UserType_ProgressSaveDataV5 : ES3ObjectType
{
    public static ES3Type Instance;

    public ES3UserType_ProgressSaveDataV5() : base(typeof(ProgressSaveDataV5)) { Instance = this; }

    protected override void WriteObject(object obj, ES3Writer writer)
    {
        var data = (ProgressSaveDataV5)obj;
        // ToV4 yields the V4 view of this object, which is stored as V3 plus modApplied, so the
        // saved form gains one level of nesting per version.
        writer.WriteProperty("progressV4", data.ToV4());
        writer.WriteProperty(
            "shownCurrentVersionEndContentNoticeIDs",
            data.shownCurrentVersionEndContentNoticeIDs);
    }

    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
        var data = (ProgressSaveDataV5)obj;
        var hasProgressV4 = false;
        var hasShownNoticeIDs = false;

        foreach (var propertyName in reader.Properties)
        {
            if (!(propertyName is string property))
            {
                reader.Skip();
                continue;
            }

            switch (property)
            {
                case "progressV4":
                    if (hasProgressV4)
                        throw new InvalidDataException(
                            "Progress V5 payload contains duplicate progressV4 fields.");
                    // Same order as the V4 reader: the nested record is null-checked, then
                    // validated, and only then copied into data with CopyFromV4.
                    var legacyProgress = reader.Read<ProgressSaveDataV4>();
                    if (legacyProgress == null)
                        throw new InvalidDataException(
                            "Progress V5 progressV4 is null.");
                    RunProgressStatistics.Validate(legacyProgress);
                    data.CopyFromV4(legacyProgress);
                    hasProgressV4 = true;
                    break;
                case "shownCurrentVersionEndContentNoticeIDs":
                    if (hasShownNoticeIDs)
                        throw new InvalidDataException(
                            "Progress V5 payload contains duplicate shown notice ID fields.");
                    // An empty array is accepted; only null is rejected.
                    data.shownCurrentVersionEndContentNoticeIDs = reader.Read<string[]>();
                    if (data.shownCurrentVersionEndContentNoticeIDs == null)
                        throw new InvalidDataException(
                            "Progress V5 shown notice IDs are null.");
                    hasShownNoticeIDs = true;
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        if (!hasProgressV4)
            throw new InvalidDataException(
                "Progress V5 progressV4 is missing.");
        if (!hasShownNoticeIDs)
            throw new InvalidDataException(
                "Progress V5 shown notice IDs are missing.");
    }

    protected override object ReadObject<T>(ES3Reader reader)
    {
        var data = new ProgressSaveDataV5();
        ReadObject<T>(reader, data);
        return data;
    }
}

/// <summary>
/// Progress V6 nests V5 under progressV5 and adds the Office entry mode unlock notice IDs and the
/// Lease acknowledgement flag; all three properties are required.
/// </summary>
[Preserve]
[ES3PropertiesAttribute(new string[] { "progressV5", "shownOfficeEntryModeUnlockNoticeIDs", "hasAcknowledgedLeaseFeature" })]
public sealed class ES3UserType_ProgressSaveDataV6 : ES3ObjectType
{
    public static ES3Type Instance;

    public ES3UserType_ProgressSaveDataV6() : base(typeof(ProgressSaveDataV6)) { Instance = this; }

    protected override void WriteObject(object obj, ES3Writer writer)
    {
        var data = (ProgressSaveDataV6)obj;
        // Writes the V5 view of this object as one nested record, followed by the two fields that
        // only V6 has.
        writer.WriteProperty("progressV5", data.ToV5());
        writer.WriteProperty(
            "shownOfficeEntryModeUnlockNoticeIDs",
            data.shownOfficeEntryModeUnlockNoticeIDs);
        writer.WriteProperty(
            "hasAcknowledgedLeaseFeature",
            data.hasAcknowledgedLeaseFeature);
    }

    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
        var data = (ProgressSaveDataV6)obj;
        var hasProgressV5 = false;
        var hasShownOfficeEntryModeUnlockNoticeIDs = false;
        var hasAcknowledgedLeaseFeature = false;

        foreach (var propertyName in reader.Properties)
        {
            if (!(propertyName is string property))
            {
                reader.Skip();
                continue;
            }

            switch (property)
            {
                case "progressV5":
                    if (hasProgressV5)
                        throw new InvalidDataException(
                            "Progress V6 payload contains duplicate progressV5 fields.");
                    var legacyProgress = reader.Read<ProgressSaveDataV5>();
                    if (legacyProgress == null)
                        throw new InvalidDataException(
                            "Progress V6 progressV5 is null.");
                    RunProgressStatistics.Validate(legacyProgress);
                    data.CopyFromV5(legacyProgress);
                    hasProgressV5 = true;
                    break;
                case "shownOfficeEntryModeUnlockNoticeIDs":
                    if (hasShownOfficeEntryModeUnlockNoticeIDs)
                        throw new InvalidDataException(
                            "Progress V6 payload contains duplicate Office entry mode notice ID fields.");
                    data.shownOfficeEntryModeUnlockNoticeIDs =
                        reader.Read<string[]>();
                    if (data.shownOfficeEntryModeUnlockNoticeIDs == null)
                        throw new InvalidDataException(
                            "Progress V6 Office entry mode notice IDs are null.");
                    hasShownOfficeEntryModeUnlockNoticeIDs = true;
                    break;
                case "hasAcknowledgedLeaseFeature":
                    if (hasAcknowledgedLeaseFeature)
                        throw new InvalidDataException(
                            "Progress V6 payload contains duplicate Lease acknowledgement fields.");
                    // A stored false still counts as present, because the local flag tracks
                    // whether the field was seen, not its value.
                    data.hasAcknowledgedLeaseFeature = reader.Read<bool>();
                    hasAcknowledgedLeaseFeature = true;
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        if (!hasProgressV5)
            throw new InvalidDataException(
                "Progress V6 progressV5 is missing.");
        if (!hasShownOfficeEntryModeUnlockNoticeIDs)
            throw new InvalidDataException(
                "Progress V6 Office entry mode notice IDs are missing.");
        if (!hasAcknowledgedLeaseFeature)
            throw new InvalidDataException(
                "Progress V6 Lease acknowledgement is missing.");
    }

    protected override object ReadObject<T>(ES3Reader reader)
    {
        var data = new ProgressSaveDataV6();
        ReadObject<T>(reader, data);
        return data;
    }
}

/// <summary>
/// Progress V7 nests V6 under progressV6 and adds the encyclopedia record; both properties are
/// required.
/// </summary>
[Preserve]
[ES3PropertiesAttribute(new string[] { "progressV6", "encyclopedia" })]
public sealed class ES3UserType_ProgressSaveDataV7 : ES3ObjectType
{
    public static ES3Type Instance;

    public ES3UserType_ProgressSaveDataV7() : base(typeof(ProgressSaveDataV7)) { Instance = this; }

    protected override void WriteObject(object obj, ES3Writer writer)
    {
        var data = (ProgressSaveDataV7)obj;
        writer.WriteProperty("progressV6", data.ToV6());
        writer.WriteProperty("encyclopedia", data.encyclopedia);
    }

    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
        var data = (ProgressSaveDataV7)obj;
        var hasProgressV6 = false;
        var hasEncyclopedia = false;

        foreach (var propertyName in reader.Properties)
        {
            if (!(propertyName is string property))
            {
                reader.Skip();
                continue;
            }

            switch (property)
            {
                case "progressV6":
                    if (hasProgressV6)
                        throw new InvalidDataException(
                            "Progress V7 payload contains duplicate progressV6 fields.");
                    var legacyProgress = reader.Read<ProgressSaveDataV6>();
                    if (legacyProgress == null)
                        throw new InvalidDataException(
                            "Progress V7 progressV6 is null.");
                    RunProgressStatistics.Validate(legacyProgress);
                    // Unlike the earlier layers, the V6 data is moved into data by the static
                    // ProgressSaveDataV6.Copy rather than by an instance CopyFrom method. As
                    // before, this happens only after Validate.
                    ProgressSaveDataV6.Copy(legacyProgress, data);
                    hasProgressV6 = true;
                    break;
                case "encyclopedia":
                    if (hasEncyclopedia)
                        throw new InvalidDataException(
                            "Progress V7 payload contains duplicate Encyclopedia fields.");
                    // The encyclopedia is read as an EncyclopediaSaveDataV1, the type handled by
                    // the strict serializer at the top, and a null result is rejected.
                    data.encyclopedia = reader.Read<EncyclopediaSaveDataV1>();
                    if (data.encyclopedia == null)
                        throw new InvalidDataException(
                            "Progress V7 Encyclopedia is null.");
                    hasEncyclopedia = true;
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        if (!hasProgressV6)
            throw new InvalidDataException(
                "Progress V7 progressV6 is missing.");
        if (!hasEncyclopedia)
            throw new InvalidDataException(
                "Progress V7 Encyclopedia is missing.");
    }

    protected override object ReadObject<T>(ES3Reader reader)
    {
        var data = new ProgressSaveDataV7();
        ReadObject<T>(reader, data);
        return data;
    }
}

/// <summary>
/// User settings V3 stores the V2 settings object whole under userSettingsV2 and adds the
/// PactHistory display mode. Unlike the progress serializers, WriteObject passes the stored V2
/// object directly instead of converting it.
/// </summary>
[Preserve]
[ES3PropertiesAttribute(new string[] { "userSettingsV2", "pactHistoryDisplayMode" })]
public sealed class ES3UserType_UserSettingsSaveDataV3 : ES3ObjectType
{
    public static ES3Type Instance;

    public ES3UserType_UserSettingsSaveDataV3() : base(typeof(UserSettingsSaveDataV3)) { Instance = this; }

    protected override void WriteObject(object obj, ES3Writer writer)
    {
        var data = (UserSettingsSaveDataV3)obj;
        writer.WriteProperty("userSettingsV2", data.userSettingsV2);
        writer.WriteProperty("pactHistoryDisplayMode", data.pactHistoryDisplayMode);
    }

    protected override void ReadObject<T>(ES3Reader reader, object obj)
    {
        var data = (UserSettingsSaveDataV3)obj;
        bool hasUserSettingsV2 = false;
        bool hasDisplayMode = false;

        foreach (var propertyName in reader.Properties)
        {
            // Switches on the property name directly; any value that matches neither case falls to
            // default and is skipped.
            switch (propertyName)
            {
                case "userSettingsV2":
                    if (hasUserSettingsV2)
                        throw new InvalidDataException(
                            "User Settings V3 payload contains duplicate userSettingsV2 fields.");
                    data.userSettingsV2 = reader.Read<UserSettingsSaveDataV2>();
                    if (data.userSettingsV2 == null)
                        throw new InvalidDataException(
                            "User Settings V3 userSettingsV2 is null.");
                    hasUserSettingsV2 = true;
                    break;
                case "pactHistoryDisplayMode":
                    if (hasDisplayMode)
                        throw new InvalidDataException(
                            "User Settings V3 payload contains duplicate PactHistory display mode fields.");
                    // The display mode is read as a PactHistoryDisplayMode and counts as present
                    // whatever its value.
                    data.pactHistoryDisplayMode = reader.Read<PactHistoryDisplayMode>();
                    hasDisplayMode = true;
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        if (!hasUserSettingsV2)
            throw new InvalidDataException(
                "User Settings V3 userSettingsV2 is missing.");
        if (!hasDisplayMode)
            throw new InvalidDataException(
                "User Settings V3 PactHistory display mode is missing.");
    }

    protected override object ReadObject<T>(ES3Reader reader)
    {
        var data = new UserSettingsSaveDataV3();
        ReadObject<T>(reader, data);
        return data;
    }
}

#pragma warning restore

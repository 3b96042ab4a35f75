/*
 * Holds progress schema 6, which adds office entry mode unlock notice IDs and a lease
 * acknowledgement flag to the schema 5 fields. FromV5 and ToV5 convert across the schema boundary,
 * and CopyFromV5 and Copy overwrite an existing object in place. The nested migration validates
 * run statistics before building the schema 7 object through ProgressSaveDataV7.FromV6. The class
 * stays unsealed because ProgressSaveDataV7 derives from it and reuses Copy.
 */
using System;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [Serializable]
    [Preserve]
    public class ProgressSaveDataV6 : ProgressSaveDataV3
    {
        public bool modApplied;
        public string[] shownCurrentVersionEndContentNoticeIDs = Array.Empty<string>();
        public string[] shownOfficeEntryModeUnlockNoticeIDs = Array.Empty<string>();
        public bool hasAcknowledgedLeaseFeature;

        internal static ProgressSaveDataV6 FromV5(
            ProgressSaveDataV5 source,
            string[] shownOfficeEntryModeUnlockNoticeIDs = null,
            bool hasAcknowledgedLeaseFeature = false)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var result = new ProgressSaveDataV6
            {
                modApplied = source.modApplied,
                shownCurrentVersionEndContentNoticeIDs = Clone(source.shownCurrentVersionEndContentNoticeIDs),
                shownOfficeEntryModeUnlockNoticeIDs = Clone(shownOfficeEntryModeUnlockNoticeIDs),
                hasAcknowledgedLeaseFeature = hasAcknowledgedLeaseFeature
            };
            ProgressSaveDataV4.Copy(source, result);
            return result;
        }

        internal ProgressSaveDataV5 ToV5()
        {
            // Goes through V4 and then V5, so the end content notice IDs are kept while the office
            // notice IDs and the lease flag are dropped.
            return ProgressSaveDataV5.FromV4(
                ProgressSaveDataV4.FromV3(this, modApplied),
                shownCurrentVersionEndContentNoticeIDs);
        }

        internal void CopyFromV5(ProgressSaveDataV5 source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Only the inherited state, modApplied and the end content notice IDs are overwritten;
            // the fields that exist only in schema 6 keep their current values.
            ProgressSaveDataV4.Copy(source, this);
            modApplied = source.modApplied;
            shownCurrentVersionEndContentNoticeIDs = Clone(source.shownCurrentVersionEndContentNoticeIDs);
        }

        /// <summary>
        /// Copies every field declared here plus the inherited state. Each array is copied, so
        /// source and destination never share one, and a null array becomes empty.
        /// </summary>
        internal static void Copy(ProgressSaveDataV6 source, ProgressSaveDataV6 destination)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            ProgressSaveDataV4.Copy(source, destination);
            destination.modApplied = source.modApplied;
            destination.shownCurrentVersionEndContentNoticeIDs =
                Clone(source.shownCurrentVersionEndContentNoticeIDs);
            destination.shownOfficeEntryModeUnlockNoticeIDs =
                Clone(source.shownOfficeEntryModeUnlockNoticeIDs);
            destination.hasAcknowledgedLeaseFeature = source.hasAcknowledgedLeaseFeature;
        }

        private static T[] Clone<T>(T[] source)
        {
            return source == null ? Array.Empty<T>() : (T[])source.Clone();
        }
    }

    internal sealed class ProgressSaveDataV6ToV7Migration : SaveDataMigration<ProgressSaveDataV6, ProgressSaveDataV7>
    {
        internal ProgressSaveDataV6ToV7Migration()
            : base(
                SaveDataDomain.Progress,
                SaveDataSchemaVersions.ProgressV6,
                SaveDataSchemaVersions.ProgressV7)
        {
        }

        protected override ProgressSaveDataV7 Migrate(ProgressSaveDataV6 source)
        {
            // Rejects broken statistics with InvalidDataException before any schema 7 object is
            // built.
            RunProgressStatistics.Validate(source);
            return ProgressSaveDataV7.FromV6(source);
        }
    }
}

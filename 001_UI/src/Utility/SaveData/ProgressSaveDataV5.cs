/*
 * Holds progress schema 5 and converts it to schema 4, from schema 4, and on to schema 6. FromV4
 * builds a fresh object from a V4 source plus notice IDs supplied by the caller. ToV4 goes back
 * through ProgressSaveDataV4.FromV3. The nested migration validates run statistics before handing
 * the object to ProgressSaveDataV6.FromV5.
 */
using System;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [Serializable]
    [Preserve]
    public sealed class ProgressSaveDataV5 : ProgressSaveDataV3
    {
        public bool modApplied;
        public string[] shownCurrentVersionEndContentNoticeIDs = Array.Empty<string>();

        internal static ProgressSaveDataV5 FromV4(
            ProgressSaveDataV4 source,
            string[] shownCurrentVersionEndContentNoticeIDs = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var result = new ProgressSaveDataV5
            {
                modApplied = source.modApplied,
                shownCurrentVersionEndContentNoticeIDs = Clone(shownCurrentVersionEndContentNoticeIDs)
            };
            ProgressSaveDataV4.Copy(source, result);
            return result;
        }

        internal ProgressSaveDataV4 ToV4()
        {
            // Only modApplied is passed beside the inherited state, so the notice IDs are left out
            // of the V4 result.
            return ProgressSaveDataV4.FromV3(this, modApplied);
        }

        internal void CopyFromV4(ProgressSaveDataV4 source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Overwrites the inherited state and modApplied in place, while
            // shownCurrentVersionEndContentNoticeIDs keeps its current value.
            ProgressSaveDataV4.Copy(source, this);
            modApplied = source.modApplied;
        }

        private static T[] Clone<T>(T[] source)
        {
            // A shallow array copy; the string elements are shared, which is harmless because
            // strings are immutable.
            return source == null ? Array.Empty<T>() : (T[])source.Clone();
        }
    }

    internal sealed class ProgressSaveDataV5ToV6Migration : SaveDataMigration<ProgressSaveDataV5, ProgressSaveDataV6>
    {
        internal ProgressSaveDataV5ToV6Migration()
            : base(
                SaveDataDomain.Progress,
                SaveDataSchemaVersions.ProgressV5,
                SaveDataSchemaVersions.ProgressV6)
        {
        }

        protected override ProgressSaveDataV6 Migrate(ProgressSaveDataV5 source)
        {
            // Throws InvalidDataException on broken run statistics, so no V6 object is built from
            // invalid data.
            RunProgressStatistics.Validate(source);
            return ProgressSaveDataV6.FromV5(source);
        }
    }
}

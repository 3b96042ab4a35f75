/*
 * Holds progress schema 7, which adds encyclopedia data on top of schema 6, and converts between
 * the two through ProgressSaveDataV6.Copy.
 */
using System;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [Serializable]
    [Preserve]
    public sealed class ProgressSaveDataV7 : ProgressSaveDataV6
    {
        public EncyclopediaSaveDataV1 encyclopedia = new EncyclopediaSaveDataV1();

        internal static ProgressSaveDataV7 FromV6(
            ProgressSaveDataV6 source,
            EncyclopediaSaveDataV1 encyclopedia = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A null argument yields a new default encyclopedia; in either case the stored object
            // is a clone, not the caller's instance.
            var result = new ProgressSaveDataV7 { encyclopedia = (encyclopedia ?? new EncyclopediaSaveDataV1()).Clone() };
            ProgressSaveDataV6.Copy(source, result);
            return result;
        }
        /// <summary>
        /// Copy handles only the schema 6 fields, so the encyclopedia is dropped.
        /// </summary>
        internal ProgressSaveDataV6 ToV6() { var result = new ProgressSaveDataV6(); Copy(this, result); return result; }
    }
}

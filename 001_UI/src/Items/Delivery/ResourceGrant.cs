/*
 * Adds tag counts to a recorder outside the deposit path. Grants are booked as BuffRelicIncome
 * with an item count of 1 and the given source ID.
 */
using Items.Tag;
using Items.ValueCountSettings;

namespace Items.Delivery
{
    public static class ResourceGrant
    {
        /// <summary>
        /// A null recorder or a non-positive count does nothing; otherwise each common tag receives
        /// the same count.
        /// </summary>
        public static void GrantCommon(ResourceTagsRecorder recorder, int count, string sourceID)
        {
            if (recorder == null || count <= 0) return;

            foreach (var tag in RecordableTags.COMMON)
            {
                Grant(recorder, tag, count, sourceID);
            }
        }

        public static void Grant(ResourceTagsRecorder recorder, string tagID, int count, string sourceID)
        {
            // A null, empty or blank tag ID is ignored like a non-positive count.
            if (recorder == null || string.IsNullOrWhiteSpace(tagID) || count <= 0) return;

            recorder.AddRecord(
                new TagCount(tagID, count),
                1,
                StatsCashReason.BuffRelicIncome,
                sourceID);
        }
    }
}

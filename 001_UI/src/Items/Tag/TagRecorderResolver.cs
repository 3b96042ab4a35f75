/*
 * Maps a tag to the recorder that tracks it. None, Resource, Stamp and Roller go to the
 * resource-tag recorder, while Buff, Relic, Debuff and DebuffRelic go to the buff-tag recorder.
 * IsSupported lists exactly these eight types, and Resolve returns null for any other type, so the
 * two switches have to list the same types.
 */
using Buff.BuffManagerHelpers;

namespace Items.Tag
{
    public static class TagRecorderResolver
    {
        public static bool IsSupported(ItemTag.Type tagType)
        {
            switch (tagType)
            {
                case ItemTag.Type.Resource:
                case ItemTag.Type.Roller:
                case ItemTag.Type.Stamp:
                case ItemTag.Type.None:
                case ItemTag.Type.Buff:
                case ItemTag.Type.Relic:
                case ItemTag.Type.Debuff:
                case ItemTag.Type.DebuffRelic:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null for a null or empty ID, or for an ID TagDB does not know, including any ID
        /// before TagDB is initialized. Otherwise it resolves by the tag's type.
        /// </summary>
        public static IValueCountRecorder Resolve(string tagID,
            Items.Delivery.ResourceTagsRecorder resourceTagsRecorder,
            BuffTagsRecorder buffTagsRecorder)
        {
            if (string.IsNullOrEmpty(tagID))
            {
                return null;
            }

            var tag = TagDB.GetTagByID(tagID);
            if (!tag)
            {
                return null;
            }

            return Resolve(tag.GetTagType(), resourceTagsRecorder, buffTagsRecorder);
        }

        /// <summary>
        /// Returns one of the two recorders passed in, so a null argument for the chosen side gives
        /// null.
        /// </summary>
        public static IValueCountRecorder Resolve(ItemTag.Type tagType,
            Items.Delivery.ResourceTagsRecorder resourceTagsRecorder,
            BuffTagsRecorder buffTagsRecorder)
        {
            switch (tagType)
            {
                case ItemTag.Type.None:
                case ItemTag.Type.Resource:
                case ItemTag.Type.Stamp:
                case ItemTag.Type.Roller:
                    return resourceTagsRecorder;
                case ItemTag.Type.Buff:
                case ItemTag.Type.Relic:
                case ItemTag.Type.Debuff:
                case ItemTag.Type.DebuffRelic:
                    return buffTagsRecorder;
                default:
                    return null;
            }
        }
    }
}

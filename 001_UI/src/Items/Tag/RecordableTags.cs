/*
 * Builds three tag-ID lists and a map from tag to inline sprite tag. COMMON holds seven resource
 * tags, PRODUCT is COMMON followed by Cash, and ALL is PRODUCT followed by All and Stamp.
 */
using System.Collections.Generic;

namespace Items.Tag
{
    /// <summary>
    /// Recorder などが対象にできる Tag の ID 定義
    /// </summary>
    public static class RecordableTags
    {
        public static readonly List<string> PRODUCT = new List<string>();

        public static readonly List<string> COMMON = new List<string>
        {
            TagIDs.Construction,
            TagIDs.Grocery,
            TagIDs.Luxury,
            TagIDs.Fertilizer,
            TagIDs.Chemical,
            TagIDs.Magic,
            TagIDs.Fuel
        };

        /// <summary>
        /// The map covers Cash and the seven COMMON tags but not All or Stamp, so looking those two
        /// up with the indexer throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, string> TAG_SPRITE = new Dictionary<string, string>
        {
            { TagIDs.Cash, "<sprite=1>" },
            { TagIDs.Construction, "<sprite=2>" },
            { TagIDs.Grocery, "<sprite=3>" },
            { TagIDs.Luxury, "<sprite=4>" },
            { TagIDs.Fertilizer, "<sprite=5>" },
            { TagIDs.Chemical, "<sprite=6>" },
            { TagIDs.Magic, "<sprite=7>" },
            { TagIDs.Fuel, "<sprite=8>" }
        };

        public static readonly List<string> ALL = new List<string>();

        /// <summary>
        /// Runs after the field initializers, so COMMON is already filled. PRODUCT has to be filled
        /// before ALL copies it.
        /// </summary>
        static RecordableTags()
        {
            PRODUCT.AddRange(COMMON);

            PRODUCT.Add(TagIDs.Cash);

            ALL.AddRange(PRODUCT);
            ALL.AddRange(
                new List<string>
                {
                    TagIDs.All
                    , TagIDs.Stamp
                }
            );
        }
    }
}

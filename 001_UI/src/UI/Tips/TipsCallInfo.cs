/*
 * Maps a tip ID to localized header and body text by building keys as "Tips" + id + suffix; for
 * example, id "WandSkill" gives "TipsWandSkillHeader" and "TipsWandSkillBody". The result is
 * packaged with an optional image address.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Tips
{
    [Serializable]
    public sealed class TipsCallInfo
    {
        private const string KeyPrefix = "Tips";
        private const string HeaderSuffix = "Header";
        private const string BodySuffix = "Body";

        public string id;
        public string imageAddress;

        public TipsCallInfo(string id, string imageAddress = null)
        {
            this.id = id;
            this.imageAddress = imageAddress;
        }

        public string HeaderKey => CreateHeaderKey(id);
        public string BodyKey => CreateBodyKey(id);

        public static string CreateHeaderKey(string id) => KeyPrefix + id + HeaderSuffix;
        public static string CreateBodyKey(string id) => KeyPrefix + id + BodySuffix;

        /// <summary>
        /// Text is looked up on every call rather than stored, so each call reflects the
        /// localization state at that moment.
        /// </summary>
        public TipsDisplayContent GetDisplayContent()
        {
            return new TipsDisplayContent(
                id,
                Utility.Localization.LocalizedTextGetter.GetMessageData(HeaderKey),
                Utility.Localization.LocalizedTextGetter.GetMessageData(BodyKey),
                imageAddress);
        }
    }
}

/*
 * ScriptableObject item definition with three tag slots, each holding a tag kind and a count.
 * Serialized initial values are copied into non-serialized runtime fields after every deserialize
 * and on ResetTags, and the modifying methods change only the runtime copies. Every count that
 * gets written passes through the ITEM_TAG_COUNT_MIN/MAX clamp, and any slot whose count becomes 0
 * has its kind set to "None". Slot methods take 1 to 3: other slot numbers read as 0 or "None",
 * and writes to them are ignored.
 */
using AddressableSystems;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;

namespace Items
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "Item", menuName = "CreateItem")]
    public class Item : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Num follows Wand, so its integer value is 4; Undefined sits apart at -1.
        /// </summary>
        public enum Type
        {
            Undefined = -1,

            None,
            Resource,
            SummonCatalyst,
            Wand,
            Num
        }

        // ScriptableObject保留用のフィールド
        public string itemID;


        public Type type;

        public Sprite sprite;

        public string tag1Initial;
        public int tag1CountInitial = 0;
        public string tag2Initial;
        public int tag2CountInitial = 0;
        public string tag3Initial;
        public int tag3CountInitial = 0;

        // ランタイムパラメーター保存用のフィールド
        [System.NonSerialized] public string tag1Runtime;
        [System.NonSerialized] public int tag1CountRuntime;
        [System.NonSerialized] public string tag2Runtime;
        [System.NonSerialized] public int tag2CountRuntime;
        [System.NonSerialized] public string tag3Runtime;
        [System.NonSerialized] public int tag3CountRuntime;
        /// <summary>
        /// The slot methods hard-code slots 1 to 3 rather than reading this constant.
        /// </summary>
        public const int TagSlot = 3;


        public void OnBeforeSerialize() { }


        /// <summary>
        /// Runtime fields are not serialized, so this rebuilds them from the initial values after
        /// each asset load.
        /// </summary>
        public void OnAfterDeserialize()
        {
            // ゲーム起動時にランタイムフィールドを初期化
            ResetTags();
        }
        public void ResetTags()
        {
            // ゲーム起動時にランタイムフィールドを初期化
            tag1Runtime = tag1Initial;
            tag1CountRuntime = ClampTagCount(tag1CountInitial);
            tag2Runtime = tag2Initial;
            tag2CountRuntime = ClampTagCount(tag2CountInitial);
            tag3Runtime = tag3Initial;
            tag3CountRuntime = ClampTagCount(tag3CountInitial);
        }

        /// <summary>スロットのタグ数（1〜3）。不正なslotは0。</summary>
        public int GetTagCount(int slot) =>
            slot switch
            {
                1 => tag1CountRuntime,
                2 => tag2CountRuntime,
                3 => tag3CountRuntime,
                _ => 0
            };

        /// <summary>スロットのタグID（1〜3）。不正なslotは"None"。</summary>
        public string GetTagKind(int slot) =>
            slot switch
            {
                1 => tag1Runtime,
                2 => tag2Runtime,
                3 => tag3Runtime,
                _ => "None"
            };


        /// <summary>スロットのタグ数を加算する（runtime側）。0以下になったら0に丸める。</summary>
        public void AddTagCount(int slot, int addCount)
        {
            // Adds with clamping, and then SetTagCount clamps again and clears the kind if the
            // stored result is 0. For example, adding -5 to 3 gives -2 before clamping. A slot
            // outside 1 to 3 reads as 0 and ends with no change.
            int newCount = Player.ZALRALIAParamLimits.AddAndClampInt(
                GetTagCount(slot),
                addCount,
                Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MIN,
                Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MAX);
            SetTagCount(slot, newCount);
        }


        /// <summary>スロットのタグ数を乗算する（runtime側）。タグが"None"のスロットは変更しない。</summary>
        public void MultiplyTagCount(int slot, float multiplier)
        {
            // Slots already holding "None" are left unchanged, and a slot outside 1 to 3 is
            // ignored.
            switch (slot)
            {
                case 1:
                    if (tag1Runtime != "None")
                        SetTagCount(1, Player.ZALRALIAParamLimits.MultiplyAndClampInt(
                            tag1CountRuntime,
                            multiplier,
                            Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MIN,
                            Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MAX));
                    return;
                case 2:
                    if (tag2Runtime != "None")
                        SetTagCount(2, Player.ZALRALIAParamLimits.MultiplyAndClampInt(
                            tag2CountRuntime,
                            multiplier,
                            Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MIN,
                            Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MAX));
                    return;
                case 3:
                    if (tag3Runtime != "None")
                        SetTagCount(3, Player.ZALRALIAParamLimits.MultiplyAndClampInt(
                            tag3CountRuntime,
                            multiplier,
                            Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MIN,
                            Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MAX));
                    return;
            }
        }


        /// <summary>
        /// Visits slots 1 to 3 and skips any slot whose runtime kind exactly equals excludeID; the
        /// rest go through MultiplyTagCount, which also skips "None" slots.
        /// </summary>
        public void MultiplyAllTag(float multiplier, string excludeID = null)
        {
            for (int i = 1; i <= 3; i++)
            {
                // excludeIDが指定されている場合、該当するタグをスキップ
                if (excludeID != null)
                {
                    switch (i)
                    {
                        case 1:
                            if (tag1Runtime == excludeID) continue;
                            break;
                        case 2:
                            if (tag2Runtime == excludeID) continue;
                            break;
                        case 3:
                            if (tag3Runtime == excludeID) continue;
                            break;
                    }
                }

                MultiplyTagCount(i, multiplier);
            }
        }

        /// <summary>スロットのタグID（タグ種別）をセットする（runtime側）。</summary>
        public void SetTagKind(int slot, string newKind)
        {
            switch (slot)
            {
                case 1: tag1Runtime = newKind; return;
                case 2: tag2Runtime = newKind; return;
                case 3: tag3Runtime = newKind; return;
            }
        }


        /// <summary>スロットのタグ数をセットし、0の場合はタグIDも空欄（"None"）にする（runtime側）。</summary>
        public void SetTagCount(int slot, int newCount)
        {
            // The kind is cleared based on the stored, clamped count, so writing 0 to slot 2 sets
            // tag2Runtime to "None". For a slot outside 1 to 3 nothing is stored, and the
            // follow-up SetTagKind is ignored too.
            int clampedCount = ClampTagCount(newCount);
            switch (slot)
            {
                case 1: tag1CountRuntime = clampedCount; break;
                case 2: tag2CountRuntime = clampedCount; break;
                case 3: tag3CountRuntime = clampedCount; break;
            }

            if (GetTagCount(slot) == 0)
            {
                SetTagKind(slot, "None");
            }
        }

        private static int ClampTagCount(int count)
        {
            return Player.ZALRALIAParamLimits.ClampInt(
                count,
                Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MIN,
                Player.ZALRALIAParamLimits.ITEM_TAG_COUNT_MAX);
        }

        // その他
        public string GetItemID() => itemID;
        public Type GetItemType() => type;

        public Sprite GetSprite() => sprite;
        /// <summary>
        /// Localized name looked up by itemID.
        /// </summary>
        public string GetItemName() => LocalizedTextGetter.GetItemData(itemID);
        public List<(string, int)> GetItemTagsWithCount() => GetItemTagsWithCount(ItemTagValueMode.Runtime);
        /// <summary>
        /// Always returns three entries, one per slot, including empty ones. Initial mode clamps
        /// the serialized counts but leaves their kinds as stored; Runtime mode returns the runtime
        /// fields as they are.
        /// </summary>
        public List<(string, int)> GetItemTagsWithCount(ItemTagValueMode valueMode)
        {
            if (valueMode == ItemTagValueMode.Initial)
            {
                return new List<(string, int)>
                {
                    (tag1Initial, ClampTagCount(tag1CountInitial)),
                    (tag2Initial, ClampTagCount(tag2CountInitial)),
                    (tag3Initial, ClampTagCount(tag3CountInitial)),
                };
            }

            return new List<(string, int)> { (tag1Runtime, tag1CountRuntime), (tag2Runtime, tag2CountRuntime), (tag3Runtime, tag3CountRuntime) };
        }
        /// <summary>
        /// Keeps slot order and leaves out only kinds equal to "None".
        /// </summary>
        public List<string> GetItemTags()
        {
            var tags = new List<string>();

            if (tag1Runtime != "None")
            {
                tags.Add(tag1Runtime);
            }
            if (tag2Runtime != "None")
            {
                tags.Add(tag2Runtime);
            }
            if (tag3Runtime != "None")
            {
                tags.Add(tag3Runtime);
            }

            return tags;
        }
    }
}

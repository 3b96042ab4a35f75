/*
 * Keeps two buff lists used on deposit. One holds extra-resource-tag buffs that add records for a
 * deposited tag. The other holds item buffs whose stacks grow from deposits. DeliveryDepositor
 * calls TryAddBuff once per deposit and FillRecordCounts once for each non-"All" tag.
 */
using System.Collections.Generic;
using Buff;
using Buff.Interface;
using Items.ValueCountSettings;
using ObservableCollections;
using R3;
using R3.Triggers;
using UnityEngine;

namespace Items.Delivery
{
    /// <summary>
    /// Pairs an extra tag count with the ID of the buff that made it, which DeliveryDepositor uses
    /// as the record's source.
    /// </summary>
    public readonly struct DepositExtraResourceRecord
    {
        public DepositExtraResourceRecord(TagCount tagCount, string sourceID)
        {
            TagCount = tagCount;
            SourceID = sourceID;
        }

        public TagCount TagCount { get; }
        public string SourceID { get; }
    }

    public class OnDepositRecordExecutor : MonoBehaviour
    {
        /// <summary>実行用Buffリスト</summary>
        private readonly List<IOnDepositExtraResourceTag> _buffsTag = new List<IOnDepositExtraResourceTag>();

        private readonly List<IOnDepositItemBuff> _buffsItem = new List<IOnDepositItemBuff>();

        private bool _isRunning;

        private void Start()
        {
            _isRunning = true;
        }

        private void OnDestroy()
        {
            _isRunning = false;
            _buffsItem?.Clear();
            _buffsTag?.Clear();
        }

        
        public void AddBuff(IOnDepositExtraResourceTag buff)
        {
            _buffsTag.Add(buff);
        }

        public void AddBuff(IOnDepositItemBuff buff)
        {
            _buffsItem.Add(buff);
        }

        /// <summary>現在記録されるべき加算資源タグを置き換えて渡す。</summary>
        public void FillRecordCounts(TagCount tagCount, List<DepositExtraResourceRecord> results)
        {
            // The list is cleared before the running check, so callers get an empty list rather
            // than stale entries when the executor is stopped.
            results.Clear();
            if (!_isRunning) return;
            foreach (var buff in _buffsTag)
            {
                if (buff.IsActive() && buff.WillCreateExtraTag(tagCount))
                {
                    var extraTagCount = buff.GetExtraTagCount(tagCount);
                    // An extra tag that is "None" or has a non-positive count adds no entry.
                    if (extraTagCount.TagID == "None" || extraTagCount.Count <= 0)
                    {
                        continue;
                    }

                    // The source is the buff's own tag ID, so each record can be traced back to
                    // the buff that caused it.
                    results.Add(new DepositExtraResourceRecord(extraTagCount, buff.GetTagID()));
                }
            }
        }


        /// <summary>
        /// Only buffs that already have a stack count above 0 are asked. ExecuteAddBuff runs only
        /// for a positive amount, so a buff at 0 stacks never grows from deposits.
        /// </summary>
        public void TryAddBuff(ItemCount itemCount)
        {
            if (!_isRunning) return;
            foreach (var buff in _buffsItem)
            {
                if (buff.GetCurrentBuffCount() > 0)
                {
                    var addBuffCount = buff.GetAddBuffCount(itemCount);
                    if (addBuffCount > 0)
                    {
                        buff.ExecuteAddBuff(addBuffCount);
                    }
                }
            }
        }
    }
}

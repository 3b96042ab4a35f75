/*
 * Records the sale of deposited items as resource-tag records, keeps a running count per item ID,
 * and tells subscribers about each deposit. Initialize must run first, because it creates the
 * ResourceTagsRecorder and takes the convert, record and lottery executors that DepositInternal
 * uses. A deposit first passes a tax check. It then runs the record and lottery executors once,
 * and turns each of the item's three runtime tags into sale records, converting them first if
 * asked. Next it updates the per-item count, the encyclopedia and the OnItemDeposited stream. On
 * the main depositor, registered providers can add one extra sale of the same item.
 */
using System.Collections.Generic;
using Items;
using Items.Tag;
using Items.ValueCountSettings;
using R3;
using UnityEngine;
using Map.MapObjects.PureClass.UniqueObjects;
using Tax;
using Map.MapObjects.Mono;
using GameState;
using System;

namespace Items.Delivery
{
    /// <summary>集積装置</summary>
    public class DeliveryDepositor : MonoBehaviour, IDepositor
    {
        /// <summary>記録装置</summary>
        private ResourceTagsRecorder _recorder;
        /// <summary>
        /// Found among this object's children in Initialize and handed to the recorder that
        /// Initialize builds.
        /// </summary>
        private DeliveryEffectSpawner _deliveryEffectSpawner;

        /// <summary>convert実行装置</summary>
        private OnDepositConvertTagExecutor _onDepositConvertTagExecutor;

        /// <summary>record実行装置</summary>
        private OnDepositRecordExecutor _onDepositRecordExecutor;

        /// <summary>lottery実行装置</summary>
        private OnDepositLotteryExecutor _onDepositLotteryExecutor;

        /// <summary>
        /// Gets one event for each deposit that passes the tax check, including the extra-sale
        /// deposit made at the end of DepositInternal.
        /// </summary>
        private readonly Subject<ItemDepositedEvent> _onItemDeposited = new Subject<ItemDepositedEvent>();
        public Observable<ItemDepositedEvent> OnItemDeposited => _onItemDeposited;
        /// <summary>
        /// Only the main depositor reads these providers; RegisterAdditionalSaleCountProvider keeps
        /// out null and duplicate entries.
        /// </summary>
        private readonly List<IAdditionalSaleCountProvider> _additionalSaleCountProviders =
            new List<IAdditionalSaleCountProvider>();
        /// <summary>
        /// Entries are added by deposits and lowered by TryConsumeDeliveredItemCount but never
        /// removed, so an item consumed down to 0 keeps its key; Initialize clears the whole
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, int> _deliveredItems = new Dictionary<string, int>();
        /// <summary>
        /// Reused by every deposit for the item's three tag slots; the recursive extra-sale call
        /// overwrites it only after the tag loop has finished reading it.
        /// </summary>
        private readonly (string, int)[] _tagBuf = new (string, int)[3];
        /// <summary>
        /// Cleared and refilled by FillRecordCounts for each normal tag, then read right away.
        /// </summary>
        private readonly List<DepositExtraResourceRecord> _extraRecordBuf = new List<DepositExtraResourceRecord>();

        /// <summary>累計売却記録を保持する主集積機だけがtrue</summary>
        private bool _isMainDepositor;

        /// <summary>主集積機インスタンス（メインエリアで設定）</summary>
        public static DeliveryDepositor MainDepositor { get; private set; }

        /// <summary>
        /// 主集積機インスタンスを設定する。
        /// </summary>
        public static void SetMainDepositor(DeliveryDepositor depositor)
        {
            // Only sets the static reference; Initialize registers the main depositor with
            // GameStateManager separately.
            MainDepositor = depositor;
        }

        public OnDepositConvertTagExecutor GetOnDepositConvertExecutor()
        {
            return _onDepositConvertTagExecutor;
        }

        public OnDepositRecordExecutor GetOnDepositRecordExecutor()
        {
            return _onDepositRecordExecutor;
        }

        /// <summary>
        /// Hands out the lottery executor.
        /// </summary>
        public OnDepositLotteryExecutor GetOnDepositProgressExecutor()
        {
            return _onDepositLotteryExecutor;
        }

        /// <summary>
        /// Adds every item ID deposited since the last Initialize, including IDs whose count was
        /// consumed to 0.
        /// </summary>
        internal void AddDeliveredItemIDsTo(ISet<string> destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            foreach (var itemID in _deliveredItems.Keys)
            {
                destination.Add(itemID);
            }
        }

        public bool TryConsumeDeliveredItemCount(string itemID, int consumeCount)
        {
            return TryConsumeDeliveredItemCount(itemID, consumeCount, out _);
        }

        /// <summary>
        /// Worked cases for a stored count of 5: consuming 3 returns true with 2 remaining;
        /// consuming 6 or 0 returns false with 5 remaining. An ID never deposited returns false
        /// with 0.
        /// </summary>
        public bool TryConsumeDeliveredItemCount(string itemID, int consumeCount, out int remainingCount)
        {
            if (!_deliveredItems.TryGetValue(itemID, out var currentCount))
            {
                remainingCount = 0;
                return false;
            }

            if (consumeCount <= 0 || currentCount < consumeCount)
            {
                remainingCount = currentCount;
                return false;
            }

            remainingCount = currentCount - consumeCount;
            _deliveredItems[itemID] = remainingCount;
            return true;
        }

        /// <summary>
        /// UniqueObjectsからOnDepositをコピーする。
        /// </summary>
        public void Initialize(DeliveryDepositorExecutors executors, bool isMainDepositor)
        {
            // Calling this again resets the delivered counts and builds a new recorder, so totals
            // from before the call are no longer kept here.
            _isMainDepositor = isMainDepositor;
            _deliveredItems.Clear();
            _deliveryEffectSpawner = GetComponentInChildren<DeliveryEffectSpawner>();
            _recorder = new ResourceTagsRecorder(_deliveryEffectSpawner, isMainDepositor);

            // The Unity object check skips registration when no GameStateManager instance exists.
            if (isMainDepositor && GameStateManager.Instance)
            {
                GameStateManager.Instance.SetMainDepositor(this);
            }

            _onDepositConvertTagExecutor = executors.convertExecutor;
            _onDepositRecordExecutor = executors.recordExecutor;
            _onDepositLotteryExecutor = executors.lotteryExecutor;
        }

        /// <summary>
        /// Ignores null and providers that are already registered, so each provider adds its count
        /// once per deposit.
        /// </summary>
        public void RegisterAdditionalSaleCountProvider(IAdditionalSaleCountProvider provider)
        {
            if (provider == null || _additionalSaleCountProviders.Contains(provider))
            {
                return;
            }

            _additionalSaleCountProviders.Add(provider);
        }

        /// <summary>
        /// Replaces any provider set earlier; only one is held at a time.
        /// </summary>
        public void RegisterRecentCashItemSaleCountProvider(IRecentCashItemSaleCountProvider provider)
        {
            RecentCashItemSaleCountProvider = provider;
        }

        public IRecentCashItemSaleCountProvider RecentCashItemSaleCountProvider { get; private set; }

        /// <summary>
        /// Every path returns (true, 0), so callers see the deposit as accepted with nothing left
        /// over, even when the tax check stops it.
        /// </summary>
        private (bool, int) DepositInternal(ItemCount itemCount, bool isConvert, bool allowAdditionalSale)
        {
            //税の関係でここで売却を中断できる
            if (TaxDeliveryCancellationService.ShouldCancelDelivery(_isMainDepositor))
            {
                return (true, 0);
            }

            string itemID = itemCount.ItemID;
            int itemCountValue = itemCount.Count;

            // The item is fetched for each call, so the tag slots reflect its runtime tag values
            // at the moment of deposit.
            Item deliveryItem = ItemDB.GetItemByID(itemID);

            // The pooled set goes back to the pool when the method ends. The same set is given to
            // every AddSaleRecord call of this deposit, and the recursive extra-sale deposit takes
            // its own set.
            using var pooled = UnityEngine.Pool.CollectionPool<HashSet<string>, string>.Get(out var alreadyRecorded);
            int tagIndex = 0;
            _tagBuf[tagIndex++] = (deliveryItem.tag1Runtime, deliveryItem.tag1CountRuntime);
            _tagBuf[tagIndex++] = (deliveryItem.tag2Runtime, deliveryItem.tag2CountRuntime);
            _tagBuf[tagIndex] = (deliveryItem.tag3Runtime, deliveryItem.tag3CountRuntime);

            // Both executors run once per deposit, before any tag is recorded, with the item count
            // as deposited.
            _onDepositRecordExecutor.TryAddBuff(itemCount);
            _onDepositLotteryExecutor.TryExecuteProgress(itemID, itemCountValue);

            foreach (var (tag, count) in _tagBuf)
            {
                // An empty slot is written as "None"; that tag or a non-positive count records
                // nothing for the slot.
                if (tag == "None" || count <= 0)
                {
                    continue;
                }

                // "All" expands into one record per tag in RecordableTags.COMMON, each with the
                // slot's count. For example, All with count 2 and three common tags gives three
                // records of 2. This branch never asks FillRecordCounts for extra records.
                if (tag == "All")
                {
                    foreach (var commonTag in RecordableTags.COMMON)
                    {
                        var allTagCount = new TagCount(commonTag, count);
                        if (isConvert)
                        {
                            allTagCount = _onDepositConvertTagExecutor.ExecuteConvert(allTagCount);
                        }
                        // The tax check looks at the tag ID after conversion, so a conversion can
                        // move a tag into or out of the cut.
                        if (TaxResourceRecordCutService.ShouldCancelSaleTag(allTagCount.TagID))
                        {
                            continue;
                        }

                        _recorder.AddSaleRecord(allTagCount, itemCountValue, itemID, alreadyRecorded);
                    }

                    continue;
                }

                TagCount normalTagCount = new TagCount(tag, count);
                if (isConvert)
                {
                    normalTagCount = _onDepositConvertTagExecutor.ExecuteConvert(normalTagCount);
                }

                if (!TaxResourceRecordCutService.ShouldCancelSaleTag(normalTagCount.TagID))
                {
                    _recorder.AddSaleRecord(normalTagCount, itemCountValue, itemID, alreadyRecorded);
                }

                // Extra records are based on the converted tag and are added even when the tax cut
                // skipped the sale record above.
                _onDepositRecordExecutor.FillRecordCounts(normalTagCount, _extraRecordBuf);
                foreach (var extraRecord in _extraRecordBuf)
                {
                    var extraTagCount = extraRecord.TagCount;
                    if (extraTagCount.TagID == "None" || extraTagCount.Count <= 0)
                    {
                        continue;
                    }

                    // Extra records are booked as BuffRelicIncome, with the buff's tag ID as the
                    // source.
                    _recorder.AddRecord(
                        extraTagCount,
                        itemCountValue,
                        StatsCashReason.BuffRelicIncome,
                        extraRecord.SourceID);
                }
            }

            // Keeps the running total between 0 and RECORD_MAX through AddAndClampInt; the event
            // below reads this total.
            _deliveredItems[itemID] = Player.ZALRALIAParamLimits.AddAndClampInt(
                _deliveredItems.GetValueOrDefault(itemID),
                itemCountValue,
                0,
                Player.ZALRALIAParamLimits.RECORD_MAX);
            Utility.SaveData.EncyclopediaDiscoveryService.Item(itemID, itemCountValue);
            // Sent after the count update, so currentSum already includes this deposit.
            _onItemDeposited.OnNext(new ItemDepositedEvent(itemID, itemCountValue, _deliveredItems[itemID]));

            // The recursive call passes allowAdditionalSale false, so an extra sale never triggers
            // another and the recursion is at most one level deep. Example: providers returning 2
            // and 3 for a deposit of 10 add one extra deposit of 5 of the same item, with the same
            // conversion setting.
            if (_isMainDepositor && allowAdditionalSale)
            {
                int additionalSaleCount = 0;
                foreach (var provider in _additionalSaleCountProviders)
                {
                    additionalSaleCount = Player.ZALRALIAParamLimits.AddAndClampInt(
                        additionalSaleCount,
                        provider.GetAdditionalSaleCount(itemCountValue),
                        0,
                        Player.ZALRALIAParamLimits.RECORD_MAX);
                }

                if (additionalSaleCount > 0)
                {
                    // The extra sale goes through the full path again, including the tax check,
                    // tag records, the count update and its own event.
                    DepositInternal(new ItemCount(itemID, additionalSaleCount), isConvert, false);
                }
            }

            return (true, 0);
        }

        /// <summary>
        /// Converts each tag through the convert executor before recording; DepositWithoutConvert
        /// below records the tags as they are.
        /// </summary>
        public (bool, int) Deposit(ItemCount itemCount)
        {
            return DepositInternal(itemCount, isConvert: true, allowAdditionalSale: true);
        }

        public (bool, int) DepositWithoutConvert(ItemCount itemCount)
        {
            return DepositInternal(itemCount, isConvert: false, allowAdditionalSale: true);
        }

        public ResourceTagsRecorder GetRecorder()
        {
            return _recorder;
        }

        private void OnDestroy()
        {
            // Relies on Initialize having created the recorder.
            _recorder.Dispose();
        }
    }

    /// <summary>
    /// delta is the count deposited in this call, and currentSum is the clamped running total for
    /// the item after it.
    /// </summary>
    public readonly struct ItemDepositedEvent
    {
        public readonly string itemID;
        public readonly int delta;
        public readonly int currentSum;

        public ItemDepositedEvent(string itemID, int delta, int currentSum)
        {
            this.itemID = itemID;
            this.delta = delta;
            this.currentSum = currentSum;
        }
    }
}

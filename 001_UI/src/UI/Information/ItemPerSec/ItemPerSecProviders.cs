/*
 * IItemPerSecProvider implementations for craft ingredients, craft output, worker harvesting,
 * transporters, factory fams and quest portals. Each WriteItems fills the caller's buffer from
 * index 0 and returns a count that can exceed the stored entries, and the view uses that count for
 * its ellipsis. Rates come from recipe parameters, harvest damage math, shares of a transport max
 * speed, or a ten-second window of quest deposits. Only the quest portal provider holds a
 * subscription, and it implements IDisposable so InfoItemPerSecView.SetProvider can release it on
 * replacement.
 */
using Fams;
using Fams.ParamModification;
using Items;
using Items.Inventory;
using Items.Quests;
using Harvestable;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;
using Items.ValueCountSettings;
using Items.Craft;
using R3;
using Items.Delivery;

namespace UI.Information.ItemPerSec
{
    /// <summary>
    /// Shared helper that merges entries by key and counts new keys even after the buffer is full.
    /// </summary>
    internal static class ItemPerSecBufferWriter
    {
        public static void Add(ItemPerSecInfo[] buffer, ref int count, string key, Sprite sprite, float perSec)
        {
            // Entries with an empty key or a non-positive rate are dropped without touching count.
            if (string.IsNullOrEmpty(key) || perSec <= 0f) return;

            // If A and B are stored and A arrives again with 0.5, A's rate grows by 0.5 and count
            // stays 2.
            for (int i = 0; i < count && i < buffer.Length; i++)
            {
                if (buffer[i].Key != key) continue;
                
                buffer[i].PerSec += perSec;
                return;
            }

            // With a 5-slot buffer, a sixth distinct key is not stored but still raises count to
            // 6.
            if (count < buffer.Length)
            {
                buffer[count] = new ItemPerSecInfo(key, sprite, perSec);
            }

            count++;
        }
    }

    /// <summary>
    /// Reports one entry per distinct ingredient of the ongoing recipe, with each rate computed by
    /// RecipeParam from the crafter's work speed.
    /// </summary>
    public sealed class CraftConsumeItemPerSecProvider : IItemPerSecProvider
    {
        private readonly ICraftAble _craftAble;

        public CraftConsumeItemPerSecProvider(ICraftAble craftAble)
        {
            _craftAble = craftAble;
        }

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            Recipe onGoingRecipe = _craftAble?.OnGoingRecipe;
            if (onGoingRecipe?.Ingredients == null) return 0;

            float workSpeedPerSec = _craftAble.GetWorkSpeedPerSec();
            int count = 0;

            foreach (ValueCount ingredient in onGoingRecipe.Ingredients)
            {
                // "None" marks an empty ingredient slot and is skipped.
                if (ingredient?.Key == null || ingredient.Key.GetID() == "None") continue;

                ItemPerSecBufferWriter.Add(
                    buffer,
                    ref count,
                    ingredient.Key.GetID(),
                    ingredient.Key.GetSprite(),
                    RecipeParam.GetCrafterCountPerSec(ingredient, onGoingRecipe, workSpeedPerSec));
            }

            return count;
        }

        /// <summary>
        /// Zero max speed means only the ingredient entries decide whether the view is shown.
        /// </summary>
        public float MaxSpeedPerSec => 0f;
    }

    /// <summary>
    /// Reports the ongoing recipe's single result item as at most one entry.
    /// </summary>
    public sealed class CraftProduceItemPerSecProvider : IItemPerSecProvider
    {
        private readonly ICraftAble _craftAble;

        public CraftProduceItemPerSecProvider(ICraftAble craftAble)
        {
            _craftAble = craftAble;
        }

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            Recipe onGoingRecipe = _craftAble?.OnGoingRecipe;
            ValueCount result = onGoingRecipe?.Result;
            if (result?.Key == null || result.Key.GetID() == "None") return 0;

            float perSec = RecipeParam.GetCrafterCountPerSec(
                result,
                onGoingRecipe,
                _craftAble.GetWorkSpeedPerSec());
            if (perSec <= 0f) return 0;

            // The entry is written straight into slot 0 because a result is always the only entry.
            buffer[0] = new ItemPerSecInfo(result.Key.GetID(), result.Key.GetSprite(), perSec);
            return 1;
        }

        public float MaxSpeedPerSec => 0f;
    }

    /// <summary>
    /// Estimates the drop rate of the harvestable a worker is working on from its attack damage,
    /// the target's toughness and the drop tables.
    /// </summary>
    public sealed class WorkerProduceItemPerSecProvider : IItemPerSecProvider
    {
        private readonly WorkerObject _worker;

        public WorkerProduceItemPerSecProvider(WorkerObject worker)
        {
            _worker = worker;
        }

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            if (_worker == null
                || !_worker.TryGetWorkingHarvestable(out HarvestableObject harvestable))
            {
                return 0;
            }

            var parameters = harvestable.GetHarvestableManager().GetPropertyKeeper().GetParameters();
            if (parameters == null) return 0;

            int toughness = parameters.GetEffectiveToughness();
            // A toughness of zero or less reports nothing, which also keeps the division below
            // from using zero.
            if (toughness <= 0) return 0;

            if (!_worker.GetParamBundle().TryGetParam(FamParamName.AttackDamage, out FamRuntimeParam attackDamage))
            {
                return 0;
            }

            // Work speed 2, damage 10 and toughness 5 give 1 swing/s times 2, so 2 rolls/s.
            float swingsPerSec = _worker.GetWorkSpeedPerSec() / 2f;
            float damagePerSwing = attackDamage.GetCurrentValue() / toughness;
            float hitsPerSec = swingsPerSec * damagePerSwing;
            float rareDropChance = parameters.GetRareDropChance();

            int count = 0;
            // The rolls are split by rare chance, so 2 rolls/s at chance 0.1 gives 1.8 common and
            // 0.2 rare; the same item in both tables is merged by Add.
            AddDrop(buffer, ref count, parameters.CommonDropTable, hitsPerSec * (1f - rareDropChance));
            AddDrop(buffer, ref count, parameters.RareDropTable, hitsPerSec * rareDropChance);
            return count;
        }

        private static void AddDrop(
            ItemPerSecInfo[] buffer,
            ref int count,
            DropTableData dropTable,
            float rollPerSec)
        {
            if (dropTable == null) return;
            if (string.IsNullOrEmpty(dropTable.GetItemID) || dropTable.GetItemID == "None") return;

            // The roll rate is multiplied by the table's drop count per roll.
            float perSec = rollPerSec * dropTable.GetDropCount();
            if (perSec <= 0f) return;

            ItemPerSecBufferWriter.Add(
                buffer,
                ref count,
                dropTable.GetItemID,
                ItemParamGetter.GetSprite(dropTable.GetItemID),
                perSec);
        }

        public float MaxSpeedPerSec => 0f;
    }

    /// <summary>
    /// Shares a transporter's max transport speed among the items in its delivery inventory and its
    /// own inventory, in proportion to their counts.
    /// </summary>
    public sealed class TransporterItemPerSecProvider : IItemPerSecProvider
    {
        private readonly TransporterObject _transporter;
        /// <summary>
        /// Scratch arrays reused on every call; ClearCache empties them first.
        /// </summary>
        private readonly string[] _ids = new string[VisibleLimit + 1];
        private readonly int[] _itemCounts = new int[VisibleLimit + 1];
        private const int VisibleLimit = 4;

        public TransporterItemPerSecProvider(TransporterObject transporter)
        {
            _transporter = transporter;
        }

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            if (_transporter == null) return 0;
            float maxSpeed = MaxSpeedPerSec;
            if (maxSpeed <= 0f) return 0;

            ClearCache();
            int count = 0;
            int totalItemCount = 0;
            AddInventory(_transporter.GetDeliveryInventory()?.GetDB(), ref count, ref totalItemCount);
            AddInventory(_transporter.GetInventory()?.GetDB(), ref count, ref totalItemCount);
            // Empty inventories report no items, while MaxSpeedPerSec can still keep the view
            // visible.
            if (totalItemCount <= 0) return 0;

            // count can exceed the stored entries, so only the stored ones are copied out.
            int available = Mathf.Min(count, buffer.Length);
            for (int i = 0; i < available; i++)
            {
                // Max speed 10 with counts 3 and 1 gives 7.5/s and 2.5/s.
                float perSec = maxSpeed * _itemCounts[i] / totalItemCount;
                buffer[i] = new ItemPerSecInfo(
                    _ids[i],
                    ItemParamGetter.GetSprite(_ids[i]),
                    perSec);
            }

            return count;
        }

        public float MaxSpeedPerSec => _transporter?.GetMaxTransportCountPerSecForInfo() ?? 0f;
        
        private void AddInventory(InventoryDB db, ref int count, ref int totalItemCount)
        {
            if (db == null) return;
           
            // cellIDEnd is inclusive.
            for (int cellID = 0; cellID <= db.cellIDEnd; cellID++)
            {
                var id = db.ItemID(cellID);
                var itemCount = db.ItemCount(cellID);
                if (id == "None" || itemCount <= 0) continue;
                AddItem(id, itemCount, ref count, ref totalItemCount);
                // Scanning stops once more than VisibleLimit distinct items are known, so later
                // cells are left out of totalItemCount and the shares.
                if (count > VisibleLimit) return;
            }
        }

        /// <summary>
        /// Adds to the total and merges by item ID the same way ItemPerSecBufferWriter.Add does.
        /// </summary>
        private void AddItem(string itemID, int itemCount, ref int count, ref int totalItemCount)
        {
            totalItemCount += itemCount;
            
            for (int i = 0; i < count && i < _ids.Length; i++)
            {
                if (_ids[i] != itemID) continue;
                
                _itemCounts[i] += itemCount;
                return;
            }

            if (count < _ids.Length)
            {
                _ids[count] = itemID;
                _itemCounts[count] = itemCount;
            }

            count++;
        }
        
        private void ClearCache()
        {
            for (var i = 0; i < _ids.Length; i++)
            {
                _ids[i] = null;
                _itemCounts[i] = 0;
            }
        }
    }

    /// <summary>
    /// Lists the items in a factory fam's inventory, and each one gets the full max speed rather
    /// than a share.
    /// </summary>
    public sealed class FactoryFamTransportItemPerSecProvider : IItemPerSecProvider
    {
        private readonly FactoryFamObject _factoryFam;

        public FactoryFamTransportItemPerSecProvider(FactoryFamObject factoryFam)
        {
            _factoryFam = factoryFam;
        }

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            if (_factoryFam == null) return 0;

            InventoryDB db = _factoryFam.GetInventory()?.GetDB();
            if (db == null) return 0;

            float maxSpeed = MaxSpeedPerSec;
            if (maxSpeed <= 0f) return 0;
            
            int count = 0;
            for (int cellID = 0; cellID <= db.cellIDEnd; cellID++)
            {
                string itemID = db.ItemID(cellID);
                if (itemID == "None" || db.ItemCount(cellID) <= 0) continue;

                ItemPerSecBufferWriter.Add(
                    buffer,
                    ref count,
                    itemID,
                    Items.ItemParamGetter.GetSprite(itemID),
                    maxSpeed);

                // The scan stops once five distinct items are counted, which is already more than
                // the view can show.
                if (count > 4) return count;
            }

            return count;
        }

        public float MaxSpeedPerSec
        {
            get
            {
                if (_factoryFam == null) return 0f;
                
                float maxSpeedPerSec = _factoryFam.GetEffectiveParamValue(FamParamName.TransportCountPerSec);
                return maxSpeedPerSec * 5f;
            }
        }
    }

    /// <summary>
    /// Measures how fast a quest portal's quest count rises over the last ten seconds, by listening
    /// to deposit events and keeping them in a ring buffer of up to 128 timestamped samples.
    /// </summary>
    public sealed class QuestPortalTransportItemPerSecProvider : IItemPerSecProvider, System.IDisposable
    {
        /// <summary>
        /// The rate is the sum of the window divided by this, so deposits of 3 and 2 within ten
        /// seconds give 0.5/s.
        /// </summary>
        private const float SampleDuration = 10f;
        private const int SampleCapacity = 128;

        private readonly QuestPortalObject _portal;
        private readonly Quest _quest;
        /// <summary>
        /// Ring buffer where _head is the oldest sample and _count is how many are live.
        /// </summary>
        private readonly Sample[] _samples = new Sample[SampleCapacity];
        private readonly System.IDisposable _subscription;
        private int _head;
        private int _count;
        private int _lastQuestCount;

        public QuestPortalTransportItemPerSecProvider(QuestPortalObject portal)
        {
            _portal = portal;
            _quest = portal?.Quest;
            // The baseline makes the first deposit count only progress made after construction.
            _lastQuestCount = _quest?.GetCurrentCount() ?? 0;
            // Stays null when there is no portal or depositor, and Dispose handles that.
            _subscription = portal?.GetDepositor()?.OnItemDeposited
                .Subscribe(OnItemDeposited);
        }

        public int WriteItems(ItemPerSecInfo[] buffer)
        {
            if (_quest == null) return 0;

            // Expiring here matters because samples otherwise drop only when a new deposit
            // arrives.
            RemoveExpired();
            float perSec = GetSampleSum() / SampleDuration;
            if (perSec <= 0f) return 0;

            buffer[0] = new ItemPerSecInfo(_quest.GetDemandedID(), _quest.GetSprite(), perSec);
            return 1;
        }

        public float MaxSpeedPerSec => 0f;

        public void Dispose()
        {
            _subscription?.Dispose();
        }

        private void OnItemDeposited(ItemDepositedEvent _)
        {
            if (_quest == null) return;

            int currentCount = _quest.GetCurrentCount();
            // A count going from 7 to 10 records 3, while a drop records nothing and only moves
            // the baseline.
            int deliveredCount = Mathf.Max(0, currentCount - _lastQuestCount);
            _lastQuestCount = currentCount;
            if (deliveredCount <= 0) return;

            AddSample(deliveredCount);
        }

        private void AddSample(int delta)
        {
            RemoveExpired();

            // New samples go in the slot after the newest; when the ring is full, the oldest is
            // overwritten and head advances.
            int index = (_head + _count) % SampleCapacity;
            _samples[index] = new Sample(Time.time, delta);
            if (_count < SampleCapacity)
            {
                _count++;
            }
            else
            {
                _head = (_head + 1) % SampleCapacity;
            }
        }

        private void RemoveExpired()
        {
            float expireTime = Time.time - SampleDuration;
            // Samples are kept in time order, so scanning stops at the first one still inside the
            // window.
            while (_count > 0 && _samples[_head].Time < expireTime)
            {
                _head = (_head + 1) % SampleCapacity;
                _count--;
            }
        }

        private int GetSampleSum()
        {
            int sum = 0;
            for (int i = 0; i < _count; i++)
            {
                int index = (_head + i) % SampleCapacity;
                sum += _samples[index].Delta;
            }
            return sum;
        }

        private readonly struct Sample
        {
            public readonly float Time;
            public readonly int Delta;

            public Sample(float time, int delta)
            {
                Time = time;
                Delta = delta;
            }
        }
    }
}

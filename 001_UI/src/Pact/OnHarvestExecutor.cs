/*
 * Fans harvest and mining events out to relic-style listeners, kept in one list per callback
 * interface and called in the order they were registered. A listener that is also an IBuff runs
 * inside a ResourceTagsRecorder stats-reason scope, tagged BuffRelicIncome and its tag ID, so any
 * income it produces is credited to that buff; other listeners are called bare. Dispatch is off
 * until Start runs and again after OnDestroy, which also drops every registration.
 */
using System.Collections.Generic;
using Buff.Interface;
using Items.Delivery;
using UnityEngine;

namespace Pact
{
    public class OnHarvestExecutor : MonoBehaviour
    {
        private readonly List<IOnAllHarvest> _onAlls = new List<IOnAllHarvest>();
        private readonly List<IOnCritHarvest> _onCrits = new List<IOnCritHarvest>();
        private readonly List<IOnMinedItem> _onMinedItems = new List<IOnMinedItem>();
        /// <summary>
        /// Set in Start and cleared in OnDestroy. Both Execute methods return early while it is
        /// false, so events raised before the first frame are dropped, not queued.
        /// </summary>
        private bool _isEnable;

        private void Start()
        {
            _isEnable = true;
        }

        void OnDestroy()
        {
            _isEnable = false;
            _onAlls.Clear();
            _onCrits.Clear();
            _onMinedItems.Clear();
        }

        /// <summary>
        /// There is no duplicate check, so registering the same listener twice makes it fire twice
        /// for each event.
        /// </summary>
        public void Register(IOnAllHarvest onAllHarvest)
        {
            _onAlls.Add(onAllHarvest);
        }

        public void Register(IOnCritHarvest onCritHarvest)
        {
            _onCrits.Add(onCritHarvest);
        }

        public void Register(IOnMinedItem onMinedItem)
        {
            _onMinedItems.Add(onMinedItem);
        }

        //採取毎に収益が発生する、遺物向け。
        public void ExecuteMinedItems(int itemCount)
        {
            if (itemCount <= 0 || !_isEnable) return;

            foreach (var onMinedItem in _onMinedItems)
            {
                if (onMinedItem is IBuff buff)
                {
                    // The using declaration keeps the scope open until the end of this if-block,
                    // so it covers exactly this one OnMinedItem call.
                    using var reasonScope = ResourceTagsRecorder.BeginStatsReason(
                        StatsCashReason.BuffRelicIncome,
                        buff.GetTagID());
                    onMinedItem.OnMinedItem(itemCount);
                }
                else
                {
                    onMinedItem.OnMinedItem(itemCount);
                }
            }
        }

        //収穫毎に収益が発生する、遺物向け。
        public void ExecuteHarvestOnce(int repeat, bool isCrit)
        {
            if (repeat <= 0) return;

            if (!_isEnable) return;

            foreach (var onHarvest in _onAlls)
            {
                if (onHarvest is IBuff buff)
                {
                    using var reasonScope = ResourceTagsRecorder.BeginStatsReason(
                        StatsCashReason.BuffRelicIncome,
                        buff.GetTagID());
                    onHarvest.OnHarvest(repeat);
                }
                else
                {
                    onHarvest.OnHarvest(repeat);
                }
            }

            // Crit listeners run only on crits and only after every all-harvest listener. Both
            // lists receive the same repeat count.
            if (!isCrit) return;

            foreach (var onCrit in _onCrits)
            {
                if (onCrit is IBuff buff)
                {
                    using var reasonScope = ResourceTagsRecorder.BeginStatsReason(
                        StatsCashReason.BuffRelicIncome,
                        buff.GetTagID());
                    onCrit.OnCrit(repeat);
                }
                else
                {
                    onCrit.OnCrit(repeat);
                }
            }
        }
    }
}

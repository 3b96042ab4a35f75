/*
 * Collects game rules, starting-resource settings and pact settings, then applies them in two
 * calls. GiveInitialResources runs each rule's pre-resource hook, then sums all registered
 * settings key by key and hands out buffs, items and resource tags. OnStartGame runs each rule's
 * start hook and then opens the pact window if the pact settings call for it. Anything registered
 * after one of these calls is not seen by that call.
 */
using System.Collections.Generic;
using System.Linq;
using Buff.BuffManagerHelpers;
using Items;
using Items.Delivery;
using Items.Inventory;
using Items.ValueCountSettings;
using GameRule.Interface;
using UI.SelectableWindow.Managers;
using UnityEngine;

namespace GameRule
{
    public class GameRuleExecutor
    {
        /// <summary>
        /// Rules are kept in registration order, and both hook loops walk this list in that order.
        /// </summary>
        private readonly List<IGameRule> _allRules = new();
        private readonly List<InitResourcesSettings> _initResourcesSettings = new();
        /// <summary>
        /// Becomes true only when GiveInitialResources gets past its early return and hands
        /// everything out. AddInitResourcesSettings reads it only to log a warning.
        /// </summary>
        private bool _hadAddResources = false;
        private InitPactSettings _pactSettings;

        private PactUIManager _pactUIManager;

        /// <summary>
        /// Stores the UI manager together with the settings so that OnStartGame can open the
        /// window. A second call replaces both and logs a warning.
        /// </summary>
        public void SetPactSetting(PactUIManager pactUIManager, InitPactSettings initPactSettings)
        {
            if (_pactSettings != null)
            {
                Debug.LogWarning("Pact settings are overwritten");
            }

            _pactUIManager = pactUIManager;
            _pactSettings = initPactSettings;
        }

        public InitPactSettings GetInitPactSettings() => _pactSettings;

        public void AddInitResourcesSettings(InitResourcesSettings initResourcesSettings)
        {
            if (_hadAddResources)
            {
                Debug.LogWarning("Resources Already Added. Setting will be ignored");
            }

            _initResourcesSettings.Add(initResourcesSettings);
        }

        public void AddGameRules(IGameRule gameRule)
        {
            // Null rules are dropped here, so the hook loops never meet a null entry.
            if (gameRule == null) return;
            _allRules.Add(gameRule);
        }

        public void GiveInitialResources(BuffTagsRecorder buffsRecorder, InventoryManager inventoryManager,
            ResourceTagsRecorder tagsRecorder)
        {
            // Pre-hooks run even when no resource settings exist, because the empty check comes
            // after this loop.
            foreach (var rule in _allRules)
            {
                if (rule is IOnBeforeInitialResources executable)
                {
                    executable.ExecuteBeforeInitialResources();
                }
            }

            if (_initResourcesSettings == null || _initResourcesSettings.Count == 0) return;

            var mergedBuffDict = MergeSum(_initResourcesSettings.Select(s => s.GetBuffDict()));
            var mergedItemDict = MergeSum(_initResourcesSettings.Select(s => s.GetItemDict()));
            var mergedResourcesTagDict = MergeSum(_initResourcesSettings.Select(s => s.GetResourcesTagDict()));

            // Sums the values for equal keys. For example, two settings giving "wood" 3 and 2
            // produce "wood" 5. Null dictionaries are skipped.
            Dictionary<string, int> MergeSum(IEnumerable<IReadOnlyDictionary<string, int>> dicts)
            {
                var dict = new Dictionary<string, int>();
                foreach (var newDict in dicts)
                {
                    if (newDict == null) continue;
                    foreach (var (key, value) in newDict)
                    {
                        if (dict.TryGetValue(key, out var val))
                        {
                            dict[key] = val + value;
                        }
                        else
                        {
                            dict[key] = value;
                        }
                    }
                }

                return dict;
            }

            foreach (var (itemTag, count) in mergedBuffDict)
            {
                // 효과 보유물
                buffsRecorder.AddRecord(new TagCount(itemTag, count));
            }

            var inventoryDepositor = inventoryManager.GetDepositor();
            foreach (var (itemId, count) in mergedItemDict)
            {
                // 아이템
                inventoryDepositor.Deposit(itemId, count);
            }

            // Each merged tag is recorded once, with a second argument of 1 and the reason
            // InitialIncome.
            foreach (var (itemTag, count) in mergedResourcesTagDict)
            {
                // 누적 자원
                tagsRecorder.AddRecord(new TagCount(itemTag, count), 1, StatsCashReason.InitialIncome);
            }

            // An early return above leaves this false when no settings were added.
            _hadAddResources = true;
        }

        public void OnStartGame()
        {
            foreach (var item in _allRules)
            {
                if (item is IOnStartGame onStart)
                {
                    onStart.ExecuteOnStart();
                }
            }

            // The property pattern also handles null settings, so no window opens if
            // SetPactSetting was never called.
            if (_pactSettings is { ShouldOpenPactWindow: true })
            {
                _pactUIManager.OpenUI(PactUIManager.PactUIOpenReason.Initial, _pactSettings.PoolID);
            }
        }

        public void ChangeWinCondition()
        {
        }

        public void OnMinutes()
        {
        }
    }
}

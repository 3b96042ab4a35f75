/*
 * Builds the deck of Pact instances for one pool configuration. CreateInstance gathers shared game
 * services from the global managers into a PactEffectFactoryContext. It then asks the default
 * factory registry for one instance per distinct Pact ID in the config. An instance is kept only
 * if the master repository applies to it, its ID or name key is listed in the pool, and, when the
 * patron filter is on, its patron is allowed. A missing config or an unregistered ID is logged and
 * skipped rather than thrown.
 */
using System.Collections.Generic;
using System.Linq;
using Buff;
using Buff.BuffManagerHelpers;
using Fams.ParamModification;
using GameState;
using Items;
using Items.Delivery;
using Items.Quests;
using Map;
using Map.GridManagerHelpers;
using Map.Ownership;
using UnityEngine;

namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// Pactのインスタンスを作成するクラス。
    /// </summary>
    public class PactInstanceCreator
    {
        private readonly PactPool _pactPool;
        /// <summary>
        /// Invoked once per CreateInstance call, not at construction. When it is absent or returns
        /// null, the context uses this creator's own pool as the main pool.
        /// </summary>
        private readonly System.Func<PactPool> _mainPactPoolProvider;
        private readonly GridStreamingLoader _gridStreamingLoader;

        public PactInstanceCreator(
            PactPool pactPool,
            System.Func<PactPool> mainPactPoolProvider = null,
            GridStreamingLoader gridStreamingLoader = null)
        {
            _pactPool = pactPool;
            _mainPactPoolProvider = mainPactPoolProvider;
            _gridStreamingLoader = gridStreamingLoader;
        }

        public List<PactBase> CreateInstance(
            PactPoolConfig config,
            QuestManager questManager)
        {
            List<PactBase> pactDeck = new List<PactBase>();
            // These lookups run before the config check, so the global managers must exist even
            // for a config that is then rejected.
            GridManager gridManager = GameStateManager.Instance.GetGridManager();
            LandPurchaseManager lpm = gridManager.LandPurchaseManager;
            MapObjectDictionary mapObjectDictionary = gridManager.GetMapObjectDictionary();
            BuffTagsRecorder buffTagsRecorder = BuffManager.PlayerBuffManager.GetBuffTagsRecorder();
            DeliveryDepositor mainDepositor = DeliveryDepositor.MainDepositor;
            ResourceTagsRecorder resourcesTagsRecorder = mainDepositor.GetRecorder();
            var effectContext = new PactEffectFactoryContext(
                _pactPool,
                _mainPactPoolProvider?.Invoke(),
                config,
                questManager,
                lpm,
                mapObjectDictionary,
                buffTagsRecorder,
                mainDepositor,
                resourcesTagsRecorder,
                gridManager.WandSkillExecutor,
                _gridStreamingLoader,
                GameStateManager.Instance.GetBuffGemTracker(),
                GameStateManager.Instance.GetPactEffectQueue(),
                RecipeManagers.instance,
                FamParamsManager.Instance,
                gridManager.MapObjectPlacer,
                gridManager.GlobalHarvestRecorder);
            var registry = PactEffectFactoryRegistry.CreateDefault();
            // A missing repository or an empty ID list logs an error and returns an empty deck, so
            // callers always get a list.
            if (config.MasterRepository == null || config.PactIDs == null || config.PactIDs.Count <= 0)
            {
                Debug.LogError("[PactInstanceCreator] Pact master config is required. PoolID=" + config.PoolID);
                return pactDeck;
            }

            // Distinct removes repeated IDs, so a Pact listed twice yields one instance, in order
            // of first appearance.
            foreach (string pactID in config.PactIDs.Distinct())
            {
                if (!registry.TryCreate(pactID, effectContext, out PactBase instance))
                {
                    Debug.LogError("[PactInstanceCreator] Pact factory is not registered. PoolID="
                        + config.PoolID + ", PactID=" + pactID);
                    continue;
                }

                // The bool result is dropped; a rejected instance simply stays out of the deck.
                TryAddPactToDeck(instance, config, pactDeck);
            }

            return pactDeck;
        }

        private bool TryAddPactToDeck(
            PactBase p,
            PactPoolConfig config,
            List<PactBase> pactDeck)
        {
            // The repository is applied before the ID and patron checks, so those checks see the
            // instance after that step. A failed apply rejects it outright.
            if (config.MasterRepository != null && !config.MasterRepository.TryApplyTo(p))
            {
                return false;
            }

            if (!IsInPoolContents(p, config)) return false;
            if (config.UsePatronFilter && !IsCurrentPatron(p, config)) return false;

            pactDeck.Add(p);
            return true;
        }

        private bool IsInPoolContents(PactBase p, PactPoolConfig config)
        {
            // A null or empty list admits every Pact, though CreateInstance has already returned
            // early in that case.
            if (config.PactIDs == null || config.PactIDs.Count <= 0) return true;

            return config.PactIDs.Contains(p.GetPactID())
                || config.PactIDs.Contains(p.GetNameKey());
        }

        private bool IsCurrentPatron(PactBase p, PactPoolConfig config)
        {
            // Patrons is copied into a new list on every check.
            return config.Patrons.ToList().Contains(p.GetPatron());
        }
    }
}

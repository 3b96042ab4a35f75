/*
 * Loads startup master data in three stages under one BootLoadSession: eight loaders started
 * together, then ten more awaited one at a time in list order, then an encyclopedia reconciliation
 * step. Every step name is registered with session.Plan before any step runs, so the session knows
 * the full step list in advance. Between stages and after each sequential step it checks the token
 * and the session's stopped state. A static flag makes later calls return early once a whole pass
 * has finished.
 */
using System;
using System.Threading;
using BaseSystem;
using Crowdfunding;
using Cysharp.Threading.Tasks;
using GameRule.SpecialMission;
using Items;
using Items.Craft;
using Items.Tag;
using Map;
using Map.Biome;
using Map.MapObjects.PureClass.UniqueObjects;
using UI.InGameDialogue;
using Utility.Localization;
using Utility.SaveData;

namespace Scene.Initializer
{
    /// <summary>
    /// OnBootの起点で初期化すべきもの
    /// </summary>
    public static class OnBootAssetInitializer
    {
        /// <summary>
        /// Set only as the last statement, after reconciliation; a stop, failure or cancellation
        /// leaves it false, so the next call runs every step again.
        /// </summary>
        private static bool _isInitialized;

        internal static async UniTask InitializeAsync(BootLoadSession session, CancellationToken ct)
        {
            // Checked before the flag, so a cancelled token throws even after initialization has
            // finished.
            ct.ThrowIfCancellationRequested();
            if (_isInitialized) return;

            // Created on each call; its loader lambda captures this instance.
            var harvestableDB = new Harvestable.HarvestableDB();

            // Each loader sits in a lambda, so nothing starts while the lists are built; the name
            // is the key for both Plan and RunStepAsync.
            var parallelSteps = new (string Name, Func<UniTask> Run)[]
            {
                ("Localization", () => LocalizationInitializer.InitializeAsync(ct)),
                ("Tags", () => TagDB.InitializeAsync(ct)),
                ("Items", () => ItemDB.InitializeAsync(ct)),
                ("Patrons", () => Patrons.InitializeAsync(ct)),
                ("Fam portraits", () => Fams.FamTypes.InitializeAsync(ct)),
                ("Biomes", () => BiomeTypes.InitializeAsync(ct)),
                ("Credits", () => CrowdfundingCompanyNameDatabase.InitializeAsync(ct)),
                ("Harvestable portraits", () => harvestableDB.InitializeAsync(ct)),
            };

            var dependentSteps = new (string Name, Func<UniTask> Run)[]
            {
                ("Recipes", () => RecipeDatabase.InitializeAsync(ct)),
                ("Pacts", () => Pact.MasterData.PactMaster.InitializeAsync(ct)),
                ("Grid creation", () => Map.GridManagerHelpers.GridCreationMaster.InitializeAsync(ct)),
                ("Special missions", () => SpecialMissionMaster.InitializeAsync(ct)),
                ("Dialogue", () => InGameDialogueMaster.InitializeAsync(ct)),
                ("Unique object spawn", () => UniqueObjectSpawnTableMaster.InitializeAsync(ct)),
                ("Unique object rarity", () => UniqueObjectRarityTableMaster.InitializeAsync(ct)),
                ("Unique object types", () => UniqueObjectSpawnTypeTableMaster.InitializeAsync(ct)),
                ("Trade", () => TradeObjectMaster.InitializeAsync(ct)),
                ("Telephone", () => TelephoneMaster.InitializeAsync(ct)),
            };

            foreach (var step in parallelSteps)
            {
                session.Plan(step.Name);
            }

            foreach (var step in dependentSteps)
            {
                session.Plan(step.Name);
            }

            // Planned along with the other steps, before any step runs.
            session.Plan("Encyclopedia reconciliation");

            var initializationTasks = new System.Collections.Generic.List<UniTask>();
            // Every task in this wave is started before any is awaited, so these loaders overlap.
            foreach (var step in parallelSteps)
            {
                initializationTasks.Add(session.RunStepAsync(step.Name, step.Run, ct));
            }

            await UniTask.WhenAll(initializationTasks);

            // A stop recorded during the wave prevents the sequential steps from starting.
            ct.ThrowIfCancellationRequested();
            session.ThrowIfStopped();

            foreach (var step in dependentSteps)
            {
                // Awaited one at a time, so each starts only after the previous one finishes, and
                // the checks after it stop the chain at the first stop or cancellation.
                await session.RunStepAsync(step.Name, step.Run, ct);
                ct.ThrowIfCancellationRequested();
                session.ThrowIfStopped();
            }

            await session.RunStepAsync("Encyclopedia reconciliation", () =>
            {
                // Without an active catalog the step completes doing nothing, and the flag is
                // still set below.
                if (EncyclopediaCatalogProvider.TryCreateActiveCatalog(out var catalog))
                {
                    ZalraliaSaveDataAccessor.ReconcileEncyclopediaData(catalog);
                    EncyclopediaDiscoveryService.InitializePresentationIndex();
                    EncyclopediaDiscoveryService.InitialBiomes();
                }

                // The work is synchronous, so a completed task is returned to fit the step
                // signature.
                return UniTask.CompletedTask;
            }, ct);
            // The last stop check before the flag, so a stop recorded in reconciliation leaves the
            // flag false.
            session.ThrowIfStopped();

            _isInitialized = true;
        }
    }
}

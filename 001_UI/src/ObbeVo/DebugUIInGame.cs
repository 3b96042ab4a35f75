/*
 * Builds the in-game debug panel. It fills five columns: general debug, game state, pact, resource
 * and catalyst buttons. Each unit is created with the settings it needs and with the delivery
 * depositor this controller resolves. Every column list is built lazily, so the depositor is
 * resolved when enumeration of the columns begins.
 */
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Fams;
using Items;
using Items.Delivery;
using Items.Tag;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;

namespace ObbeVo
{
    // Debug UIからゲーム内のデバッグボタンを生成するクラス。
    public sealed class DebugUIInGame : DebugUISceneControllerBase
    {
        /// <summary>
        /// Amounts used by the resource and Roller buttons (1000), the single Stamp button (1) and
        /// each catalyst button (100).
        /// </summary>
        private const int ResourceAddAmount = 1000;
        private const int StampAddAmount = 1;
        private const int CatalystAddAmount = 100;

        /// <summary>
        /// Can be assigned in the Inspector. If empty, ResolveReferences fills it.
        /// </summary>
        [SerializeField] private DeliveryDepositor _deliveryDepositor;

        protected override string Title => "INGAME DEBUG";

        /// <summary>
        /// ResolveReferences runs when the iterator is first advanced, so the depositor is set
        /// before any unit that takes it is built.
        /// </summary>
        protected override IEnumerable<DebugUIExecutionColumn> CreateExecutionColumns()
        {
            ResolveReferences();

            // The order of these yields is the order of the columns.
            yield return new DebugUIExecutionColumn("Debug", CreateObbeVo());
            yield return new DebugUIExecutionColumn("GameState", CreateGameStateUnits());
            yield return new DebugUIExecutionColumn("Pact", CreatePactUnits());
            yield return new DebugUIExecutionColumn("Add Resource", CreateResourceUnits());
            yield return new DebugUIExecutionColumn("Add Summon Catalyst", CreateCatalystUnits());
        }

        private IEnumerable<DebugUIExecutionUnit> CreateObbeVo()
        {
            yield return new DebugUIGiveDebugSetUnit(_deliveryDepositor);
            yield return new DebugUISwitchFogVisibleUnit();
            yield return new DebugUIAddDebugRecipeUnit();
            // Adds one fill button for each kind in DebugUniqueObjectFillKinds.Supported, then the
            // recreate button that acts on the cells those fills used.
            foreach (var fillKind in DebugUniqueObjectFillKinds.Supported)
            {
                yield return new DebugUIFillUniqueObjectsUnit(fillKind);
            }
            yield return new DebugUIRecreateUniqueObjectsUnit();
        }

        private static IEnumerable<DebugUIExecutionUnit> CreateGameStateUnits()
        {
            yield return new DebugUIGameStateWinUnit();
            yield return new DebugUIGameStateLoseUnit();
            yield return new DebugUISetTimer10SecUnit();
            yield return new DebugUISkipToNextTaxApplicationUnit();
            // Two sleep-acceleration buttons, x10 and x30. Each one toggles its own override.
            yield return new DebugUISetSleepAccelerateUnit(10f);
            yield return new DebugUISetSleepAccelerateUnit(30f);
        }

        private IEnumerable<DebugUIExecutionUnit> CreatePactUnits()
        {
            // The Pact column starts with a Roller add button that uses the resource amount.
            yield return new DebugUIAddResourceUnit(_deliveryDepositor, "Roller", ResourceAddAmount);
            // Casts indices 0 to 4 to Rarity, giving five buttons, one for each of the first five
            // enum values.
            for (int rarityIndex = 0; rarityIndex < 5; rarityIndex++)
            {
                yield return new DebugUIChoosePactRarityUnit((Rarity)rarityIndex);
            }
        }

        private IEnumerable<DebugUIExecutionUnit> CreateResourceUnits()
        {
            // One button per tag in RecordableTags.PRODUCT, then a Stamp button that adds 1.
            foreach (var tagID in RecordableTags.PRODUCT)
            {
                yield return new DebugUIAddResourceUnit(_deliveryDepositor, tagID, ResourceAddAmount);
            }

            yield return new DebugUIAddResourceUnit(_deliveryDepositor, "Stamp", StampAddAmount);
        }

        private IEnumerable<DebugUIExecutionUnit> CreateCatalystUnits()
        {
            // Lists every catalyst key in sorted order. Unlike GiveDebugSet, this includes
            // Summon-TransporterExit.
            foreach (var itemID in FamTypes.CATALYST_FAM.Keys.OrderBy(itemID => itemID))
            {
                yield return new DebugUIAddSummonCatalystUnit(itemID, CatalystAddAmount);
            }
        }

        /// <summary>
        /// Falls back from the Inspector value to MainDepositor and then to the first
        /// DeliveryDepositor in the scene, inactive objects included. The field can still stay
        /// null, and each unit then handles that itself.
        /// </summary>
        private void ResolveReferences()
        {
            if (!_deliveryDepositor)
            {
                _deliveryDepositor = DeliveryDepositor.MainDepositor;
            }

            if (!_deliveryDepositor)
            {
                _deliveryDepositor = FindFirstObjectByType<DeliveryDepositor>(FindObjectsInactive.Include);
            }
        }
    }
}

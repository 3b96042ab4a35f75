/*
 * Builds the office-scene debug panel with three columns: Common, for the episode and initial
 * point buttons that use the OfficeInitializer; Currency, for adding currency; and SpecialMission,
 * for toggling mission unlocks. Scene references are resolved when the column list starts to be
 * enumerated, before any unit receives them.
 */
using System.Collections;
using System.Collections.Generic;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameRule.SpecialMission;
using Scene.Initializer;
using UnityEngine;
using UI.OfficeUI;
using UI.Perks;

namespace ObbeVo
{
    // オフィスシーンのDebugUIを生成するクラス。
    public sealed class DebugUIOfficeSceneController : DebugUISceneControllerBase
    {
        /// <summary>
        /// Amount each currency button adds.
        /// </summary>
        private const int CurrencyAddAmount = 1000;

        /// <summary>
        /// These can be set in the Inspector. ResolveReferences finds any that are empty in the
        /// scene, inactive objects included.
        /// </summary>
        [SerializeField] private OfficeInitializer _officeInitializer;
        [SerializeField] private CurrencyBalanceView _currencyBalanceView;
        [SerializeField] private PerkUIManager _perkUIManager;

        protected override string Title => "OFFICE DEBUG";

        protected override IEnumerable<DebugUIExecutionColumn> CreateExecutionColumns()
        {
            // Runs when the iterator first advances, so the units built below receive the resolved
            // references and not empty fields.
            ResolveReferences();

            // All four Common buttons share one OfficeInitializer reference.
            yield return Column("Common",
                new DebugUIUnreadAllAdvUnit(_officeInitializer),
                new DebugUIViewAllAdvUnlockConditionUnit(_officeInitializer),
                new DebugUIToggleAllAdvEpisodeUnlockUnit(_officeInitializer),
                new DebugUIAllInitialPointUnit(_officeInitializer));

            yield return new DebugUIExecutionColumn("Currency", CreateCurrencyUnits());
            yield return new DebugUIExecutionColumn("SpecialMission", CreateSpecialMissionUnits());
        }

        private IEnumerable<DebugUIExecutionUnit> CreateCurrencyUnits()
        {
            // Currency IDs 1 through 8 give eight buttons. Each one also gets the balance view and
            // perk UI manager.
            for (var currencyID = 1; currencyID <= 8; currencyID++)
            {
                yield return new DebugUIAddCurrencyUnit(
                    currencyID,
                    CurrencyAddAmount,
                    _currencyBalanceView,
                    _perkUIManager);
            }
        }

        private static IEnumerable<DebugUIExecutionUnit> CreateSpecialMissionUnits()
        {
            // One toggle button per entry in SpecialMissionMaster, keyed by its mission type.
            foreach (var specialMissionDefinition in SpecialMissionMaster.GetAll())
            {
                yield return new DebugUIToggleSpecialMissionUnlockUnit(specialMissionDefinition.MissionType);
            }
        }

        /// <summary>
        /// Each reference is looked up only when it is unset or destroyed. A failed lookup leaves
        /// it null for the units to report.
        /// </summary>
        private void ResolveReferences()
        {
            if (!_officeInitializer)
            {
                _officeInitializer = FindFirstObjectByType<OfficeInitializer>(FindObjectsInactive.Include);
            }

            if (!_currencyBalanceView)
            {
                _currencyBalanceView = FindFirstObjectByType<CurrencyBalanceView>(FindObjectsInactive.Include);
            }

            if (!_perkUIManager)
            {
                _perkUIManager = FindFirstObjectByType<PerkUIManager>(FindObjectsInactive.Include);
            }
        }

    }
}

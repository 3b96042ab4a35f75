/*
 * Shows the manual panel for the equipped item: its name, one ManualEquip section chosen by item
 * type and tag, and a description block. Initialize must run first. It initializes the sections,
 * gives the wand skill section getters that read the wand skill executor lazily, and shows the
 * wand manual. UpdateView and the executor's OnSetSkill stream both lead to SetItem, which hides
 * the sections, picks what to show and requests a layout. _cachedID remembers the last item shown,
 * so a skill change refreshes the panel only while the wand is displayed.
 */
using System;
using System.Collections.Generic;
using Items;
using Pact.Pacts.WandPacts;
using TMPro;
using R3;
using Fams;
using UnityEngine;

namespace UI.ManualUI
{
    public class ManualUIManager : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI _tmpEquipName;
        [SerializeField] ManualLayoutController _layout;

        List<ManualCommandCell> _commandCells;

        [SerializeField] UI.Information.FamPatronInfo   _famPatronInfo;
        [SerializeField] UI.Information.DescInfo   _descInfo;

        [SerializeField] ManualEquip _manualNull;
        [SerializeField] ManualEquip _manualVacuum;
        [SerializeField] ManualEquip _manualSummonCrafter;
        [SerializeField] ManualEquip _manualSummonConveyor;
        [SerializeField] ManualEquip _manualSummonTransporter;
        [SerializeField] ManualEquip _manualSummonWorker;
        [SerializeField] ManualWandSkill _manualWandSkill;
        [SerializeField] ManualEquip _manualCommonAction;
        [SerializeField] ManualEquip _manualCommonMovement;

        WandSkillExecutor _wandSkillExecutor;
        List<ManualEquip> _allEquips;

        bool _isInitialized;

        public void SetWandSkillExecutor(WandSkillExecutor wandSkillExecutor)
        {
            _wandSkillExecutor = wandSkillExecutor;

            // AddTo(this) ties the subscription to this component's lifetime.
            _wandSkillExecutor.OnSetSkill
                .Subscribe(_ =>
                {
                    // Refreshes only while the wand manual is shown. The cost manager's ForceCalc
                    // runs before SetItem redraws.
                    if (_cachedID == "Wand")
                    {
                        _wandSkillExecutor.GetCostManager().ForceCalc();
                        SetItem("Wand");
                    }
                })
                .AddTo(this);
        }

        public void Initialize()
        {
            // Later calls do nothing, so sections are never initialized twice.
            if (_isInitialized)
                return;

            // The common action and movement sections are initialized below but left out of this
            // list, so HideAllManual never hides them.
            _allEquips = new List<ManualEquip>
            {
                _manualNull,
                _manualVacuum,
                _manualSummonCrafter,
                _manualSummonConveyor,
                _manualSummonTransporter,
                _manualSummonWorker,
                _manualWandSkill
            };

            foreach (var equip in _allEquips)
            {
                equip.Initialize();
            }

            _manualCommonAction.Initialize();
            _manualCommonMovement.Initialize();
            // The null-conditional chains let these getters run before SetWandSkillExecutor. They
            // then return null, and ManualWandSkill skips its update while either cost is null.
            _manualWandSkill.SetFuncs(
                () => _wandSkillExecutor?.GetCostManager()?.CostCommonWithoutOverride,
                () => _wandSkillExecutor?.GetCostManager()?.CostUniqueWithoutOverride,
                () => _wandSkillExecutor?.GetCostManager()?.IsReduceTag(),
                () => _wandSkillExecutor?.GetCostManager()?.CostCommon.TagID,
                () => _wandSkillExecutor?.GetCostManager()?.CostUnique.TagID,
                () => _wandSkillExecutor?.TargetKey);
            // Set before SetItem, because SetItem returns early while uninitialized.
            _isInitialized = true;

            // 初期表示（Wand＝棒術に相当する解説を表示）
            SetItem("Wand");
        }

        public void UpdateView(string equipItemID)
        {
            if (!_isInitialized)
            {
                return;
            }

            SetItem(equipItemID);
        }

        void HideAllManual()
        {
            if (!_isInitialized)
            {
                return;
            }

            foreach (var equip in _allEquips)
            {
                if (equip && equip.gameObject)
                {
                    equip.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Starts as "None", so an OnSetSkill event before Initialize refreshes nothing.
        /// </summary>
        string _cachedID = "None";
        void SetItem(string itemID)
        {
            if (!_isInitialized)
            {
                return;
            }

            // Both description blocks are hidden first, and at most one is shown again below.
            if (_descInfo) _descInfo.gameObject.SetActive(false);
            if (_famPatronInfo) _famPatronInfo.gameObject.SetActive(false);

            GameObject describeObj = null;

            // Recorded before the lookups so the OnSetSkill handler can compare against it.
            _cachedID = itemID;
            string itemName = ItemParamGetter.GetName(itemID);
            HideAllManual();

            // The null manual is the default for every item type other than summon catalyst and
            // wand.
            var targetManual = _manualNull;
            var item = ItemDB.GetItemByID(itemID);
            var itemType = item.GetItemType();
            if (itemType == Item.Type.SummonCatalyst)
            {
                var tag = item.tag1Initial;
                // Several tags share one section; for example, "Smelter" shows the crafter manual.
                // Unknown tags fall back to the null manual but still set the patron info below.
                targetManual = tag switch
                {
                    "Conveyor" => _manualSummonConveyor,
                    "Conveyor2" => _manualSummonConveyor,
                    "Crafter" => _manualSummonCrafter,
                    "Smelter" => _manualSummonCrafter,
                    "Summoner" => _manualSummonCrafter,
                    "Caretaker" => _manualSummonCrafter,
                    "Worker" => _manualSummonWorker,
                    "Transporter" => _manualSummonTransporter,
                    "TransporterExit" => _manualSummonTransporter,
                    _ => _manualNull
                };
                // The patron info is filled from the item's initial tag and chosen as the
                // description block to show.
                _famPatronInfo.SetFam(FamTypes.GetFamTypeFromTagID(tag));
                describeObj = _famPatronInfo.gameObject;

            }else if (itemType == Item.Type.Wand)
            {
                // A successful presentation replaces the name with the skill name and shows the
                // wand skill section. Otherwise the null manual stays selected, with the generic
                // wand text.
                if (_wandSkillExecutor != null && _wandSkillExecutor.TryCreateActivePresentation(
                        out var skillPresentation))
                {
                    itemName = skillPresentation.SkillName;
                    _descInfo.SetText(skillPresentation.EffectDescription);
                    targetManual = _manualWandSkill;
                }
                else
                {
                    // 取得できない場合は一般的な棒の説明にフォールバック
                    _descInfo.SetText(Utility.Localization.LocalizedTextGetter.GetMessageData("EquipDescWand"));
                }
                describeObj = _descInfo.gameObject;
            }

            _tmpEquipName.text = itemName;
            
            // Unity's truth checks skip missing references; the null manual reference is always
            // tried.
            if (targetManual)
            {
                targetManual.gameObject.SetActive(true);
            }

            if (describeObj)
            {
                describeObj.SetActive(true);
            }
            
            // Requested after every visibility change so the layout matches the sections now
            // shown.
            _layout.RequestLayout();
        }
    }
}

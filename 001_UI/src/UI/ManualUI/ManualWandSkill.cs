/*
 * Wand skill section of the manual, refreshed every frame from getters supplied through SetFuncs.
 * It shows the cost count with a free-next flag, the two cost tag icons and an instruction line
 * built from a localized template. Each displayed value is cached, and the UI is written only when
 * a value changes, with a layout rebuild marked when visibility or text changes. Until SetFuncs
 * runs, or while either cost getter returns null, nothing is updated.
 */
using System;

using Items.Tag;
using Player;
using TMPro;
using UI.Information;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

using Utility.StringFormatter;

namespace UI.ManualUI
{
    public class ManualWandSkill : ManualEquip
    {
        [SerializeField] Image _imageTagCostCommon;
        [SerializeField] Image _imageTagCostUnique;
        [SerializeField] TextMeshProUGUI _tmpTagCost;
        [SerializeField] TextMeshProUGUI _tmpTarget;

        Func<int?> _getCostCountCommon;
        Func<int?> _getCostCountUnique;
        Func<bool?> _getWillFreeNext;
        Func<string> _getCostIDCommon;
        Func<string> _getCostIDUnique;
        Func<string> _getTargetKey;

        /// <summary>
        /// int.MinValue as a starting value makes the first real count differ from the cache, so
        /// the text is always written once.
        /// </summary>
        int _currentCostCount = int.MinValue;
        bool? _currentWillFreeNext;
        string _currentTargetKey;
        string _currentTargetText;
        string _currentTemplate;
        string _currentExecuteText;
        string _currentCancelText;
        string _currentCostIDCommon;
        string _currentCostIDUnique;
        bool _isSetFunc;
        
        public void SetFuncs(Func<int?> getCostCountCommonNoOverride,
                             Func<int?> getCostCountUniqueNoOverride,
                             Func<bool?> getWillFreeNext, Func<string> getCostIDCommon,
                             Func<string> getCostIDUnique, Func<string> getTarget)
        {
            _getCostCountCommon = getCostCountCommonNoOverride;
            _getCostCountUnique = getCostCountUniqueNoOverride;
            _getWillFreeNext = getWillFreeNext;
            _getCostIDCommon = getCostIDCommon;
            _getCostIDUnique = getCostIDUnique;
            _getTargetKey = getTarget;
            _isSetFunc = true;
        }
        
        public void UpdateDescription()
        {
            if (!_isSetFunc)
            {
                return;
            }

            int? costCommon = _getCostCountCommon();
            int? costUnique = _getCostCountUnique();
            if (!costCommon.HasValue || !costUnique.HasValue)
            {
                return;
            }

            string costIDCommon = _getCostIDCommon();
            string costIDUnique = _getCostIDUnique();
            // Ordinal string equality, so two null IDs also count as the same tag.
            bool isSameTag = costIDCommon == costIDUnique;
            // For the same tag, the costs are combined; for example, common 3 plus unique 2 shows
            // 5 with only the common icon. For different tags, only the common count is shown. The
            // sum is taken in long and clamped to 0..RECORD_MAX, so it cannot wrap.
            int costCount = isSameTag
                ? ZALRALIAParamLimits.ClampInt((long)costCommon.Value + costUnique.Value, 0, ZALRALIAParamLimits.RECORD_MAX)
                : costCommon.Value;
            bool? willFreeNext = _getWillFreeNext();

            // Nullable comparison, so a change between null and false also triggers a rewrite.
            if (_currentCostCount != costCount ||
                _currentWillFreeNext != willFreeNext)
            {
                _currentCostCount = costCount;
                _currentWillFreeNext = willFreeNext;
                _tmpTagCost.text = CostTextFormatter.Format(
                    costCount,
                    willFreeNext == true);
            }

            if (_currentCostIDCommon != costIDCommon)
            {
                _currentCostIDCommon = costIDCommon;
                // Icons are fetched again only when the tag ID changes.
                _imageTagCostCommon.sprite = TagParamGetter.GetSprite(costIDCommon);
            }

            if (_currentCostIDUnique != costIDUnique)
            {
                _currentCostIDUnique = costIDUnique;
                _imageTagCostUnique.sprite = TagParamGetter.GetSprite(costIDUnique);
            }

            // The unique icon is shown only when its tag differs from the common one. Toggling it
            // changes the row width, so the layout is marked for rebuild.
            bool shouldShowUnique = !isSameTag;
            if (_imageTagCostUnique.gameObject.activeSelf != shouldShowUnique)
            {
                _imageTagCostUnique.gameObject.SetActive(shouldShowUnique);
                LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            }

            var targetKey = _getTargetKey();
            // A null target key keeps the previous instruction text.
            if (targetKey == null)
            {
                return;
            }

            // The localized strings are looked up every frame and compared with the cache, so a
            // changed translation also rewrites the text.
            string targetText = LocalizedTextGetter.GetMessageData(targetKey);
            string template = LocalizedTextGetter.GetMessageData("WandSkillExecuteOrCancel");
            string executeText = LocalizedTextGetter.GetMessageData("ExecuteSkill");
            string cancelText = LocalizedTextGetter.GetMessageData("WandSkillCastingCancel");
            if (_currentTargetKey != targetKey ||
                _currentTargetText != targetText ||
                _currentTemplate != template ||
                _currentExecuteText != executeText ||
                _currentCancelText != cancelText)
            {
                _currentTargetKey = targetKey;
                _currentTargetText = targetText;
                _currentTemplate = template;
                _currentExecuteText = executeText;
                _currentCancelText = cancelText;
                // Fills the <target>, <execute> and <cancel> placeholders of the localized
                // template.
                _tmpTarget.text = template
                    .Replace("<target>", targetText)
                    .Replace("<execute>", executeText)
                    .Replace("<cancel>", cancelText);
                LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            }
        }

        /// <summary>
        /// Runs each frame while the component is active; the caches keep the UI writes to frames
        /// where something changed.
        /// </summary>
        void Update()
        {
            UpdateDescription();
        }
    }
}

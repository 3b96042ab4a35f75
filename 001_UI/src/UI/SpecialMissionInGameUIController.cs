/*
 * Shows the special-mission guide and fills its header and rule text when the current game mode is
 * SpecialMission, and hides it otherwise. Serialized references are checked once. If any is
 * missing, the error is logged once, the root is hidden and the component disables itself, so
 * later Initialize calls return early. Awake hides the root as a default only if Initialize has
 * not already run.
 */
using GameRule.SpecialMission;
using GameState;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Utility.Localization;

namespace UI
{
    /// <summary>
    /// InGameで特別指令の案内UIを表示・非表示するコントローラ
    /// </summary>
    public sealed class SpecialMissionInGameUIController : MonoBehaviour
    {
        [SerializeField] private GameObject _specialMissionRoot;
        [SerializeField] private TMP_Text _tmpHeader;
        [SerializeField] private TMP_Text _tmpRule;
        private bool _isInitialized;
        private bool _areReferencesValid;
        /// <summary>
        /// Set after the first check so that the stored result in _areReferencesValid is reused.
        /// </summary>
        private bool _hasValidatedReferences;
        void Awake()
        {
            if (!ValidateReferences()
                || _isInitialized)
                return;

            // 初回表示までの既定状態としてのみ非表示にする。
            _specialMissionRoot.SetActive(false);
        }

        public void Initialize()
        {
            if (!enabled || !ValidateReferences())
                return;

            _isInitialized = true;

            var isSpecialMission = StaticStateHolders.CurrentGameMode.Get == GameMode.SpecialMission;
            // Visibility follows the game mode on every call.
            _specialMissionRoot.SetActive(isSpecialMission);

            if (!isSpecialMission)
                return;

            var missionType = GameStateManager.GetMissionType();
            // Undefined and Num are rejected, and the root is hidden after logging.
            if (missionType == MissionType.Undefined
                || missionType == MissionType.Num)
            {
                Debug.LogError($"SpecialMission の MissionType が不正です: {missionType}", this);
                _specialMissionRoot.SetActive(false);
                return;
            }

            _tmpHeader.text = LocalizedTextGetter.GetSpecialMissionData(missionType.ToString());
            // The rule key is the mission type name followed by "_rule", and its placeholders are
            // then filled in for that mission type.
            var rawRuleText = LocalizedTextGetter.GetSpecialMissionData(missionType + "_rule");
            _tmpRule.text = MissionRuleInstanceCreator.ReplaceRulePlaceholders(missionType, rawRuleText);
        }

        private bool ValidateReferences()
        {
            if (_hasValidatedReferences)
                return _areReferencesValid;

            _hasValidatedReferences = true;
            _areReferencesValid = _specialMissionRoot && _tmpHeader && _tmpRule;
            if (_areReferencesValid)
                return true;

            Debug.LogError("SpecialMissionInGameUIController の SerializeField 参照が不足しています。", this);

            if (_specialMissionRoot)
                _specialMissionRoot.SetActive(false);

            // Disabling the component makes Initialize return early through its enabled check.
            enabled = false;
            return false;
        }
    }
}

/*
 * Shows one trade reward at a time in one of three serialized templates; each setter clears all of
 * them first, so only the most recently set reward stays visible.
 */
using System.Collections.Generic;
using Items.Craft;
using Items.ValueCountSettings;
using UI.SelectableWindow.Cell;
using UnityEngine;

namespace UI.Trade
{
    public class TradeRewardView : MonoBehaviour
    {
        [SerializeField] private ItemViewLargeCellComponents _valueCountTemplate;
        [SerializeField] private PactCellComponents _pactTemplate;
        [SerializeField] private CellRecipeWithFamIconComponents _recipeTemplate;

        public void Initialize()
        {
            _pactTemplate?.Initialize();
        }

        private void Awake()
        {
            Clear();
        }

        /// <summary>
        /// Shows only the first reward in the list; a null or empty list, or an unassigned
        /// template, leaves the view cleared.
        /// </summary>
        public void SetValueCountRewards(IReadOnlyList<ValueCount> rewards)
        {
            Clear();
            if (rewards == null || rewards.Count <= 0 || !_valueCountTemplate) return;
            _valueCountTemplate.gameObject.SetActive(true);
            _valueCountTemplate.SetValueCount(rewards[0]);
        }

        public void SetPactReward(PactCellSnapshot snapshot)
        {
            Clear();
            if (snapshot == null || !_pactTemplate) return;
            _pactTemplate.gameObject.SetActive(true);
            _pactTemplate.ApplySnapshot(snapshot);
        }

        /// <summary>
        /// needRecipeCount is passed through to the recipe template unchanged.
        /// </summary>
        public void SetRecipeReward(Sprite ownerSprite, Recipe recipe, bool needRecipeCount = true)
        {
            Clear();
            _recipeTemplate?.TryShowRecipe(ownerSprite, recipe, needRecipeCount);
        }

        /// <summary>
        /// Hides the pact template directly, while the other two templates reset themselves.
        /// </summary>
        public void Clear()
        {
            _valueCountTemplate?.Clear();
            if (_pactTemplate) _pactTemplate.gameObject.SetActive(false);
            _recipeTemplate?.HideAndReset();
        }
    }
}

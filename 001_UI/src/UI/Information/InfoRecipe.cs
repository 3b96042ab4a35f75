/*
 * Shows a localized recipe-actions text for a craftable and hides itself when there is none or a
 * recipe is in progress. The text goes through ActionTagTextBinding, which gets this component and
 * a callback that writes the result to the TMP field.
 */
using UnityEngine;
using UnityEngine.Localization;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI.Information
{
    public class InfoRecipe : MonoBehaviour
    {
        private const string DefaultActionsMessageKey = "RecipeActions";

        private ActionTagTextBinding _actionTextBinding;

        [SerializeField] private string _actionsMessageKey = DefaultActionsMessageKey;
        [SerializeField] private TMPro.TMP_Text _actionsTMP;

        public void SetCraftable(Map.MapObjects.PureClass.ICraftAble craftAble)
        {
            // With a recipe in progress, the panel hides before any text is built.
            if (craftAble?.OnGoingRecipe != null)
            {
                this.gameObject.SetActive(false);
                return;
            }

            InitializeActions();

            // A null craftAble still runs InitializeActions but leaves the panel hidden.
            this.gameObject.SetActive(craftAble != null);
        }

        public void Clear()
        {
            this.gameObject.SetActive(false);
        }

        private void InitializeActions()
        {
            // An empty or whitespace key set in the inspector falls back to "RecipeActions".
            var sourceText = LocalizedTextGetter.GetMessageData(string.IsNullOrWhiteSpace(_actionsMessageKey) ? DefaultActionsMessageKey : _actionsMessageKey); ;
            ActionTagTextBinding.SetText(
                ref _actionTextBinding,
                this,
                sourceText,
                text =>
                    {
                        if (_actionsTMP)
                        {
                            _actionsTMP.text = text;
                        }
                        return;
                    });
        }
    }
}

/*
 * Each frame while active, shows the current roll price against the recorded resources and swaps
 * the price icon when the price's tag kind changes. The tag recorder is looked up from
 * GameStateManager every frame until one is found. Nothing is drawn before SetRollCountManager has
 * supplied a manager.
 */
using UI.SelectableWindow.Cell;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;
using Pact;
using UnityEngine;
using UnityEngine.UI;
using GameState;

namespace UI
{
    public class RollCountView : MonoBehaviour
    {
        [SerializeField] private TagChangeView _tagChangeView;
        [SerializeField] private Image _priceImage;
        /// <summary>
        /// A single instance is refilled from the manager's price each frame and passed to the
        /// count view.
        /// </summary>
        private readonly TagCount _priceRoll = new TagCount("None", 0);

        private TagCount _price;
        private ResourceTagsRecorder _resourceTagsRecorder;
        private RollCountManager _rollCountManager;

        public void SetRollCountManager(RollCountManager rollCountManager)
        {
            _rollCountManager = rollCountManager;
        }

        private void Update()
        {
            if (_resourceTagsRecorder == null)
                _resourceTagsRecorder = GameStateManager.Instance?.GetTagsRecorder();

            if (_resourceTagsRecorder == null ||
                _rollCountManager == null ||
                !_tagChangeView ||
                !gameObject.activeSelf) return;

            _priceRoll.SetTagKind(_rollCountManager.GetPrice().TagID);
            _priceRoll.SetCount(_rollCountManager.GetPrice().Count);

            TagChangeView.UpdateCount(_resourceTagsRecorder, _tagChangeView, _priceRoll);

            var nextPrice = _rollCountManager.GetPrice();
            // On the first drawn frame _price is null, so the icon is set whenever the price's tag
            // ID is not null.
            if (nextPrice.TagID != _price?.TagID)
            {
                SetIcon(nextPrice.TagID);
            }
            _price = nextPrice;
        }

        private void SetIcon(string kind)
        {
            _priceImage.sprite = TagParamGetter.GetSprite(kind);
        }
    }
}

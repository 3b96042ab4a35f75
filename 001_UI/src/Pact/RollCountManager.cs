/*
 * Charges the reroll cost from a tag recorder. The price is one TagCount that starts as tag Roller
 * with count 1; its count and tag are changed in place, and GetPrice hands out that same instance.
 * CanRoll looks up a missing recorder from GameStateManager before checking. TryRoll does not do
 * this lookup, so it returns false until a recorder exists; when the recorder is short, it also
 * shows a failure message, and otherwise it consumes the price as a reroll expense.
 */
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Pact
{
    public class RollCountManager
    {
        private ResourceTagsRecorder _rollerRecorder;
        private readonly TagCount _price = new TagCount("Roller", 1);
        public TagCount GetPrice() => _price;

        public RollCountManager(ResourceTagsRecorder rollerRecorder)
        {
            _rollerRecorder = rollerRecorder;
        }

        public void SetPriceCount(int price)
        {
            _price.SetCount(price);
        }

        public void SetPriceTagID(string tagID)
        {
            _price.SetTagKind(tagID);
        }

        public bool TryRoll()
        {
            if (_rollerRecorder == null) return false;
            if (!_rollerRecorder.IsEnoughCount(_price))
            {
                MessageSpawner.Instance.SpawnFailed("NotEnoughDelivered").Forget();
                return false;
            }

            _rollerRecorder.TryConsume(_price, StatsCashReason.RerollExpense);
            return true;
        }

        public bool CanRoll()
        {
            if (_rollerRecorder == null)
            {
                _rollerRecorder = GameStateManager.Instance.GetTagsRecorder();
            }
            if (_rollerRecorder == null) return false;
            return _rollerRecorder.IsEnoughCount(_price);
        }
    }
}

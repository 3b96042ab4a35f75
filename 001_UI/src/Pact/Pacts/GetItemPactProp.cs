/*
 * Pairs an item ID with a multiplier that defaults to 1 in the constructor. A default struct value
 * instead has a null ID and multiplier 0.
 */
using Utility;
using Items;
using Items.Delivery;
using GameState;
using Player;
using Cysharp.Threading.Tasks;
using BaseSystem;

using Items.ValueCountSettings;


namespace Pact.Pacts
{
    public struct GetItemPactProp
    {
        public string ItemID { get; private set; }
        public int Multiplier { get; private set; }

        public GetItemPactProp(string itemID, int multiplier = 1)
        {
            ItemID = itemID;
            Multiplier = multiplier;
        }
    }
}

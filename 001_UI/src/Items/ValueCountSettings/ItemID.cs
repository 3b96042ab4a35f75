/*
 * A record that wraps an item ID string, so two ItemIDs with the same ID are equal; the sprite and
 * name are looked up through ItemParamGetter on each call.
 */
using UnityEngine;

namespace Items.ValueCountSettings
{
    public record ItemID : IItemKey
    {
        public ItemID(string ID)
        {
            this.ID = ID;
        }

        public string ID { get; init; }

        public Sprite GetSprite()
        {
            return ItemParamGetter.GetSprite(ID);
        }

        public string GetID() => ID;

        public string GetName() => ItemParamGetter.GetName(ID);

        public void Deconstruct(out string ID)
        {
            ID = this.ID;
        }
    }
}

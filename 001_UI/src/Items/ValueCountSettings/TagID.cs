/*
 * A record that wraps a tag ID string with value equality on ID, used as the Key of TagCount; the
 * sprite and name come from TagParamGetter on each call.
 */
using Items.Tag;
using Player;
using UnityEngine;

namespace Items.ValueCountSettings
{
    public record TagID : IItemKey
    {
        public TagID(string ID)
        {
            this.ID = ID;
        }

        public string ID { get; init; }

        public Sprite GetSprite()
        {
            return TagParamGetter.GetSprite(ID);
        }

        public string GetID() => ID;

        public string GetName() => TagParamGetter.GetName(ID);

        public void Deconstruct(out string ID)
        {
            ID = this.ID;
        }
    }
}

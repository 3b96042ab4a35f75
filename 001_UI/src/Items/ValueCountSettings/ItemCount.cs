/*
 * Counts an item: a ValueCount whose Key comes from ItemParamGetter.GetItemIDKey and which also
 * keeps the raw ItemID string. The constructor, SetItemID, ClearIDAndCount and CloneIDAndCount set
 * both fields from one ID, so they describe the same item. Equality, hashing and ToString extend
 * the base versions with ItemID, and Clone goes through the copy constructor, so a copy keeps the
 * key, the ID and the count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Items.ValueCountSettings
{
    public class ItemCount : ValueCount, System.IEquatable<ItemCount>
    {
        protected override System.Type EqualityContract => typeof(ItemCount);
        public string ItemID { get; private set; }
        public override Sprite GetSprite() => ItemParamGetter.GetSprite(ItemID);

        public void SetItemID(string itemID)
        {
            Key = ItemParamGetter.GetItemIDKey(itemID);
            ItemID = itemID;
        }

        public override void ClearIDAndCount()
        {
            // Clearing means the item "None" with count 0, with Key rebuilt from that same ID.
            ItemID = "None";
            Key = ItemParamGetter.GetItemIDKey("None");
            SetCount(0);
        }

        public void CloneIDAndCount(ItemCount cloneFrom)
        {
            ItemID = cloneFrom.ItemID;
            // Key is looked up again from the copied ID rather than taken from cloneFrom.
            Key = ItemParamGetter.GetItemIDKey(ItemID);
            SetCount(cloneFrom.Count);
        }

        /// <summary>
        /// Key comes from ItemParamGetter, as in SetItemID, so Key and ItemID start in step.
        /// </summary>
        public ItemCount(string itemID, int count) : base(ItemParamGetter.GetItemIDKey(itemID), count)
        {
            ItemID = itemID;
        }

        protected ItemCount(ItemCount original) : base(original)
        {
            ItemID = original.ItemID;
        }

        public void Deconstruct(out string ItemID, out int Count)
        {
            ItemID = this.ItemID;
            Count = this.Count;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("ItemCount");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends after the base members, giving for example ItemCount { Key = ..., Count = 3,
        /// ItemID = ... }.
        /// </summary>
        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("ItemID = ");
            builder.Append(ItemID);
            return true;
        }

        public static bool operator !=(ItemCount left, ItemCount right)
        {
            return !(left == right);
        }

        public static bool operator ==(ItemCount left, ItemCount right)
        {
            // True when both sides are the same reference, including both null; a null left side
            // with a non-null right side is false.
            return left == (object)right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() * -1521134295 +
                   EqualityComparer<string>.Default.GetHashCode(ItemID);
        }

        public override bool Equals(object obj) => Equals(obj as ItemCount);

        /// <summary>
        /// Sealed, so a comparison made through a ValueCount reference still reaches the ItemCount
        /// check and includes ItemID.
        /// </summary>
        public sealed override bool Equals(ValueCount other) => Equals((object)other);

        public virtual bool Equals(ItemCount other)
        {
            // A null other fails in base.Equals before other.ItemID is read; the base check also
            // requires the same EqualityContract, Key and Count.
            return this == (object)other ||
                   base.Equals((ValueCount)other) &&
                   EqualityComparer<string>.Default.Equals(ItemID, other.ItemID);
        }

        public override ValueCount Clone() => new ItemCount(this);
    }
}

/*
 * Counts a tag: a ValueCount whose Key is a TagID record built from the same string that is kept
 * in TagID. Equality, hashing and ToString add TagID to the base key and count. Clone copies the
 * object through the protected constructor.
 */
using System.Collections.Generic;
using Items.Tag;
using Player;
using UnityEngine;

namespace Items.ValueCountSettings
{
    public class TagCount : ValueCount, System.IEquatable<TagCount>
    {
        protected override System.Type EqualityContract => typeof(TagCount);
        public string TagID { get; private set; }
        public override Sprite GetSprite() => TagParamGetter.GetSprite(TagID);

        public void SetTagKind(string id)
        {
            // Key and TagID are set from the same id, so they name the same tag.
            Key = new TagID(id);
            TagID = id;
        }

        public override void ClearIDAndCount()
        {
            TagID = "None";
            SetCount(0);
        }

        public TagCount(string tagID, int count) : base(new TagID(tagID), count)
        {
            TagID = tagID;
        }

        protected TagCount(TagCount original) : base(original)
        {
            TagID = original.TagID;
        }

        public void Deconstruct(out string TagID, out int Count)
        {
            TagID = this.TagID;
            Count = this.Count;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("TagCount");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("TagID = ");
            builder.Append(TagID);
            return true;
        }

        public static bool operator !=(TagCount left, TagCount right)
        {
            return !(left == right);
        }

        public static bool operator ==(TagCount left, TagCount right)
        {
            // Null == null is true; otherwise the left side's virtual Equals decides.
            return left == (object)right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Combines the base hash, which covers the contract, key and count, with the hash of
            // TagID.
            return base.GetHashCode() * -1521134295 +
                   EqualityComparer<string>.Default.GetHashCode(TagID);
        }

        public override bool Equals(object obj) => Equals(obj as TagCount);

        /// <summary>
        /// Sealed, so comparisons made through a ValueCount reference still compare TagID.
        /// </summary>
        public sealed override bool Equals(ValueCount other) => Equals((object)other);

        public virtual bool Equals(TagCount other)
        {
            // Requires equal base members and then equal TagID strings; a null other stops at the
            // base check.
            return this == (object)other ||
                   base.Equals((ValueCount)other) &&
                   EqualityComparer<string>.Default.Equals(TagID, other.TagID);
        }

        /// <summary>
        /// Returns a new TagCount with the same key, count and TagID.
        /// </summary>
        public override ValueCount Clone() => new TagCount(this);
    }
}

/*
 * Abstract base that pairs a key with an integer count, shared by ItemCount and TagCount. The
 * count can be set directly or changed through ZALRALIAParamLimits with bounds. Equality covers
 * EqualityContract, Key and Count, so an instance never equals one of a subclass with a different
 * contract.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Items.ValueCountSettings
{
    public abstract class ValueCount : IEquatable<ValueCount>
    {
        /// <summary>
        /// Each subclass overrides this with its own type, so equality and hashing tell instances
        /// of different subclasses apart even when their key and count match.
        /// </summary>
        protected virtual Type EqualityContract => typeof(ValueCount);
        public IItemKey Key { get; protected set; }
        public int Count { get; private set; }
        public abstract Sprite GetSprite();

        public void SetCount(int count)
        {
            // No bounds apply here; a negative value or any other value is stored as given.
            Count = count;
        }

        public void SetCount(int count, int min, int max)
        {
            Count = ZALRALIAParamLimits.ClampInt(count, min, max);
        }

        public void AddCount(int count)
        {
            // ushort.MinValue is 0, so the bounds passed here are 0 and int.MaxValue.
            Count = ZALRALIAParamLimits.AddAndClampInt(Count, count, ushort.MinValue, int.MaxValue);
        }

        public void AddCount(int count, int min, int max)
        {
            Count = ZALRALIAParamLimits.AddAndClampInt(Count, count, min, max);
        }

        public void MultiplyCount(float multiplier)
        {
            // Clamped to 0 through int.MaxValue like AddCount; how the product is rounded depends
            // on ZALRALIAParamLimits.
            Count = ZALRALIAParamLimits.MultiplyAndClampInt(Count, multiplier, ushort.MinValue, int.MaxValue);
        }

        public void MultiplyCount(float multiplier, int min, int max)
        {
            Count = ZALRALIAParamLimits.MultiplyAndClampInt(Count, multiplier, min, max);
        }

        public abstract void ClearIDAndCount();

        protected ValueCount(IItemKey Key, int Count)
        {
            this.Key = Key;
            this.Count = Count;
        }

        protected ValueCount(ValueCount original)
        {
            Key = original.Key;
            Count = original.Count;
        }

        public void Deconstruct(out IItemKey Key, out int Count)
        {
            Key = this.Key;
            Count = this.Count;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append("ValueCount");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected virtual bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Key = ");
            // Key is appended through its ToString; for the TagID and ItemID records, that output
            // includes their ID.
            builder.Append(Key);
            builder.Append(", Count = ");
            builder.Append(Count.ToString());
            return true;
        }

        public static bool operator !=(ValueCount left, ValueCount right)
        {
            return !(left == right);
        }

        public static bool operator ==(ValueCount left, ValueCount right)
        {
            return left == (object)right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Count is part of the hash and can change, so an instance must not change its count
            // while it is stored as a key in a hashed collection.
            return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                    EqualityComparer<IItemKey>.Default.GetHashCode(Key)) * -1521134295 +
                   EqualityComparer<int>.Default.GetHashCode(Count);
        }

        public override bool Equals(object obj) => Equals(obj as ValueCount);

        public virtual bool Equals(ValueCount other)
        {
            // Keys are compared with IItemKey's default comparer, which for TagID and ItemID
            // compares their ID by value.
            return this == (object)other ||
                   ((object)other != null &&
                    EqualityContract == other.EqualityContract &&
                    EqualityComparer<IItemKey>.Default.Equals(Key, other.Key) &&
                    EqualityComparer<int>.Default.Equals(Count, other.Count));
        }

        public abstract ValueCount Clone();
    }
}

// Stand-in for Unity Localization (UnityEngine.Localization.Tables): string tables read from content/Localization.
using System;
using System.Collections.Generic;

namespace UnityEngine.Localization.Tables
{
    public struct TableEntryReference
    {
        public string Key { get; private set; }
        public long KeyId { get; private set; }

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public static implicit operator TableEntryReference(long keyId) => new TableEntryReference { KeyId = keyId };

        internal bool IsEmpty => string.IsNullOrEmpty(Key) && KeyId == 0;
        internal string Describe() => !string.IsNullOrEmpty(Key) ? Key : KeyId.ToString();
        public override string ToString() => $"TableEntryReference({Describe()})";
    }

    public class StringTableEntry
    {
        internal StringTableEntry(long id, string key, string value)
        {
            KeyId = id;
            Key = key;
            Value = value;
        }

        public long KeyId { get; }
        public string Key { get; }
        public string Value { get; set; }

        public string GetLocalizedString() => Value;
        public override string ToString() => $"{KeyId} - {Value}";
    }

    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<long, StringTableEntry> _byId = new();
        private readonly Dictionary<string, StringTableEntry> _byKey = new(StringComparer.Ordinal);

        public string TableCollectionName { get; internal set; }
        public LocaleIdentifier LocaleIdentifier { get; internal set; }

        public ICollection<StringTableEntry> Values => _byId.Values;

        internal void Add(string key, string value)
        {
            if (_byKey.TryGetValue(key, out var existing))
            {
                existing.Value = value;
                return;
            }
            // Key ids here follow insertion order, so the first new key gets 1, the next 2, and
            // ids can differ between locales. Unity takes ids from the collection's shared table
            // data, so a key has one id in every locale.
            var entry = new StringTableEntry(_byId.Count + 1, key, value);
            _byId.Add(entry.KeyId, entry);
            _byKey.Add(key, entry);
        }

        public StringTableEntry GetEntry(string key) => key != null && _byKey.TryGetValue(key, out var e) ? e : null;
        public StringTableEntry GetEntry(long keyId) => _byId.TryGetValue(keyId, out var e) ? e : null;

        internal StringTableEntry GetEntry(TableEntryReference reference)
            => !string.IsNullOrEmpty(reference.Key) ? GetEntry(reference.Key) : GetEntry(reference.KeyId);
    }
}

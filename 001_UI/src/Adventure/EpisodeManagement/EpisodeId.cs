using System;
using BaseSystem;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソードの識別子。既定の形は「パトロン名_エピソード名」。
    /// </summary>
    public readonly struct EpisodeId : IEquatable<EpisodeId>
    {
        /// <summary>
        /// Example: Lucifer and "too_kind" give "Lucifer_too_kind", the form the save data and the
        /// per-patron read count expect.
        /// </summary>
        public EpisodeId(Patron patron, string episodeName)
            : this(patron + "_" + episodeName)
        {
        }

        /// <summary>
        /// Takes a raw id as given, for ids that do not follow the patron-name form.
        /// </summary>
        public EpisodeId(string value)
        {
            Value = value ?? string.Empty;
        }

        public string Value { get; }

        public bool Equals(EpisodeId other) => string.Equals(Value ?? string.Empty, other.Value ?? string.Empty, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is EpisodeId other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
        public override string ToString() => Value ?? string.Empty;
        public static bool operator ==(EpisodeId left, EpisodeId right) => left.Equals(right);
        public static bool operator !=(EpisodeId left, EpisodeId right) => !left.Equals(right);
    }
}

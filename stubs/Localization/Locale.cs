// Stand-in for Unity Localization (UnityEngine.Localization): locales and their identifiers.
using System;
using System.Globalization;
using UnityEngine.Localization.Metadata;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code) { m_Code = code; }
        public LocaleIdentifier(CultureInfo culture) { m_Code = culture?.Name; }

        public string Code => m_Code;

        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(m_Code)) return null;
                try { return CultureInfo.GetCultureInfo(m_Code, predefinedOnly: true); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public bool Equals(LocaleIdentifier other) => string.Equals(m_Code ?? "", other.m_Code ?? "", StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => (m_Code ?? "").GetHashCode();

        public override string ToString()
        {
            var culture = CultureInfo;
            return culture != null ? $"{culture.EnglishName} ({m_Code})" : m_Code ?? "";
        }
    }

    public class Locale : ScriptableObject
    {
        [SerializeField] private LocaleIdentifier m_Identifier;
        /// <summary>
        /// MetadataCollection has no members in this stub and stores nothing. Unity's collection
        /// holds the locale's IMetadata entries.
        /// </summary>
        [SerializeField] private MetadataCollection m_Metadata = new MetadataCollection();
        [SerializeField] private string m_LocaleName;
        [SerializeField] private string m_CustomFormatCultureCode;
        [SerializeField] private bool m_UseCustomFormatter;
        [SerializeField] private ushort m_SortOrder = 10000;

        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }

        public string LocaleName
        {
            get => !string.IsNullOrEmpty(m_LocaleName) ? m_LocaleName : m_Identifier.ToString();
            set => m_LocaleName = value;
        }

        internal static Locale Create(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = new LocaleIdentifier(code);
            locale.name = locale.m_Identifier.ToString();
            return locale;
        }

        public override string ToString() => LocaleName;
    }
}

namespace UnityEngine.Localization.Metadata
{
    // Holds a locale's metadata entries; the game only saves and restores it.
    [Serializable]
    public class MetadataCollection
    {
    }
}

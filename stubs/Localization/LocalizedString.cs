// Stand-in for Unity Localization: LocalizedString (a table/entry reference) and the LocalizeStringEvent component.
using System;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        /// <summary>
        /// The table is a plain name here, and this stub exposes no TableReference property.
        /// Unity's LocalizedString exposes both TableReference and TableEntryReference.
        /// </summary>
        [SerializeField] private string m_TableReference;
        [SerializeField] private string m_TableEntryKey;
        [SerializeField] private long m_TableEntryKeyId;

        public LocalizedString() { }

        public TableEntryReference TableEntryReference
        {
            get => !string.IsNullOrEmpty(m_TableEntryKey) ? (TableEntryReference)m_TableEntryKey : (TableEntryReference)m_TableEntryKeyId;
            set
            {
                m_TableEntryKey = value.Key;
                m_TableEntryKeyId = value.KeyId;
            }
        }

        internal bool IsEmpty => string.IsNullOrEmpty(m_TableReference) && TableEntryReference.IsEmpty;

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, TableEntryReference);

        public override string ToString() => $"[{m_TableReference}]{TableEntryReference}";
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEvent<string> m_UpdateString = new UnityEvent<string>();

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                m_StringReference = value;
                if (isActiveAndEnabled) RefreshString();
            }
        }

        public UnityEvent<string> OnUpdateString { get => m_UpdateString; set => m_UpdateString = value; }

        public void RefreshString()
        {
            if (m_StringReference == null || m_StringReference.IsEmpty) return;
            m_UpdateString?.Invoke(m_StringReference.GetLocalizedString());
        }

        public void SetEntry(string entryName)
        {
            m_StringReference ??= new LocalizedString();
            m_StringReference.TableEntryReference = entryName;
            RefreshString();
        }

        protected virtual void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            RefreshString();
        }

        protected virtual void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;

        private void OnLocaleChanged(Locale _) => RefreshString();
    }
}

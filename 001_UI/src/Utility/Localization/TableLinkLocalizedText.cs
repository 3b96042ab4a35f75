/*
 * Rewrites table links in a localized string each time its LocalizeStringEvent updates, and writes
 * the result to a TextMeshPro text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Utility.StringFormatter;

namespace Utility.Localization
{
    [DisallowMultipleComponent]
    public sealed class TableLinkLocalizedText : MonoBehaviour
    {
        [SerializeField]
        private LocalizeStringEvent _localizer;

        [SerializeField]
        private TMP_Text _text;

        private void OnEnable()
        {
            if (!_localizer || !_text)
                return;

            _localizer.OnUpdateString.AddListener(ApplyLocalizedText);
            // Refreshing right after subscribing applies the current string at once instead of
            // waiting for the next update.
            _localizer.RefreshString();
        }

        private void OnDisable()
        {
            if (_localizer)
                _localizer.OnUpdateString.RemoveListener(ApplyLocalizedText);
        }

        private void ApplyLocalizedText(string value)
        {
            _text.text = TableLinkReplacer.ReplaceAllLinks(value);
        }
    }
}

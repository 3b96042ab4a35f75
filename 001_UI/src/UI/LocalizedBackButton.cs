/*
 * Wraps a button that runs one close callback and shows a localized label. BindCloseAction removes
 * the previously bound callback before adding the new one, and OnDestroy detaches the bound one.
 * SetLabel changes the table entry key and forces the text to refresh.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

namespace UI
{
    public sealed class LocalizedBackButton : MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private LocalizeStringEvent _localizer;

        private UnityAction _closeAction;

        public void BindCloseAction(UnityAction closeAction)
        {
            if (_closeAction != null)
            {
                _button.onClick.RemoveListener(_closeAction);
            }
            _closeAction = closeAction;
            _button.onClick.AddListener(closeAction);
        }

        public void SetLabel(string messageKey)
        {
            // The cast turns the string into a key-based table entry reference.
            _localizer.StringReference.TableEntryReference = (TableEntryReference)messageKey;
            _localizer.RefreshString();
        }

        private void OnDestroy()
        {
            if (_button && _closeAction != null)
            {
                _button.onClick.RemoveListener(_closeAction);
            }
        }
    }
}

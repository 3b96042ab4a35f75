/*
 * Writes supplied strings into two serialized text labels; the description label is skipped when
 * unassigned, while the name label is written without any check.
 */
using TMPro;
using UnityEngine;

namespace UI.Information
{
    public class BaseInfo : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _name;
        [SerializeField] private TextMeshProUGUI _tmpDesc;

        public void SetName(string localizedText)
        {
            _name.text = localizedText;
        }

        public void SetDesc(string text)
        {
            if (_tmpDesc)
                _tmpDesc.text = text;
        }
    }
}

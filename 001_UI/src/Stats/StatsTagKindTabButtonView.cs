/*
 * Fills one cloned tab with its tag's icon, label and click callback, and shows the selected tab
 * by making its button non-interactable.
 */
using System;
using Items.Tag;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Stats
{
    /// <summary>
    /// Prefab-backed tab element. The owner fills labels, icon, and callback after
    /// cloning this serialized prefab.
    /// </summary>
    public sealed class StatsTagKindTabButtonView : MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private Image _icon;
        [SerializeField] private TextMeshProUGUI _label;

        string _tagID;

        public void Initialize(string tagID, Sprite icon, string label, Action<string> onSelected)
        {
            _tagID = tagID;
            name = $"TabTagKind_{tagID}";
            gameObject.SetActive(true);
            if (_icon) _icon.sprite = icon;
            if (_label) _label.text = label;
            if (!_button) return;
            // Old listeners are removed first so a reused instance does not fire earlier
            // callbacks; the callback receives the stored tag ID.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() => onSelected?.Invoke(_tagID));
        }

        public void SetSelected(bool selected)
        {
            if (_button) _button.interactable = !selected;
        }
    }
}

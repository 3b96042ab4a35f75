/*
 * A name cell in the pact history overview grid that shows one snapshot's pact name, rarity text
 * and background color. It reports pointer enter and exit to the overview view that owns it.
 * TryGetAuthoredSize measures the cell's size so it can be used to lay out the grid, even on
 * inactive templates.
 */
using System;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.PactHistory
{
    public sealed class PactNameCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] TMPro.TMP_Text _pactNameText;
        [SerializeField] TMPro.TMP_Text _rarityText;
        [SerializeField] UnityEngine.UI.Image _backgroundImage;

        PactHistoryOverviewView _owner;
        public int Index { get; private set; }
        public PactCellSnapshot Snapshot { get; private set; }
        /// <summary>
        /// All three visual references must be set and the transform must be a RectTransform;
        /// Initialize writes to the references without checking them.
        /// </summary>
        public bool IsConfigured =>
            _pactNameText && _rarityText && _backgroundImage && transform is RectTransform;

        /// <summary>
        /// Uses the laid-out rect size and falls back to sizeDelta when either side is zero. For
        /// example, an inactive template with a zero rect but a sizeDelta of 200 by 40 reports 200
        /// by 40. It returns false if the size is still not positive.
        /// </summary>
        public bool TryGetAuthoredSize(out Vector2 size)
        {
            size = Vector2.zero;
            if (transform is not RectTransform rect)
                return false;
            size = rect.rect.size;
            if (size.x <= 0f || size.y <= 0f)
                size = rect.sizeDelta; // Measure inactive immutable templates too.
            return size.x > 0f && size.y > 0f;
        }

        /// <summary>
        /// Stores the owner, index and snapshot, copies the snapshot's texts and color, and then
        /// activates the cell.
        /// </summary>
        public void Initialize(PactCellSnapshot snapshot, int index, PactHistoryOverviewView owner)
        {
            _owner = owner;
            Index = index;
            Snapshot = snapshot;
            _pactNameText.text = snapshot.BuffNameText;
            _rarityText.text = snapshot.RarityText;
            _backgroundImage.color = snapshot.BackgroundColor;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Before Initialize sets an owner, pointer events are ignored.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) => _owner?.OnCellEntered(this);

        public void OnPointerExit(PointerEventData eventData) => _owner?.OnCellExited(this);
    }
}

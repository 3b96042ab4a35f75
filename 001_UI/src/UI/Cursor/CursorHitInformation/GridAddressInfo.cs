/*
 * Shows a debug readout of what the cursor hits. Awake registers a single instance, clones a text
 * template into the layout group to make a header and five lines, and opens the panel. While the
 * panel is open, RefreshView fills those lines from a CursorHitChecker with the hit grid's
 * addresses, ownership, occupancy and the hit object's name.
 */
using System.Text;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Cursor.CursorHitInformation
{
    public class GridAddressInfo : MonoBehaviour
    {
        [SerializeField] LayoutGroup _layoutGroup = null;
        bool _isOpen = false;
        TextMeshProUGUI _globalAddress = null;
        TextMeshProUGUI _gridAddresses = null;
        TextMeshProUGUI _ownership = null;
        TextMeshProUGUI _occupancy = null;
        TextMeshProUGUI _mapObject = null;

        public bool IsOpen => _isOpen;
        public static GridAddressInfo Instance { get; private set; }

        void Awake()
        {
            // The first instance registers itself; any later one logs a warning and destroys its
            // GameObject.
            if (!Instance)
            { Instance = this; }
            else
            {
                Debug.LogWarning("More than one instance of CursorHitCheckerViewer");
                Destroy(gameObject);
            }

            // The template is the first TextMeshProUGUI under the layout group; each CreateDisplay
            // call adds one line, so the call order sets the display order.
            TextMeshProUGUI template = _layoutGroup.GetComponentInChildren<TextMeshProUGUI>();
            var layoutTransform = _layoutGroup.transform;
            UIInputFactory.CreateDisplay(template, layoutTransform, false).text = "HitGridInfo";
            _globalAddress = UIInputFactory.CreateDisplay(template, layoutTransform, false);
            _gridAddresses = UIInputFactory.CreateDisplay(template, layoutTransform, false);
            _ownership = UIInputFactory.CreateDisplay(template, layoutTransform, false);
            _occupancy = UIInputFactory.CreateDisplay(template, layoutTransform, false);
            _mapObject = UIInputFactory.CreateDisplay(template, layoutTransform, false);
            Open(true);
        }

        void Open(bool isOpen)
        {
            _isOpen = isOpen;
            _layoutGroup.gameObject.SetActive(isOpen);
        }

        public void RefreshView(CursorHitChecker c)
        {
            // When the panel is closed, no text is built at all.
            if (!_isOpen)
            { return; }

            // With no grid hit, the null-conditional parts append nothing, leaving just the prefix
            // letters, such as "G".
            _globalAddress.text = new StringBuilder().Append("G").Append(c.HitChildGrid?.GlobalAddress).ToString();
            _gridAddresses.text = new StringBuilder().Append("P").Append(c.HitParentGrid?.Address).Append(",C").Append(c.HitChildGrid?.LocalAddress).ToString();
            _ownership.text = new StringBuilder().Append("Ownership:").Append(c.IsOwnHitGrid()).ToString();
            _occupancy.text = new StringBuilder().Append("Occupancy:").Append(c.IsHitGridOccupied()).ToString();
            _mapObject.text = c.HitMapObjectPivot?.name;
        }
    }
}

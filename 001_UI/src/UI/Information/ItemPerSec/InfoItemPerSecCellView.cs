/*
 * Draws one item-per-second entry as its sprite and a per-second rate text formatted by
 * NumberFormatter.FormatPerSec.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Information.ItemPerSec
{
    public sealed class InfoItemPerSecCellView : MonoBehaviour
    {
        [SerializeField] private Image _image;
        [SerializeField] private TextMeshProUGUI _perSecTMP;
        
        /// <summary>
        /// Each reference is checked on its own, so a cell missing its image still updates its
        /// text, and the reverse.
        /// </summary>
        public void Set(ItemPerSecInfo info)
        {
            if (_image) _image.sprite = info.Sprite;
            if (_perSecTMP) _perSecTMP.text = NumberFormatter.FormatPerSec(info.PerSec);
        }
    }
}

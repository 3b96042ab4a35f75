/*
 * Shows up to three key labels joined by plus markers, hiding each unused key box together with
 * the plus marker before it. After the texts are set, it asks the layout system to rebuild this
 * cell so that the parent ManualFlowLayoutGroup can size it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace UI.ManualUI
{
    public class ManualCommandCell : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI _tmpKey1;
        [SerializeField] Image _bgKey1;
        [SerializeField] TextMeshProUGUI _tmpKey2;
        [SerializeField] Image _bgKey2;
        [SerializeField] TextMeshProUGUI _tmpKey3;
        [SerializeField] Image _bgKey3;

        [SerializeField] GameObject _goPlus1;
        [SerializeField] GameObject _goPlus2;
        [SerializeField] ManualFlowLayoutGroup _flowLayout;

        public void SetCommand(
            string key1,
            string key2 = null,
            string key3 = null)
        {
            // The first key is hidden when it is null or empty, but the plus marker before the
            // second key depends only on key2.
            if (key1 == "" || key1 == null)
            {
                _bgKey1.gameObject.SetActive(false);
            }
            else
            {
                _bgKey1.gameObject.SetActive(true);
                SetText(_bgKey1, _tmpKey1, key1);
            }

            // key2 and key3 are hidden only when null, so an empty string still shows an empty key
            // box and the plus marker before it.
            if (key2 == null)
            {
                _goPlus1.gameObject.SetActive(false);
                _bgKey2.gameObject.SetActive(false);
            }
            else
            {
                _goPlus1.gameObject.SetActive(true);
                _bgKey2.gameObject.SetActive(true);
                SetText(_bgKey2, _tmpKey2, key2);
            }

            if (key3 == null)
            {
                _goPlus2.gameObject.SetActive(false);
                _bgKey3.gameObject.SetActive(false);
            }
            else
            {
                _goPlus2.gameObject.SetActive(true);
                _bgKey3.gameObject.SetActive(true);
                SetText(_bgKey3, _tmpKey3, key3);
            }

            /*
             * CommandCell は親の ManualFlowLayoutGroup にサイズを作らせる構造なので、
             * 可能な時は 1行 = 1 layout pass で落ち着く MarkLayoutForRebuild を使う。
             */
            if (_flowLayout)
            {
                // MarkLayoutForRebuild defers the work to the next canvas update, so several cells
                // changed in one frame share one layout pass.
                LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
                return;
            }

            // Without a flow layout reference, the rebuild runs at once so that the cell's size is
            // correct in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        void SetText(Image bg, TextMeshProUGUI tmp, string text)
        {
            // Every call resets the font size to 12 and the scale to one, and turns the background
            // image back on, whatever state the label was left in.
            tmp.fontSize = 12;
            tmp.transform.localScale = Vector3.one * 1;
            bg.enabled = true;
            tmp.text = text;
        }
    }
}

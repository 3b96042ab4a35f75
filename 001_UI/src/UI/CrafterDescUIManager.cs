/*
 * Fills in a name, a description and a face icon for a fam type; a crafter is first mapped to its
 * fam type. Clear empties all three.
 */
using System.Text;
using Fams;
using Items.Craft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI
{
    public class CrafterDescUIManager : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _lstDesc;
        [SerializeField] private TextMeshProUGUI _lstName;
        [SerializeField] private Image _imageIcon;
        /// <summary>
        /// Buffer reused to build the message key, so no new builder is made per call.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();
        public void SetCrafter(CrafterKind kind)
        {
            SetFam(FamTypes.GetFamTypeFromCrafterKind(kind));
        }
        public void SetFam(EditIfFamAdd.FamType famType)
        {
            _lstName.text = LocalizedTextGetter.GetCharacterData(famType);
            _sb.Clear();
            // The key is "FamDesc" followed by the enum's integer value, e.g. value 3 gives
            // "FamDesc3". Table links in the localized text are replaced before display.
            _lstDesc.text = TableLinkReplacer.ReplaceAllLinks(LocalizedTextGetter.GetMessageData(_sb.Append("FamDesc").Append((int)famType).ToString()));
            _imageIcon.sprite = FamTypes.GetFaceIcon(famType);
        }
        public void Clear()
        {
            _lstName.text = string.Empty;
            _lstDesc.text = string.Empty;
            _imageIcon.sprite = null;
        }
    }
}

/*
 * Fills a hover panel's icon, name and description for either a Fam type or a Patron. Localized
 * text is looked up with keys built from the enum's integer value. For a patron, the description
 * starts with a coloured header giving the factory type and, when one is set, the difficulty. The
 * company description follows, with its table links replaced. Both StringBuilders are reused
 * between calls and cleared before each key or text is built.
 */
using BaseSystem;
using System.Text;
using TMPro;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI.Information
{
    public class FamPatronInfo : HoverInfoBase
    {
        [SerializeField] private Image _icon;
        [SerializeField] private TextMeshProUGUI _name;
        [SerializeField] private TextMeshProUGUI _desc;

        private readonly StringBuilder _sbKey = new StringBuilder();
        private readonly StringBuilder _sbDesc = new StringBuilder();

        public void SetFam(Fams.EditIfFamAdd.FamType famType)
        {
            if (!this.gameObject) return;

            //이름
            var name = LocalizedTextGetter.GetCharacterData(famType);

            //설명
            _sbDesc.Clear();
            // For example, a famType with integer value 3 gives the key "FamDesc3".
            _sbDesc.Append($"FamDesc{(int)famType}");
            var key = _sbDesc.ToString();
            var messageData = LocalizedTextGetter.GetMessageData(key);
            var desc = TableLinkReplacer.ReplaceAllLinks(messageData, true, null);

            var iconToGet = Fams.FamTypes.GetFaceIcon(famType);
            _icon.sprite = iconToGet;

            // Only _name is optional here; _icon and _desc are used without a check.
            if (_name)
            {
                _name.text = name;
            }
            _desc.text = desc;
        }

        public void SetPatron(Patron patron)
        {
            var name = LocalizedTextGetter.GetPatronName(patron);
            //사업체 설명
            _sbKey.Clear();
            var patronInt = (int)patron;
            // A patron with integer value 2 gives the keys "CorpDesc2" and "Factory2".
            _sbKey.Append($"CorpDesc{patronInt}");
            var corpDescKey = _sbKey.ToString();

            _sbKey.Clear();
            _sbKey.Append($"Factory{patronInt}");
            var factoryTypeKey = _sbKey.ToString();

            // The difficulty key comes from a table, and the value "None" leaves the difficulty
            // part out.
            var difficultyKey = Patrons.DIFFICULTY[patron];

            _sbDesc.Clear();
            var appended = _sbDesc.Append("<color=#D1B085>")
            .Append(LocalizedTextGetter.GetMessageData("FactoryType")).Append(" : ").Append(LocalizedTextGetter.GetMessageData(factoryTypeKey));

            if (difficultyKey != "None")
            {
                _sbDesc.Append(" / ").Append(LocalizedTextGetter.GetMessageData("Difficulty")).Append(" : ").Append(LocalizedTextGetter.GetMessageData(difficultyKey));
            }
             
            // The colour tag is closed before the line break, so only the header is tinted.
            _sbDesc.Append("</color>").Append(" \n ").Append(TableLinkReplacer.ReplaceAllLinks(LocalizedTextGetter.GetMessageData(corpDescKey), true, null));
            

            var iconToGet = Patrons.GetCorpIcon(patron);
            _icon.sprite = iconToGet;

            if (_name)
            {
                _name.text = name;
            }
            _desc.text = _sbDesc.ToString();
        }
    }
}

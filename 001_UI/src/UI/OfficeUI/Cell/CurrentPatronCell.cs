/*
 * Summary cell for the currently chosen patron, which may be Patron.Undefined. SetPatron first
 * switches between the defined and undefined presentation groups and the request patron and
 * missing markers. For Undefined it then hides the base class's info panels and returns. Otherwise
 * the base fills portrait, info and demand tag, and this cell writes the localized corporation and
 * patron name texts. AddListener attaches one callback to every button in _buttons.
 */
using System;
using System.Text;
using BaseSystem;
using TMPro;
using UI.OfficeUI;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace UI.OfficeUI.Cell
{
    public class CurrentPatronCell : PatronSummaryCell
    {
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _name;
        [SerializeField] private Button[] _buttons;
        [SerializeField] private GameObject _defined;
        [SerializeField] private GameObject _undefined;
        [SerializeField] private GameObject _requestHeader;
        [SerializeField] private GameObject _requestPatron;
        [SerializeField] private GameObject _requestMissing;
        /// <summary>
        /// Reused builder, cleared before and after use in SetPatron.
        /// </summary>
        private readonly StringBuilder _titleSb = new StringBuilder();

        public override void SetPatron(Patron patron)
        {
            var undefined = patron == Patron.Undefined;
            // Runs before the early return so the undefined state still swaps its visible groups.
            SetPresentationState(!undefined);

            // パトロンが未定義の場合は箱を隠して早期リターン
            if (undefined)
            {
                HideInfo();
                return;
            }

            base.SetPatron(patron);
            var corpName = LocalizedTextGetter.GetPatronCorp(patron);
            var title = LocalizedTextGetter.GetPatronTitle(patron);
            var patronName = LocalizedTextGetter.GetPatronName(patron);
            _titleSb.Clear();
            _titleSb.Append(corpName).Append(" ").Append(title);
            _title.text = corpName;
            _name.text = patronName;
            _titleSb.Clear();
        }

        private void SetPresentationState(bool defined)
        {
            _defined.SetActive(defined);
            _undefined.SetActive(!defined);
            // The request header stays visible in both states; only the patron and missing markers
            // alternate.
            _requestHeader.SetActive(true);
            _requestPatron.SetActive(defined);
            _requestMissing.SetActive(!defined);
        }

        public void AddListener(Action onPush)
        {
            // Each call adds another listener per button, so calling it twice makes every press
            // invoke onPush twice.
            foreach (var button in _buttons)
            {
                // 箱を押したときの処理
                button.onClick.AddListener(() =>
                {
                    onPush();
                });
            }
        }
    }
}

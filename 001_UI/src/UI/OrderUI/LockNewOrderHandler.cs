/*
 * Keeps the list of patrons whose orders may be chosen, and turns an order's choose button on or
 * off by checking that patron against the list.
 */
using System.Collections.Generic;
using BaseSystem;
using UI.SelectableWindow.Cell.Order;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OrderUI
{
    public class LockNewOrderHandler : MonoBehaviour
    {
        /// <summary>
        /// This starts as the same list object as Patrons.ALL_PATRONS, not a copy, so every patron
        /// is allowed until a setter replaces it.
        /// </summary>
        List<Patron> _allowPatrons = Patrons.ALL_PATRONS;

        /// <summary>
        /// Stores the caller's list by reference, so later changes to that list change which
        /// patrons are allowed.
        /// </summary>
        public void SetAllowPatrons(List<Patron> allowPatrons)
        {
            _allowPatrons = allowPatrons;
        }

        public void SetAllowPatrons(Patron allowPatron)
        {
            SetAllowPatrons(new List<Patron>() { allowPatron });
        }

        public void SetAllowPatronsNone()
        {
            SetAllowPatrons(new List<Patron>());
        }

        public void SetAllowPatronsAll()
        {
            SetAllowPatrons(Patrons.ALL_PATRONS);
        }

        public bool IsAllowedPatron(Patron orderPatron)
        {
            // An empty list allows no one, so every button that SetButton handles becomes
            // non-interactable.
            return _allowPatrons.Contains(orderPatron);
        }

        /// <summary>
        /// 注文選択ボタンの有効無効を設定.
        /// </summary>
        /// <param name="orderPatron"></param>
        /// <param name="buttonChoose"></param>
        public void SetButton(Patron orderPatron, Button buttonChoose)
        {
            var isCanOrder = IsAllowedPatron(orderPatron);
            buttonChoose.interactable = isCanOrder;
        }
    }
}

/*
 * Adds the same action as a click listener to every button; repeated calls stack more listeners.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UI.ViewWithCells
{
    public static class ButtonFuncAdder
    {
        public static void AssignFunc(List<Button> buttons, Action action)
        {
            foreach (var button in buttons)
            {
                button.onClick.AddListener(() => action());
            }
        }
    }
}

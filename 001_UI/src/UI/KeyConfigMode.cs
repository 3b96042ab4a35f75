/*
 * Selects keyboard or gamepad for key configuration; Keyboard is the zero value, so it is the
 * default.
 */
using Cysharp.Threading.Tasks;
using Input;
using Telemetry;
using UI.Settings;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace UI
{
    public enum KeyConfigMode
    {
        Keyboard,
        Gamepad
    }
}

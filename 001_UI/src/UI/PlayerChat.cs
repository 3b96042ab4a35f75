/*
 * Enumerates player chat entries, where Undefined is -1, LetDoWorker is 0 and Num is 1, so Num
 * equals the number of real entries.
 */
using Cysharp.Threading.Tasks;
using Input;
using Telemetry;
using Utility;
using Utility.ZALRALIAApp;
using Utility.SaveData;
using R3;
using R3.Triggers;
using UI.Interaction;
using UI.OfficeUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization;

namespace UI
{
    public enum PlayerChat
    {
        Undefined = -1,
        LetDoWorker,
        Num
    }
}

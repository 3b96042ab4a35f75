/*
 * Holds internal enums for the pact window: which operation is running (confirmation or paid
 * roll), and what a pact cell needs after execution (nothing, a rebind or a runtime presentation
 * refresh).
 */
using Cysharp.Threading.Tasks;
using R3;
using R3.Triggers;
using Telemetry;
using UI;
using UI.Interaction;
using UI.OfficeUI;
using UI.Settings;
using UI.Tips;
using UI.SelectableWindow.Cell;
using Unlocks.Perks;
using UnityEngine;
using UnityEngine.EventSystems;
using Utility.ZALRALIAApp;
using Utility.SaveData;

namespace UI.SelectableWindow.ISelectableWindows
{
    internal enum PactWindowOperation
    {
        Confirmation,
        PaidRoll
    }

    internal enum PactCellPostExecutionUpdate
    {
        None,
        Bind,
        RefreshRuntimePresentation
    }
}

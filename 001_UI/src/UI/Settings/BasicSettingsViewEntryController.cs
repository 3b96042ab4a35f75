/*
 * Declares whether a basic settings entry is a toggle or a slider, and the settings page contract,
 * which has open and close hooks and a cancellable asynchronous initialization.
 */
using Cysharp.Threading.Tasks;
using Cysharp.Text;
using Input;
using Telemetry;
using Utility;
using Utility.ZALRALIAApp;
using Utility.SaveData;
using R3;
using R3.Triggers;
using System.Threading;
using UI.Settings;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UI.SelectableWindow.Cell;

namespace UI.Settings
{
    public enum BasicSettingsInputType
    {
        Toggle,
        Slider
    }

    public interface ISettingsPage
    {
        void OnPageOpen();
        void OnPageClose();
        UniTask InitializeAsync(CancellationToken cancellationToken);
    }
}

/*
 * Supplies item-per-second data through a maximum speed per second and a WriteItems call, which
 * fills a caller-supplied ItemPerSecInfo array and returns an int.
 */
using Cysharp.Threading.Tasks;
using R3;
using R3.Triggers;
using UI;
using UI.Information;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using UI.Perks;
using Utility;
using Utility.ZALRALIAApp;
using Telemetry;
using UI.Tips;
using UI.Information.ItemPerSec;
using UI.SelectableWindow;
using UI.Interaction;

namespace UI.Information.ItemPerSec
{
    public interface IItemPerSecProvider
    {
        float MaxSpeedPerSec { get; }
        int WriteItems(ItemPerSecInfo[] buffer);
    }
}
